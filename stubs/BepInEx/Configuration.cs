// Stand-in for BepInEx.Configuration: a .cfg file of [Section] / Key = Value lines that Bind reads
// back, entries that save on set when asked to, and keyboard shortcuts. Not BepInEx's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        public ConfigFile ConfigFile { get; }
        public abstract Type SettingType { get; }
        public abstract object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        internal abstract void SetSerializedValue(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _defaultValue;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(file, section, key, description)
        {
            _defaultValue = defaultValue;
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object DefaultValue => _defaultValue;
        public override object BoxedValue => _value;

        public T Value
        {
            get => _value;
            // In this stub, setting Value only stores a changed value and saves when
            // SaveOnConfigSet is on. BepInEx also clamps to the entry's acceptable values and
            // raises SettingChanged, which this stub does not do.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
            }
        }

        /// <summary>
        /// A value that fails to parse is dropped silently in this stub, whereas BepInEx logs a
        /// warning that the setting could not be parsed.
        /// </summary>
        internal override void SetSerializedValue(string text)
        {
            try
            {
                _value = (T)ConfigFile.Deserialize(text, typeof(T));
            }
            catch (Exception)
            {
                // A value that does not parse keeps the default, as the loader does.
            }
        }
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        /// <summary>Reads the file's Key = Value lines by section.</summary>
        public void Reload()
        {
            _saved.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq > 0)
                {
                    _saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
            foreach (var entry in _entries)
            {
                if (_saved.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.SetSerializedValue(text);
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = _entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null)
            {
                return existing;
            }
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out string text))
            {
                entry.SetSerializedValue(text);
            }
            _entries.Add(entry);
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        /// <summary>Writes every entry, grouped by section, with its description, type and default.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(group.Key).Append("]\n\n");
                foreach (var entry in group)
                {
                    if (!string.IsNullOrEmpty(entry.Description))
                    {
                        sb.Append("## ").Append(entry.Description).Append('\n');
                    }
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(Serialize(entry.DefaultValue)).Append('\n');
                    sb.Append(entry.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value?.ToString() ?? "";
            }
        }

        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A main key with modifiers, written "LeftControl + LeftShift + F9".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;

        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
        public bool IsDown()
        {
            // This stub only checks that the listed modifiers are held, so an extra modifier does
            // not block the shortcut. BepInEx's IsDown also returns false when a modifier key that
            // is not part of the shortcut is held.
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
            {
                return false;
            }
            return Modifiers.All(Input.GetKey);
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            var keys = (str ?? "").Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true))
                .ToArray();
            if (keys.Length == 0)
            {
                return Empty;
            }
            // Written modifiers first, main key last.
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "";
            }
            return string.Join(" + ", Modifiers.Concat(new[] { MainKey }));
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && ToString() == other.ToString();

        public override int GetHashCode() => ToString().GetHashCode();
    }
}
