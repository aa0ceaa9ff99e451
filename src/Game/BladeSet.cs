/*
 * Holds the bend state of one grass instance renderer and rewrites its instance matrices. The
 * constructor copies the original matrices, decides flat or upright from the mesh bounds,
 * precomputes a per-blade hash heading and angle jitter, and sorts blade indices into a cell grid
 * so BladesAt can list the blades in a cell without scanning. Write turns an angle, heading and
 * scale into a matrix built from the untouched original. ApplyPersistent derives a settled tilt
 * and heading from the wear stored in TrailZone. The Active list tracks blades still being updated
 * and uses swap-removal.
 */
using System;
using System.Collections.Generic;
using Footpath.Core;
using UnityEngine;

namespace Footpath.Game
{
    // Snapshot of one piece's blades plus the per-blade state that outlives
    // the piece — the instance buffer is rebuilt from `original` on every
    // refill, so heading and bend have to be remembered here.
    // Built once per piece: blades are baked into the mesh and never move.
    internal sealed class BladeSet
    {
        public readonly InstanceRenderer Renderer;
        public readonly int Count;
        public readonly Matrix4x4[] Original;
        public readonly bool Flat;
        /// <summary>
        /// Angle, Heading and Scale hold the last values passed to Write. PressedAt stays negative
        /// infinity until the blade is pressed.
        /// </summary>
        public readonly float[] Angle, Heading, Scale, PressedAt, WalkHeading;
        public readonly bool[] Cleared;
        public readonly float[] Due;                // not computed before this time
        public readonly float[] HashHeading, AngleJitter;
        public readonly int[] FallSlot;
        public bool Retired;
        /// <summary>
        /// Mirrors membership in Active, so Activate never adds an index twice.
        /// </summary>
        private readonly bool[] _active;

        // Cell grid over the whole piece, built once — blades never move.
        private readonly int _minX, _minZ, _sizeX, _sizeZ;
        /// <summary>
        /// Offset table with one extra slot: the blades of local cell l are
        /// _cellBlades[_cellStart[l]] up to, but not including, _cellBlades[_cellStart[l+1]].
        /// </summary>
        private readonly int[] _cellStart, _cellBlades;
        public readonly List<int> Active = new List<int>();

        public BladeSet(InstanceRenderer ir)
        {
            Renderer = ir;
            Count = ir.m_instanceCount;
            Original = new Matrix4x4[Count];
            Array.Copy(ir.m_instances, Original, Count);
            var size = ir.m_mesh != null ? Vector3.Scale(ir.m_mesh.bounds.size, ir.m_scale) : Vector3.one;
            // Flat when the height is below the larger horizontal extent. For example, size (1,
            // 0.2, 1) is flat and (0.3, 1, 0.3) is upright. With no mesh the size is all ones, so
            // the blade is upright.
            Flat = size.y < Mathf.Max(size.x, size.z);
            Angle = new float[Count];
            Heading = new float[Count];
            Scale = new float[Count];
            PressedAt = new float[Count];
            WalkHeading = new float[Count];
            Cleared = new bool[Count];
            Due = new float[Count];
            HashHeading = new float[Count];
            AngleJitter = new float[Count];
            _active = new bool[Count];
            FallSlot = new int[Count];
            for (int i = 0; i < Count; i++)
            {
                Scale[i] = 1f;
                // Negative infinity means never pressed, which HeadingOf uses to choose the
                // settled heading.
                PressedAt[i] = float.NegativeInfinity;
                HashHeading[i] = GrassMath.HashHeading(Original[i].m03, Original[i].m23);
                AngleJitter[i] = GrassMath.AngleJitter(Original[i].m03, Original[i].m23);
            }

            // Cell range from the blades themselves.
            var cell = new Cell[Count];
            int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
            for (int i = 0; i < Count; i++)
            {
                cell[i] = Cell.FromWorld(Original[i].m03, Original[i].m23);
                minX = Math.Min(minX, cell[i].X); minZ = Math.Min(minZ, cell[i].Z);
                maxX = Math.Max(maxX, cell[i].X); maxZ = Math.Max(maxZ, cell[i].Z);
            }
            // With no blades the extremes stay at int.MaxValue and int.MinValue, and their
            // difference would overflow. Zeroing them gives a harmless 1x1 grid.
            if (Count == 0) minX = minZ = maxX = maxZ = 0;
            _minX = minX; _minZ = minZ;
            _sizeX = maxX - minX + 1; _sizeZ = maxZ - minZ + 1;
            _cellStart = new int[_sizeX * _sizeZ + 1];
            _cellBlades = new int[Count];
            // Counts go into slot c+1, so after the prefix sum _cellStart[c] is where cell c
            // starts. For example, counts of 2, 0 and 1 become [0,2,0,1] and then [0,2,2,3].
            for (int i = 0; i < Count; i++) _cellStart[LocalCell(cell[i]) + 1]++;
            for (int i = 0; i < _sizeX * _sizeZ; i++) _cellStart[i + 1] += _cellStart[i];
            // How many blades of each cell have been placed so far. It is the write cursor inside
            // that cell's range.
            var fill = new int[_sizeX * _sizeZ];
            for (int i = 0; i < Count; i++)
            {
                int c = LocalCell(cell[i]);
                _cellBlades[_cellStart[c] + fill[c]++] = i;
            }
        }

