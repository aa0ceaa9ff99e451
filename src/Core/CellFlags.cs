/*
 * The per-cell marks kept in CellGrid.Flags. Only the two low bits are flags; CellGrid keeps the
 * day count in bits 2 and 3 of the same byte, so these values must stay below 4.
 */
using System;

namespace Footpath.Core
{
    [Flags]
    public enum CellFlags : byte
    {
        // Walked on enough separate days to count as a trodden path; decays slower and keeps a floor.
        WasPath = 1,
        // Grass was replanted here, so the cell earns no more wear until foreign paint lifts it.
        Maintained = 2
    }
}
