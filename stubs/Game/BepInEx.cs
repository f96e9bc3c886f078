// Stands in for the BepInEx 5 mod loader: the plugin attributes, the base class that gives a
// plugin its logger and config file, the map of installed mods, config entries and log sources.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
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

    // Only orders loading in the real loader, which every mod here already is.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            // The config path here is relative to the working directory, whereas BepInEx places it
            // in its own config folder under the game directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }

        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Installed mods by GUID, filled by the loader before any plugin wakes.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, ConfigEntry<bool>> _entries = new Dictionary<string, ConfigEntry<bool>>();

        public ConfigFile(string path)
        {
            _path = path;
        }

        // Returns the entry bound before under the same key, else the value saved in the file,
        // else writes the entry with its description and default into the file.
        public ConfigEntry<bool> Bind(string section, string key, bool defaultValue, string description)
        {
            // Only bool settings are supported here, unlike the generic Bind<T> of BepInEx.
            var id = section + "." + key;
            if (_entries.TryGetValue(id, out var bound)) return bound;
            var entry = _entries[id] = new ConfigEntry<bool>(defaultValue);
            var lines = File.Exists(_path) ? new List<string>(File.ReadAllLines(_path)) : new List<string>();
            var start = lines.FindIndex(l => l.Trim() == "[" + section + "]");
            if (start < 0)
            {
                lines.Add("[" + section + "]");
                start = lines.Count - 1;
            }
            var end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            for (var i = start + 1; i < end; i++)
            {
                var parts = lines[i].Split(new[] { '=' }, 2);
                if (parts.Length == 2 && parts[0].Trim() == key)
                {
                    entry.Value = bool.Parse(parts[1].Trim());
                    return entry;
                }
            }
            var value = defaultValue ? "true" : "false";
            lines.InsertRange(end, new[] { "## " + description, "# Default value: " + value, key + " = " + value, "" });
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
            return entry;
        }
    }

    public class ConfigEntry<T>
    {
        private T _value;

        public ConfigEntry(T value)
        {
            _value = value;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Logs go straight to the console in this stub, while BepInEx passes them through its log
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level}: {_sourceName}] {data}");
    }
}
