/*
 * After each footstep RPC the step point is passed to TrailPrints. Prepare returning false stops
 * Harmony from applying the patch when there is no graphics device.
 */
using Footpath.Game;
using HarmonyLib;
using UnityEngine;

namespace Footpath.Patches
{
    [HarmonyPatch(typeof(FootStep), "RPC_Step")]
    internal static class FootStepPatch
    {
        private static bool Prepare()
        {
            return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
        }

        private static void Postfix(FootStep __instance, int effectIndex, Vector3 point)
        {
            TrailPrints.OnStep(__instance, effectIndex, point);
        }
    }
}
