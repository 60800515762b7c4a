// Stand-in for BepInEx 5, the plugin loader, which can't be had here: the plugin base class with
// its Logger and Config, the BepInPlugin attribute, settings bound from a real .cfg file, the log
// printed on the console as BepInEx prints it, and the BepInEx folder under the current directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"),
                "## Settings file was created by plugin " + info.Name + " v" + info.Version + "\n## Plugin GUID: " + info.GUID + "\n");
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// Here the root is found from the working directory, whereas BepInEx itself places it in
        /// the game's folder.
        /// </summary>
        public static string BepInExRootPath { get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"); } }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        internal ConfigEntry(T value) { Value = value; }

        /// <summary>
        /// Read-only here. In BepInEx, Value can be set, and setting it saves the config file by
        /// default.
        /// </summary>
        public T Value { get; }
    }

    public class ConfigFile
    {
        class Entry { public string Section, Key, Value, Comment; }

        readonly string path;
        readonly string header;
        readonly List<Entry> entries = new List<Entry>();

        /// <summary>
        /// Reads the entries already in the file; lines starting with # are comments.
        /// </summary>
        public ConfigFile(string path, string header)
        {
            this.path = path;
            this.header = header;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) entries.Add(new Entry { Section = section, Key = line.Substring(0, eq).Trim(), Value = line.Substring(eq + 1).Trim() });
            }
        }

        /// <summary>
        /// A value in the file wins; a missing entry is added with its default. Either way the file
        /// is written back with every entry's description, type and default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string def = defaultValue is bool b ? (b ? "true" : "false") : Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            Entry e = entries.Find(x => x.Section == section && x.Key == key);
            if (e == null) entries.Add(e = new Entry { Section = section, Key = key, Value = def });
            e.Comment = "## " + description + "\n# Setting type: " + typeof(T).Name + "\n# Default value: " + def + "\n";
            T value = defaultValue;
            try { value = (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
            Save();
            return new ConfigEntry<T>(value);
        }

        void Save()
        {
            StringBuilder sb = new StringBuilder(header);
            List<string> sections = new List<string>();
            foreach (Entry e in entries)
                if (!sections.Contains(e.Section)) sections.Add(e.Section);
            foreach (string section in sections)
            {
                sb.Append("\n[" + section + "]\n");
                foreach (Entry e in entries)
                    if (e.Section == section) sb.Append("\n" + e.Comment + e.Key + " = " + e.Value + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) { Log("Info", data); }
        public void LogWarning(object data) { Log("Warning", data); }
        public void LogError(object data) { Log("Error", data); }

        void Log(string level, object data) { Console.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data); }
    }
}
