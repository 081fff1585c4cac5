// Stand-in: a small working replacement of the BepInEx loader API that the plugin calls
// (plugin attribute and base class, paths, config file, log source) and the loader's Harmony
// fork's PatchAll(Type), handed on to Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ManualLogSource _logger;

        protected ManualLogSource Logger
        {
            get
            {
                if (_logger == null)
                {
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    _logger = new ManualLogSource(meta != null ? meta.Name : GetType().Name);
                }
                return _logger;
            }
        }
    }

    public static class Paths
    {
        /// <summary>The game's folder; the host sets it before it creates the plugin.</summary>
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();

        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        /// <summary>Every line written, in order; the host prints it.</summary>
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Each line goes straight to the console and into the shared Lines list, whereas BepInEx's
        /// ManualLogSource raises a log event that its registered listeners turn into output.
        /// </summary>
        private void Write(string level, object data)
        {
            string line = "[" + level + " : " + SourceName + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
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
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T value, ConfigDescription description)
            : base(file, section, key, description)
        {
            _value = ClampValue(value);
        }

        public T DefaultValue { get; internal set; }

        public override object BoxedValue => _value;

        /// <summary>Setting the value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => _value;
            // Every assignment clamps the value and rewrites the whole file, even when the value
            // is unchanged. BepInEx skips equal values, raises SettingChanged, and saves only when
            // the file's SaveOnConfigSet is on.
            set
            {
                _value = ClampValue(value);
                ConfigFile.Save();
            }
        }

        private T ClampValue(T value) =>
            Description != null && Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>Reads and writes a .cfg file: [Section] headers, "Key = Value" lines, descriptions as ## comments.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), string> _stored = new Dictionary<(string, string), string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Load();
            else if (saveOnInit) Save();
        }

        private void Load()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _stored[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            T value = defaultValue;
            if (_stored.TryGetValue((section, key), out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, section, key, value, configDescription) { DefaultValue = defaultValue };
            // Binding the same section and key again replaces the earlier entry with a new one
            // here, while BepInEx hands back the entry already bound for that key.
            _entries.RemoveAll(e => e.Section == section && e.Key == key);
            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            foreach (ConfigEntryBase e in _entries) _stored[(e.Section, e.Key)] = Format(e.BoxedValue);
            // Above each key, only the optional "## " description lines are written; BepInEx's
            // config file also carries a header line and "# Setting type" and "# Default value"
            // comments.
            var sb = new StringBuilder();
            foreach (var group in _stored.Keys.GroupBy(k => k.Item1))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var k in group)
                {
                    ConfigEntryBase e = _entries.FirstOrDefault(x => x.Section == k.Item1 && x.Key == k.Item2);
                    if (e != null && e.Description != null && !string.IsNullOrEmpty(e.Description.Description))
                        sb.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    sb.Append(k.Item2).Append(" = ").Append(_stored[k]).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static string Format(object value) =>
            value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : value?.ToString() ?? "";
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony fork offers PatchAll(Type); Lib.Harmony does the same through its class processor.</summary>
    public static class HarmonyPatchAllExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
