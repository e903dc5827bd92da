// Stand-in for BepInEx.Configuration: a ConfigFile that really reads and writes its plain .cfg file, and its entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// A null section or key becomes an empty string here, and no characters are checked;
        /// BepInEx's ConfigDefinition rejects null, and it rejects characters such as '=', '[', ']'
        /// and newlines that would break the file format.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section, Key).GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? ""; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(null);
        }
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) { value = defaultValue; }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Only this entry's SettingChanged fires in this stub; BepInEx's ConfigFile also
                // raises its own file-wide SettingChanged event when any entry changes.
                ConfigFile.OnEntryChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file whose key has not been bound yet.
        private readonly Dictionary<ConfigDefinition, string> orphaned = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>
        /// This stub accepts any T and writes it with ToString when it is not a string, bool or
        /// IFormattable; BepInEx's Bind throws ArgumentException for a type its TOML converter does
        /// not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (entries)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                {
                    // Binding a key again with another type throws InvalidOperationException in
                    // this stub; BepInEx casts the existing entry, so the same mismatch surfaces
                    // there as InvalidCastException.
                    if (existing is ConfigEntry<T> same) return same;
                    throw new InvalidOperationException($"Setting {configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                }
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphaned.TryGetValue(configDefinition, out string text))
                {
                    orphaned.Remove(configDefinition);
                    // Text that does not parse as T is dropped here without notice, and the
                    // default stays; BepInEx also keeps the default but logs a warning about the
                    // unparsable value.
                    if (TryDeserialize(text, typeof(T), out object parsed)) SetQuietly(entry, (T)parsed);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (entries)
            {
                entries.TryGetValue(configDefinition, out var found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        public void Save()
        {
            lock (entries)
            {
                var lines = new StringBuilder();
                if (owner != null)
                    lines.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n')
                        .Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var all = entries.Keys.Concat(orphaned.Keys).OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                foreach (var section in all.GroupBy(d => d.Section))
                {
                    lines.Append('[').Append(section.Key).Append("]\n\n");
                    foreach (var definition in section)
                    {
                        if (entries.TryGetValue(definition, out var entry))
                        {
                            foreach (string line in entry.Description.Description.Split('\n'))
                                if (line.Trim().Length > 0) lines.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                            lines.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n')
                                .Append("# Default value: ").Append(Serialize(entry.DefaultValue, entry.SettingType)).Append('\n')
                                .Append(definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                        }
                        else lines.Append(definition.Key).Append(" = ").Append(orphaned[definition]).Append("\n\n");
                    }
                }
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, lines.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphaned[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        private static void SetQuietly<T>(ConfigEntry<T> entry, T value)
        {
            bool save = entry.ConfigFile.SaveOnConfigSet;
            entry.ConfigFile.SaveOnConfigSet = false;
            try { entry.Value = value; } finally { entry.ConfigFile.SaveOnConfigSet = save; }
        }

        internal static string Serialize(object value, Type type)
        {
            if (value == null) return "";
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value.ToString();
        }

        internal static bool TryDeserialize(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string)) value = Unescape(text);
                else if (type.IsEnum) value = Enum.Parse(type, text, true);
                else if (type == typeof(bool)) value = bool.Parse(text);
                else value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                return false;
            }
        }

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { result.Append(c); continue; }
                char next = text[++i];
                result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
            }
            return result.ToString();
        }
    }
}
