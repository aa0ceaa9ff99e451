/*
 * The trail jobs, through the plug-in as the loader puts it up, on the stand-in world:
 * the player walks, the collector sends the steps to the zone's owner, which credits, decays,
 * paints and saves them; a client that does not own the zone predicts and reloads.
 */
using System.Collections.Generic;
using Footpath.Core;
using Footpath.Game;
using Footpath.Integration;
using UnityEngine;

public class TrailTests
{
    private const float Day = 1800f;
    private Player _player;
    private TerrainComp _tc;

    // The player at (10, 0) in zone (0, 0), which already has its terrain compiler unless asked
    // not to, as a zone where the ground was ever edited.
    private void Start(bool enabled = true, bool compiler = true, float x = 10f, float z = 0f)
    {
        _player = Harness.Load(enabled, x: x, z: z);
        if (compiler) _tc = Heightmap.FindHeightmap(Vector3.zero).GetAndCreateTerrainCompiler();
    }

    private ZDO Zdo => _tc.m_nview.GetZDO();
    private TrailZone Zone => TrailZone.Of(_tc);
    private static float Wear(float x, float z) => TrailZone.WearAt(Cell.FromWorld(x, z));
    private static int I(int x, int z) => (z + 32) * 65 + x + 32; // a cell of zone (0, 0)

    // Walks between x 10 and 16 at z 0, there and back in turn, and waits for the last send.
    private void Tread(int times)
    {
        for (int k = 0; k < times; k++) GameWorld.Walk(_player, _player.transform.position.x < 13f ? 16f : 10f, 0f);
        GameWorld.Wait(2.1f);
    }

    private void Operate(float x, TerrainModifier.PaintType type, float radius)
        => _tc.DoOperation(new Vector3(x, 32f, 0f), new TerrainOp.Settings { m_paintType = type, m_paintRadius = radius });

    // 30 m across the border of zones 0 and 1: both zones are created, and their owner (this
    // client) credits the path at full weight and one cell either side at half, nothing beyond.
    [Fact]
    public void WalkingAcrossAZoneBorderWearsBothZones()
    {
        Start(compiler: false, x: 17f);
        GameWorld.Walk(_player, 47f, 0f);
        GameWorld.Wait(14f);

        foreach (float x in new[] { 20f, 44f })
        {
            Assert.Equal(0.25f, Wear(x, 0f), 2);
            Assert.Equal(0.125f, Wear(x, 1f), 2);
            Assert.Equal(0f, Wear(x, 2f));
        }
        Assert.True(TrailZone.Find(0, 0).IsOwner && TrailZone.Find(1, 0).IsOwner);
    }

    // Riding, the player is attached and the mount wears, two cells either side for a
    // radius of 1.5.
    [Fact]
    public void RiddenMountWearsAWiderStrip()
    {
        Start();
        var mount = GameWorld.SpawnMount(10f, 0f, 1.5f, _player).GetCharacter();
        GameWorld.Walk(mount, 16f, 0f);
        GameWorld.Wait(2.1f);

        Assert.Equal(0.125f, Wear(14f, 2f), 2);
        Assert.Equal(0f, Wear(14f, 3f));
    }

    // The wheels of a cart pulled along x roll at z = ±0.8; they wear only on the client that
    // owns the cart.
    [Theory]
    [InlineData(1000L, true)]
    [InlineData(2000L, false)]
    public void CartWheelsWearOnlyOnTheCartOwnersClient(long cartOwner, bool worn)
    {
        Start();
        _player.transform.forward = Vector3.right;
        GameWorld.SpawnCart(_player, cartOwner);
        GameWorld.Walk(_player, 16f, 0f);
        GameWorld.Wait(2.1f);

        Assert.Equal(worn, Wear(9f, 1f) > 0f); // behind the player's start, only wheels pass
    }

