// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): a .cfg file of typed, described, clamped entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>A section and key: where an entry lives in the file.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue is below minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.Serialize(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.Serialize(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of another type than the setting", nameof(configDescription));
        }

        public string GetSerializedValue() => TomlTypeConverter.Serialize(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.Deserialize(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        /// <summary>The entry's block in the file: description, type, default, allowed values, then the key.</summary>
        public void WriteDescription(StreamWriter writer)
        {
            foreach (string line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) writer.WriteLine("## " + line.TrimEnd('\r'));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.Serialize(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = Clamp(defaultValue);
        }

        private T Clamp(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every change that passes the equality check rewrites the whole file here;
                // BepInEx saves on a change only while ConfigFile.SaveOnConfigSet is true (its
                // default), and this stub has no such switch.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A plugin's .cfg file. Bound entries are read from it and written back on each bind and change;
    /// values of keys not bound yet are kept and written back as they are.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>The stored values of keys not bound yet, as the file has them.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Load();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var configDefinition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                // Binding a key again with another type throws InvalidOperationException here,
                // while BepInEx casts the stored entry and so fails with InvalidCastException.
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    $"The setting {configDefinition} is already bound with type {existing.SettingType.Name}.");
            }

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphans.Remove(configDefinition, out string stored)) entry.SetSerializedValue(stored);

            // Each bind rewrites the file whatever the settings; in BepInEx this save also depends
            // on SaveOnConfigSet.
            Save();
            return entry;
        }

        /// <summary>Reads the file's values; they wait for their keys to be bound.</summary>
        private void Load()
        {
            // The file is read once here, from the constructor. BepInEx's public Reload can read
            // it again at any time and pushes the values into entries already bound.
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }

                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine($"## Plugin GUID: {_owner.GUID}");
                writer.WriteLine();
            }

            var all = _entries.Keys.Select(d => (d, entry: _entries[d], value: (string)null))
                .Concat(_orphans.Select(o => (d: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var group in all.GroupBy(x => x.d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                writer.WriteLine();
                foreach (var item in group.OrderBy(x => x.d.Key, StringComparer.Ordinal))
                {
                    item.entry?.WriteDescription(writer);
                    writer.WriteLine(item.d.Key + " = " + (item.entry != null ? item.entry.GetSerializedValue() : item.value));
                    writer.WriteLine();
                }
            }
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>How values are written in the file: text as is, numbers in the invariant culture, booleans in
    /// lower case, enums (KeyCode, Key ...) by name, and vectors, quaternions and colours as their float fields.</summary>
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal)
            || FloatFields(type).Length > 0;

        public static string Serialize(object value, Type type)
        {
            // Text is written as it stands and read back unchanged. BepInEx escapes backslashes,
            // quotes and control characters such as line breaks when saving, and unescapes them
            // when loading.
            if (type == typeof(string)) return (string)value ?? "";
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type.IsEnum || type.IsPrimitive || type == typeof(decimal))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            FieldInfo[] fields = FloatFields(type);
            if (fields.Length == 0) throw new InvalidOperationException($"Type {type} can't be written to a config file.");
            return "{" + string.Join(",", fields.Select(f =>
                $"\"{f.Name}\":{((float)f.GetValue(value)).ToString("R", CultureInfo.InvariantCulture)}")) + "}";
        }

        public static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type.IsPrimitive || type == typeof(decimal)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            FieldInfo[] fields = FloatFields(type);
            if (fields.Length == 0) throw new InvalidOperationException($"Type {type} can't be read from a config file.");
            object result = Activator.CreateInstance(type);
            foreach (string pair in text.Trim().TrimStart('{').TrimEnd('}').Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length != 2) throw new FormatException("Expected \"name\":value pairs");
                FieldInfo field = fields.FirstOrDefault(f => f.Name == parts[0].Trim().Trim('"'))
                                  ?? throw new FormatException("Unknown field " + parts[0]);
                field.SetValue(result, float.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture));
            }

            return result;
        }

        private static FieldInfo[] FloatFields(Type type) => type.IsValueType && !type.IsPrimitive
            ? type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => f.FieldType == typeof(float)).ToArray()
            : Array.Empty<FieldInfo>();
    }
}
