/*
 * ResetGrassPatch swallows exactly one ResetGrass call each time SkipNext is set. VegPatchPatch
 * passes every newly generated vegetation patch to GrassLayer and is applied only when a graphics
 * device exists.
 */
using Footpath.Game;
using HarmonyLib;
using UnityEngine;

namespace Footpath.Patches
{
    [HarmonyPatch(typeof(ClutterSystem), "ResetGrass")]
    internal static class ResetGrassPatch
    {
        internal static bool SkipNext;

        private static bool Prefix()
        {
            if (!SkipNext) return true;
            // Cleared before skipping, so one request suppresses a single call.
            SkipNext = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ClutterSystem), "GenerateVegPatch")]
    internal static class VegPatchPatch
    {
        private static bool Prepare()
        {
            return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        private static void Postfix(Vector2Int patchID, ClutterSystem.PatchData __result)
        {
            GrassLayer.OnPatchBuilt(patchID, __result);
        }
    }
}
