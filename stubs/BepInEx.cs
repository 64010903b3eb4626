// Stand-in for the BepInEx mod loader's API (namespaces BepInEx, BepInEx.Configuration,
// BepInEx.Logging). The game folder is the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version is kept as the raw string here, while BepInEx parses it into a System.Version.
        /// </summary>
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public static class Paths
    {
        /// <summary>
        /// Both paths are built from the working directory here, while BepInEx derives them from
        /// the root folder the loader was started from.
        /// </summary>
        public static string PluginPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "plugins");
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain field: setting it neither writes the file nor raises SettingChanged, as setting
        /// Value in BepInEx does.
        /// </summary>
        public T Value;
    }

    /// <summary>
    /// An ini-style file: [Section], "## description" lines and "Key = Value" lines.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly List<(string section, string key, string value, string description)> entries = new List<(string, string, string, string)>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    entries.Add((section, line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim(), null));
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding a key a second time returns a fresh entry here, while BepInEx hands back the
            // existing one.
            int i = entries.FindIndex(e => e.section == section && e.key == key);
            if (i >= 0)
            {
                entries[i] = (section, key, entries[i].value, description);
                string v = entries[i].value;
                try
                {
                    // Convert.ChangeType reads numbers in the current culture, while BepInEx reads
                    // config values with the invariant culture.
                    object value = typeof(T).IsEnum ? Enum.Parse(typeof(T), v, true) : Convert.ChangeType(v, typeof(T));
                    return new ConfigEntry<T> { Value = (T)value };
                }
                catch (Exception)
                {
                    // Like the loader, a value it can't read keeps the default.
                    Console.WriteLine("[Warning:BepInEx] Config " + key + " = " + v + " can't be read; the default " + defaultValue + " is used");
                    return new ConfigEntry<T> { Value = defaultValue };
                }
            }
            // The file gets only a "##" description line, with none of the setting-type and
            // default-value lines BepInEx writes.
            entries.Add((section, key, defaultValue.ToString(), description));
            Save();
            return new ConfigEntry<T> { Value = defaultValue };
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var group in entries.GroupBy(e => e.section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var e in group)
                {
                    if (e.description != null) lines.Add("## " + e.description);
                    lines.Add(e.key + " = " + e.value);
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }
        /// <summary>
        /// This writes only to standard output, while BepInEx passes log events to its registered
        /// listeners.
        /// </summary>
        void Log(string level, object data) { Console.WriteLine("[" + level + ":" + name + "] " + data); }
        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }
    }
}
