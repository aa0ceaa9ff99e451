/*
 * Addresses a terrain node by whole-number coordinates. Its value equality and hash let it serve
 * as a key and let StepTrace tell two samples in the same cell apart from a move.
 */
using System;

namespace Footpath.Core
{
    // One texture cell of the terrain, addressed by the world position rounded to the nearest node.
    public readonly struct Cell : IEquatable<Cell>
    {
        public readonly int X;
        public readonly int Z;

        public Cell(int x, int z)
        {
            X = x;
            Z = z;
        }

        /// <summary>
        /// Rounds half up on both axes. Example: 2.5 becomes 3 and -2.5 becomes -2.
        /// </summary>
        public static Cell FromWorld(float x, float z) => new Cell((int)Math.Floor(x + 0.5), (int)Math.Floor(z + 0.5));

        public bool Equals(Cell other) => X == other.X && Z == other.Z;

        public override bool Equals(object obj) => obj is Cell other && Equals(other);

        public override int GetHashCode() => unchecked(X * 397 ^ Z);

        public override string ToString() => string.Format("({0},{1})", X, Z);
    }
}
