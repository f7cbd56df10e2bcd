// Stand-in for BepInEx's configuration files: entries bound by section and key, read from and
// written to a "[Section]" / "## description" / "Key = value" file with the invariant culture;
// values in the file that nothing bound are kept as orphans and written back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub takes section and key without checks. BepInEx's ConfigDefinition throws on
        /// characters such as '=', '[', ']' or a new line, and on leading or trailing white space.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) { return other != null && Section == other.Section && Key == other.Key; }
        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return (Section + "\n" + Key).GetHashCode(); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// This stub drops the tags argument, while BepInEx keeps it in the description's Tags
        /// property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        // The value to keep for a given one; fallback is the entry's default.
        internal abstract object Accept(object value, object fallback);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds. BepInEx throws when minValue is not lower than
        /// maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        internal override object Accept(object value, object fallback)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        internal override object Accept(object value, object fallback)
        {
            // In this stub, a value that is not in the list falls back to the entry's default, as
            // in AcceptableValueList(1, 2, 3) with default 2 turning 5 into 2. BepInEx's list
            // gives the first listed value instead, 1 in that example.
            return AcceptableValues.Any(v => v.Equals((T)value)) ? value : fallback;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return Toml.Write(BoxedValue); }
        // Text that does not parse as the entry's type leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            object parsed;
            if (Toml.TryRead(value, SettingType, out parsed)) BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return _value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Accept(value, DefaultValue);
                if (Equals(_value, value)) return;
                _value = value;
                EventHandler h = SettingChanged;
                if (h != null) h(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public class ConfigFile
    {
        private readonly object _io = new object();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private bool _reading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get
            {
                lock (_io)
                {
                    ConfigEntryBase e = _entries.FirstOrDefault(x => x.Definition.Equals(key));
                    if (e == null) throw new KeyNotFoundException(key.ToString());
                    return e;
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // Binding a key a second time hands out the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition def = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_io)
            {
                ConfigEntryBase old = _entries.FirstOrDefault(x => x.Definition.Equals(def));
                if (old != null) return (ConfigEntry<T>)old;
                // This stub binds any T. BepInEx's Bind throws an ArgumentException for a type
                // that its TomlTypeConverter cannot convert.
                entry = new ConfigEntry<T>(this, def, defaultValue, configDescription);
                _entries.Add(entry);
                string raw;
                if (OrphanedEntries.TryGetValue(def, out raw))
                {
                    _reading = true;
                    try { entry.SetSerializedValue(raw); } finally { _reading = false; }
                    OrphanedEntries.Remove(def);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void Changed()
        {
            if (SaveOnConfigSet && !_reading) Save();
        }

        // Bound entries take the file's values (raising SettingChanged where they differ); the
        // rest become orphans.
        public void Reload()
        {
            // This stub's Reload raises no ConfigReloaded event, unlike BepInEx's ConfigFile.
            lock (_io)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                _reading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        ConfigDefinition def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        ConfigEntryBase entry = _entries.FirstOrDefault(x => x.Definition.Equals(def));
                        if (entry != null) entry.SetSerializedValue(value);
                        else OrphanedEntries[def] = value;
                    }
                }
                finally { _reading = false; }
            }
        }

        public void Save()
        {
            lock (_io)
            {
                StringBuilder sb = new StringBuilder();
                IEnumerable<string> sections = _entries.Select(e => e.Definition.Section).Concat(OrphanedEntries.Keys.Select(d => d.Section)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    sb.Append('[').Append(section).Append("]\n\n");
                    foreach (ConfigEntryBase e in _entries.Where(x => x.Definition.Section == section))
                    {
                        // Only the description lines go before each key here. BepInEx's Save also
                        // writes comment lines with the setting type, the default value and the
                        // acceptable values.
                        foreach (string d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d).Append('\n');
                        sb.Append(e.Definition.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (KeyValuePair<ConfigDefinition, string> o in OrphanedEntries.Where(x => x.Key.Section == section))
                        sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }
    }

    // Values as text: invariant numbers, lower-case booleans, strings with \ and new lines escaped.
    internal static class Toml
    {
        public static string Write(object value)
        {
            if (value is string) return ((string)value).Replace("\\", "\\\\").Replace("\n", "\\n");
            if (value is bool) return (bool)value ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static bool TryRead(string text, Type type, out object value)
        {
            value = null;
            try
            {
                // Enums cannot be read back here, because Convert.ChangeType throws for them and
                // the value then stays as it was. Apart from that, only backslashes and new lines
                // are escaped. BepInEx's TomlTypeConverter reads enums by name and escapes more
                // characters.
                if (type == typeof(string)) value = Unescape(text);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string Unescape(string text)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                char next = text[++i];
                sb.Append(next == 'n' ? '\n' : next);
            }
            return sb.ToString();
        }
    }
}
