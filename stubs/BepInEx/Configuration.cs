// Stand-in for the BepInEx mod loader's config file: entries bound by section and key, values
// clamped through their acceptable values, the file read on load and written on every change.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        readonly string path;
        readonly bool save;
        readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// <summary>
        /// Here saveOnInit also decides whether any later Bind or value change writes the file,
        /// whereas BepInEx saves on change through its separate SaveOnConfigSet property, which
        /// defaults to true.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            path = configPath; save = saveOnInit;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    int i = line.IndexOf('=');
                    stored[(section, line.Substring(0, i).Trim())] = line.Substring(i + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding the same section and key twice adds a second entry in this stub, while BepInEx
        /// hands back the entry that is already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text))
            {
                try { entry.Value = (T)Convert.Read(text, typeof(T)); }
                catch (FormatException) { }
            }
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and the stored ones nothing has bound, by section.</summary>
        internal void Save()
        {
            if (!save) return;
            var lines = entries.Select(e => (e.Section, e.Key, e.Description.Description, Convert.Write(e.BoxedValue)))
                .Concat(stored.Where(s => !entries.Any(e => (e.Section, e.Key) == s.Key)).Select(s => (s.Key.Item1, s.Key.Item2, (string)null, s.Value)));
            var text = new StringBuilder();
            foreach (var group in lines.GroupBy(l => l.Item1))
            {
                text.Append('[').Append(group.Key).Append("]\n");
                foreach (var (_, key, description, value) in group)
                    text.Append(description != null ? "\n## " + description + "\n" : "\n").Append(key).Append(" = ").Append(value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, text.ToString());
        }
    }

    static class Convert
    {
        /// <summary>
        /// Only string, bool, int, float and KeyboardShortcut can be read here; BepInEx's type
        /// converter also handles enums and further types.
        /// </summary>
        internal static object Read(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Parse(text);
            throw new FormatException("unsupported setting type " + type);
        }

        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }

    public abstract class ConfigEntryBase
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }
        internal abstract object BoxedValue { get; }
        protected ConfigEntryBase(string section, string key, ConfigDescription description) { Section = section; Key = key; Description = description; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description) : base(section, key, description)
        {
            this.file = file;
            value = defaultValue;
        }

        internal override object BoxedValue => value;

        /// <summary>Setting clamps through the acceptable values, then saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                var acceptable = Description.AcceptableValues;
                this.value = acceptable == null ? value : (T)acceptable.Clamp(value);
                file.Save();
            }
        }
    }

    public sealed class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T minValue, T maxValue) { min = minValue; max = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    /// <summary>A value outside the list is replaced by the list's first value.</summary>
    public sealed class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        readonly T[] values;
        public AcceptableValueList(params T[] acceptableValues) { values = acceptableValues; }
        public override object Clamp(object value) => values.Contains((T)value) ? value : values[0];
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public KeyCode[] Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }

        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>`None`, `E` or `LeftControl + E`: modifiers first, the main key last.</summary>
        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => Enum.TryParse(k.Trim(), out KeyCode code) ? code : throw new FormatException(text)).ToArray();
            return new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString() => string.Join(" + ", Modifiers.Append(MainKey));
    }
}
