// Stand-in for BepInEx 5 (the mod loader): the Chainloader, which puts every [BepInPlugin] class
// as a component onto one persistent GameObject, "BepInEx_Manager", and refuses a plug-in that
// lists a plug-in present beside it in its [BepInIncompatibility]. A plug-in destroyed with its
// world (GameWorld.Start resets the world) no longer counts as loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        internal PluginInfo(BepInPlugin metadata, IEnumerable<BepInIncompatibility> incompatibilities)
        {
            Metadata = metadata;
            Incompatibilities = incompatibilities.ToList();
        }

        public BepInPlugin Metadata { get; }
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; }
        public BaseUnityPlugin Instance { get; internal set; }

        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Every loaded plug-in by GUID.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void LoadPlugins(Assembly assembly) => LoadPlugins(assembly.GetTypes());

        public static void LoadPlugins(params Type[] types)
        {
            foreach (var gone in PluginInfos.Where(p => p.Value.Instance == null).ToList())
                PluginInfos.Remove(gone.Key);
            var found = types
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)
                    && t.GetCustomAttribute<BepInPlugin>() != null)
                .Select(t => (Type: t, Info: new PluginInfo(t.GetCustomAttribute<BepInPlugin>(),
                    t.GetCustomAttributes<BepInIncompatibility>())))
                .ToList();
            // As in the loader, a plug-in clashes with the plug-ins already loaded and with those
            // found beside it, whichever comes first.
            var present = new HashSet<string>(PluginInfos.Keys.Concat(found.Select(p => p.Info.Metadata.GUID)));

            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            foreach (var (type, info) in found)
            {
                var clashes = info.Incompatibilities.Select(x => x.IncompatibilityGUID)
                    .Where(present.Contains).ToList();
                if (clashes.Count != 0)
                {
                    Log.LogError($"Could not load [{info}] because it is incompatible with: "
                        + string.Join(", ", clashes));
                    continue;
                }
                Log.LogInfo($"Loading [{info}]");
                PluginInfos[info.Metadata.GUID] = info;
                // AddComponent runs the plug-in's Awake.
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
        }
    }
}
