/*
 * J11, live prints, through the plug-in as the loader puts it up: the stand-in FootStep fires the
 * patched RPC_Step as the player walks.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Footpath;
using Footpath.Core;
using Footpath.Game;
using Footpath.Integration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class PrintsTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "footpath-" + Guid.NewGuid().ToString("N"));
    private readonly string _oldRoot = Paths.GameRootPath;
    private readonly ConfigEntry<bool> _oldActive = TrailConfig.Active;
    private readonly int _oldSynced = Plugin.Sync.Entries.Count;
    private readonly Player _player;

    public PrintsTests()
    {
        Paths.GameRootPath = _root;
        _player = GameWorld.Start(x: 300f, z: 300f);
        Chainloader.LoadPlugins(typeof(Plugin));
    }

    public void Dispose()
    {
        foreach (var info in Chainloader.PluginInfos.Values)
            if (info.Instance != null) Object.Destroy(info.Instance);
        Chainloader.PluginInfos.Clear();
        Plugin.Sync.Entries.RemoveRange(_oldSynced, Plugin.Sync.Entries.Count - _oldSynced);
        typeof(TrailConfig).GetProperty(nameof(TrailConfig.Active)).SetValue(null, _oldActive);
        Paths.GameRootPath = _oldRoot;
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    private static int Particles(string system) =>
        Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == system).Sum(p => p.particleCount);

    private int Steps => _player.GetComponent<FootStep>().m_steps;

    // J11: every step leaves a print of two parts; while it lasts, TrailMarks leaves the worn cells
    // around it out; after FadeSec it is gone from the particles and from the records, and the
    // marks come back.
    [Fact]
    public void FootstepLeavesFadingPrintThatMarksStepAround()
    {
        GameWorld.Wait(15f); // the zone's compiler, and with it the TrailZone, is created
        TrailZone.DebugSetWear(_player.transform.position, 0.5f, 4);
        int version = TrailPrints.LiveVersion;

        GameWorld.Walk(_player, 301f, 300f);
        var cell = Cell.FromWorld(301f, 300f);
        Assert.True(Steps > 0);
        Assert.Equal(2 * Steps, Particles("Footpath_Prints"));
        Assert.True(TrailPrints.HasLivePrintNear(cell));
        Assert.True(TrailPrints.LiveVersion > version);

        GameWorld.Wait(5f); // the walk's wear is sent and credited
        TrailMarks.Refresh();
        GameWorld.Wait(1f);
        int beside = Particles("Footpath_Marks");

        GameWorld.Wait(TrailPrints.FadeSec);
        Assert.Equal(0, Particles("Footpath_Prints"));
        Assert.False(TrailPrints.HasLivePrintNear(cell));
        TrailMarks.Refresh();
        GameWorld.Wait(1f);
        Assert.True(Particles("Footpath_Marks") > beside);
    }

    // Steps leave no print with Enabled off, nor where trails may not wear in.
    [Theory]
    [InlineData("disabled")]
    [InlineData("deep north")]
    public void NoPrintWhenDisabledOrOnRefusedGround(string refusal)
    {
        if (refusal == "disabled") TrailConfig.Active.Value = false;
        else WorldGenerator.s_deepNorthZ = 0f;

        GameWorld.Walk(_player, 302f, 300f);
        Assert.True(Steps > 0);
        Assert.Equal(0, Particles("Footpath_Prints"));
    }
}
