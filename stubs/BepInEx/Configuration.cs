// Stand-in for BepInEx's configuration: entries bound in a plain "[Section]" / "Key = Value" file, ranges and shortcuts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// No name check is made here; BepInEx throws on sections or keys that hold invalid
        /// characters.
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
        /// Tags are dropped here; BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No order check is made here; BepInEx throws unless the minimum is below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return MaxValue.CompareTo(v) < 0 ? MaxValue : MinValue.CompareTo(v) > 0 ? MinValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigDefinition definition, Type settingType, ConfigDescription description)
        { Definition = definition; SettingType = settingType; Description = description ?? new ConfigDescription(""); }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public abstract object BoxedValue { get; set; }
        /// <summary>
        /// Text that cannot be parsed throws here, where BepInEx logs a warning and keeps the
        /// current value.
        /// </summary>
        internal string Serialized { get { return ValueText.Write(BoxedValue); } set { BoxedValue = ValueText.Read(value, SettingType); } }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(definition, typeof(T), description) { value = defaultValue; }
        public event EventHandler SettingChanged;
        /// <summary>Kept inside the acceptable values; a change raises SettingChanged.</summary>
        public T Value
        {
            get { return value; }
            set
            {
                if (Description.AcceptableValues != null) value = (T)Description.AcceptableValues.Clamp(value);
                if (Equals(this.value, value)) return;
                this.value = value;
                // Only the entry's event is raised here; BepInEx also raises the file's
                // SettingChanged and may save.
                if (SettingChanged != null) SettingChanged(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode[] keys;
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { keys = new[] { mainKey }.Concat(modifiers).ToArray(); }
        public KeyCode MainKey { get { return keys == null ? KeyCode.None : keys[0]; } }
        public IEnumerable<KeyCode> Modifiers { get { return keys == null ? Enumerable.Empty<KeyCode>() : keys.Skip(1); } }
        /// <summary>The main key went down this frame while every modifier is held.</summary>
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey); }
        public override string ToString() { return keys == null ? "" : string.Join(" + ", keys); }
        internal static KeyboardShortcut Parse(string text)
        {
            KeyCode[] parts = text.Split('+').Select(p => p.Trim()).Where(p => p.Length > 0).Select(p => (KeyCode)Enum.Parse(typeof(KeyCode), p, true)).ToArray();
            return parts.Length == 0 ? new KeyboardShortcut() : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
        }
    }

    /// <summary>How a setting's value is written in the file and read back.</summary>
    static class ValueText
    {
        public static string Write(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
        public static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file for settings that nothing has bound yet.</summary>
        readonly Dictionary<ConfigDefinition, string> unbound = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            Reload();
            if (saveOnInit) Save();
        }
        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) { return Bind(section, key, defaultValue, new ConfigDescription(description)); }
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            ConfigEntryBase bound;
            if (entries.TryGetValue(definition, out bound)) return (ConfigEntry<T>)bound;
            var entry = new ConfigEntry<T>(definition, defaultValue, configDescription);
            string saved;
            if (unbound.TryGetValue(definition, out saved)) { entry.Serialized = saved; unbound.Remove(definition); }
            // Binding never saves the file here; BepInEx saves after a new bind when
            // SaveOnConfigSet is on, as it is by default.
            entries[definition] = entry;
            return entry;
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { return entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { return entries.ContainsKey(key); }
        public bool Remove(ConfigDefinition key) { return entries.Remove(key); }

        /// <summary>Reads the file again; its values replace those of the bound settings.</summary>
        public void Reload()
        {
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int equals = line.IndexOf('=');
                if (equals < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                string value = line.Substring(equals + 1).Trim();
                ConfigEntryBase entry;
                if (entries.TryGetValue(definition, out entry)) entry.Serialized = value;
                else unbound[definition] = value;
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            // Only keys and values are written here; BepInEx also writes each setting's
            // description, type, default and acceptable values as comment lines.
            var values = entries.Values.Select(e => new KeyValuePair<ConfigDefinition, string>(e.Definition, e.Serialized)).Concat(unbound);
            foreach (var section in values.GroupBy(v => v.Key.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]");
                foreach (var setting in section) text.Append(setting.Key.Key).Append(" = ").AppendLine(setting.Value);
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
