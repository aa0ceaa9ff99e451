/*
 * Binds the single Enabled setting through OrderedConfig. Entries marked as synced are handed to
 * ServerSync through a small adapter that implements IConfigSyncSink.
 */
using BepInEx;
using BepInEx.Configuration;
using SeldaTra.Config;

namespace Footpath.Integration
{
    internal sealed class ServerSyncSink : IConfigSyncSink
    {
        private readonly ServerSync.ConfigSync _sync;
        public ServerSyncSink(ServerSync.ConfigSync sync) { _sync = sync; }
        /// <summary>
        /// Each entry passed here is registered with the ConfigSync, so its value follows the
        /// server.
        /// </summary>
        public void Add<T>(ConfigEntry<T> entry) { _sync.AddConfigEntry(entry); }
    }
    internal static class TrailConfig
    {
        public static ConfigEntry<bool> Active { get; private set; }

        /// <summary>
        /// Must run once before Active is read, because Active stays null until then.
        /// </summary>
        public static void Bind(ConfigFile config, IConfigSyncSink sync)
        {
            var cfg = new OrderedConfig(config, sync);
            Active = cfg.Bind("General", "Enabled", true,
                "Trails form, fade and are painted. Off: everything pauses, "
                + "existing trails stay as they are.", synced: true);
        }
    }
}
