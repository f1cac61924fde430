// Stands in for BepInEx.Configuration: ConfigFile (a real .cfg at its path, read on construction,
// written on Save; values of keys nobody bound kept as orphans), ConfigEntry<T>, descriptions,
// acceptable values, KeyboardShortcut and the TOML-like conversion of values to text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// This stub accepts any section and key text. BepInEx throws ArgumentException for a
        /// section or key with leading or trailing whitespace, or with characters the .cfg format
        /// reserves, such as '=', line breaks, quotes or brackets. So a key like "a=b" binds here,
        /// and Save writes "a=b = v", which Reload splits at the first '=' into key "a".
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
            return other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return ((Section ?? "").GetHashCode() * 397) ^ (Key ?? "").GetHashCode(); }
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) { return !(a == b); }
        public override string ToString() { return Section + "." + Key; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes "" here; BepInEx throws ArgumentNullException for it.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) { return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0; }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
                + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }

        public virtual T[] AcceptableValues { get; }

        public override object Clamp(object value) { return IsValid(value) ? value : AcceptableValues[0]; }
        public override bool IsValid(object value) { return value is T v && AcceptableValues.Any(x => x.Equals(v)); }

        public override string ToDescriptionString()
        {
            return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))).ToArray());
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                BepInEx.Logging.Logger.Add("[Warning:BepInEx] Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }

        public void WriteDescription(StreamWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.GetCustomAttributes(typeof(FlagsAttribute), true).Any())
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            _typedValue = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile : IDictionary<ConfigDefinition, ConfigEntryBase>
    {
        private readonly BepInPlugin _owner;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigDefinition> _order = new List<ConfigDefinition>();
        private readonly object _ioLock = new object();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Values read from the file whose keys nobody has bound (yet); written back on Save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    string key = line.Substring(0, split).Trim();
                    string value = line.Substring(split + 1).Trim();
                    var definition = new ConfigDefinition(section, key);
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null) Directory.CreateDirectory(directory);
                // UTF8Encoding(true) puts a byte order mark at the start of the file. BepInEx
                // writes its .cfg files as UTF-8 without a byte order mark, so a file saved here
                // differs from the real one in its first bytes.
                using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(true)))
                {
                    if (_owner != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                        writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                        writer.WriteLine();
                    }

                    var all = _order.Select(d => new { Key = d, Entry = _entries[d], Value = (string)null })
                        .Concat(OrphanedEntries.Select(o => new { Key = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Key.Key + " = " + (item.Entry != null ? item.Entry.GetSerializedValue() : item.Value));
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;

                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                _order.Add(configDefinition);
                if (OrphanedEntries.TryGetValue(configDefinition, out string stored))
                {
                    entry.SetSerializedValue(stored);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(configDefinition, out ConfigEntryBase found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            return TryGetEntry(new ConfigDefinition(section, key), out entry);
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            var args = new SettingChangedEventArgs(changedEntry);
            SettingChanged?.Invoke(sender, args);
            if (SaveOnConfigSet) Save();
        }

        // ---- the dictionary face, in binding order ----

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get => _entries[key];
            set => throw new InvalidOperationException("Directly setting a config entry is not supported");
        }

        public ConfigEntryBase this[string section, string key] => _entries[new ConfigDefinition(section, key)];

        public ICollection<ConfigDefinition> Keys => _order.ToList();
        public ICollection<ConfigEntryBase> Values => _order.Select(d => _entries[d]).ToList();
        public int Count => _entries.Count;
        public bool IsReadOnly => false;

        public bool ContainsKey(ConfigDefinition key) { return _entries.ContainsKey(key); }
        public bool Contains(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return _entries.TryGetValue(item.Key, out ConfigEntryBase e) && e == item.Value; }
        public bool TryGetValue(ConfigDefinition key, out ConfigEntryBase value) { return _entries.TryGetValue(key, out value); }

        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock)
            {
                _order.Remove(key);
                return _entries.Remove(key);
            }
        }

        public bool Remove(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { return Contains(item) && Remove(item.Key); }

        public void Clear()
        {
            lock (_ioLock)
            {
                _entries.Clear();
                _order.Clear();
            }
        }

        public void Add(ConfigDefinition key, ConfigEntryBase value) { throw new InvalidOperationException("Directly adding a config entry is not supported"); }
        public void Add(KeyValuePair<ConfigDefinition, ConfigEntryBase> item) { Add(item.Key, item.Value); }

        public void CopyTo(KeyValuePair<ConfigDefinition, ConfigEntryBase>[] array, int arrayIndex)
        {
            foreach (var pair in this) array[arrayIndex++] = pair;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _order.Select(d => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(d, _entries[d])).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    /// <summary>A key and its modifiers, as the .cfg writes it: "F7" or "F7 + LeftControl".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _allKeys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            if (mainKey == KeyCode.None && modifiers.Any()) throw new ArgumentException("Can't set mainKey to KeyCode.None if there are any modifiers");
            _allKeys = new[] { mainKey }.Concat(modifiers.Distinct().Where(k => k != mainKey).OrderBy(k => (int)k)).ToArray();
        }

        /// <summary>
        /// Deserialize stores the parsed keys exactly as given, with no removal of duplicates, no
        /// sorting and no check on KeyCode.None. The public constructor and BepInEx both tidy the
        /// keys. For example, "F7 + LeftControl + LeftControl" keeps both LeftControl entries here.
        /// "None + F7" gives MainKey None with one modifier, F7, where BepInEx yields an empty
        /// shortcut.
        /// </summary>
        private KeyboardShortcut(KeyCode[] keys) { _allKeys = keys; }

        public KeyCode MainKey => _allKeys != null && _allKeys.Length > 0 ? _allKeys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? new KeyCode[0]).Skip(1);

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x)).ToArray();
                return new KeyboardShortcut(parts);
            }
            catch (SystemException)
            {
                BepInEx.Logging.Logger.Add("[Error:BepInEx] Failed to read keybind from settings: " + str);
                return Empty;
            }
        }

        public string Serialize() { return string.Join(" + ", (_allKeys ?? new KeyCode[0]).Select(x => x.ToString()).ToArray()); }

        /// <summary>The main key has just gone down while every modifier is held.</summary>
        public bool IsDown()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && Input.GetKeyDown(main) && ModifierKeyTest();
        }

        public bool IsPressed()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && Input.GetKey(main) && ModifierKeyTest();
        }

        public bool IsUp()
        {
            KeyCode main = MainKey;
            return main != KeyCode.None && Input.GetKeyUp(main) && ModifierKeyTest();
        }

        /// <summary>
        /// Here only the shortcut's own modifiers must be held. BepInEx also returns false while an
        /// extra modifier key outside the shortcut is down, such as Shift or Control. So F7 alone
        /// also fires here when Ctrl+F7 is pressed.
        /// </summary>
        private bool ModifierKeyTest() { return Modifiers.All(Input.GetKey); }

        public override string ToString()
        {
            return MainKey == KeyCode.None ? "Not set" : string.Join(" + ", (_allKeys ?? new KeyCode[0]).Select(x => x.ToString()).ToArray());
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut s && MainKey == s.MainKey && Modifiers.SequenceEqual(s.Modifiers); }
        public override int GetHashCode() { return MainKey == KeyCode.None ? 0 : (_allKeys ?? new KeyCode[0]).Aggregate(_allKeys.Length, (c, k) => unchecked(c * 31 + (int)k)); }
    }

    /// <summary>Value to .cfg text and back: bools, numbers (invariant culture), strings (escaped), enums, KeyboardShortcut, Color.</summary>
    public static class TomlTypeConverter
    {
        /// <summary>
        /// This list is fixed. BepInEx also converts Vector2, Vector3, Vector4 and Quaternion, and
        /// lets other types be added with TomlTypeConverter.AddConverter. So Bind of those types
        /// throws ArgumentException here, but not in the game.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            return type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(KeyboardShortcut) || type == typeof(Color)
                || type == typeof(int) || type == typeof(long) || type == typeof(float) || type == typeof(double) || type == typeof(decimal)
                || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType == typeof(Color)) return ColorUtility.ToHtmlStringRGBA((Color)value);
            if (valueType == typeof(float)) return ((float)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(double)) return ((double)value).ToString(NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(decimal)) return ((decimal)value).ToString(NumberFormatInfo.InvariantInfo);
            if (CanConvert(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) value = value.Substring(1, value.Length - 2);
                return Unescape(value);
            }
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType == typeof(Color))
            {
                if (!ColorUtility.TryParseHtmlString("#" + value.Trim('"', ' '), out Color c)) throw new FormatException("Invalid color string, expected hex #RRGGBBAA");
                return c;
            }
            if (valueType == typeof(float)) return float.Parse(value, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(double)) return double.Parse(value, NumberFormatInfo.InvariantInfo);
            if (valueType == typeof(decimal)) return decimal.Parse(value, NumberFormatInfo.InvariantInfo);
            if (CanConvert(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
        }

        private static string Escape(string text)
        {
            var builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': builder.Append(@"\\"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '\f': builder.Append(@"\f"); break;
                    case '\b': builder.Append(@"\b"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 >= text.Length)
                {
                    builder.Append(c);
                    continue;
                }
                char next = text[++i];
                switch (next)
                {
                    case 'n': builder.Append('\n'); break;
                    case 'r': builder.Append('\r'); break;
                    case 't': builder.Append('\t'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'b': builder.Append('\b'); break;
                    case '"': builder.Append('"'); break;
                    case '\\': builder.Append('\\'); break;
                    default: builder.Append('\\').Append(next); break;
                }
            }
            return builder.ToString();
        }
    }
}
