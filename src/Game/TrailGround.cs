using UnityEngine;

namespace Footpath.Game
{
    internal static class TrailGround
    {
        // Where a trail may wear in: never in the Deep North, never in the mountains,
        // never on lava, and optionally not on cultivated or paved ground.
        public static bool Allows(Vector3 pos, bool checkPaint)
        {
            // The cheapest test comes first, and a missing heightmap also refuses.
            if (WorldGenerator.IsDeepnorth(pos.x, pos.z)) return false;
            var hm = Heightmap.FindHeightmap(pos);
            if (hm == null) return false;
            if (hm.GetBiome(pos, 0.02f, false) == Heightmap.Biome.Mountain) return false;
            if (hm.IsLava(pos, 0.6f)) return false;
            if (!checkPaint) return true;
            // The paint is read only when asked. A value of exactly 0.5 still passes.
            var paint = hm.GetPaintMask(pos);
            // never on cultivated or paved spots
            return paint.g <= 0.5f && paint.b <= 0.5f;
        }
    }
}
