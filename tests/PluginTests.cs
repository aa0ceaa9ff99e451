using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Footpath;
using Footpath.Game;
using Footpath.Integration;
using HarmonyLib;
using SeldaTra.Config;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

[BepInPlugin("trailsmith.trails", "Trails", "2.0.0")]
public class OtherTrailsPlugin : BaseUnityPlugin { }

public class PluginTests : IDisposable
{
    private readonly GraphicsDeviceType _oldDevice = SystemInfo.graphicsDeviceType;

    public PluginTests() => Logger.Lines.Clear();

    public void Dispose() => SystemInfo.graphicsDeviceType = _oldDevice;

    private static bool Patched(Type type, string method) =>
        Harmony.GetPatchInfo(AccessTools.Method(type, method))?.Owners.Contains(Plugin.PluginGuid) == true;

    // The loader puts the plug-in up: Enabled in the .cfg and synced, the "Footpath" object
    // with its components, the log line; without a graphics device only the collector and no
    // rendering patches. Destroying the plug-in removes its patches.
    [Theory]
    [InlineData(GraphicsDeviceType.Vulkan)]
    [InlineData(GraphicsDeviceType.Null)]
    public void LoaderLoadsThePluginAndDestroyUnpatches(GraphicsDeviceType device)
    {
        SystemInfo.graphicsDeviceType = device;
        bool graphics = device != GraphicsDeviceType.Null;
        Harness.Load();

        Assert.Contains("Enabled = true",
            File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg")));
        Assert.Contains(TrailConfig.Active, Plugin.Sync.Entries);
        var host = Assert.Single(Object.FindObjectsOfType<StepCollector>()).gameObject;
        Assert.Equal("Footpath", host.name);
        Assert.Equal(graphics, host.GetComponent<GrassLayer>() != null);
        Assert.Equal(graphics, host.GetComponent<TrailMarks>() != null);
        Assert.Contains("[Info   :  Footpath] Footpath 1.0.0 loaded.", Logger.Lines);
        Assert.True(Patched(typeof(TerrainComp), "Awake"));
        Assert.Equal(graphics, Patched(typeof(FootStep), "RPC_Step"));
        Assert.Equal(graphics, Patched(typeof(ClutterSystem), "GenerateVegPatch"));

        Object.Destroy(Chainloader.PluginInfos[Plugin.PluginGuid].Instance);
        Assert.False(Patched(typeof(TerrainComp), "Awake"));
        Assert.False(Patched(typeof(FootStep), "RPC_Step"));
    }

    // Beside a plug-in it lists as incompatible, the loader refuses it and says why.
    [Fact]
    public void LoaderRefusesThePluginBesideAnIncompatibleOne()
    {
        GameWorld.Start();
        Chainloader.LoadPlugins(typeof(OtherTrailsPlugin), typeof(Plugin));

        Assert.False(Chainloader.PluginInfos.ContainsKey(Plugin.PluginGuid));
        Assert.Empty(Object.FindObjectsOfType<StepCollector>());
        Assert.False(Patched(typeof(TerrainComp), "Awake"));
        Assert.Contains("[Error  :   BepInEx] Could not load [Footpath 1.0.0] because it is incompatible with: "
            + "trailsmith.trails", Logger.Lines);
    }

    private sealed class Sink : IConfigSyncSink
    {
        public readonly List<ConfigEntryBase> Entries = new List<ConfigEntryBase>();
        public void Add<T>(ConfigEntry<T> entry) => Entries.Add(entry);
    }

    private static int? Order(ConfigEntryBase entry) =>
        ((ConfigurationManagerAttributes)entry.Description.Tags.Single()).Order;

    // OrderedConfig writes its entries into the .cfg, numbered so the configuration manager
    // lists them in bind order, hands only synced entries to the sink, and an edited value is read
    // back by a new ConfigFile. ModVersion accepts any patch of the same minor version.
    [Fact]
    public void OrderedConfigBindsInOrderReadsEditsAndSyncs()
    {
        var path = Path.Combine(Harness.NewRoot(), "test.cfg");
        var sink = new Sink();
        var config = new OrderedConfig(new ConfigFile(path, false), sink);
        var enabled = config.Bind("General", "Enabled", true, "On or off.", synced: true);
        var radius = config.Bind("General", "Radius", 5, "Local only.");

        var text = File.ReadAllText(path);
        Assert.Contains("[General]", text);
        Assert.Contains("Enabled = true", text);
        Assert.Equal(new ConfigEntryBase[] { enabled }, sink.Entries);
        Assert.True(Order(enabled) > Order(radius));

        File.WriteAllText(path, text.Replace("Enabled = true", "Enabled = false"));
        var reread = new OrderedConfig(new ConfigFile(path, false), sink)
            .Bind("General", "Enabled", true, "On or off.", synced: true);
        Assert.False(reread.Value);

        Assert.Equal("1.4.0", ModVersion.SameMinorMinimum("1.4.2"));
    }
}
