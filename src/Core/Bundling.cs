using System;
using System.Collections.Generic;

namespace Footpath.Core
{
  /// <summary>
  /// Moves a hit one cell sideways when more worn ground sits there, so trails bundle onto the
  /// road that already exists instead of running in parallel lines next to it.
  /// </summary>
  public static class Bundling
  {
    /// <summary>
    /// How much more wear the cell on the side has to show than the hit cell. Strictly more than the
    /// hit cell, and by at least this.
    /// </summary>
    public const float Margin = 0.1f;

    /// <summary>Offset neighbour, or the hit itself when neither side clears the margin.</summary>
    public static Cell Attract(Cell hit, float dirX, float dirZ, Func<Cell, float> wear)
    {
      float straight = wear(hit);
      // The small epsilon lets a side that is exactly Margin higher pass despite float rounding.
      // For example, straight 0.4 needs about 0.5.
      float floor = straight + Margin - 1e-6f;
      float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
      // The two options are one step right and one step left of the move.
      float pX = len > 1e-4f ? -dirZ / len : 1f;
      float pZ = len > 1e-4f ? dirX / len : 0f;
      Cell best = hit;
      float bestWear = straight;
      for (int step = -1; step <= 1; step += 2)
      {
        // Rounding a diagonal perpendicular gives a diagonal neighbour, for example (-0.707,
        // 0.707) becomes (-1, 1).
        Cell c = new Cell(hit.X + (int)Math.Round(pX * step), hit.Z + (int)Math.Round(pZ * step));
        if (c.Equals(hit)) continue;
        float w = wear(c);
        // On equal wear, the side tried first keeps the pick.
        if (w < floor || w <= bestWear) continue;
        best = c;
        bestWear = w;
      }
      return best;
    }

    /// <summary>
    /// A strip across the move through center: the centre cell at full weight, the cells to either side at
    /// half. Where the strip steps diagonally both corner cells are added too, so it stays connected.
    /// Cells appended by this call are merged, keeping the higher weight.
    /// </summary>
    public static void Widen(Cell center, float dirX, float dirZ, int halfWidth, List<(Cell, float)> output)
    {
      float len = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
      float pX = len > 1e-4f ? -dirZ / len : 1f;
      float pZ = len > 1e-4f ? dirX / len : 0f;
      // Merging looks only at cells appended by this call, so earlier strips in the list are kept
      // as they are.
      int start = output.Count;
      Cell prev = default;
      for (int step = -halfWidth; step <= halfWidth; step++)
      {
        Cell c = new Cell(center.X + (int)Math.Round(pX * step), center.Z + (int)Math.Round(pZ * step));
        // On the first step prev is unset, so the check starts at the second step.
        if (step > -halfWidth && c.X != prev.X && c.Z != prev.Z)
        {
          Add(output, start, new Cell(c.X, prev.Z), 0.5f);
          Add(output, start, new Cell(prev.X, c.Z), 0.5f);
        }
        Add(output, start, c, step == 0 ? 1f : 0.5f);
        prev = c;
      }
    }

    private static void Add(List<(Cell, float)> output, int start, Cell c, float weight)
    {
      for (int i = start; i < output.Count; i++)
      {
        if (!output[i].Item1.Equals(c)) continue;
        if (weight > output[i].Item2) output[i] = (c, weight);
        return;
      }
      output.Add((c, weight));
    }

    /// <summary>Half width of the strip for a given radius: at least one cell, the radius clamped to 0.3..1.6 and rounded.</summary>
    public static int MountHalfWidth(float radius)
      => Math.Max(1, (int)Math.Round(Math.Min(1.6f, Math.Max(0.3f, radius))));
  }
}
