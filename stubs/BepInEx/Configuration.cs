// Stand-in for BepInEx.Configuration (can't be had here): a working ConfigFile that reads and writes the .cfg.
using System;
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
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Only surrounding whitespace is trimmed and no character is checked, whereas BepInEx's
        /// ConfigDefinition throws on leading or trailing whitespace and on characters such as =,
        /// newline, brackets or quotes.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section.Trim(); Key = key.Trim(); }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        public AcceptableValueBase(Type valueType) { ValueType = valueType; }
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
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public override object Clamp(object value) => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("At least one acceptable value is needed");
            AcceptableValues = acceptableValues;
        }
        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues[0];
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(x => x.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(x => TomlTypeConverter.ConvertToString(x, typeof(T))));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Warning, "BepInEx", $"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        public T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        public void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false)) writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        T _value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            configFile.SettingChanged += (sender, e) => { if (e.ChangedSetting == this) SettingChanged?.Invoke(sender, e); };
            Value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new();
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;
        readonly BepInPlugin _owner;
        readonly object _ioLock = new();
        bool _disableSaving;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out var raw))
                {
                    entry.SetSerializedValue(raw);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    var line = rawLine.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq));
                    var value = line.Substring(eq + 1).Trim();
                    if (Entries.TryGetValue(def, out var entry))
                    {
                        _disableSaving = true;
                        try { entry.SetSerializedValue(value); } finally { _disableSaving = false; }
                    }
                    else OrphanedEntries[def] = value;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringWriter { NewLine = "\n" };
                if (_owner != null)
                {
                    sb.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.WriteLine($"## Plugin GUID: {_owner.GUID}");
                    sb.WriteLine();
                }
                var all = Entries.Select(e => (def: e.Key, entry: e.Value, raw: (string)null))
                    .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, raw: o.Value)));
                foreach (var group in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.WriteLine($"[{group.Key}]");
                    foreach (var (def, entry, raw) in group)
                    {
                        sb.WriteLine();
                        entry?.WriteDescription(sb);
                        sb.WriteLine($"{def.Key} = {(entry != null ? entry.GetSerializedValue() : raw)}");
                    }
                    sb.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        public void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            var args = new SettingChangedEventArgs(changedEntry);
            foreach (var h in SettingChanged?.GetInvocationList() ?? Array.Empty<Delegate>())
                try { ((EventHandler<SettingChangedEventArgs>)h)(sender, args); }
                catch (Exception e) { Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", e); }
            if (SaveOnConfigSet && !_disableSaving && Entries.ContainsKey(changedEntry.Definition)) Save();
        }
    }

    public class TypeConverter
    {
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static class TomlTypeConverter
    {
        static readonly Dictionary<Type, TypeConverter> Converters = new()
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, _) => Escape((string)o), ConvertToObject = (s, _) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, _) => ((bool)o).ToString().ToLowerInvariant(), ConvertToObject = (s, _) => bool.Parse(s) },
            [typeof(KeyboardShortcut)] = new TypeConverter { ConvertToString = (o, _) => ((KeyboardShortcut)o).Serialize(), ConvertToObject = (s, _) => KeyboardShortcut.Deserialize(s) },
        };

        static readonly Type[] Numbers = { typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal) };
        static readonly TypeConverter NumberConverter = new()
        {
            ConvertToString = (o, _) => ((IFormattable)o).ToString(null, CultureInfo.InvariantCulture),
            ConvertToObject = (s, t) => Convert.ChangeType(s, t, CultureInfo.InvariantCulture)
        };
        static readonly TypeConverter EnumConverter = new()
        {
            ConvertToString = (o, _) => o.ToString(),
            ConvertToObject = (s, t) => Enum.Parse(t, s, true)
        };

        public static TypeConverter GetConverter(Type valueType) =>
            valueType == null ? null : valueType.IsEnum ? EnumConverter : Converters.TryGetValue(valueType, out var c) ? c : Array.IndexOf(Numbers, valueType) >= 0 ? NumberConverter : null;
        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static bool AddConverter(Type type, TypeConverter converter) { if (CanConvert(type)) return false; Converters[type] = converter; return true; }
        public static string ConvertToString(object value, Type valueType) => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType)).ConvertToString(value, valueType);
        public static object ConvertToValue(string value, Type valueType) => (GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType)).ConvertToObject(value, valueType);
        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        static string Escape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => c });
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new();
        readonly KeyCode[] _allKeys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _allKeys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != mainKey && k != KeyCode.None).Distinct()).ToArray();
        }
        public KeyCode MainKey => _allKeys == null || _allKeys.Length == 0 ? KeyCode.None : _allKeys[0];
        public IEnumerable<KeyCode> Modifiers => (_allKeys ?? Array.Empty<KeyCode>()).Skip(1);

        public string Serialize() => MainKey == KeyCode.None ? "" : string.Join(" + ", _allKeys);
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Logging.Logger.Write(Logging.LogLevel.Error, "BepInEx", "Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public bool IsDown() => MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey) && ModifiersOnlyPressed();
        public bool IsPressed() => MainKey != KeyCode.None && UnityInput.Current.GetKey(MainKey) && ModifiersOnlyPressed();
        public bool IsUp() => MainKey != KeyCode.None && UnityInput.Current.GetKeyUp(MainKey) && ModifiersOnlyPressed();

        static readonly KeyCode[] ModifierKeys = Enum.GetValues(typeof(KeyCode)).Cast<KeyCode>().Where(k => new[] { "Shift", "Alt", "Control", "Command" }.Any(m => k.ToString().Contains(m))).Distinct().ToArray();
        bool ModifiersOnlyPressed()
        {
            var mods = Modifiers.ToArray();
            var main = MainKey;
            return mods.All(k => UnityInput.Current.GetKey(k)) && ModifierKeys.Where(k => k != main && !mods.Contains(k)).All(k => !UnityInput.Current.GetKey(k));
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _allKeys);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && MainKey == k.MainKey && Modifiers.SequenceEqual(k.Modifiers);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _allKeys.Aggregate(_allKeys.Length, (h, k) => h * 31 + (int)k);
    }
}
