/*
 * Hooks terrain loading and editing. Each valid TerrainComp gets a TrailZone, and reset-paint
 * operations let that zone maintain trails around them. CheckLoad is skipped when a new revision
 * carries identical bytes. Load snapshots the height arrays before running and compares them
 * afterwards. If only paint changed, PaintOnlyNext makes the next Poke of that heightmap repaint
 * only. If in addition only the trail channel changed, to values matching the zone's grid, the
 * next ResetGrass is skipped and the changed indices go to GrassLayer. Both static flags are
 * one-shot handoffs.
 */
using System;
using System.Collections.Generic;
using Footpath.Game;
using HarmonyLib;
using UnityEngine;

namespace Footpath.Patches
{
    // Reset-paint operations that clear the ground also keep the trails around them.
    [HarmonyPatch(typeof(TerrainComp), "DoOperation")]
    internal static class OperationPatch
    {
        private static void Postfix(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier)
        {
            // Only Reset paint operations that clear paint reach the zone.
            if (modifier == null || !modifier.m_paintCleared
                || modifier.m_paintType != TerrainModifier.PaintType.Reset) return;
            TrailZone.Of(__instance)?.MaintainAround(pos, modifier);
        }
    }

    [HarmonyPatch(typeof(TerrainComp), "Awake")]
    internal static class TerrainCompAwakePatch
    {
        private static void Postfix(TerrainComp __instance)
        {
            // Requires a heightmap and a valid network view, and never adds a second TrailZone.
            if (__instance.m_hmap == null || __instance.m_nview == null || !__instance.m_nview.IsValid()) return;
            if (__instance.GetComponent<TrailZone>() == null) __instance.gameObject.AddComponent<TrailZone>();
        }
    }

    // A new data revision carrying the same bytes as last time needs no reload.
    [HarmonyPatch(typeof(TerrainComp), "CheckLoad")]
    internal static class TerrainCompCheckLoadPatch
    {
        /// <summary>
        /// Runs after CheckLoad returns or throws and clears SkipNext, so a skip requested during
        /// this load cannot apply to a ResetGrass call made later.
        /// </summary>
        private static void Finalizer() { ResetGrassPatch.SkipNext = false; }

        private static bool Prefix(TerrainComp __instance)
        {
            ZNetView nview = __instance.m_nview;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // An unchanged revision, or a missing ZDO, is left to the original method.
            if (zdo == null || zdo.DataRevision == __instance.m_lastDataRevision) return true;
            TrailZone zone = TrailZone.Of(__instance);
            if (zone == null) return true;
            byte[] data = zdo.GetByteArray(ZDOVars.s_TCData, null);
            // Identical bytes: the revision is recorded so it is not checked again, and returning
            // false skips the reload. Null data never counts as identical.
            if (data != null && SameBytes(data, zone.LastTcData))
            {
                __instance.m_lastDataRevision = zdo.DataRevision;
                return false;
            }
            // Stored before the original loads, so it becomes the reference for the next revision.
            zone.LastTcData = data;
            return true;
        }

