/*
 * Imitates BepInEx's configuration types. Entries are bound by section and key to a .cfg file and
 * take the values read from it on Reload or Bind. Values are clamped by an acceptable range, raise
 * SettingChanged and are saved while SaveOnConfigSet is on. Lines that no entry claims are kept
 * and written back on Save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

// Stand-in for BepInEx.Configuration: entries bound to a real .cfg file, read back when the file
// exists, written on Save, with SettingChanged raised on every change and value ranges applied.
namespace BepInEx.Configuration
{
    /// <summary>Limits that a value is held to.</summary>
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>A value held between a minimum and a maximum.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
    }

    /// <summary>The text and limits of a setting.</summary>
    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// In this stub the tags are dropped, while BepInEx keeps them in the description's Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
        }
    }

    /// <summary>A setting without its type.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile file, string section, string key, Type type, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            SettingType = type;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(null);
        }

        protected object Limit(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
    }

    /// <summary>A typed setting; a new Value is limited, raises SettingChanged and is saved.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            value = (T)Limit(defaultValue);
        }

        public T Value
        {
            get => value;
            set
            {
                T limited = (T)Limit(value);
                if (Equals(this.value, limited)) return;
                this.value = limited;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>Which setting changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    /// <summary>A .cfg file of sections and keys.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Reads the file again; known entries take the values it holds.</summary>
        public void Reload()
        {
            orphans.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
            // In this stub, no ConfigReloaded event is raised after reading, unlike BepInEx.
            foreach (var pair in entries)
                if (orphans.TryGetValue(pair.Key, out string text)) TryRead(pair.Value, text);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue((section, key), out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            entries[(section, key)] = entry;
            if (orphans.TryGetValue((section, key), out string text)) TryRead(entry, text);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        private static void TryRead(ConfigEntryBase entry, string text)
        {
            // In this stub, a value that fails to parse is ignored silently and the entry keeps
            // its value, while BepInEx logs a warning in that case.
            try
            {
                bool save = entry.ConfigFile.SaveOnConfigSet;
                entry.ConfigFile.SaveOnConfigSet = false;
                entry.BoxedValue = Read(text, entry.SettingType);
                entry.ConfigFile.SaveOnConfigSet = save;
            }
            catch (Exception) { }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        /// <summary>Writes every entry, and every value read that no entry claims, to the file.</summary>
        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Keys.Select(k => k.Item1).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n\n");
                foreach (var pair in entries.Where(p => p.Key.Item1 == section))
                {
                    ConfigEntryBase e = pair.Value;
                    if (e.Description.Description.Length > 0) text.Append("## ").Append(e.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    text.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Write(e.DefaultValue)).Append('\n');
                    if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    text.Append(e.Key).Append(" = ").Append(Write(e.BoxedValue)).Append("\n\n");
                }
                foreach (var pair in orphans.Where(p => p.Key.Item1 == section && !entries.ContainsKey(p.Key)))
                    text.Append(pair.Key.Item2).Append(" = ").Append(pair.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case float f: return f.ToString("R", c);
                case Vector3 v: return $"{{\"x\":{v.x.ToString("R", c)},\"y\":{v.y.ToString("R", c)},\"z\":{v.z.ToString("R", c)}}}";
                case Color col: return ColorUtility.ToHtmlStringRGBA(col);
                case IFormattable f: return f.ToString(null, c);
                default: return value.ToString();
            }
        }

        internal static object Read(string text, Type type)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(float)) return float.Parse(text, c);
            if (type == typeof(int)) return int.Parse(text, c);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(Color))
            {
                if (!ColorUtility.TryParseHtmlString("#" + text.TrimStart('#'), out Color col)) throw new FormatException(text);
                return col;
            }
            if (type == typeof(Vector3))
            {
                var parts = text.Trim('{', '}').Split(',').Select(p => float.Parse(p.Substring(p.IndexOf(':') + 1), c)).ToArray();
                return new Vector3(parts[0], parts[1], parts[2]);
            }
            return Convert.ChangeType(text, type, c);
        }
    }
}
