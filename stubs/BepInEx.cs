// Stand-in for BepInEx 5 (plugin attributes, loader, configuration files and logging), which no
// package registry serves. Only the members the plugin and the host loop use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        /// <summary>
        /// The GUID and flags are dropped here, so nothing checks or orders plugins by dependency;
        /// BepInEx keeps them as DependencyGUID and Flags and uses them to sort plugins and to skip
        /// one whose hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency)
        {
        }
    }

    public sealed class PluginInfo
    {
        public BaseUnityPlugin Instance = null!;
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    /// <summary>
    /// Takes its metadata from the BepInPlugin attribute, as BepInEx does in the constructor, so
    /// Config and Logger are there when Awake runs, and its PluginInfos entry has this instance.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Chainloader.PluginInfos[metadata.GUID].Instance = this;
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        private static GameObject? _manager;

        /// <summary>
        /// Loads plugin types in the order given, as BepInEx does once it has sorted them by
        /// dependency: each on the manager object, with its PluginInfos entry in place before
        /// Awake.
        /// </summary>
        public static void Load(IEnumerable<Type> pluginTypes)
        {
            _manager ??= new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(_manager);
            foreach (Type type in pluginTypes)
            {
                PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new();
                _manager.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Plain values 0 to 3 here, with no Fatal or Message level; in BepInEx LogLevel is a flags
    /// enum where Error is 2, Warning 4, Info 16 and Debug 32.
    /// </summary>
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// Prints "[Level:Source] message" on standard output, Debug included.
    /// </summary>
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            System.Console.Out.WriteLine($"[{level}:{SourceName}] {data}");
        }

        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check that the minimum lies below the maximum; BepInEx throws an ArgumentException
        /// for that.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ToText(MinValue) + " to " + TomlTypeConverter.ToText(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue,
            ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value = default!;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue!, description)
        {
            _value = (T)(description.AcceptableValues?.Clamp(defaultValue!) ?? defaultValue!);
        }

        public event EventHandler? SettingChanged;

        /// <summary>
        /// A set clamps to the acceptable values; a change raises SettingChanged and saves the
        /// file.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                T clamped = (T)(Description.AcceptableValues?.Clamp(value!) ?? value!);
                if (Equals(clamped, _value)) return;
                _value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue
        {
            get => _value!;
            set => Value = (T)value;
        }
    }

    /// <summary>
    /// One .cfg file: sections in order of name, each entry with its description, type, default
    /// and range as comments, then "Key = value". Values read from the file before an entry is
    /// bound are kept until it is.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> _entries = new();
        private readonly Dictionary<(string Section, string Key), string> _orphans = new();
        private readonly BepInPlugin? _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (_entries.TryGetValue((section, key), out ConfigEntryBase? existing)) return (ConfigEntry<T>)existing;
            ConfigEntry<T> entry = new(this, new ConfigDefinition(section, key), defaultValue, description);
            _entries[(section, key)] = entry;
            if (_orphans.TryGetValue((section, key), out string? text))
            {
                _orphans.Remove((section, key));
                if (TomlTypeConverter.TryParse(text, typeof(T), out object? value)) entry.BoxedValue = value!;
            }
            Save();
            return entry;
        }

        /// <summary>
        /// Reads the file back; every bound entry whose value changed raises SettingChanged.
        /// </summary>
        public void Reload()
        {
            _reloading = true;
            try { ReadFile(); }
            finally { _reloading = false; }
        }

        internal void OnEntryChanged()
        {
            if (!_reloading) Save();
        }

        private void ReadFile()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                string key = line.Substring(0, equals).Trim();
                string text = line.Substring(equals + 1).Trim();
                if (!_entries.TryGetValue((section, key), out ConfigEntryBase? entry)) _orphans[(section, key)] = text;
                else if (TomlTypeConverter.TryParse(text, entry.SettingType, out object? value)) entry.BoxedValue = value!;
            }
        }

        /// <summary>
        /// Only bound entries are written, so a key read from the file that no Bind has claimed yet
        /// is lost at the next save; BepInEx writes such orphaned entries back as well.
        /// </summary>
        public void Save()
        {
            string? folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            StringBuilder text = new();
            if (_owner != null)
                text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                    .Append('\n').Append("## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            foreach (IGrouping<string, ConfigEntryBase> group in _entries.Values.GroupBy(e => e.Definition.Section)
                         .OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(group.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in group)
                {
                    text.Append("## ").Append(entry.Description.Description).Append('\n')
                        .Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
                        .Append("# Default value: ").Append(TomlTypeConverter.ToText(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(TomlTypeConverter.ToText(entry.BoxedValue)).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    /// <summary>
    /// Round-trips setting values in the invariant culture.
    /// </summary>
    public static class TomlTypeConverter
    {
        public static string ToText(object value)
        {
            return value switch
            {
                bool flag => flag ? "true" : "false",
                float number => number.ToString("R", CultureInfo.InvariantCulture),
                Vector2 v => "{\"x\":" + ToText(v.x) + ",\"y\":" + ToText(v.y) + "}",
                Vector3 v => "{\"x\":" + ToText(v.x) + ",\"y\":" + ToText(v.y) + ",\"z\":" + ToText(v.z) + "}",
                _ => value.ToString() ?? ""
            };
        }

        /// <summary>
        /// Only bool, float, KeyboardShortcut, Vector2 and Vector3 parse here; any other type,
        /// string and int included, returns false, so such an entry keeps its default when the file
        /// is read, whereas BepInEx's converter also handles strings, integers and enums.
        /// </summary>
        public static bool TryParse(string text, Type type, out object? value)
        {
            value = null;
            try
            {
                if (type == typeof(bool)) value = bool.Parse(text);
                else if (type == typeof(float)) value = float.Parse(text, CultureInfo.InvariantCulture);
                else if (type == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(text);
                else if (type == typeof(Vector2) || type == typeof(Vector3))
                {
                    float[] parts = text.Trim('{', '}').Split(',')
                        .Select(part => float.Parse(part.Substring(part.IndexOf(':') + 1), CultureInfo.InvariantCulture))
                        .ToArray();
                    value = type == typeof(Vector2) ? new Vector2(parts[0], parts[1]) : new Vector3(parts[0], parts[1], parts[2]);
                }
                return value != null;
            }
            catch (Exception e) when (e is FormatException or IndexOutOfRangeException or ArgumentException or OverflowException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A key, written by its name, such as "P".
    /// </summary>
    public readonly struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>
        /// True in the frame the key goes down.
        /// </summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey);

        /// <summary>
        /// Only a single key name parses; text with modifiers such as "P + LeftControl" throws
        /// here, while BepInEx reads modifier keys too and gives an empty shortcut for text it
        /// cannot read.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text) =>
            new((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));

        public override string ToString() => MainKey.ToString();
    }
}
