/*
 * The receiver of config entries whose value should follow the server. The library only knows
 * this interface, so it does not depend on a particular sync library; the mod passes an adapter.
 */
using BepInEx.Configuration;

namespace SeldaTra.Config
{
    internal interface IConfigSyncSink
    {
        void Add<T>(ConfigEntry<T> entry);
    }
}
