// Stand-in for Valheim (the game): flat terrain zones of 64 m loaded around the player, each a
// Heightmap with heights, base paint (alpha marks lava), a biome and a collider; the terrain
// compiler that saves its height and paint arrays into the ZDO and loads them back; and the world
// rules the project asks about (the Deep North, water, wards, no-build locations, days).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    public float[] m_heights;
    public Color[] m_paint;
    /// <summary>What the last Poke asked for, as the renderer would see it.</summary>
    public int m_pokes;
    public bool m_lastPokePaintOnly;

    private void Awake()
    {
        int n = (m_width + 1) * (m_width + 1);
        m_heights = Enumerable.Repeat(ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f, n).ToArray();
        m_paint = new Color[n];
        m_biome = WorldGenerator.s_biomeAt(transform.position.x, transform.position.z);
        gameObject.AddComponent<HeightmapCollider>();
        s_heightmaps.Add(this);
    }

    private void OnDestroy() => s_heightmaps.Remove(this);

    public static Heightmap FindHeightmap(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        foreach (var hm in s_heightmaps)
        {
            var z = ZoneSystem.GetZone(hm.transform.position);
            if (z.x == zone.x && z.y == zone.y) return hm;
        }
        return null;
    }

    public static Biome FindBiome(Vector3 point)
    {
        var hm = FindHeightmap(point);
        return hm != null ? hm.m_biome : Biome.None;
    }

    /// <summary>
    /// The point, ocean level and water flag are all ignored here: the whole heightmap answers with
    /// the one biome it got on Awake. The game's Heightmap instead picks a biome per point from its
    /// corner biomes.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public bool IsLava(Vector3 point, float lavaValue = 0.6f) => GetPaintMask(point).a > lavaValue;

    /// <summary>The base paint of a vertex, before any terrain compiler's changes.</summary>
    public Color GetPaintMask(int x, int y) => m_paint[y * (m_width + 1) + x];

    /// <summary>The paint at a world point as drawn: the compiler's paint where it changed any.</summary>
    public Color GetPaintMask(Vector3 point)
    {
        WorldToVertexMask(point, out int x, out int y);
        int i = y * (m_width + 1) + x;
        var tc = TerrainComp.FindTerrainCompiler(point);
        return tc != null && tc.m_modifiedPaint[i] ? tc.m_paintMask[i] : m_paint[i];
    }

    public void WorldToVertexMask(Vector3 worldPos, out int x, out int y)
    {
        var local = worldPos - transform.position;
        x = Mathf.Clamp(Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2, 0, m_width);
        y = Mathf.Clamp(Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2, 0, m_width);
    }

    public float GetHeight(int x, int y) => m_heights[y * (m_width + 1) + x];

    /// <summary>The terrain height under a world point, interpolated between vertices.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        height = 0f;
        var hm = FindHeightmap(worldPos);
        if (hm == null) return false;
        height = hm.HeightAt(worldPos);
        return true;
    }

    internal float HeightAt(Vector3 worldPos)
    {
        var local = worldPos - transform.position;
        float fx = Mathf.Clamp(local.x / m_scale + m_width / 2, 0f, m_width), fz = Mathf.Clamp(local.z / m_scale + m_width / 2, 0f, m_width);
        int x0 = Mathf.Min((int)fx, m_width - 1), z0 = Mathf.Min((int)fz, m_width - 1);
        float tx = fx - x0, tz = fz - z0;
        float a = GetHeight(x0, z0) + (GetHeight(x0 + 1, z0) - GetHeight(x0, z0)) * tx;
        float b = GetHeight(x0, z0 + 1) + (GetHeight(x0 + 1, z0 + 1) - GetHeight(x0, z0 + 1)) * tx;
        return transform.position.y + a + (b - a) * tz;
    }

    /// <summary>Asks for the mesh (or only the paint) to be rebuilt after a delay.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Poke(int delay, bool paintOnly)
    {
        // The stub only counts the request and keeps paintOnly for tests to read, and ignores the
        // delay. No mesh or paint is rebuilt, unlike the game, which regenerates the heightmap.
        m_pokes++;
        m_lastPokePaintOnly = paintOnly;
    }

    public TerrainComp GetAndCreateTerrainCompiler()
    {
        var tc = TerrainComp.FindTerrainCompiler(transform.position);
        if (tc != null) return tc;
        // A zone that had a compiler before gets its ZDO back, as the game keeps ZDOs per zone.
        var zone = ZoneSystem.GetZone(transform.position);
        if (!TerrainComp.s_zdos.TryGetValue((zone.x, zone.y), out var zdo))
            TerrainComp.s_zdos[(zone.x, zone.y)] = zdo = new ZDO(ZDOMan.GetSessionID());
        var go = new GameObject("_TerrainCompiler");
        go.transform.position = transform.position;
        ZNetView.m_initZDO = zdo;
        go.AddComponent<ZNetView>();
        return go.AddComponent<TerrainComp>();
    }
}

