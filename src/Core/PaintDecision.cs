/*
 * Settles what a cell should show when the game's own colour at that cell is read back. Reconcile
 * compares that colour with the cell's record: a changed material clears everything, foreign paint
 * that is higher raises the floor, and paint that is lower puts the cell into the Maintained state
 * through Maintain. Otherwise it asks for a repaint only if the change would be visible. CanCredit
 * stops a Maintained cell from gaining wear.
 */
using System;

namespace Footpath.Core
{
    public readonly struct PaintResult
    {
        /// <summary>
        /// A result with action None and R 0 that callers share.
        /// </summary>
        public static readonly PaintResult Nothing = new PaintResult(PaintAction.None, 0f);
        public readonly PaintAction Action;
        public readonly float R;

        public PaintResult(PaintAction action, float r)
        {
            Action = action;
            R = r;
        }
    }

    public static class PaintDecision
    {
        // Decides what, if anything, to draw on a cell whose paint is being loaded or re-read.
        //
        // Nothing here writes game paint; it is pure so it can be tested without the game. The caller takes
        // the result and applies it.
        public static PaintResult Reconcile(CellGrid g, int i, float vanR, float vanG, float vanB)
        {
            // A changed material is the end of everything this mod did to that cell.
            if (vanG > 0.5f || vanB > 0.5f)
            {
                g.SetWear(i, 0f);
                g.Flags[i] = 0;
                g.Painted[i] = 0;
                // Storing the game's red as the floor makes later reads compare against it, not
                // against zero.
                g.Floor[i] = ToByte(vanR);
                return PaintResult.Nothing;
            }

            // Our floor has two components, and the larger counts.
            var painted = g.Painted[i] / 255f;
            var floor = g.Floor[i] / 255f;
            var ours = Math.Max(painted, floor);

            // Example: with ours 0.50, a read of 0.53 is foreign paint and is adopted, a read of
            // 0.47 means the paint was taken away, and anything within ±0.02 counts as our own.
            if (vanR > ours + WearModel.ForeignTolerance)
            {
                if (vanR > floor) g.Floor[i] = ToByte(vanR);
                g.Set(i, CellFlags.Maintained, false);
                floor = g.Floor[i] / 255f;
            }
            else if (vanR < ours - WearModel.ForeignTolerance)
            {
                Maintain(g, i, vanR);
                return PaintResult.Nothing;
            }

            if (g.Has(i, CellFlags.Maintained)) return PaintResult.Nothing;

            // The drawn value never falls below the floor. A change too small to see returns
            // Nothing, which avoids a pointless write.
            var r = Math.Max(WearModel.DesiredR(g.GetWear(i)), floor);
            return WearModel.IsVisibleChange(vanR, r)
                ? new PaintResult(PaintAction.Paint, r)
                : PaintResult.Nothing;
        }

        /// <summary>
        /// Clears wear, the day bookkeeping and our painted value, and records the game's red as
        /// the floor. The flags are replaced by Maintained alone, so WasPath and any day count are
        /// dropped too.
        /// </summary>
        public static void Maintain(CellGrid g, int i, float vanR)
        {
            g.SetWear(i, 0f);
            g.Painted[i] = 0;
            g.LastDay[i] = 0;
            g.Floor[i] = ToByte(vanR);
            g.Flags[i] = (byte)CellFlags.Maintained;
        }

        public static bool CanCredit(CellGrid g, int i) => !g.Has(i, CellFlags.Maintained);

        /// <summary>
        /// Clamps to [0, 1] before scaling. Math.Round rounds half to even, so 0.5 becomes 127.5
        /// and then 128.
        /// </summary>
        public static byte ToByte(float r) => (byte)Math.Round((r < 0f ? 0f : (r > 1f ? 1f : r)) * 255f);
    }
}