    // Steps are refused where trails may not wear in.
    [Theory]
    [InlineData("mountain")]
    [InlineData("deep north")]
    [InlineData("lava")]
    [InlineData("ward")]
    [InlineData("no build")]
    public void NothingIsWornOnRefusedGround(string ground)
    {
        Start();
        var hm = Heightmap.FindHeightmap(Vector3.zero);
        var spot = new GameObject("Spot");
        spot.transform.position = _player.transform.position;
        if (ground == "mountain") hm.m_biome = Heightmap.Biome.Mountain;
        if (ground == "deep north") WorldGenerator.s_deepNorthZ = -100f;
        if (ground == "lava") for (int i = 0; i < hm.m_paint.Length; i++) hm.m_paint[i] = new Color(0f, 0f, 0f, 1f);
        if (ground == "ward") spot.AddComponent<PrivateArea>();
        if (ground == "no build") spot.AddComponent<Location>();

        GameWorld.Walk(_player, 13f, 0f);
        GameWorld.Wait(2.1f);
        Assert.False(Zone.HasAnyWear());
    }

    // Steps in a zone without a compiler are buffered; 10 s after the zone is ready this client
    // creates it, 3 s later when a peer with a lower id stands in it; then the buffer goes out.
    [Theory]
    [InlineData(0L, 10f)]
    [InlineData(500L, 13f)]
    public void FirstStepsCreateTheZoneAfterTheRankedWait(long peer, float wait)
    {
        Start(compiler: false);
        if (peer != 0) GameWorld.SpawnPlayer(12f, 3f, peer);
        float start = Time.time;
        GameWorld.Walk(_player, 13f, 0f);
        while (TrailZone.Find(0, 0) == null && Time.time < start + 20f) PlayerLoop.Step(1f / 30f);

        Assert.InRange(Time.time - start, wait, wait + 2.1f);
        Assert.NotNull(TerrainComp.FindTerrainCompiler(Vector3.zero));
        GameWorld.Wait(2.1f);
        Assert.Equal(0.25f, Wear(11f, 0f), 2);
    }

    // A ride buffers more cells than one packet holds before the zone exists; all of them
    // arrive once it is created, the ride's end as well as its start.
    [Fact]
    public void StepsBufferedPastOnePacketAllArrive()
    {
        Start(compiler: false, x: -20f);
        var mount = GameWorld.SpawnMount(-20f, 0f, 1.6f, _player).GetCharacter();
        mount.m_walkSpeed = 4f;
        GameWorld.Walk(mount, 20f, 0f);
        GameWorld.Wait(14f);

        Assert.Equal(0.25f, Wear(-19f, 0f), 2);
        Assert.Equal(0.25f, Wear(19f, 0f), 2);
    }

    // The owner saves the grid on the compiler's ZDO; a new TrailZone on that ZDO reads it back.
    [Fact]
    public void SavedGridIsReadBackByANewTrailZone()
    {
        Start();
        Tread(1);
        GameWorld.Wait(5f); // the next paint pass saves
        var zone = Zone;
        Assert.Equal(2, Zdo.GetInt(TrailKeys.Ver));
        Assert.True(Zdo.GetLong(TrailKeys.Time) > 0L);

        UnityEngine.Object.Destroy(_tc.gameObject);
        Assert.Null(TrailZone.Find(0, 0));
        _tc = Heightmap.FindHeightmap(Vector3.zero).GetAndCreateTerrainCompiler();
        Assert.NotSame(zone, Zone);
        Assert.Equal(0.25f, Wear(13f, 0f), 2);
        Assert.Equal(0.125f, Wear(13f, -1f), 2);
    }

    // A client that does not own the zone predicts its own steps (the RPC leaves for the
    // owner), and the owner's grid replaces the prediction once the ZDO's revision moves.
    [Fact]
    public void NonOwnerPredictsUntilTheOwnersGridArrives()
    {
        Start();
        Zdo.SetOwner(2000);
        Tread(1);
        Assert.Equal(0.25f, Wear(13f, 0f), 2);
        Assert.Null(Zdo.GetByteArray(TrailKeys.Cells));

        var owners = new CellGrid();
        owners.SetWear(I(20, 0), 0.6f);
        Zdo.Set(TrailKeys.Cells, owners.Serialize());
        GameWorld.Wait(0.1f);
        Assert.Equal(0f, Wear(13f, 0f));
        Assert.Equal(0.6f, Wear(20f, 0f), 3);
    }

