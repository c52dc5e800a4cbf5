// Stand-in for the UnityEngine types the plugin touches: objects and components, the frame clock
// and Mathf.Clamp. Plain C# objects with no engine behind them; the host example advances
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

    public class Sprite : Object { }

    /// <summary>A named bag of components, with no child objects.</summary>
    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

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

        public T GetComponent<T>()
        {
            foreach (Component component in _components) if (component is T found) return found;
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (Component component in _components) if (component is T match) found.Add(match);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component { }

    /// <summary>The host example moves both values forward once per frame.</summary>
    public static class Time
    {
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    }

    public struct Vector3
    {
        public static Vector3 zero => new Vector3();
    }
}
