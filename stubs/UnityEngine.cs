// Stand-in for the UnityEngine types the plugin touches: objects and components, the frame clock
// and a few math helpers. Plain C# objects with no engine behind them; the host example advances
// Time once per frame. Not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";

        public override string ToString() => name;

        /// <summary>As the engine does, a destroyed component gets its OnDestroy message.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component) SendMessage(obj, "OnDestroy");
        }

        internal static void SendMessage(Object target, string message)
        {
            System.Reflection.MethodInfo method = target.GetType().GetMethod(message, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(target, null);
        }
    }

    public class ScriptableObject : Object { }

    public class Sprite : Object { }

    /// <summary>A named bag of components; children make up the hierarchy GetComponentsInChildren walks.</summary>
    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private readonly List<GameObject> _children = new List<GameObject>();

        public GameObject() { }
        public GameObject(string name) { this.name = name; }

        public bool activeSelf { get; set; } = true;

        public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public Transform transform => GetComponent<Transform>() ?? AddComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>As the engine does, a new component gets its Awake message before this returns.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        public void AddChild(GameObject child) { _children.Add(child); }

        public T GetComponent<T>()
        {
            foreach (Component component in _components) if (component is T found) return found;
            return default(T);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(found);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found)
        {
            foreach (Component component in _components) if (component is T match) found.Add(match);
            foreach (GameObject child in _children) child.Collect(found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The host example moves both values forward once per frame.</summary>
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
