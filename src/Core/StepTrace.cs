/*
 * Turns where feet land into wear. StepTrace converts a stream of foot samples into the cells
 * crossed, filling the gap between consecutive samples with an integer line. TrailRules.Credit
 * adds one step of wear to a cell and counts the separate days it was walked until the cell is
 * flagged as a path. WearModel holds the pure rules for growth, decay, paint level, tilt and the
 * positional hash used across the mod.
 */
using System;
using System.Collections.Generic;

namespace Footpath.Core
{
    // Turns foot positions into the cells whose paint should be incremented.
    public sealed class StepTrace
    {
        /// <summary>
        /// Two samples further apart than this are not joined by a line, and only the new cell is
        /// added.
        /// </summary>
        public const float MaxGap = 6f;

        /// <summary>
        /// _has is false before the first sample and after Reset, so the next sample starts a new
        /// trace.
        /// </summary>
        bool _has;
        float _lastX;
        float _lastZ;
        Cell _lastCell;

        public void Reset() => _has = false;

        public void Add(float x, float z, List<Cell> output)
        {
            var cell = Cell.FromWorld(x, z);
            var continuous = _has && Distance(x, z, _lastX, _lastZ) <= MaxGap;

            // A continuous sample that stays in the last cell adds nothing, so standing still
            // earns no extra credit.
            if (!continuous) output.Add(cell);
            else if (!cell.Equals(_lastCell)) Line(_lastCell, cell, output);

            _has = true;
            _lastX = x;
            _lastZ = z;
            _lastCell = cell;
        }

        // Every cell on the line from the previous sample's cell to this one, the previous cell excluded.
        static void Line(Cell from, Cell to, List<Cell> output)
        {
            var x0 = from.X;
            var y0 = from.Z;
            var dx = Math.Abs(to.X - x0);
            var dy = -Math.Abs(to.Z - y0);
            var sx = x0 < to.X ? 1 : -1;
            var sy = y0 < to.Z ? 1 : -1;
            // Integer line stepping that handles any direction and allows diagonal moves. Example:
            // from (0,0) to (2,1) it adds (1,1) and then (2,1).
            var err = dx + dy;

            while (x0 != to.X || y0 != to.Z)
            {
                var e2 = 2 * err;
                if (e2 >= dy) { err += dy; x0 += sx; }
                if (e2 <= dx) { err += dx; y0 += sy; }
                output.Add(new Cell(x0, y0));
            }
        }

        static float Distance(float ax, float az, float bx, float bz)
        {
            var dx = ax - bx;
            var dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    // One step's worth of wear and foot-trail bookkeeping, applied to a single cell.
    public static class TrailRules
    {
        // Returns the wear the cell had before this step.
        public static float Credit(CellGrid g, int i, float weight, int day)
        {
            var before = g.GetWear(i);
            // Credit takes effect at once, even for a Maintained cell; PaintDecision.CanCredit is
            // the gate for that case.
            var grown = WearModel.Grow(before, weight);

            g.SetWear(i, grown);

            // Days are counted only once the wear passes 0.5.
            if (grown <= 0.5f) return before;

            // The day is kept modulo 256 and the difference is taken in byte arithmetic, so it
            // wraps. Example: last day 250 and today 3 give (byte)(3 − 250) = 9, which meets the
            // 5-day gap.
            var today = (byte)(day & 0xFF);
            var count = g.DayCount(i);

            // Touches within PathDayGap days of the last counted one are not counted again. A count of 0 is
            // treated as fresh, so the first day under a newly trodden cell counts towards the path.
            if (count == 0 || ((byte)(today - g.LastDay[i])) >= WearModel.PathDayGap)
            {
                // The count is capped at PathDays. Nothing here clears WasPath once it is set.
                if (count < WearModel.PathDays) g.SetDayCount(i, count + 1);
                g.LastDay[i] = today;

                if (g.DayCount(i) >= WearModel.PathDays) g.Set(i, CellFlags.WasPath, true);
            }

            return before;
        }
    }

    // Pure model of how a foot crossing a texture cell becomes stored wear, and how wear becomes what is drawn
    // of the paint.
    public static class WearModel
    {
        /// <summary>
        /// Grow adds 0.25·weight of the remaining gap to 1. Example: from 0 with weight 1 it
        /// reaches 0.25, then 0.4375, and never passes 1. A weight of SideWeight gives 0.125 from
        /// 0.
        /// </summary>
        public const float GrowthRate = 0.25f;
        public const float SideWeight = 0.5f;

        // Wear below this draws no paint.
        public const float PaintMinR = 0.3f;
        /// <summary>
        /// IsVisibleChange uses these two values: a change of VisibleStep or more, or a crossing of
        /// ClearedR, counts as visible.
        /// </summary>
        public const float VisibleStep = 0.04f;
        public const float ClearedR = 0.5f;

        // A trodden path never decays below this.
        public const float ResidualW = 0.4f;

        /// <summary>
        /// The half-lives are in game days and are turned into seconds by the dayLengthSec that the
        /// caller passes in.
        /// </summary>
        public const double HalfLifeDays = 20.0;
        public const double HalfLifeDaysPath = 40.0;

        public const float ForeignTolerance = 0.02f;

        // Wear below this is dropped to zero.
        public const float MinWear = 0.03f;

        // Days of touches, at least PathDayGap apart, that mark a cell as a trodden path.
        public const int PathDays = 3;
        public const int PathDayGap = 5;

        public const float TiltMaxDeg = 70f;

        // Past this much wear the tilt is at its maximum. Linear, so a single ordinary step tilts grass gently
        // and a busy path tilts it flat just where its paint turns the ground cleared (ClearedR).
        public const float TiltFullW = 0.5f;

        public static float Grow(float w, float weight) => Clamp01(w + GrowthRate * weight * (1f - w));
        /// <summary>
        /// Example: wear 0.2 draws nothing and wear 0.45 draws 0.45.
        /// </summary>
        public static float DesiredR(float w) => w >= PaintMinR ? Math.Min(w, 1f) : 0f;

        public static float Decay(float w, double elapsedSec, double dayLengthSec, bool pathFlag)
        {
            // Zero wear, no elapsed time or a zero day length leave the wear unchanged.
            if (w <= 0f || elapsedSec <= 0.0 || dayLengthSec <= 0.0) return w;
            var halfLife = (pathFlag ? HalfLifeDaysPath : HalfLifeDays) * dayLengthSec;

            // Example: wear 0.8 after one half-life becomes 0.4.
            var next = (float)(w * Math.Pow(0.5, elapsedSec / halfLife));

            // A trodden path decays exponentially but never falls below a residual worth preserving.
            if (pathFlag) return Math.Max(next, Math.Min(w, ResidualW));

            return next < MinWear ? 0f : next;
        }

        public static bool IsVisibleChange(float currentR, float targetR)
            => Math.Abs(targetR - currentR) >= VisibleStep || (currentR > ClearedR) != (targetR > ClearedR);

        public static float TiltDeg(float w)
            => w <= 0f ? 0f : TiltMaxDeg * Math.Min(1f, w / TiltFullW);

        public static float Hash01(float x, float z)
        {
            // Rounding to the nearest 1/64 unit makes nearby float positions hash alike. The
            // result takes the low 24 bits, so it lies in [0, 1).
            var h = unchecked((uint)((int)Math.Round(x * 64.0f) * 73856093 ^ (int)Math.Round(z * 64.0f) * 19349663));
            h ^= h >> 13;
            h *= 0x5BD1E995u;
            h ^= h >> 15;
            return (h & 0xFFFFFF) / 16777216f;
        }

        static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
}
