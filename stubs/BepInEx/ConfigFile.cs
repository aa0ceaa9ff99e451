// Stand-in for BepInEx 5 (the mod loader): ConfigFile, a plug-in's .cfg file. Bind reads a value
// already in the file (so an edited value is read back) and writes the file in the loader's
// format: [Section], "## description", "# Setting type", "# Default value", "Key = value".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly BepInPlugin _ownerMetadata;
        // Values in the file whose setting is not bound yet, applied when it is.
        private readonly Dictionary<ConfigDefinition, string> _orphanedEntries =
            new Dictionary<ConfigDefinition, string>();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _ownerMetadata = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // In bind order, which is the order the file lists them in a section.
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } =
            new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Unlike BepInEx, which throws ArgumentException when TomlTypeConverter cannot convert T,
        /// this stub binds any type.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (Entries.TryGetValue(definition, out var bound)) return (ConfigEntry<T>)bound;

            var entry = new ConfigEntry<T>(this, definition, defaultValue,
                configDescription ?? new ConfigDescription(""));
            Entries[definition] = entry;
            if (_orphanedEntries.TryGetValue(definition, out var fromFile))
            {
                _reloading = true;
                entry.SetSerializedValue(fromFile);
                _reloading = false;
                _orphanedEntries.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, no ConfigReloaded event is raised afterwards.
        /// </summary>
        public void Reload()
        {
            _reloading = true;
            _orphanedEntries.Clear();
            string section = "";
            foreach (var rawLine in File.ReadAllLines(ConfigFilePath))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) continue;

                var definition = new ConfigDefinition(section, split[0].Trim());
                var value = split[1].Trim();
                if (Entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                else _orphanedEntries[definition] = value;
            }
            _reloading = false;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var text = new StringBuilder();
            if (_ownerMetadata != null)
            {
                text.AppendLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                text.AppendLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                text.AppendLine();
            }
            var all = Entries.Select(x => (x.Key, Entry: x.Value, Value: x.Value.GetSerializedValue()))
                .Concat(_orphanedEntries.Select(x => (x.Key, Entry: (ConfigEntryBase)null, x.Value)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                text.AppendLine($"[{section.Key}]");
                foreach (var (definition, entry, value) in section)
                {
                    text.AppendLine();
                    if (entry != null)
                    {
                        if (entry.Description.Description != "")
                            text.AppendLine("## " + entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + entry.SettingType.Name);
                        text.AppendLine("# Default value: "
                            + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    }
                    text.AppendLine($"{definition.Key} = {value}");
                }
                text.AppendLine();
            }
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Unlike BepInEx, no SettingChanged event is raised here; only the save remains.
        /// </summary>
        internal void OnSettingChanged(object sender)
        {
            if (!_reloading && SaveOnConfigSet) Save();
        }
    }

    // How the loader writes a value into the file and reads it back.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Unlike BepInEx, which escapes strings, writes Unity types such as colours in its own
        /// format and throws for a type without a converter, this stub formats IFormattable values
        /// invariantly and falls back to ToString.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            return value is IFormattable formattable
                ? formattable.ToString(null, CultureInfo.InvariantCulture)
                : value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }
    }
}
