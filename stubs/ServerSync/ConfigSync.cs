// Stand-in for ServerSync (a library that locks a mod's settings to the server's values):
// ConfigSync, which keeps the config entries handed to it. ApplyServerValue is what arrives when
// the server sends a setting: the entry takes the server's value, and the player's file keeps its
// own.
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ServerSync
{
    public partial class ConfigSync
    {
        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion;
        public bool ModRequired;
        public bool IsLocked { get; set; }

        // Every entry handed over, in order.
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            Entries.Add(configEntry);
            return new SyncedConfigEntry<T>(configEntry);
        }

        public void ApplyServerValue(string section, string key, object value)
        {
            var definition = new ConfigDefinition(section, key);
            foreach (var entry in Entries)
            {
                if (!entry.Definition.Equals(definition)) continue;
                var save = entry.ConfigFile.SaveOnConfigSet;
                entry.ConfigFile.SaveOnConfigSet = false;
                entry.BoxedValue = value;
                entry.ConfigFile.SaveOnConfigSet = save;
            }
        }
    }

    public class SyncedConfigEntry<T>
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }
    }
}
