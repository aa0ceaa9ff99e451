/*
 * Binds config entries so the configuration manager lists them in the order they were bound
 * instead of alphabetically, and hands the entries marked as synced to an IConfigSyncSink.
 */
using BepInEx.Configuration;

namespace SeldaTra.Config
{
    internal sealed class OrderedConfig
    {
        private readonly ConfigFile _file;
        private readonly IConfigSyncSink _sync;
        // The configuration manager shows higher Order first, so each entry gets one less than
        // the one bound before it.
        private int _order;

        public OrderedConfig(ConfigFile file, IConfigSyncSink sync)
        {
            _file = file;
            _sync = sync;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            bool synced = false)
        {
            var entry = _file.Bind(section, key, value, new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { Order = _order-- }));
            if (synced) _sync.Add(entry);
            return entry;
        }
    }

    // The configuration manager finds this tag by its type name and reads its fields by name, so
    // neither may be renamed.
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
    }
}
