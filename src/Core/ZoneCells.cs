/*
 * Maps a node to storage in 64-unit zones, each held as a 65 × 65 row-major array. Every zone is
 * centred on a multiple of 64, so zone 0 covers -32 to 32. Map returns every copy that a shared
 * border node has, for writing paint, and Primary picks exactly one copy for storage.
 */
using System;
using System.Collections.Generic;

namespace Footpath.Core
{
    // Which zones' data a painted cell appears in. Nodes on a zone border belong to both zones.
    public static class ZoneCells
    {
        public const int ZoneSize = 64;

        public const int Width = ZoneSize + 1;

        public const int Half = ZoneSize / 2;

        /// <returns>Every zone and index in that zone holding the cell.</returns>
        public static IReadOnlyList<(int zoneX, int zoneZ, int indexInZone)> Map(Cell c)
        {
            var xs = Axis(c.X);
            var zs = Axis(c.Z);

            var list = new List<(int zoneX, int zoneZ, int indexInZone)>(xs.Count * zs.Count);
            foreach (var (zx, lx) in xs)
            foreach (var (zz, lz) in zs)
                list.Add((zx, zz, lz * Width + lx));
            return list;

        }

        /// <summary>
        /// The primary zone and index, for storing a cell exactly once.
        /// </summary>
        public static void Primary(Cell c, out int zoneX, out int zoneZ, out int index)
        {
            zoneX = FloorDiv(c.X + Half, ZoneSize);
            zoneZ = FloorDiv(c.Z + Half, ZoneSize);
            // Same row-major layout as Map, local z times Width plus local x. Example: x 32 lies
            // in zone 1 at local 0, and x -33 lies in zone -1 at local 63.
            index = (c.Z - zoneZ * ZoneSize + Half) * Width + (c.X - zoneX * ZoneSize + Half);
        }

        // One axis: the zone and local node of the coordinate, plus the neighbouring zone on a border node.
        static List<(int zone, int local)> Axis(int v)
        {
            var zone = FloorDiv(v + Half, ZoneSize);
            var local = v - zone * ZoneSize + Half;
            var list = new List<(int zone, int local)>(2) { (zone, local) };
            // A node at local 0 is also the last node, 64, of the zone below, so border nodes
            // appear in two zones and corner nodes in four.
            if (local == 0) list.Add((zone - 1, ZoneSize));   // shared border node
            return list;
        }

        /// <summary>
        /// Rounds toward negative infinity, unlike C# integer division, so -1 / 64 gives zone -1
        /// rather than 0.
        /// </summary>
        static int FloorDiv(int a, int b) => (int)Math.Floor((double)a / b);
    }
}
