// Plain stand-in for the BepInEx 5 loader: the plug-in attribute and base class, the cfg file and the log source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is dropped; BepInEx's attribute keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; }
        public string GUID { get; }
        public string Name { get; }
    }

    /// <summary>The cfg file lands in BepInEx/config under the working directory.</summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        /// <summary>
        /// Writes straight to the console; BepInEx's log source passes each message to its
        /// registered listeners instead.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error  :{_name}] {data}");
    }
}

namespace BepInEx.Configuration
{
    /// <summary>Reads "[section]" and "key = value" lines; every Bind saves all bound entries with their descriptions.</summary>
    public sealed class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description)> _entries = new List<(string, string, string)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry, so Save writes the key twice
        /// and a new ConfigEntry is returned; BepInEx hands back the existing entry instead.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            string id = section + "\n" + key;
            T value = _values.TryGetValue(id, out var text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var cmp = Comparer<T>.Default;
            if (configDescription.AcceptableValues is AcceptableValueRange<T> range)
                value = cmp.Compare(value, range.MinValue) < 0 ? range.MinValue : cmp.Compare(value, range.MaxValue) > 0 ? range.MaxValue : value;
            else if (configDescription.AcceptableValues is AcceptableValueList<T> list && Array.IndexOf(list.AcceptableValues, value) < 0)
                value = defaultValue;
            _values[id] = Convert.ToString(value, CultureInfo.InvariantCulture);
            _entries.Add((section, key, configDescription.Description));
            Save();
            return new ConfigEntry<T>(value);
        }

        private void Save()
        {
            var sb = new StringBuilder();
            string section = null;
            foreach (var e in _entries)
            {
                if (e.Section != section) sb.Append('[').Append(section = e.Section).Append("]\n\n");
                foreach (var line in e.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                sb.Append(e.Key).Append(" = ").Append(_values[e.Section + "\n" + e.Key]).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }
        /// <summary>
        /// Read-only here; in BepInEx, setting Value updates the entry and, by default, saves the
        /// file.
        /// </summary>
        public T Value { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase { }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
    }

    public sealed class AcceptableValueList<T> : AcceptableValueBase
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
    }
}
