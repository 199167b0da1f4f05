// Stand-in for the BepInEx mod loader's ConfigFile (not the real BepInEx): a plugin's settings
// file, plain INI-like text ("[Section]" lines, then "Key = value" lines, "#" comments). Values
// are read from the file when it is opened and the file is written again whenever a setting is
// bound or changed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        public string ConfigFilePath { get; }

        // Values read from the file, by "section\nkey"; bound entries take theirs from here.
        private readonly Dictionary<string, string> fileValues = new Dictionary<string, string>();
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
                Read();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (fileValues.TryGetValue(id, out string text))
                entry.SetSerializedValue(text);
            entries[id] = entry;
            Save();
            return entry;
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue;
                fileValues[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>Writes every bound setting, and any setting of the file not bound yet.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> value in fileValues)
            {
                if (entries.ContainsKey(value.Key))
                    continue;
                string[] parts = value.Key.Split('\n');
                Lines(sections, parts[0]).Add(parts[1] + " = " + value.Value);
            }
            foreach (ConfigEntryBase entry in entries.Values)
            {
                List<string> lines = Lines(sections, entry.Section);
                if (!string.IsNullOrEmpty(entry.Description))
                    lines.Add("## " + entry.Description.Replace("\n", "\n## "));
                lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                lines.Add("");
            }
            var text = new List<string>();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                text.Add("[" + section.Key + "]");
                text.Add("");
                text.AddRange(section.Value);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllLines(ConfigFilePath, text);
        }

        private static List<string> Lines(SortedDictionary<string, List<string>> sections, string section)
        {
            if (!sections.TryGetValue(section, out List<string> lines))
                sections[section] = lines = new List<string>();
            return lines;
        }
    }
}