    // Three walks make 0.58; walked again 5 and 10 days later, the path is counted on three
    // days and keeps 0.4 after 100 days, while the cells beside it (0.33, never over 0.5) fade out.
    [Fact]
    public void DaysDecayWearButThreeWalkedDaysMakeAPath()
    {
        Start();
        Tread(3);
        Assert.Equal(1, Zone.Grid.DayCount(I(13, 0)));
        for (int k = 0; k < 2; k++)
        {
            GameWorld.Skip(5 * Day);
            Tread(1);
        }
        Assert.True(Zone.Grid.Has(I(13, 0), CellFlags.WasPath));
        Assert.True(Wear(13f, 1f) > 0.3f);

        GameWorld.Skip(100 * Day);
        GameWorld.Wait(5.1f); // a paint pass decays
        Assert.Equal(0.4f, Wear(13f, 0f), 3);
        Assert.Equal(0f, Wear(13f, 1f));
    }

    // Two walks give the path 0.44 and its sides 0.23. The paint pass writes red for 0.3 and
    // more only; dirt from a hoe stays as the floor and is not painted over; a cultivated cell
    // loses its record.
    [Fact]
    public void OwnerPaintsWornCellsKeepsForeignPaintAndClearsCultivated()
    {
        Start();
        Tread(2);
        Operate(12f, TerrainModifier.PaintType.Dirt, 0.5f);
        Operate(14f, TerrainModifier.PaintType.Cultivate, 0.5f);
        GameWorld.Wait(5f);

        var grid = Zone.Grid;
        Assert.Equal(0.44f, _tc.m_paintMask[I(15, 0)].r, 2);
        Assert.False(_tc.m_modifiedPaint[I(15, 1)]);
        Assert.Equal(1f, _tc.m_paintMask[I(12, 0)].r);
        Assert.Equal(255, grid.Floor[I(12, 0)]);
        Assert.Equal(0.44f, Wear(12f, 0f), 2);
        Assert.Equal(0f, Wear(14f, 0f));
        Assert.Equal(0, grid.Painted[I(14, 0)] + grid.Flags[I(14, 0)]);
        Assert.Equal(1f, _tc.m_paintMask[I(14, 0)].g);
    }

    // Replanting (Reset paint that clears) over the painted trail clears its wear and marks the
    // cells Maintained; walked on again, they earn nothing while the rest of the path grows.
    [Fact]
    public void ReplantingClearsTheTrailAndItEarnsNoMore()
    {
        Start();
        Tread(2);
        GameWorld.Wait(5f);
        Assert.True(_tc.m_modifiedPaint[I(13, 0)]);

        Operate(13f, TerrainModifier.PaintType.Reset, 2f);
        Assert.Equal(0f, Wear(13f, 0f));
        Assert.True(Zone.Grid.Has(I(13, 0), CellFlags.Maintained));

        Tread(2);
        GameWorld.Wait(5f);
        Assert.Equal(0f, Wear(13f, 0f));
        Assert.False(_tc.m_modifiedPaint[I(13, 0)]);
        Assert.True(Wear(15f, 0f) > 0.5f);
    }

    private static Matrix4x4[] Blades(Vector3 at) => UnityEngine.Object.FindObjectsOfType<InstanceRenderer>()
        .SelectMany(r => r.m_instances.Take(r.m_instanceCount))
        .Where(m => Mathf.Abs(m.m03 - at.x) < 1.5f && Mathf.Abs(m.m23 - at.z) < 1.5f).ToArray();

