// Stand-in for BepInEx.Configuration: config files of [Section] / Key = value lines, bound entries, ranges.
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
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// This stub does not check the section or key; BepInEx's ConfigDefinition throws on
        /// characters it cannot write to the file, such as = or a line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0];
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty;
        }
        public string GetSerializedValue() => ConfigFile.Write(BoxedValue);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = ConfigFile.Read(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning("Config value of " + Definition + " could not be read (" + value + "): " + e.Message); }
        }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        protected void OnSettingChanged() => ConfigFile.OnSettingChanged(this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = (T)ClampValue(defaultValue);
        }
        public T Value
        {
            get => value;
            set
            {
                T next = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        internal static readonly Logging.ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;
        bool loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath); owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        /// <summary>
        /// Bind accepts any T in this stub; BepInEx throws ArgumentException when its TOML
        /// converter cannot convert T, or when the acceptable values are for another type than T.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (entries)
            {
                if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(configDefinition + " is already bound with type " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                entries[configDefinition] = entry;
                if (orphans.TryGetValue(configDefinition, out string stored))
                {
                    orphans.Remove(configDefinition);
                    loading = true;
                    try { entry.SetSerializedValue(stored); } finally { loading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (entries)
            {
                if (!File.Exists(ConfigFilePath)) return;
                string section = "";
                loading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                        int split = line.IndexOf('=');
                        if (split < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                        string value = line.Substring(split + 1).Trim();
                        if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else orphans[definition] = value;
                    }
                }
                finally { loading = false; }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (entries)
            {
                var text = new StringBuilder();
                if (owner != null) text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
                var sections = entries.Keys.Concat(orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (string section in sections)
                {
                    text.Append('[').Append(section).Append("]\n\n");
                    foreach (var entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                    {
                        foreach (string line in entry.Description.Description.Split('\n')) if (line.Length != 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        text.Append("# Default value: ").Append(Write(entry.DefaultValue)).Append('\n');
                        if (entry.Description.AcceptableValues != null) text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                        else if (entry.SettingType.IsEnum) text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                        text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                    }
                    foreach (var orphan in orphans.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                        text.Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append("\n\n");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (!loading && SaveOnConfigSet) Save();
        }

        internal static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                var plain = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] != '\\' || i + 1 == text.Length) { plain.Append(text[i]); continue; }
                    char next = text[++i];
                    plain.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next);
                }
                return plain.ToString();
            }
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            // Convert.ChangeType throws here for types that are not IConvertible, such as Vector3,
            // and SetSerializedValue then logs a warning and keeps the value; BepInEx's converter
            // also reads Unity vectors, colours and keyboard shortcuts.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
