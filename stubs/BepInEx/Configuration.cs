// Stand-in for BepInEx's configuration: a plug-in's .cfg file of sections and "Key = value" lines.
// Bind reads the saved value and writes the file back with every entry's description and default;
// setting a value raises SettingChanged and saves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(string section, string key, string description, object defaultValue)
        {
            Section = section;
            Key = key;
            Description = description;
            DefaultValue = defaultValue;
        }

        public string Section { get; }

        public string Key { get; }

        public string Description { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public abstract Type SettingType { get; }

        public string GetSerializedValue()
        {
            return Write(BoxedValue);
        }

        // A value that does not read as the setting's type leaves the setting as it is.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = Read(value, SettingType);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                Console.WriteLine($"[Warning:   BepInEx] Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored: {value}");
            }
        }

        internal static object Read(string text, Type type)
        {
            if (type == typeof(string))
            {
                return text;
            }
            return type.IsEnum ? Enum.Parse(type, text.Trim(), true) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
        }

        internal static string Write(object value)
        {
            return value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
            : base(section, key, description, defaultValue)
        {
            _file = file;
            _value = defaultValue;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                {
                    return;
                }
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                // Every change saves the file here; BepInEx saves only while its SaveOnConfigSet
                // is on, which it is by default.
                _file.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        public override Type SettingType => typeof(T);

        internal void Load(string text)
        {
            _value = (T)Read(text, typeof(T));
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (!File.Exists(configPath))
            {
                return;
            }

            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(configPath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (!line.StartsWith("#", StringComparison.Ordinal) && equals > 0)
                {
                    _saved[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => _entries.Find(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Every Bind makes a new entry, so binding a key twice gives two entries and the
            // indexer finds the first; BepInEx returns the entry already bound.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (_saved.TryGetValue((section, key), out string saved))
            {
                try
                {
                    entry.Load(saved);
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    Console.WriteLine($"[Warning:   BepInEx] Saved value of \"{section}.{key}\" is not valid, the default is used: {saved}");
                }
            }
            _entries.Add(entry);
            Save();
            return entry;
        }

        // Writes every bound entry, grouped by section, with its description and default value.
        public void Save()
        {
            // Keys read from the file but never bound are left out, so saving drops them; BepInEx
            // keeps such orphaned entries in the file.
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.Append("## ").AppendLine(entry.Description)
                        .Append("# Setting type: ").AppendLine(entry.SettingType.Name)
                        .Append("# Default value: ").AppendLine(ConfigEntryBase.Write(entry.DefaultValue))
                        .Append(entry.Key).Append(" = ").AppendLine(entry.GetSerializedValue())
                        .AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
