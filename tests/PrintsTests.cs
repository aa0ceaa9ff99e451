/*
 * Live prints, through the plug-in as the loader puts it up: the stand-in FootStep fires the
 * patched RPC_Step as the player walks.
 */
using Footpath.Core;
using Footpath.Game;
using Footpath.Integration;
using UnityEngine;
using Object = UnityEngine.Object;

public class PrintsTests
{
    private readonly Player _player = Harness.Load(x: 300f, z: 300f);

    private static int Particles(string system) =>
        Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == system).Sum(p => p.particleCount);

    private int Steps => _player.GetComponent<FootStep>().m_steps;

    // Every step leaves a print of two parts; while it lasts, TrailMarks leaves the worn cells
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
