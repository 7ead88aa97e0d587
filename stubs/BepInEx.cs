// Stand-in for the BepInEx plugin loader: plugin attribute, folders, base plugin class, config file and log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; private set; }
        public string Name { get; private set; }
        public string Version { get; private set; }

        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
            Version = version;
        }
    }

    public static class Paths
    {
        // Set by the host before it loads a plugin.
        public static string PluginPath { get; set; }
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        private BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        public ConfigFile Config
        {
            // The config is made on first use, whereas BepInEx creates it in the plugin's
            // constructor. So Paths.ConfigPath only has to be set before the first access.
            get { return config ?? (config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"))); }
        }

        public ManualLogSource Logger
        {
            get { return logger ?? (logger = new ManualLogSource(Info.Name)); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; private set; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        private void Log(string level, object data)
        {
            // Writes straight to the console. BepInEx instead passes log events to its registered
            // listeners.
            Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; private set; }
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, which Save then
            // writes twice. BepInEx returns the existing entry instead.
            ConfigEntry<T> entry = new ConfigEntry<T>(section, key, description, defaultValue);
            string text;
            if (saved.TryGetValue(section + "/" + key, out text))
            {
                try
                {
                    entry.Value = typeof(T).IsEnum
                        ? (T)Enum.Parse(typeof(T), text, true)
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    // An unreadable saved value leaves the default.
                }
            }
            entries.Add(entry);
            // A new entry is written at once, so the file lists every setting with its default.
            if (text == null) Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            List<string> lines = new List<string>();
            string section = null;
            foreach (ConfigEntryBase entry in entries)
            {
                if (entry.Section != section)
                {
                    if (section != null) lines.Add("");
                    section = entry.Section;
                    lines.Add("[" + section + "]");
                }
                lines.Add("");
                lines.Add("## " + entry.Description);
                lines.Add(entry.Key + " = " + entry.ValueText);
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public abstract string ValueText { get; }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Setting Value here neither raises an event nor saves. In BepInEx, setting it raises
        /// SettingChanged and, by default, saves the file.
        /// </summary>
        public T Value { get; set; }

        public ConfigEntry(string section, string key, string description, T value)
        {
            Section = section;
            Key = key;
            Description = description;
            Value = value;
        }

        public override string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }
}