    // A terrain reload on a client that does not own the zone. The owner's writes are replayed
    // from the bytes this client wrote while it owned the zone: T1 with a trail at a, T2 with one
    // more at b.
    // Back to T1 drops paint at b (not ours): a paint-only Poke, but the grass at a is regrown.
    // T2 changes only the trail channel, as the grid says: the grass stays and GrassLayer hides
    // the blades on the now cleared cells at b. T2 again with a new revision is not reloaded.
    [Fact]
    public void NonOwnerReloadsOnlyWhatTheTerrainChanged()
    {
        Start(x: -20f, z: -20f);
        GameWorld.Wait(0.1f);
        var hm = _tc.m_hmap;
        var clutter = ClutterSystem.instance;
        Vector3 a = new Vector3(-15f, 0f, -15f), b = new Vector3(25f, 0f, 25f);
        TrailZone.DebugSetWear(a, 0.4f, 1);
        GameWorld.Wait(0.1f);
        var cells1 = Zdo.GetByteArray(TrailKeys.Cells);
        var t1 = Zdo.GetByteArray(ZDOVars.s_TCData);
        TrailZone.DebugSetWear(b, 0.8f, 2);
        GameWorld.Wait(0.1f);
        var cells2 = Zdo.GetByteArray(TrailKeys.Cells);
        var t2 = Zdo.GetByteArray(ZDOVars.s_TCData);

        Zdo.SetOwner(2000);
        var grassA = clutter.m_patches[clutter.GetVegPatch(a)];
        int pokes = hm.m_pokes;
        Zdo.Set(TrailKeys.Cells, cells1);
        Zdo.Set(ZDOVars.s_TCData, t1);
        GameWorld.Wait(0.1f);
        Assert.Equal((pokes + 1, true), (hm.m_pokes, hm.m_lastPokePaintOnly));
        Assert.NotSame(grassA, clutter.m_patches[clutter.GetVegPatch(a)]);
        Assert.False(_tc.m_modifiedPaint[I(25, 25)]);

        _player.transform.position = new Vector3(20f, 32f, 20f);
        GameWorld.Wait(0.1f);
        var grassB = clutter.m_patches[clutter.GetVegPatch(b)];
        Assert.NotEmpty(Blades(b));
        hm.m_lastPokePaintOnly = false;
        Zdo.Set(TrailKeys.Cells, cells2);
        Zdo.Set(ZDOVars.s_TCData, t2);
        GameWorld.Wait(2.5f);
        Assert.Equal((pokes + 2, true), (hm.m_pokes, hm.m_lastPokePaintOnly));
        Assert.Same(grassB, clutter.m_patches[clutter.GetVegPatch(b)]);
        Assert.Equal(0.8f, _tc.m_paintMask[I(25, 25)].r, 2);
        Assert.Contains(Blades(b), m => ((Vector3)m.GetColumn(1)).magnitude < 0.05f);

        Zdo.Set(ZDOVars.s_TCData, (byte[])t2.Clone());
        GameWorld.Wait(0.1f);
        Assert.Equal(pokes + 2, hm.m_pokes);
        Assert.Equal(Zdo.DataRevision, _tc.m_lastDataRevision);
    }

    // With Enabled = false in the .cfg, neither walking nor steps sent by the RPC wear anything,
    // on the owner's client nor as a prediction on another; an existing trail is neither painted
    // nor decayed.
    [Fact]
    public void DisabledWearsAndPaintsNothing()
    {
        Start(enabled: false);
        GameWorld.Wait(0.1f);
        TrailZone.DebugSetWear(new Vector3(10f, 0f, 0f), 0.8f, 1);
        Tread(1);
        Zone.SendSteps(new List<(int, float)> { (I(14, 0), 1f) }); // as another peer's arrive
        GameWorld.Skip(20 * Day);
        GameWorld.Wait(5f);
        Assert.Equal(0f, Wear(14f, 0f));
        Assert.Equal(0.8f, Wear(10f, 0f));
        Assert.DoesNotContain(true, _tc.m_modifiedPaint);
        Assert.Null(Zdo.GetByteArray(ZDOVars.s_TCData));

        Zdo.SetOwner(2000);
        Tread(1);
        Assert.Equal(0f, Wear(14f, 0f));
    }
}
