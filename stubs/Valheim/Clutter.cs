// Stand-in for Valheim (the game): the clutter system that grows instanced grass in square patches
// around the camera, on cleared or uncleared ground as each clutter type asks, and regenerates the
// patches that ResetGrass touches.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Grass is rebuilt here from hashes, so nothing random is involved. While there is a main camera,
/// Update builds every missing patch whose centre lies within m_distance of the camera and over a
/// heightmap. ResetGrass destroys each patch whose square, widened by the radius, holds the centre
/// point, and the next Update builds it again. GenerateVegPatch makes m_amount tries for each
/// enabled, instanced clutter type. It keeps the tries whose paint mask suits m_onCleared or
/// m_onUncleared and puts their matrices into one InstanceRenderer object per type, so the same
/// patch over unchanged ground grows the same again.
/// </summary>
public class InstanceRenderer : MonoBehaviour
{
    public Mesh m_mesh;
    public Vector3 m_scale = Vector3.one;
    public int m_instanceCount;
    public Matrix4x4[] m_instances = new Matrix4x4[0];
}

public class ClutterSystem : MonoBehaviour
{
    public class Clutter
    {
        public string m_name = "";
        public bool m_enabled = true;
        /// <summary>A GameObject with an InstanceRenderer that carries the mesh and scale.</summary>
        public GameObject m_prefab;
        public bool m_instanced = true;
        public bool m_onUncleared = true;
        public bool m_onCleared;
        /// <summary>Instances tried per patch.</summary>
        public int m_amount = 100;
    }

    public class PatchData
    {
        public Vector3 center;
        public List<GameObject> m_objects = new List<GameObject>();
    }

    public static ClutterSystem instance;
    public float m_grassPatchSize = 10f;
    public float m_distance = 40f;
    public List<Clutter> m_clutter = new List<Clutter>();
    public Dictionary<Vector2Int, PatchData> m_patches = new Dictionary<Vector2Int, PatchData>();

    private void Awake() => instance = this;

    public Vector2Int GetVegPatch(Vector3 point)
        => new Vector2Int(Mathf.FloorToInt(point.x / m_grassPatchSize), Mathf.FloorToInt(point.z / m_grassPatchSize));

    private Vector3 PatchCenter(Vector2Int id)
        => new Vector3((id.x + 0.5f) * m_grassPatchSize, 0f, (id.y + 0.5f) * m_grassPatchSize);

    /// <summary>Grows the missing patches within draw distance of the camera.</summary>
    private void Update()
    {
        var camera = Utils.GetMainCamera();
        if (camera == null) return;
        var cam = camera.transform.position;
        var min = GetVegPatch(cam - new Vector3(m_distance, 0f, m_distance));
        var max = GetVegPatch(cam + new Vector3(m_distance, 0f, m_distance));
        for (int z = min.y; z <= max.y; z++)
            for (int x = min.x; x <= max.x; x++)
            {
                var id = new Vector2Int(x, z);
                var c = PatchCenter(id);
                if (m_patches.ContainsKey(id) || (c.x - cam.x) * (c.x - cam.x) + (c.z - cam.z) * (c.z - cam.z) > m_distance * m_distance) continue;
                if (Heightmap.FindHeightmap(c) == null) continue;
                m_patches[id] = GenerateVegPatch(id);
            }
    }

    /// <summary>Drops the patches that the circle touches; they grow again on the next Update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetGrass(Vector3 center, float radius)
    {
        float half = m_grassPatchSize / 2f + radius;
        foreach (var id in m_patches.Keys.ToList())
        {
            var c = PatchCenter(id);
            if (Mathf.Abs(c.x - center.x) > half || Mathf.Abs(c.z - center.z) > half) continue;
            foreach (var go in m_patches[id].m_objects) Destroy(go);
            m_patches.Remove(id);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private PatchData GenerateVegPatch(Vector2Int patchID)
    {
        var data = new PatchData { center = PatchCenter(patchID) };
        foreach (var clutter in m_clutter)
        {
            if (!clutter.m_enabled || !clutter.m_instanced || clutter.m_prefab == null) continue;
            var template = clutter.m_prefab.GetComponent<InstanceRenderer>();
            var matrices = new List<Matrix4x4>();
            for (int k = 0; k < clutter.m_amount; k++)
            {
                // Positions and turns from a hash of the patch and the index, so a patch grows
                // the same again.
                float x = data.center.x + (Hash(patchID, k, 1) - 0.5f) * m_grassPatchSize;
                float z = data.center.z + (Hash(patchID, k, 2) - 0.5f) * m_grassPatchSize;
                var pos = new Vector3(x, 0f, z);
                var hm = Heightmap.FindHeightmap(pos);
                if (hm == null) continue;
                var paint = hm.GetPaintMask(pos);
                bool cleared = paint.r > 0.5f || paint.g > 0.5f || paint.b > 0.5f;
                if (cleared ? !clutter.m_onCleared : !clutter.m_onUncleared) continue;
                pos.y = hm.HeightAt(pos);
                matrices.Add(Matrix4x4.TRS(pos, Quaternion.Euler(0f, Hash(patchID, k, 3) * 360f, 0f), template != null ? template.m_scale : Vector3.one));
            }
            var go = new GameObject(clutter.m_prefab.name + "(Clone)");
            var renderer = go.AddComponent<InstanceRenderer>();
            renderer.m_mesh = template != null ? template.m_mesh : null;
            renderer.m_scale = template != null ? template.m_scale : Vector3.one;
            renderer.m_instances = matrices.ToArray();
            renderer.m_instanceCount = matrices.Count;
            data.m_objects.Add(go);
        }
        return data;
    }

    private static float Hash(Vector2Int id, int k, int salt)
    {
        unchecked
        {
            uint h = (uint)(id.x * 73856093 ^ id.y * 19349663 ^ k * 83492791 ^ salt * 2654435761u);
            h ^= h >> 13;
            h *= 0x5BD1E995u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777216f;
        }
    }
}