        private static bool SameBytes(byte[] a, byte[] b)
        {
            // Reference equality also covers both arrays being null.
            if (a == b) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    // When a load changes nothing but paint, the heightmap is only repainted,
    // and when that paint is only our own trail channel the grass is updated
    // in place instead of being rebuilt.
    [HarmonyPatch(typeof(TerrainComp), "Load")]
    internal static class TerrainCompLoadPatch
    {
        // 1.5 and 0.5 steps of an 8-bit channel.
        private const float ChannelTolerance = 0.005882353f;
        private const float TrailTolerance = 0.0019607844f;

        /// <summary>
        /// Set by Postfix and consumed and cleared by the next Poke of this same heightmap.
        /// </summary>
        internal static Heightmap PaintOnlyNext;

        /// <summary>
        /// Snapshot buffers are reused between calls and only reallocated when a length differs.
        /// </summary>
        private static bool[] _modified = new bool[0];
        private static float[] _level = new float[0];
        private static float[] _smooth = new float[0];
        private static bool[] _paintModified = new bool[0];
        private static Color[] _paint = new Color[0];
        private static readonly List<int> Changed = new List<int>();

        private static void Prefix(TerrainComp __instance)
        {
            PaintOnlyNext = null;
            Copy(__instance.m_modifiedHeight, ref _modified);
            Copy(__instance.m_levelDelta, ref _level);
            Copy(__instance.m_smoothDelta, ref _smooth);
            // Paint is snapshotted only for terrain with a zone, because only those go on to the
            // paint comparison.
            if (TrailZone.Of(__instance) == null) return;
            Copy(__instance.m_modifiedPaint, ref _paintModified);
            Copy(__instance.m_paintMask, ref _paint);
        }

        private static void Postfix(TerrainComp __instance, bool __result)
        {
            if (!__result) return;
            // Any change to height, level or smoothing leaves the normal full reload in place.
            if (!Same(__instance.m_modifiedHeight, _modified) || !Same(__instance.m_levelDelta, _level)
                || !Same(__instance.m_smoothDelta, _smooth)) return;
            PaintOnlyNext = __instance.m_hmap;
            TrailZone zone = TrailZone.Of(__instance);
            // A paint mask of a different length cannot be compared index by index.
            if (zone == null || _paint.Length != __instance.m_paintMask.Length) return;
            // Runs before OnlyModPaint, which compares against zone.Grid.Painted.
            zone.ReloadCells();
            if (!OnlyModPaint(__instance, zone)) return;
            ResetGrassPatch.SkipNext = true;
            // GrassLayer is notified only when some index actually changed.
            if (Changed.Count > 0) GrassLayer.OnPaintChanged(zone, Changed);
        }

        private static bool OnlyModPaint(TerrainComp tc, TrailZone zone)
        {
            Changed.Clear();
            // The paint mask is m_width+1 samples wide. For example, with width 65, index 130 maps
            // to (0, 2).
            int width = tc.m_width + 1;
            Color[] paint = tc.m_paintMask;
            bool[] modified = tc.m_modifiedPaint;
            for (int i = 0; i < paint.Length; i++)
            {
                bool wasModified = _paintModified[i];
                if (!modified[i])
                {
                    // An entry that stopped being modified is a change other than trail paint.
                    if (wasModified) return false;
                    continue;
                }
                // A newly modified entry is compared against the heightmap's base paint.
                Color before = wasModified ? _paint[i] : tc.m_hmap.GetPaintMask(i % width, i / width);
                Color now = paint[i];
                if (wasModified && now == before) continue;
                // A change of more than 1.5 steps in green, blue or alpha is someone else's paint.
                if (Mathf.Abs(now.g - before.g) > ChannelTolerance || Mathf.Abs(now.b - before.b) > ChannelTolerance
                    || Mathf.Abs(now.a - before.a) > ChannelTolerance) return false;
                // Red within half a step counts as unchanged.
                if (Mathf.Abs(now.r - before.r) <= TrailTolerance) continue;
                // A changed red value must match the zone's painted byte within 1.5 steps. For
                // example, Painted 128 is about 0.502, so 0.5 passes.
                if (Mathf.Abs(now.r - zone.Grid.Painted[i] / 255f) > ChannelTolerance) return false;
                Changed.Add(i);
            }
            return true;
        }

        private static void Copy<T>(T[] source, ref T[] target)
        {
            // A null source becomes an empty array, so later comparisons never meet a null b.
            if (source == null) { target = new T[0]; return; }
            if (target.Length != source.Length) target = new T[source.Length];
            Array.Copy(source, target, source.Length);
        }

        private static bool Same(bool[] a, bool[] b)
        {
            // A null array after the load always counts as different.
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static bool Same(float[] a, float[] b)
        {
            if (a == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(Heightmap), "Poke")]
    internal static class HeightmapPokePatch
    {
        private static void Prefix(Heightmap __instance, ref bool paintOnly)
        {
            // Only the heightmap recorded by Load is affected, and the flag is cleared so only one
            // Poke is turned into a paint-only update.
            if (TerrainCompLoadPatch.PaintOnlyNext == null || TerrainCompLoadPatch.PaintOnlyNext != __instance) return;
            paintOnly = true;
            TerrainCompLoadPatch.PaintOnlyNext = null;
        }
    }
}
