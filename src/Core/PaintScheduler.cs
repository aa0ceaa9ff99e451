/*
 * Batches dirty terrain paint into jobs. MinInterval spaces writes by a byte budget, with a lower
 * bound, and PickJob gathers the dirty nodes near the first one into a single circle given by a
 * centre and radius.
 */
using System;
using System.Collections.Generic;

namespace Footpath.Core
{
    // Decides when a batch of dirty paint is worth sending, and what goes in it.
    // Pure: testable without the game.
    public static class PaintScheduler
    {
        // A floor, not the whole interval.
        public const double BaseIntervalSec = 5.0;
        /// <summary>
        /// Example: a 20 480-byte write needs 10 s, while a 4 096-byte write needs only 2 s and is
        /// raised to the 5 s floor.
        /// </summary>
        public const double BytesPerSec = 2.0 * 1024.0;

        // Wear-only batches wait for a full-size write.
        public const double WearOnlyInterval = 1.0 * 60.0;

        /// <summary>
        /// The limit is measured from the first dirty node, so one job may span up to 20 units
        /// across.
        /// </summary>
        public const float MaxJobRadius = 10f;

        // The interval a write of this size needs under the byte budget, and never less than the floor.
        public static double MinInterval(int tcDataBytes) => Math.Max(BaseIntervalSec, tcDataBytes / BytesPerSec);

        // Takes the dirty nodes within MaxJobRadius of the first one and returns them with the centre and
        // radius of their bounds.
        public static List<int> PickJob(
            IReadOnlyList<int> dirty,
            Func<int, (float x, float z)> pos,
            out float cx, out float cz, out float radius)
        {
            var taken = new List<int>();
            cx = cz = radius = 0f;
            if (dirty.Count == 0) return taken;

            var (sx, sz) = pos(dirty[0]);
            var minX = sx; var maxX = sx; var minZ = sz; var maxZ = sz;
            // dirty[0] is at distance zero and is always taken, so a non-empty list never yields
            // an empty job. The taken nodes keep their input order.
            foreach (var idx in dirty)
            {
                var (x, z) = pos(idx);
                var dx = x - sx;
                var dz = z - sz;
                if (dx * dx + dz * dz > MaxJobRadius * MaxJobRadius) continue;

                taken.Add(idx);
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            cx = (minX + maxX) / 2f;
            cz = (minZ + maxZ) / 2f;
            var w = maxX - minX;
            var h = maxZ - minZ;
            // Half the bounding-box diagonal plus a margin of 1. Example: one node gives a radius
            // of 1 centred on it, and nodes 6 apart along x give a centre midway between them and
            // a radius of 4.
            radius = (float)Math.Sqrt(w * w + h * h) / 2f + 1f;
            return taken;
        }
    }
}
