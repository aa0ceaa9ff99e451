// Stand-in for ServerSync (a library that locks a mod's settings to the server's values):
// ConfigSync, which keeps the config entries handed to it.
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
