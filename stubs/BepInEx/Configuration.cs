// Stand-in for BepInEx's configuration: ConfigFile (plain INI file), its entries, definitions, descriptions and value checks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// In this stub any section and key are accepted unchecked, unlike BepInEx, whose
    /// ConfigDefinition throws ArgumentException for names with leading or trailing whitespace or
    /// with characters that would break the file layout, such as = or line breaks.
    /// </summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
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
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigConvert.ToString(MinValue, typeof(T))} to {ConfigConvert.ToString(MaxValue, typeof(T))}";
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
        public override bool IsValid(object value) => value is T v && AcceptableValues.Any(a => a.Equals(v));
        public override string ToDescriptionString() => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(a => ConfigConvert.ToString(a, typeof(T))));
    }

    /// <summary>Culture-invariant text form of the value types a config entry can hold.</summary>
    internal static class ConfigConvert
    {
        public static string ToString(object value, Type type)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case Color c: return ColorUtility.ToHtmlStringRGBA(c);
                case Vector2 v: return FormattableString.Invariant($"{{\"x\":{v.x},\"y\":{v.y}}}");
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static object Parse(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(string))
            {
                var sb = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (ch == '\\' && i + 1 < text.Length)
                    {
                        char n = text[++i];
                        sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
                    }
                    else sb.Append(ch);
                }
                return sb.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
                return ColorUtility.TryParseHtmlString(text, out Color c) ? c : throw new FormatException("Not a RRGGBBAA colour: " + text);
            // Any text holding exactly two numbers parses as a Vector2 here, whereas BepInEx reads
            // and writes Vector2 values as JSON through Unity's JsonUtility.
            if (type == typeof(Vector2))
            {
                var n = Regex.Matches(text, @"-?[0-9.]+(?:[eE][-+]?[0-9]+)?").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
                return n.Length == 2 ? new Vector2(n[0], n[1]) : throw new FormatException("Not a Vector2: " + text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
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
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => ConfigConvert.ToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                object parsed = ConfigConvert.Parse(value, SettingType);
                if (ConfigConvert.ToString(parsed, SettingType) != GetSerializedValue()) BoxedValue = parsed;
            }
            catch (Exception e) { Logging.Logger.Internal.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected object ClampValue(object value)
        {
            var check = Description.AcceptableValues;
            return check == null ? value : check.Clamp(value);
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StreamWriter writer)
        {
            foreach (var line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) writer.WriteLine("## " + line.TrimEnd('\r'));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigConvert.ToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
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
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                // Handlers here receive EventArgs.Empty, whereas in BepInEx the entry's
                // SettingChanged passes a SettingChangedEventArgs naming the changed entry.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        /// <summary>Sets the value read from the file at bind time, without raising events.</summary>
        internal void SetInitial(string text)
        {
            try { _value = (T)ClampValue(ConfigConvert.Parse(text, typeof(T))); }
            catch (Exception e) { Logging.Logger.Internal.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {text}"); }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>A settings file in INI layout: [Section], ## description, # type and default, Key = value.</summary>
    public class ConfigFile
    {
        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Any T is accepted here, so a type ConfigConvert cannot handle fails only later, when a
        /// value is parsed; BepInEx's Bind throws ArgumentException at once for a type its
        /// converter does not support.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"{definition} is already bound with type {existing.SettingType.Name}");
                entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                _entries[definition] = entry;
                if (_orphans.Remove(definition, out var text)) entry.SetInitial(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Orphans from an earlier read are kept here and no ConfigReloaded event is raised,
        /// whereas BepInEx clears its orphaned entries at the start of a reload and raises
        /// ConfigReloaded when it ends.
        /// </summary>
        public void Reload()
        {
            var values = new List<(ConfigDefinition, string)>();
            lock (_lock)
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                    string value = line.Substring(eq + 1).Trim();
                    if (_entries.ContainsKey(def)) values.Add((def, value));
                    else _orphans[def] = value;
                }
            }
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try { foreach (var (def, value) in values) _entries[def].SetSerializedValue(value); }
            finally { SaveOnConfigSet = save; }
        }

        /// <summary>
        /// No header is written here, whereas BepInEx starts the file with the owning plug-in's
        /// name, version and GUID when the file has an owner.
        /// </summary>
        public void Save()
        {
            lock (_lock)
            {
                var all = _entries.Keys.Concat(_orphans.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
                string section = null;
                foreach (var def in all)
                {
                    if (def.Section != section)
                    {
                        section = def.Section;
                        writer.WriteLine("[" + section + "]");
                        writer.WriteLine();
                    }
                    if (_entries.TryGetValue(def, out var entry))
                    {
                        entry.WriteDescription(writer);
                        writer.WriteLine(def.Key + " = " + entry.GetSerializedValue());
                    }
                    else writer.WriteLine(def.Key + " = " + _orphans[def]);
                    writer.WriteLine();
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }
    }
}
