// Stand-in for BepInEx.Configuration (BepInEx 5): settings bound to, saved to and reloaded from a .cfg file in BepInEx's text format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub only rejects null; BepInEx also rejects section and key names with leading
            // or trailing whitespace or with characters such as =, [, ], quotes, backslash, tab or
            // newline.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => Key.GetHashCode() ^ (Section.GetHashCode() * 397);

        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
        }

        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType;
            Description = configDescription;
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }

        public ConfigDefinition Definition { get; }

        public ConfigDescription Description { get; }

        public Type SettingType { get; }

        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>A value that does not parse is logged and ignored, as in BepInEx.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), true))
                {
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
                }
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = defaultValue;
        }

        /// <summary>Raised after a change of Value (the file is saved first when SaveOnConfigSet).</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                // No clamping happens before this comparison: this stub's ConfigDescription
                // carries no acceptable values, while BepInEx first clamps the new value through
                // the description's AcceptableValueBase.
                if (Equals(_typedValue, value))
                {
                    return;
                }
                _typedValue = value;
                if (ConfigFile.SaveOnConfigSet)
                {
                    ConfigFile.Save();
                }
                // Handlers get EventArgs.Empty here, and no ConfigFile.SettingChanged event is
                // raised; BepInEx raises ConfigFile.SettingChanged with a SettingChangedEventArgs
                // naming the changed entry and passes those arguments on to this event.
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        /// <summary>Loads the file when it exists; otherwise writes it when saveOnInit.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            }
            if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (_orphanedEntries.TryGetValue(configDefinition, out string homelessValue))
            {
                entry.SetSerializedValue(homelessValue);
                _orphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Rereads the file: known entries take its values, unknown keys are kept as orphans (and written back on save).</summary>
        public void Reload()
        {
            // This stub raises no ConfigReloaded event when the read finishes, unlike BepInEx.
            _orphanedEntries.Clear();
            string currentSection = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    currentSection = line.Substring(1, line.Length - 2);
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2)
                {
                    continue;
                }
                var definition = new ConfigDefinition(currentSection, split[0].Trim());
                if (_entries.TryGetValue(definition, out ConfigEntryBase entry))
                {
                    entry.SetSerializedValue(split[1].Trim());
                }
                else
                {
                    _orphanedEntries[definition] = split[1].Trim();
                }
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using (var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
            {
                if (_ownerMetadata != null)
                {
                    writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                    writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                    writer.WriteLine();
                }
                var rows = _entries.Select(x => (x.Key, entry: x.Value, value: x.Value.GetSerializedValue()))
                    .Concat(_orphanedEntries.Select(x => (x.Key, entry: (ConfigEntryBase)null, value: x.Value)));
                foreach (var section in rows.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                {
                    writer.WriteLine($"[{section.Key}]");
                    foreach (var row in section)
                    {
                        writer.WriteLine();
                        row.entry?.WriteDescription(writer);
                        writer.WriteLine($"{row.Key.Key} = {row.value}");
                    }
                    writer.WriteLine();
                }
            }
        }
    }

    /// <summary>Text form of setting values as BepInEx writes them: invariant numbers, lower-case bools, enum names, escaped strings.</summary>
    internal static class TomlTypeConverter
    {
        public static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type.IsEnum || (type.IsPrimitive && typeof(IConvertible).IsAssignableFrom(type)) || type == typeof(decimal);

        public static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value);
            if (type == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (type.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type type)
        {
            // Every string is unescaped here; BepInEx returns a value that looks like an unescaped
            // Windows path, such as D:\test, as it stands, so its backslashes survive the round
            // trip.
            if (type == typeof(string)) return Unescape(value);
            if (type == typeof(bool)) return bool.Parse(value);
            if (type.IsEnum) return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                // BepInEx also escapes the bell, backspace, vertical tab and form feed characters
                // as \a, \b, \v and \f; here they are written unchanged.
                switch (c)
                {
                    case '\0': builder.Append(@"\0"); break;
                    case '\t': builder.Append(@"\t"); break;
                    case '\n': builder.Append(@"\n"); break;
                    case '\r': builder.Append(@"\r"); break;
                    case '\'': builder.Append(@"\'"); break;
                    case '\\': builder.Append(@"\\"); break;
                    case '"': builder.Append("\\\""); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length)
                {
                    builder.Append(text[i]);
                    continue;
                }
                char next = text[++i];
                builder.Append(next switch { '0' => '\0', 't' => '\t', 'n' => '\n', 'r' => '\r', _ => next });
            }
            return builder.ToString();
        }
    }
}
