// Stand-in for the BepInEx 5 config system: ConfigFile (read, Bind, Save), ConfigEntry and
// ConfigDefinition. Keys read from the file but never bound are kept in the private
// OrphanedEntries dictionary and written back on Save.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are stored here without any check, unlike BepInEx, whose constructor
        /// throws ArgumentException for characters such as '=', '[' or a newline.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other)
        {
            return other != null && string.Equals(Section, other.Section, StringComparison.Ordinal) && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? string.Empty).GetHashCode() ^ (Key ?? string.Empty).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, string description, object defaultValue)
        {
            Definition = definition;
            Description = description;
            DefaultValue = defaultValue;
        }

        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        internal string SerializedValue
        {
            // Booleans are written in lower case, as the loader's files have them.
            get { return BoxedValue is bool flag ? (flag ? "true" : "false") : Convert.ToString(BoxedValue, CultureInfo.InvariantCulture); }
        }

        /// <summary>Reads the file's text; text that does not parse leaves the value as it is.</summary>
        internal void SetSerializedValue(string text)
        {
            try
            {
                Type type = DefaultValue.GetType();
                BoxedValue = type == typeof(string) ? text : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigDefinition definition, T defaultValue, string description)
            : base(definition, description, defaultValue)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                // Only the entry's own event fires here and nothing is saved; in BepInEx a change
                // also raises the ConfigFile's SettingChanged and saves the file while
                // SaveOnConfigSet is true.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> Entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> OrphanedEntries = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// This stub never writes the file when binding, and binding a key again with another type
        /// fails the cast with InvalidCastException; BepInEx saves after a new bind while
        /// SaveOnConfigSet is true, its default, and throws ArgumentException for the type clash.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(definition, defaultValue, description);
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                entry.SetSerializedValue(text);
                OrphanedEntries.Remove(definition);
            }
            Entries[definition] = entry;
            return entry;
        }

        /// <summary>Reads `[Section]` headers and `Key = Value` lines; `#` lines are comments.</summary>
        public void Reload()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0)
                {
                    continue;
                }
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string value = line.Substring(eq + 1).Trim();
                if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(value);
                }
                else
                {
                    OrphanedEntries[definition] = value;
                }
            }
        }

        /// <summary>Writes every section with its entries' descriptions and values, bound or orphaned.</summary>
        public void Save()
        {
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (ConfigEntryBase entry in Entries.Values)
            {
                var lines = new List<string>();
                foreach (string descriptionLine in (entry.Description ?? string.Empty).Split('\n'))
                {
                    lines.Add("## " + descriptionLine);
                }
                lines.Add("# Setting type: " + entry.DefaultValue.GetType().Name);
                lines.Add("# Default value: " + Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture));
                lines.Add(entry.Definition.Key + " = " + entry.SerializedValue);
                Section(sections, entry.Definition.Section).Add(string.Join(Environment.NewLine, lines));
            }
            foreach (KeyValuePair<ConfigDefinition, string> orphan in OrphanedEntries)
            {
                Section(sections, orphan.Key.Section).Add(orphan.Key.Key + " = " + orphan.Value);
            }

            var builder = new StringBuilder();
            foreach (KeyValuePair<string, List<string>> section in sections)
            {
                builder.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                foreach (string block in section.Value)
                {
                    builder.AppendLine(block).AppendLine();
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(ConfigFilePath, builder.ToString(), new UTF8Encoding(false));
        }

        private static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            if (!sections.TryGetValue(name, out List<string> list))
            {
                list = new List<string>();
                sections[name] = list;
            }
            return list;
        }
    }
}