/// <summary>The heightmap's mesh collider: answers downward rays with the terrain under them.</summary>
public class HeightmapCollider : Collider
{
    public override bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        var hm = GetComponent<Heightmap>();
        // A ray can hit only if it points almost straight down and starts in this heightmap's own
        // zone. A Unity mesh collider answers rays from any direction.
        if (ray.direction.y > -0.999f || hm == null || Heightmap.FindHeightmap(ray.origin) != hm) return false;
        float h = hm.HeightAt(ray.origin);
        float distance = ray.origin.y - h;
        if (distance < 0f || distance > maxDistance) return false;
        // The normal from the slope across one metre each way.
        float dx = hm.HeightAt(ray.origin + Vector3.right * 0.5f) - hm.HeightAt(ray.origin - Vector3.right * 0.5f);
        float dz = hm.HeightAt(ray.origin + Vector3.forward * 0.5f) - hm.HeightAt(ray.origin - Vector3.forward * 0.5f);
        hitInfo = new RaycastHit { point = new Vector3(ray.origin.x, h, ray.origin.z), normal = new Vector3(-dx, 1f, -dz).normalized, distance = distance, collider = this };
        return true;
    }
}

public class TerrainModifier
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset }
}

public class TerrainOp
{
    public class Settings
    {
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public bool m_halfOffset;
    }
}

public class TerrainComp : MonoBehaviour
{
    internal static readonly Dictionary<(int, int), ZDO> s_zdos = new Dictionary<(int, int), ZDO>();
    private static readonly List<TerrainComp> s_instances = new List<TerrainComp>();

    public int m_width;
    public Heightmap m_hmap;
    public ZNetView m_nview;
    public bool m_initialized;
    public uint m_lastDataRevision = uint.MaxValue;
    public int m_operations;
    public Vector3 m_lastOpPoint;
    public float m_lastOpRadius;
    public bool[] m_modifiedHeight;
    public float[] m_levelDelta;
    public float[] m_smoothDelta;
    public bool[] m_modifiedPaint;
    public Color[] m_paintMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_hmap = Heightmap.FindHeightmap(transform.position);
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_modifiedHeight = new bool[n];
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedPaint = new bool[n];
        m_paintMask = new Color[n];
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Update()
    {
        CheckLoad();
        m_initialized = true;
    }

    public static TerrainComp FindTerrainCompiler(Vector3 point)
    {
        var zone = ZoneSystem.GetZone(point);
        return s_instances.FirstOrDefault(tc => { var z = ZoneSystem.GetZone(tc.transform.position); return z.x == zone.x && z.y == zone.y; });
    }