        /// <summary>
        /// Turns false once the renderer's instance count changes, because the indices into
        /// Original would no longer match its buffer.
        /// </summary>
        public bool Alive { get { return !Retired && Renderer != null && Renderer.m_instanceCount == Count; } }
        private int LocalCell(Cell c) { return (c.Z - _minZ) * _sizeX + (c.X - _minX); }
        /// <summary>
        /// Returns false for cells outside the grid or with no blades. Even then, blades is set to
        /// the shared index array.
        /// </summary>
        public bool BladesAt(Cell c, out int start, out int end, out int[] blades)
        {
            blades = _cellBlades;
            start = end = 0;
            int lx = c.X - _minX, lz = c.Z - _minZ;
            if (lx < 0 || lz < 0 || lx >= _sizeX || lz >= _sizeZ) return false;
            int l = lz * _sizeX + lx;
            start = _cellStart[l]; end = _cellStart[l + 1];
            return end > start;
        }

        /// Which way the blade is bent: the settled heading until it has been pressed.
        public float HeadingOf(int i) {
            return float.IsNegativeInfinity(PressedAt[i]) ? PersistentHeading(i) : WalkHeading[i]; }

        /// The cell under this blade's base.
        public Cell ClearCell(int i) {
            return new Cell((int)Math.Floor(Original[i].m03), (int)Math.Floor(Original[i].m23)); }

        /// The wear under an actual base, not the cell's corner: two bases in one
        /// cell must not stand exactly equally.
        public float WearOf(int i)
        {
            // Bilinear weighting over the four surrounding cells. For example, a base at (3.25,
            // 7.5) blends cells (3,7), (4,7), (3,8) and (4,8) with fractions 0.25 across and 0.5
            // along.
            float x = Original[i].m03, z = Original[i].m23;
            int x0 = (int)Math.Floor(x), z0 = (int)Math.Floor(z);
            return GrassMath.Bilinear(TrailZone.WearAt(new Cell(x0, z0)),
                TrailZone.WearAt(new Cell(x0 + 1, z0)), TrailZone.WearAt(new Cell(x0, z0 + 1)),
                TrailZone.WearAt(new Cell(x0 + 1, z0 + 1)), x - x0, z - z0);
        }
        /// <summary>
        /// Resetting Due to 0 makes the blade due at once. The _active flag keeps Active free of
        /// duplicates.
        /// </summary>
        public void Activate(int i) { Due[i] = 0f; if (!_active[i]) { _active[i] = true; Active.Add(i); } }
        /// <summary>
        /// Swap-removal moves the last entry into slot k, so a forward loop over Active would skip
        /// that moved entry unless it rechecks k.
        /// </summary>
        public void DeactivateAt(int k) { int i = Active[k]; _active[i] = false; Active[k] = Active[Active.Count - 1]; Active.RemoveAt(Active.Count - 1); }

