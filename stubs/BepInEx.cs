// Stand-in for BepInEx (the mod loader the game runs the plugin under): plugin base class and
// attributes, paths, the chainloader's plugin list, logging and the .cfg configuration file.
// Only the members the plugin and the host example call; not the real BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    /// <summary>The host sets the root before it creates a plugin; the other folders sit under it.</summary>
    public static class Paths
    {
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    /// <summary>
    /// The plugin's Logger and Config, made the way the chainloader makes them: the config file is
    /// BepInEx/config/GUID.cfg and the log source is named after the plugin.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    /// <summary>Writes each line to standard output as "[Level:Source] text"; debug lines are dropped, as in BepInEx's default console.</summary>
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            if (level == LogLevel.Debug) return;
            Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + data);
        }

        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string Describe() => "# Acceptable value range: From " + MinValue + " to " + MaxValue;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            Section = section; Key = key; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        internal string GetSerializedValue() => Serialize(BoxedValue);

        internal static string Serialize(object value) => value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void SetSerializedValue(string text)
        {
            try
            {
                object parsed = SettingType == typeof(string) ? text
                    : SettingType == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
                BoxedValue = parsed;
            }
            catch (Exception) { }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, typeof(T), defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>Values outside the description's acceptable range are clamped into it.</summary>
        public T Value
        {
            get => _value;
            set => _value = Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// A BepInEx-style .cfg file: "[Section]" headers, "Key = Value" lines and "#" comments, the
    /// description written above each key as "##" lines. Bind takes the value in the file or, when
    /// the key is missing, writes the default; Reload reads the file again into the bound entries.
    /// </summary>
    public class ConfigFile
    {
        private readonly BepInPlugin _owner;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private Dictionary<string, string> _fromFile = new Dictionary<string, string>(StringComparer.Ordinal);

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) _fromFile = ReadFile(ConfigFilePath);
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in _entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            string text;
            if (_fromFile.TryGetValue(section + "\n" + key, out text)) entry.SetSerializedValue(text);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Reload()
        {
            _fromFile = ReadFile(ConfigFilePath);
            foreach (ConfigEntryBase entry in _entries)
            {
                string text;
                if (_fromFile.TryGetValue(entry.Section + "\n" + entry.Key, out text)) entry.SetSerializedValue(text);
            }
        }

        public void Save()
        {
            var builder = new StringBuilder();
            if (_owner != null)
            {
                builder.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                builder.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
            }
            var sections = new List<string>();
            foreach (ConfigEntryBase entry in _entries) if (!sections.Contains(entry.Section)) sections.Add(entry.Section);
            // Keys read from the file that nothing has bound yet are kept, so a save never drops them.
            var orphans = new List<string>();
            foreach (string both in _fromFile.Keys)
            {
                string section = both.Substring(0, both.IndexOf('\n'));
                if (!sections.Contains(section)) sections.Add(section);
                if (_entries.TrueForAll(e => e.Section + "\n" + e.Key != both)) orphans.Add(both);
            }
            sections.Sort(StringComparer.Ordinal);
            foreach (string section in sections)
            {
                builder.Append('[').Append(section).Append("]\n\n");
                foreach (ConfigEntryBase entry in _entries)
                {
                    if (entry.Section != section) continue;
                    foreach (string line in entry.Description.Description.Split('\n')) builder.Append("## ").Append(line).Append('\n');
                    builder.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    builder.Append("# Default value: ").Append(ConfigEntryBase.Serialize(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null) builder.Append(entry.Description.AcceptableValues.Describe()).Append('\n');
                    builder.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (string both in orphans)
                    if (both.StartsWith(section + "\n", StringComparison.Ordinal))
                        builder.Append(both.Substring(section.Length + 1)).Append(" = ").Append(_fromFile[both]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, builder.ToString(), new UTF8Encoding(false));
        }

        private static Dictionary<string, string> ReadFile(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal)) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals <= 0) continue;
                values[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return values;
        }
    }
}
