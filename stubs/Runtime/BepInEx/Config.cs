// Stand-in for the mod loader's settings (BepInEx.Configuration): one file per plug-in, saved on every change.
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
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(configPath))
            {
                // saveOnInit is ignored in this stub and the constructor never writes the file,
                // unlike BepInEx, which saves at once when it is true; here the file is written
                // only by Bind or a changed value.
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // An entry already bound under the same section and key but with another type is not
            // matched here, so a second entry is made for it; BepInEx throws in that case.
            if (entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> bound) return bound;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (saved.TryGetValue((section, key), out string text))
            {
                try
                {
                    entry.SetSilently((T)ConfigEntryBase.Parse(text, typeof(T)));
                }
                catch (Exception)
                {
                    // An unreadable saved value leaves the default.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Section))
            {
                sb.Append('[').Append(group.Key).Append("]\n");
                foreach (ConfigEntryBase e in group)
                {
                    sb.Append("\n## ").Append(e.Description).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(ConfigEntryBase.Format(e.DefaultValue)).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(ConfigEntryBase.Format(e.BoxedValue)).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; protected set; }
        public string Key { get; protected set; }
        public string Description { get; protected set; }
        public object DefaultValue { get; protected set; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        }

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        {
            this.file = file;
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
            value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue => value;

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                file.OnChanged(this);
            }
        }

        internal void SetSilently(T v) => value = v;
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>A main key and the modifier keys held with it; saved as "Main + Modifier + ...".</summary>
    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        private readonly KeyCode[] modifiers;
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? new KeyCode[0];

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));
        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => (int)MainKey;
    }
}
