// Stand-in for the BepInEx mod loader's configuration (BepInEx.dll): ConfigFile keeps a plugin's
// settings in BepInEx/config/<GUID>.cfg as [Section] and "Key = Value" lines; ConfigEntry<T> with
// its range clamping; the text form of each stored type; KeyboardShortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Keeps plugin settings as typed entries in a ConfigFile keyed by section and key. Bind makes
    /// an entry or returns the existing one, taking any text that Reload already read for that key.
    /// A set value is clamped and saves the file unless a reload is writing it. TomlTypeConverter
    /// turns each value to and from the file's text.
    /// </summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// Section and key are trimmed and otherwise taken as given, unlike BepInEx, which throws
        /// ArgumentException for whitespace at either end or for characters such as '=', '[' or a
        /// line break.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section.Trim(); Key = key.Trim(); }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => Section.GetHashCode() * 31 + Key.GetHashCode();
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
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue must be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ToText(MinValue, typeof(T))} to {TomlTypeConverter.ToText(MaxValue, typeof(T))}";
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.FromText(value, SettingType); }
            catch (Exception e) { Logger.Loader.LogWarning($"Ignored the value of {Definition}, {value}: {e.Message}"); }
        }

        internal void Write(TextWriter w)
        {
            foreach (var line in Description.Description.Split('\n').Where(l => l.Length > 0)) w.WriteLine("## " + line.TrimEnd('\r'));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            w.WriteLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { _value = Clamp(defaultValue); }

        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;

        /// <summary>Clamped; a change saves the file if SaveOnConfigSet.</summary>
        public T Value
        {
            get => _value;
            // This setter raises no SettingChanged event on the entry or its file, unlike
            // BepInEx's, which does; it only saves through Changed.
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Settings by section and key, read from and saved to ConfigFilePath; lines no Bind
    /// asked for yet are kept.</summary>
    public class ConfigFile
    {
        readonly object _lock = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        bool _reading;

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>
        /// ownerMetadata is ignored here, so a saved file has no header lines naming the plugin,
        /// unlike BepInEx, which writes the plugin's name, version and GUID at the top.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>The file's value if it has one; the same section and key again give the same entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            var definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry;
            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out var old))
                    return old as ConfigEntry<T> ?? throw new ArgumentException($"\"{definition}\" is already bound as {old.SettingType.Name}.");
                _entries[definition] = entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_orphans.TryGetValue(definition, out var text))
                {
                    _orphans.Remove(definition);
                    Read(() => entry.SetSerializedValue(text));
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        void Read(Action a)
        {
            _reading = true;
            try { a(); }
            finally { _reading = false; }
        }

        public void Reload()
        {
            lock (_lock) Read(() =>
            {
                _orphans.Clear();
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                    else if (eq > 0)
                    {
                        var definition = new ConfigDefinition(section, line.Substring(0, eq));
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else _orphans[definition] = value;
                    }
                }
            });
        }

        public void Save()
        {
            lock (_lock)
            {
                var w = new StringWriter(CultureInfo.InvariantCulture);
                foreach (var section in _entries.Keys.Concat(_orphans.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal))
                {
                    w.WriteLine("[" + section + "]");
                    foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                    {
                        w.WriteLine();
                        entry.Write(w);
                    }
                    foreach (var orphan in _orphans.Where(o => o.Key.Section == section)) w.WriteLine("\n" + orphan.Key.Key + " = " + orphan.Value);
                    w.WriteLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, w.ToString());
            }
        }

        internal void Changed()
        {
            if (SaveOnConfigSet && !_reading) Save();
        }
    }

    /// <summary>Values as text: numbers invariant, enums by name, Vector2 as {"x":1,"y":2}, strings escaped.</summary>
    internal static class TomlTypeConverter
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Of the engine's types only Vector2 is accepted here, so binding a Vector3, Vector4,
        /// Quaternion or Color throws, while BepInEx converts those too.
        /// </summary>
        internal static bool CanConvert(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(decimal) || t == typeof(string) || t == typeof(Vector2) || t == typeof(KeyboardShortcut);

        internal static string ToText(object value, Type type)
        {
            switch (value)
            {
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", Inv);
                case double d: return d.ToString("R", Inv);
                case Vector2 v: return "{\"x\":" + v.x.ToString("R", Inv) + ",\"y\":" + v.y.ToString("R", Inv) + "}";
                case null: return "";
                default: return Convert.ToString(value, Inv);
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return System.Text.RegularExpressions.Regex.Unescape(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type != typeof(Vector2)) return Convert.ChangeType(text, type, Inv);
            // {"x":1,"y":2}, or "1, 2" or "(1, 2)".
            var parts = new string(text.Where(c => "{}()\"xy: ".IndexOf(c) < 0).ToArray()).Split(',');
            if (parts.Length != 2) throw new FormatException("A Vector2 needs two numbers.");
            return new Vector2(float.Parse(parts[0], NumberStyles.Float, Inv), float.Parse(parts[1], NumberStyles.Float, Inv));
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        /// <summary>No key: never down, written as "None".</summary>
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (mainKey == KeyCode.None ? null : modifiers?.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray()) ?? new KeyCode[0];
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        /// <summary>The main key went down this frame, every modifier held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"Home", "H + LeftControl"; "None" for Empty.</summary>
        public override string ToString() =>
            MainKey == KeyCode.None ? "None" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()).ToArray());

        /// <summary>ToString's text back; text naming an unknown key gives Empty and an error line.</summary>
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (ArgumentException)
            {
                Logger.Loader.LogError("Failed to read keybind from settings: " + str);
                return Empty;
            }
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }
}
