// Stand-in for BepInEx 5's settings file: bound entries read their value from the .cfg file when
// it has one, and the file is written with every bound entry. Written from the plug-ins' calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws when minValue is not below maxValue; this stub accepts any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }
        public override string ToDescriptionString() { return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue); }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal object DefaultValue;
        internal abstract object Boxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, ConfigDescription description, T initial) { this.file = file; Description = description; value = Clamp(initial); }

        /// <summary>A new value is clamped, saved and announced through SettingChanged.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                T clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler SettingChanged;
        internal override object Boxed { get { return value; } }

        T Clamp(T candidate) { return Description?.AcceptableValues == null ? candidate : (T)Description.AcceptableValues.Clamp(candidate); }
    }

    public sealed class ConfigFile
    {
        readonly string path;
        readonly bool saveOnInit;
        readonly Dictionary<string, string> written = new Dictionary<string, string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>Reads the "[Section]" and "Key = Value" lines already in the file.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath;
            this.saveOnInit = saveOnInit;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int split = line.IndexOf('=');
                    written[section + "\n" + line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        /// <summary>An entry bound before is handed back; else the file's value, or the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // BepInEx throws for a T its TOML converter cannot handle; this stub binds any T and
            // tries Convert.ChangeType on the file's text.
            ConfigEntryBase existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            T initial = defaultValue;
            if (written.TryGetValue(section + "\n" + key, out string text))
                try { initial = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { }
            var entry = new ConfigEntry<T>(this, configDescription, initial) { Section = section, Key = key, DefaultValue = defaultValue };
            entries.Add(entry);
            if (saveOnInit) Save();
            return entry;
        }

        internal void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in group)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.DefaultValue.GetType().Name);
                    text.Append("# Default value: ").AppendLine(Format(entry.DefaultValue));
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    text.Append(entry.Key).Append(" = ").AppendLine(Format(entry.Boxed)).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }

        static string Format(object value) { return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture); }
    }
}
