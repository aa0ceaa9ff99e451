/*
 * Writes wear values into a terrain compiler's paint mask, marks those vertices modified, records
 * the operation, saves, and pokes the heightmap.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Footpath.Game
{
    internal static class TerrainPainter
    {
        // Writes the wear into the red channel of the compiler's paint mask.
        public static void Apply(TerrainComp tc, IReadOnlyList<(int Index, float Wear)> cells, Vector3 center, float radius)
        {
            // Vertices per row; an index splits into x = index % verts and z = index / verts, so
            // with m_width 4, index 12 reads vertex (2,2).
            int verts = tc.m_width + 1;
            foreach (var (index, wear) in cells)
            {
                var paint = tc.m_modifiedPaint[index] ? tc.m_paintMask[index] : tc.m_hmap.GetPaintMask(index % verts, index / verts);
                paint.r = wear;
                tc.m_paintMask[index] = paint;
                tc.m_modifiedPaint[index] = true;
            }

            tc.m_operations++;
            tc.m_lastOpPoint = center;
            tc.m_lastOpRadius = radius;
            tc.Save(false);
            tc.m_hmap.Poke(1, true);
        }
    }
}
