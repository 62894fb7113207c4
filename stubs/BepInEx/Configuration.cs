/*
 * Stand-in for BepInEx 5's config files: read when created, entries bound with a default and a
 * description, and every bound entry written on Save as "Key = value" under its [Section], in
 * invariant culture. A saved value that does not parse as the entry's type gives the default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, string description)
        {
            ConfigFile = file; Definition = definition; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        internal abstract string Text { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, string description, T value)
            : base(file, definition, description)
        {
            this.value = value;
        }

        public T Value
        {
            get => value;
            // Every set saves here, even when the value is unchanged, and no change event fires;
            // BepInEx skips an unchanged value and raises SettingChanged.
            set
            {
                this.value = value;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                {
                    saved[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// Binding the same section and key again adds a second entry here, which Save writes
        /// twice; BepInEx returns the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            if (saved.TryGetValue(section + "\n" + key, out string text))
            {
                try { value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            }
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), description, value);
            entries.Add(entry);
            return entry;
        }

        public bool TryGetEntry<T>(ConfigDefinition key, out ConfigEntry<T> entry)
        {
            entry = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == key.Section && e.Definition.Key == key.Key);
            return entry != null;
        }

        /// <summary>
        /// Saved values that no entry binds are dropped here, unlike BepInEx, which writes such
        /// orphaned entries back to the file.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(section.Key).Append("]\n");
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("\n## ").Append(entry.Description).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.Text).Append('\n');
                }
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }
}
