/*
 * Grass and permanent prints, through the plug-in as the loader puts it up: the stand-in
 * clutter system grows "grass(Clone)" patches around the camera, the patched GenerateVegPatch hands
 * them to GrassLayer, and TrailMarks fills its "Footpath_Marks" particle system.
 */
using System;
using System.Collections.Generic;
using Footpath.Core;
using Footpath.Game;
using Footpath.Integration;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

public class GrassTests : IDisposable
{
    private readonly GraphicsDeviceType _oldDevice = SystemInfo.graphicsDeviceType;

    public void Dispose() => SystemInfo.graphicsDeviceType = _oldDevice;

    // 11 m from the player's start at the origin, out of reach of its own feet.
    private static readonly Vector3 Spot = new Vector3(8f, 0f, 8f);

    // Every blade of one clutter type within r of c, with its renderer and index, as drawn now.
    private static List<(Matrix4x4 M, InstanceRenderer R, int I)> Blades(Vector3 c, float r, string type = "grass(Clone)") =>
        ClutterSystem.instance.m_patches.Values.SelectMany(p => p.m_objects)
            .Where(o => o.name == type).Select(o => o.GetComponent<InstanceRenderer>())
            .SelectMany(ir => Enumerable.Range(0, ir.m_instanceCount).Select(i => (ir.m_instances[i], ir, i)))
            .Where(b => (b.Item1.m03 - c.x) * (b.Item1.m03 - c.x) + (b.Item1.m23 - c.z) * (b.Item1.m23 - c.z) <= r * r)
            .ToList();

    private static float Scale(Matrix4x4 m) => ((Vector3)m.GetColumn(1)).magnitude;

    // Degrees the blade's up axis leans from vertical.
    private static float Tilt(Matrix4x4 m) => (float)(Math.Acos(Math.Clamp(m.m11 / Scale(m), -1f, 1f)) * 180.0 / Math.PI);

    private static float TiltNow((Matrix4x4 M, InstanceRenderer R, int I) b) => Tilt(b.R.m_instances[b.I]);

    private static void Frame() => PlayerLoop.Step(1f / 30f);

    private static void Zone(Vector3 at) => Heightmap.FindHeightmap(at).GetAndCreateTerrainCompiler();

    // The permanent prints within 3 m of a point (all of them without one).
    private static ParticleSystem.Particle[] Marks(Vector3? near = null)
    {
        var system = Object.FindObjectsOfType<ParticleSystem>().SingleOrDefault(p => p.name == "Footpath_Marks");
        var marks = new ParticleSystem.Particle[TrailMarks.MaxMarks];
        return marks.Take(system != null ? system.GetParticles(marks) : 0)
            .Where(m => near == null || Vector3.Distance(new Vector3(m.position.x, 0f, m.position.z), near.Value) < 3f).ToArray();
    }

    // A patch grown over worn ground shows the settled tilt of the wear at once; a
    // clutter type that also grows on cleared ground is left alone, and a patch with no wear under
    // it gets no sets.
    [Fact]
    public void PatchGrownOverWearShowsSettledTilt()
    {
        Harness.Load();
        var moss = new GameObject("moss");
        moss.AddComponent<InstanceRenderer>();
        ClutterSystem.instance.m_clutter.Add(new ClutterSystem.Clutter { m_prefab = moss, m_onCleared = true });
        Zone(Spot);
        Frame(); // the zone takes up its saved grid; patches grow around the camera
        TrailZone.DebugSetWear(Spot, 0.1f, 3);
        ClutterSystem.instance.ResetGrass(Spot, 0f);

        Frame(); // the patch at the spot grows again, over wear now
        var worn = Blades(Spot, 1.5f);
        Assert.NotEmpty(worn);
        foreach (var b in worn)
            Assert.Equal(WearModel.TiltDeg(0.1f) * GrassMath.AngleJitter(b.M.m03, b.M.m23), Tilt(b.M), 1);
        Assert.All(Blades(Spot, 1.5f, "moss(Clone)"), b => Assert.Equal(0f, Tilt(b.M), 1));
        Assert.StartsWith("Keine erfassten Halme", GrassLayer.DebugBlades(new Vector3(-25f, 0f, -25f), 5f));
    }

    // Walking through grass springs a blade down over many frames; it then recovers toward
    // the tilt of the wear under it, ending where a freshly grown blade on that wear stands.
    [Fact]
    public void WalkingPressesBladesWhichRecoverToWearTilt()
    {
        var player = Harness.Load();
        Zone(Spot);
        GameWorld.Walk(player, 4f, 8f);
        var blade = Blades(new Vector3(9f, 0f, 8f), 1.5f).OrderBy(b => Mathf.Abs(b.M.m23 - 8f)).First();
        float before = Tilt(blade.M);

        player.MoveTo(new Vector3(13f, 0f, 8f));
        var fall = new List<float>();
        while (player.IsMoving())
        {
            Frame();
            fall.Add(TiltNow(blade));
        }
        Assert.True(fall.Distinct().Count() > 10, "a spring fall, not a jump");
        float pressed = fall.Last();
        Assert.True(pressed > before + 30f);

        GameWorld.Wait(3f); // the walk's last steps are credited
        var at = new Vector3(blade.M.m03, 0f, blade.M.m23);
        TrailZone.DebugSetWear(at, 0.2f, 4);
        GameWorld.Wait(30f);
        float recovering = TiltNow(blade);
        GameWorld.Wait(100f);
        float settled = TiltNow(blade);
        Assert.InRange(recovering, settled + 1f, pressed - 1f);

        ClutterSystem.instance.ResetGrass(at, 0.1f);
        Frame();
        Assert.Equal(Tilt(Blades(at, 0.01f).Single().M), settled, 1);
    }

