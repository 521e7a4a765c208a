// Stand-in for the BepInEx 6 IL2CPP loader (BepInEx.Core and BepInEx.Unity.IL2CPP): the plugin base
// class and its attributes, the log source, the paths, and a .cfg config file. Written from the
// mod's calls; it reads and writes a real file, and the example plays the loader's part with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped in this stub, while BepInEx's BepInPlugin parses it into
        /// a Version property.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; }
        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Both arguments are ignored in this stub, so nothing checks that the named plugin is
        /// present. BepInEx's loader reads them and will not load a plugin whose hard dependency is
        /// missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; the loader (here, the example or a test) sets it before any plugin loads.</summary>
        public static string BepInExRootPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        /// <summary>Every line that was logged, so that whoever loaded the plugin can read it back.</summary>
        public static event Action<string, string, string> Logged;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
            Logged?.Invoke(level, SourceName, data?.ToString());
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            return v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }

        // A value off the list is refused: the first listed value stands instead.
        public override object Clamp(object value) => AcceptableValues.Contains((T)value) ? value : AcceptableValues[0];

        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = type; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal object Accept(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Takes the value the file holds, without saving.</summary>
        internal abstract void Load(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = (T)Accept(defaultValue);
        }

        /// <summary>Setting a value saves the file, as the loader does.</summary>
        public T Value
        {
            get => _value;
            // In this stub every set saves the file, even when the clamped value equals the old
            // one, and no SettingChanged event is raised. In BepInEx an unchanged value is
            // skipped, a change raises SettingChanged, and the file is saved only when
            // SaveOnConfigSet is on.
            set
            {
                _value = (T)Accept(value);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void Load(object value) => _value = (T)Accept(value);
    }

    /// <summary>
    /// One .cfg file: "[Section]" headers, "Key = value" lines, and "#" comments. The values the file
    /// holds are what the entries read, so a player's edits count; every entry is written back
    /// with its description and default.
    /// </summary>
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();

        /// <summary>
        /// saveOnInit is ignored, so the file is only read here and is first written by Bind or
        /// Save. BepInEx's ConfigFile saves at once when saveOnInit is true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }

        /// <summary>Reads the file again; bound entries take its values.</summary>
        public void Reload()
        {
            _read.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line[1..^1].Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) _read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var entry in _entries) LoadFromFile(entry);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            foreach (var existing in _entries)
                if (existing.Section == section && existing.Key == key) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            LoadFromFile(entry);
            Save();
            return entry;
        }

        private void LoadFromFile(ConfigEntryBase entry)
        {
            if (!_read.TryGetValue((entry.Section, entry.Key), out var text)) return;
            try { entry.Load(Parse(text, entry.SettingType)); }
            catch (FormatException) { }
            catch (OverflowException) { }
        }

        /// <summary>
        /// Only string, bool, int and float are read back in this stub. Any other type throws here,
        /// and the swallowed FormatException leaves the entry at its default, while BepInEx
        /// converts more types, enums among them.
        /// </summary>
        private static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            throw new FormatException("No converter for " + type.Name);
        }

        private static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? "",
        };

        /// <summary>
        /// Only bound entries are written, so lines in the file whose key no entry is bound to are
        /// lost on save. BepInEx keeps such orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description.Description))
                        foreach (var line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath))!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>
    /// The plugin's base: the loader makes its log source and its config file
    /// (config/GUID.cfg) before it calls Load.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().FullName) + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        /// <summary>Adds the component to the loader's own object, which lives for the whole game.</summary>
        public T AddComponent<T>() where T : UnityEngine.Component
        {
            if (_manager == null)
            {
                _manager = new UnityEngine.GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            return _manager.AddComponent<T>();
        }

        private static UnityEngine.GameObject _manager;
    }
}
