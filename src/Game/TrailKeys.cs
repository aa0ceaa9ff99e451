/*
 * Fixed names shared by the trail code: a format version, the RPC name, and stable hashes of three
 * stored keys.
 */
using UnityEngine;

namespace Footpath.Game
{
    internal static class TrailKeys
    {
        public const int FormatVersion = 2;
        public const string StepsRpc = "Footpath_Steps"; // same name on client and server

        public static readonly int Cells = "Footpath_cells".GetStableHashCode();
        public static readonly int Time = "Footpath_time".GetStableHashCode();
        public static readonly int Ver = "Footpath_ver".GetStableHashCode();
    }
}
