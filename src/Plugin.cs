/*
 * Entry point of the mod: Awake binds the synced config, applies every Harmony patch in the
 * assembly, then creates one persistent GameObject that hosts the step collector and, only when a
 * graphics device exists, the grass and trail-mark components. OnDestroy removes the patches
 * again.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using Footpath.Core;
using Footpath.Game;
using Footpath.Integration;

namespace Footpath
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInIncompatibility("trailsmith.trails")]
    [BepInIncompatibility("com.ragemedia.anttrails")]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "PrileVio.Footpath";
        public const string PluginName = "Footpath";
        public const string PluginVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log;
        private static Harmony _harmony;

        /// <summary>
        /// IsLocked makes the synced entries follow the server's values instead of the local file,
        /// and ModRequired makes the mod required for connecting.
        /// </summary>
        internal static readonly ConfigSync Sync = new ConfigSync(PluginGuid)
        {
            DisplayName = PluginName, CurrentVersion = PluginVersion,
            MinimumRequiredVersion = SeldaTra.Config.ModVersion.SameMinorMinimum(PluginVersion),
            ModRequired = true, IsLocked = true
        };

        private void Awake()
        {
            Log = Logger;
            // The config is bound before patching and before any component is added, so
            // TrailConfig.Active is already set when anything later reads it.
            TrailConfig.Bind(Config, new ServerSyncSink(Sync));

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every [HarmonyPatch] class in this assembly. The rendering-only
            // patches turn themselves off through their own Prepare methods.
            _harmony.PatchAll();
            TrailCommand.Register();

            var go = new UnityEngine.GameObject(PluginName);
            // Kept across scene loads, so the components below live for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<StepCollector>();
            // Without a graphics device there is nothing to draw.
            if (UnityEngine.SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                go.AddComponent<GrassLayer>();
                go.AddComponent<TrailMarks>();
            }

            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Removes only this Harmony instance's patches. The null check covers Awake never having
        /// run.
        /// </summary>
        private void OnDestroy() { _harmony?.UnpatchAll(_harmony.Id); }
    }
}