    // Other players on the ground, a mount with a rider and the spinning wheels of a cart
    // press grass too; a mount without a rider does not (so the cart behind one presses alone).
    [Theory]
    [InlineData("player", true)]
    [InlineData("ridden mount", true)]
    [InlineData("mount", false)]
    [InlineData("cart", true)]
    public void OthersPressGrass(string who, bool presses)
    {
        Harness.Load();
        Frame();
        Character mover;
        if (who == "player") mover = GameWorld.SpawnPlayer(-6f, -10f, 2000);
        else
        {
            var rider = who == "ridden mount" ? GameWorld.SpawnPlayer(-6f, -10f, 2000) : null;
            mover = GameWorld.SpawnMount(-6f, -10f, 1f, rider).GetCharacter();
            if (who == "cart") GameWorld.SpawnCart(mover, 2000);
        }
        int Bent() => Blades(new Vector3(0f, 0f, -10f), 3f).Count(b => Tilt(b.M) > 10f);
        Assert.Equal(0, Bent());

        GameWorld.Walk(mover, 6f, -10f);
        Assert.Equal(presses, Bent() > 0);
    }

    // Blades on cells the owner paints as cleared fade to scale 0, and fade back in once the
    // paint under them is no longer cleared.
    [Fact]
    public void ClearedCellsFadeBladesOutAndBackIn()
    {
        Harness.Load();
        Zone(Spot);
        Frame();
        List<float> Scales() => Blades(Spot, 1.5f).Select(b => Scale(b.M)).ToList();
        Assert.All(Scales(), s => Assert.Equal(1f, s, 3));

        TrailZone.DebugSetWear(Spot, 0.6f, 3); // painted red above 0.5: cleared
        GameWorld.Wait(0.5f);
        Assert.All(Scales(), s => Assert.InRange(s, 0.1f, 0.9f));
        GameWorld.Wait(2f);
        Assert.All(Scales(), s => Assert.Equal(0f, s, 3));

        TrailZone.DebugSetWear(Spot, 0.35f, 3); // repainted below 0.5
        GameWorld.Wait(2.5f);
        Assert.All(Scales(), s => Assert.Equal(1f, s, 3));
    }

    // A walked trail, once the zone exists and the live prints of the walk have faded,
    // leaves permanent prints, every one on a worn cell.
    [Fact]
    public void WalkedTrailLeavesPrintsOnWornCells()
    {
        var player = Harness.Load(x: -200f);
        GameWorld.Walk(player, -200f, 20f);
        GameWorld.Wait(50f);

        var marks = Marks();
        Assert.True(marks.Length > 20);
        Assert.All(marks, m => Assert.True(TrailZone.WearAt(Cell.FromWorld(m.position.x, m.position.z)) >= 0.18f));
        Assert.Contains($"{marks.Length} in 1 Zonen", TrailMarks.DebugState());
    }

    // Worn cells show prints on plain ground, and turning Enabled off removes them; none
    // under water, in the Ashlands, on cultivated ground (as a client that does not own the zone
    // sees it before the owner clears the record), beside a live print, or without a graphics
    // device. Each case has its own place, as live prints outlast the world's restart.
    [Theory]
    [InlineData("plain", -400f)]
    [InlineData("water", -500f)]
    [InlineData("ashlands", -600f)]
    [InlineData("cultivated", -700f)]
    [InlineData("live print", -800f)]
    [InlineData("server", -900f)]
    public void PrintsOnlyWhereAllowed(string where, float x)
    {
        if (where == "server") SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        var player = Harness.Load(x: x, z: 8f);
        var spot = new Vector3(x + 8f, 0f, 8f);
        Zone(spot);
        Frame();
        if (where == "water") ZoneSystem.instance.m_waterLevel = 40f;
        if (where == "ashlands") Heightmap.FindHeightmap(spot).m_biome = Heightmap.Biome.AshLands;
        TrailZone.DebugSetWear(spot, 0.4f, 1);
        if (where == "cultivated")
        {
            GameWorld.Wait(1f); // painted and saved by the owner
            var tc = TerrainComp.FindTerrainCompiler(spot);
            tc.m_nview.GetZDO().SetOwner(2000);
            tc.DoOperation(spot, new TerrainOp.Settings { m_paintType = TerrainModifier.PaintType.Cultivate });
        }
        if (where == "live print") GameWorld.Walk(player, x + 11f, 8f); // over the spot
        TrailMarks.Refresh();
        GameWorld.Wait(1f);

        if (where != "plain")
        {
            Assert.Empty(Marks(spot));
            return;
        }
        Assert.NotEmpty(Marks(spot));
        TrailConfig.Active.Value = false;
        GameWorld.Wait(1f);
        Assert.Empty(Marks());
    }
}