        public void Write(int i, float angle, float heading, float scale)
        {
            Angle[i] = angle; Heading[i] = heading; Scale[i] = scale;
            // Scale about the original base: blades are authored with their
            // base at the origin, so scaling before the transform keeps it put.
            var original = Original[i];
            Matrix4x4 m;
            if (Flat)
            {
                // Flat blades are squashed rather than tilted.
                // A near-zero angle at full scale reuses the original matrix unchanged. Otherwise
                // only the height is squashed by SquashScale(angle).
                m = angle < 0.01f && scale >= 0.999f ? original
                    : original * Matrix4x4.Scale(new Vector3(scale, scale * GrassMath.SquashScale(angle), scale));
            }
            else
            {
                m = scale >= 0.999f ? original : original * Matrix4x4.Scale(new Vector3(scale, scale, scale));
                if (angle >= 0.01f)
                {
                    float azimuth = heading * Mathf.Deg2Rad;
                    // The tilt is the requested angle scaled by this blade's fixed jitter, so
                    // neighbouring blades lean by slightly different amounts.
                    float tilt = angle * AngleJitter[i] * Mathf.Deg2Rad;
                    float sinT = Mathf.Sin(tilt), cosT = Mathf.Cos(tilt);
                    var rot = Matrix4x4.identity;
                    // Only the up axis is replaced, by (sinT·sin az, cosT, sinT·cos az). The blade
                    // leans toward +Z at heading 0 and toward +X at heading 90, while its X and Z
                    // axes stay as they are.
                    rot.m01 = sinT * Mathf.Sin(azimuth);
                    rot.m11 = cosT;
                    rot.m21 = sinT * Mathf.Cos(azimuth);
                    m = rot * m;
                    // Left-multiplying by rot also rotates the translation, so the original base
                    // position is put back afterwards.
                    m.SetColumn(3, original.GetColumn(3));
                }
            }
            // Writes into the renderer's live instance buffer. Nothing else keeps the matrix.
            Renderer.m_instances[i] = m;
        }

        // One standing instance, settled state: tilt from the wear under it,
        // heading from the wear field around it.
        public void ApplyPersistent(int i)
        {
            float tilt = WearModel.TiltDeg(WearOf(i));
            // Below 1° nothing is written, so the matrix keeps whatever was written last.
            if (tilt < 1f) return;
            Write(i, tilt, PersistentHeading(i), 1f);
        }

        /// Heading from the wear gradient around the blade's cell.
        public float PersistentHeading(int i)
        {
            float x = Original[i].m03, z = Original[i].m23;
            Cell c = Cell.FromWorld(x, z);
            // Central differences of wear across neighbouring cells: dx = wear(x+1) − wear(x−1),
            // and dz the same way along Z.
            float dx = TrailZone.WearAt(new Cell(c.X + 1, c.Z)) - TrailZone.WearAt(new Cell(c.X - 1, c.Z));
            float dz = TrailZone.WearAt(new Cell(c.X, c.Z + 1)) - TrailZone.WearAt(new Cell(c.X, c.Z - 1));
            float h = GrassMath.PersistentHeading(HashHeading[i], dx, dz) + GrassMath.HeadingJitter(x, z);
            // Wraps the heading into the range 0 to 360. For example, -30 becomes (−30 + 360) %
            // 360 = 330, and 400 becomes 40.
            return (h % 360f + 360f) % 360f;
        }
    }
}
