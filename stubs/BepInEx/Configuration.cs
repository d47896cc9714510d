// Stand-in for BepInEx.Configuration: a config file of [sections] that binds typed entries, writes
// them with their descriptions, and reloads them when the file is edited.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();
        private readonly BepInPlugin _owner;
        private bool _holdSave;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = configPath;
            _owner = ownerMetadata;
            if (File.Exists(configPath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // An earlier entry is found only when T matches, so binding the same section and key
            // with another type adds a second entry. BepInEx's ConfigFile instead returns the
            // first entry cast to the new type, and that cast fails.
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(""));
            _entries.Add(entry);
            if (_fileValues.TryGetValue((section, key), out var text)) entry.SetSerializedValue(text);
            Save();
            return entry;
        }

        /// <summary>Reads the file back; each entry whose value changed raises SettingChanged.</summary>
        public void Reload()
        {
            ReadFile();
            _holdSave = true;
            try
            {
                foreach (var entry in _entries)
                    if (_fileValues.TryGetValue((entry.Section, entry.Key), out var text)) entry.SetSerializedValue(text);
            }
            finally { _holdSave = false; }
            Save();
        }

        public void Save()
        {
            if (_holdSave) return;
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version)
                  .Append("\n## Plugin GUID: ").Append(_owner.GUID).Append("\n\n");
            // Only bound entries are written. If the file holds keys A and B, binding A rewrites
            // it with A alone, and B's text survives only in memory until B is bound. BepInEx
            // keeps such orphaned values and writes them back.
            foreach (var section in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var e in section)
                {
                    foreach (var line in e.Description.Description.Split('\n')) sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType)).Append('\n');
                    if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
                }
            }
            var text = sb.ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (!File.Exists(ConfigFilePath) || File.ReadAllText(ConfigFilePath) != text) File.WriteAllText(ConfigFilePath, text);
        }

        private void ReadFile()
        {
            _fileValues.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _fileValues[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception) { /* an unreadable value keeps the current one, as the loader does */ }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(value, _value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // A changed value is written to the file at once.
                ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags are dropped. BepInEx keeps them in a Tags property for a configuration manager
        /// to read.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            Modifiers = modifiers ?? new KeyCode[0];
        }

        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld();

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld();

        /// <summary>
        /// This only checks that the listed modifiers are held, so extra held keys do not stop a
        /// match. BepInEx's shortcut also requires that no other key from its set of modifier keys
        /// is held.
        /// </summary>
        private bool ModifiersHeld() => (Modifiers ?? new KeyCode[0]).All(Input.GetKey);

        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0]));

        public static KeyboardShortcut Deserialize(string text)
        {
            // A key name that is not a KeyCode throws here. BepInEx's Deserialize logs the error
            // and returns an empty shortcut.
            var keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    /// <summary>The one place that turns a value into the file's text and back.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(float)) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(string)) return value;
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