    /// <summary>Loads the ZDO's terrain data whenever its revision moved on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckLoad()
    {
        var zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastDataRevision) return;
        m_lastDataRevision = zdo.DataRevision;
        if (!Load()) return;
        m_hmap.Poke(0, false);
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(m_lastOpPoint, m_lastOpRadius);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData, null);
        if (data == null) return false;
        var pkg = new ZPackage(data);
        m_operations = pkg.ReadInt();
        m_lastOpPoint = pkg.ReadVector3();
        m_lastOpRadius = pkg.ReadSingle();
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            m_modifiedHeight[i] = pkg.ReadBool();
            m_levelDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
            m_smoothDelta[i] = m_modifiedHeight[i] ? pkg.ReadSingle() : 0f;
            m_modifiedPaint[i] = pkg.ReadBool();
            m_paintMask[i] = m_modifiedPaint[i] ? new Color(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle()) : Color.clear;
        }
        return true;
    }

    /// <summary>
    /// Writes the arrays into the ZDO. Unless asked to reload, the new revision counts as loaded,
    /// since these arrays are what it holds.
    /// </summary>
    public void Save(bool reload)
    {
        var pkg = new ZPackage();
        pkg.Write(m_operations);
        pkg.Write(m_lastOpPoint);
        pkg.Write(m_lastOpRadius);
        for (int i = 0; i < m_modifiedHeight.Length; i++)
        {
            pkg.Write(m_modifiedHeight[i]);
            if (m_modifiedHeight[i]) { pkg.Write(m_levelDelta[i]); pkg.Write(m_smoothDelta[i]); }
            pkg.Write(m_modifiedPaint[i]);
            if (m_modifiedPaint[i]) { var c = m_paintMask[i]; pkg.Write(c.r); pkg.Write(c.g); pkg.Write(c.b); pkg.Write(c.a); }
        }
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_TCData, pkg.GetArray());
        if (!reload) m_lastDataRevision = zdo.DataRevision;
    }

    /// <summary>Applies a terrain operation's paint: dirt, cultivated, paved, or back to the base paint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        // Only the paint part of a terrain operation exists here. The game's TerrainComp also
        // levels, raises and smooths heights, which this stub's Settings cannot ask for.
        if (modifier.m_paintCleared)
        {
            m_hmap.WorldToVertexMask(pos, out int cx, out int cz);
            float radius = modifier.m_paintRadius / m_hmap.m_scale;
            for (int z = 0; z <= m_width; z++)
                for (int x = 0; x <= m_width; x++)
                {
                    if ((x - cx) * (x - cx) + (z - cz) * (z - cz) >= radius * radius) continue;
                    if (modifier.m_paintHeightCheck && m_hmap.GetHeight(x, z) > pos.y - transform.position.y) continue;
                    int i = z * (m_width + 1) + x;
                    var basePaint = m_hmap.GetPaintMask(x, z);
                    switch (modifier.m_paintType)
                    {
                        case TerrainModifier.PaintType.Dirt: Paint(i, new Color(1f, 0f, 0f, basePaint.a)); break;
                        case TerrainModifier.PaintType.Cultivate: Paint(i, new Color(0f, 1f, 0f, basePaint.a)); break;
                        case TerrainModifier.PaintType.Paved: Paint(i, new Color(0f, 0f, 1f, basePaint.a)); break;
                        default: m_modifiedPaint[i] = false; m_paintMask[i] = Color.clear; break;
                    }
                }
        }
        m_operations++;
        m_lastOpPoint = pos;
        m_lastOpRadius = modifier.m_paintRadius;
        Save(false);
        m_hmap.Poke(0, false);
        if (ClutterSystem.instance != null) ClutterSystem.instance.ResetGrass(pos, modifier.m_paintRadius);
    }

    private void Paint(int i, Color c)
    {
        m_modifiedPaint[i] = true;
        m_paintMask[i] = c;
    }
}

public class WorldGenerator
{
    /// <summary>Where the Deep North begins, as a world z; settable so a host can bring it near.</summary>
    public static float s_deepNorthZ = 8000f;
    /// <summary>The biome a zone gets when it loads.</summary>
    public static Func<float, float, Heightmap.Biome> s_biomeAt = (x, z) => Heightmap.Biome.Meadows;

    public static bool IsDeepnorth(float x, float y) => y > s_deepNorthZ;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public int m_solidRayMask = 1 << 11;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f;
    /// <summary>Zones loaded around the player on each side of its own.</summary>
    public int m_activeArea = 1;

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    private void Update()
    {
        if (Player.m_localPlayer != null) LoadAround(Player.m_localPlayer.transform.position);
    }

    public void LoadAround(Vector3 point)
    {
        var centre = GetZone(point);
        for (int z = centre.y - m_activeArea; z <= centre.y + m_activeArea; z++)
            for (int x = centre.x - m_activeArea; x <= centre.x + m_activeArea; x++)
            {
                var pos = new Vector3(x * 64f, 0f, z * 64f);
                if (Heightmap.FindHeightmap(pos) != null) continue;
                var go = new GameObject($"Terrain {x},{z}");
                go.transform.position = pos;
                go.AddComponent<Heightmap>();
            }
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    private void Awake() => instance = this;
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
}

public enum LiquidType { Water, Tar, All = 10 }

public class Floating
{
    /// <summary>
    /// The stub returns one fixed level everywhere and ignores waveFactor and type. The game
    /// samples the liquid surface, waves included, at the point.
    /// </summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
        => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

/// <summary>A ward: inside its radius only permitted players may build or wear the ground.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_permitted;

    private void Awake() => s_allAreas.Add(this);
    private void OnDestroy() => s_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // Access rests only on each ward's m_permitted flag, and flash and wardCheck are ignored.
        // The game checks the local player against the ward's permitted list and can flash the
        // ward.
        foreach (var area in s_allAreas)
            if (area.isActiveAndEnabled && !area.m_permitted && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
                return false;
        return true;
    }
}

public class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);
    private void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
        => s_allLocations.Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) <= l.m_exteriorRadius);
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
}
