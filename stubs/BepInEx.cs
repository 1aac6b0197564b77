/*
 * Stand-in for BepInEx, the mod loader that starts the plug-in: its plug-in attributes, the base
 * class with its logger and config file, the config folder and the list of installed plug-ins.
 * Only the members the plug-in calls; the host (example/) fills Paths and Chainloader as BepInEx
 * would before it adds the plug-in to a GameObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Names a plug-in class: its unique id, display name and version.
    /// </summary>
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

    /// <summary>
    /// Another plug-in that must, or may, load before this one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
            DependencyGUID = guid;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    /// <summary>
    /// The base of every plug-in: made when the loader adds it to a GameObject, it reads the
    /// class's BepInPlugin and opens a log source and a config file named after it.
    /// </summary>
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }

    /// <summary>
    /// Folders of the game's BepInEx install, set by the host.
    /// </summary>
    public static class Paths
    {
        /// <summary>The BepInEx/config folder.</summary>
        public static string ConfigPath { get; set; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// The loader itself; PluginInfos lists every installed plug-in by its GUID.
    /// </summary>
    public static class Chainloader
    {
        public static readonly Dictionary<string, BepInPlugin> PluginInfos = new Dictionary<string, BepInPlugin>();
    }
}

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file of "[Section]" headers and "Key = value" lines. Bind reads a saved value, else
    /// takes the default, then writes the file back with every bound entry so a player can edit it.
    /// </summary>
    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int separator = line.IndexOf('=');
                    saved[section + "\n" + line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(section, key, description, defaultValue);
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text, true) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException)
                {
                    // An unreadable value keeps the default, which the save below writes back.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            foreach (var section in entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (var entry in section)
                {
                    lines.Add("## " + entry.Description);
                    lines.Add(entry.Key + " = " + entry.Text);
                    lines.Add("");
                }
            }
            File.WriteAllLines(path, lines);
        }
    }

    /// <summary>
    /// One bound setting: where it is saved, what it says, and its value as text.
    /// </summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public abstract object BoxedValue { get; }

        /// <summary>The value as the file writes it: bools in lower case, enums by name.</summary>
        public string Text => BoxedValue is bool b ? (b ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(string section, string key, string description, T value) : base(section, key, description)
        {
            Value = value;
        }

        public T Value { get; set; }
        public override object BoxedValue => Value;
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source; each call prints one line "[Level:Source] message" to the console.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string source;

        public ManualLogSource(string source)
        {
            this.source = source;
        }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + source + "] " + data);
        }
    }
}
