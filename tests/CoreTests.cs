/*
 * The pure rules in src/Core that the jobs rest on: bundling and widening of steps, the stored
 * grid, creator ranking, grass and mark maths, paint reconciling and scheduling, the step trace,
 * wear crediting and decay, and the mapping of cells to zones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Footpath.Core;
using Xunit;

namespace Footpath.Tests;

public class CoreTests
{
    /// <summary>
    /// Seconds in one game day, the same as the stub EnvMan's m_dayLengthSec. The decay tests pass
    /// it as the day length and build their times from it, so 40 * Day * 1000 is forty days in
    /// milliseconds.
    /// </summary>
    const double Day = 1800.0;

    // Hit (0,0) has wear 0.4; a move along +x has (0,-1) and (0,1) at its sides.
    [Theory]
    [InlineData(0f, 0.5f, 1)]     // exactly Margin more passes
    [InlineData(0f, 0.49f, 0)]    // below the margin stays on the hit
    [InlineData(0.6f, 0.6f, -1)]  // tie: the side tried first keeps the pick
    [InlineData(0.6f, 0.7f, 1)]   // the more worn side wins
    public void Attract_NeedsMarginAndPrefersFirstSideOnTie(float below, float above, int expectedZ)
    {
        // The cell below the hit gets the theory's first value, the cell above gets the second,
        // and every other cell gets 0.4. A side must beat the hit's 0.4 by the margin: 0.5 does
        // and 0.49 does not. With both sides at 0.6, the expected z of -1 shows that the lower
        // side, tried first, keeps the pick.
        float Wear(Cell c) => c.Z == -1 ? below : c.Z == 1 ? above : 0.4f;
        Assert.Equal(new Cell(0, expectedZ), Bundling.Attract(new Cell(0, 0), 1f, 0f, Wear));
    }

    [Fact]
    public void Widen_FillsDiagonalCornersAndMergesOnlyWithinOneCall()
    {
        var straight = new List<(Cell, float)>();
        Bundling.Widen(new Cell(5, 5), 1f, 0f, 1, straight);
        // A move along +x widens across z. The hit keeps weight 1, each side cell gets 0.5, and
        // the strip is listed from z - 1 to z + 1.
        Assert.Equal(new[] { (new Cell(5, 4), 0.5f), (new Cell(5, 5), 1f), (new Cell(5, 6), 0.5f) }, straight);

        // Across a (1,1) move the strip runs (1,-1), (0,0), (-1,1); each diagonal step adds both corners.
        var diag = new List<(Cell, float)>();
        Bundling.Widen(new Cell(0, 0), 1f, 1f, 1, diag);
        // The corners (0,-1) and (1,0) sit between (1,-1) and (0,0), and the corners (-1,0) and
        // (0,1) sit between (0,0) and (-1,1). Each diagonal cell therefore touches the next one by
        // an edge.
        var expected = new[] { (1, -1), (0, -1), (1, 0), (0, 0), (-1, 0), (0, 1), (-1, 1) };
        Assert.Equal(expected.Select(p => new Cell(p.Item1, p.Item2)), diag.Select(e => e.Item1));
        Assert.Equal(1f, diag.Single(e => e.Item1.Equals(new Cell(0, 0))).Item2);
        // Only the hit keeps weight 1; the corner cells carry the same 0.5 as the diagonal steps.
        Assert.All(diag.Where(e => !e.Item1.Equals(new Cell(0, 0))), e => Assert.Equal(0.5f, e.Item2));

        // Half width 2 on a diagonal rounds steps 1 and 2 to the same cell: merged, not doubled.
        var wide = new List<(Cell, float)>();
        Bundling.Widen(new Cell(0, 0), 1f, 1f, 2, wide);
        // No cell may appear twice in the output of a single call.
        Assert.Equal(wide.Count, wide.Select(e => e.Item1).Distinct().Count());

        // A second call appends its own strip and leaves the earlier one alone.
        Bundling.Widen(new Cell(5, 5), 1f, 0f, 1, straight);
        // Each call adds three cells. The second strip repeats the same cells and is still
        // appended, not merged into the first.
        Assert.Equal(6, straight.Count);
    }

    /// <summary>
    /// A radius of 0.1 is raised to half width 1 and a radius of 5 is cut to 2, so the half width
    /// stays between 1 and 2.
    /// </summary>
    [Theory]
    [InlineData(0.1f, 1)]
    [InlineData(1.5f, 2)]
    [InlineData(5f, 2)]
    public void MountHalfWidth_ClampsRadius(float radius, int expected)
        => Assert.Equal(expected, Bundling.MountHalfWidth(radius));

    [Fact]
    public void CellGrid_DayCountAndFlagsShareTheByteWithoutClobbering()
    {
        var g = new CellGrid();
        g.Set(7, CellFlags.WasPath, true);
        g.Set(7, CellFlags.Maintained, true);
        g.SetDayCount(7, 2);
        Assert.Equal(2, g.DayCount(7));
        // The two flags sit in the low two bits of the flag byte, and setting the day count leaves
        // them as they were.
        Assert.Equal(CellFlags.WasPath | CellFlags.Maintained, (CellFlags)(g.Flags[7] & 3));
        g.SetDayCount(7, 9);
        // A day count of 9 is capped at 3.
        Assert.Equal(3, g.DayCount(7));
        g.Set(7, CellFlags.Maintained, false);
        Assert.Equal(3, g.DayCount(7));
        Assert.True(g.Has(7, CellFlags.WasPath));
        // A negative day count becomes 0. With Maintained also cleared, the whole byte then equals
        // WasPath alone, which shows the count lives in the byte's other bits.
        g.SetDayCount(7, -1);
        Assert.Equal(0, g.DayCount(7));
        Assert.Equal((byte)CellFlags.WasPath, g.Flags[7]);
    }

    [Fact]
    public void CellGrid_RoundTripsAndRejectsBadData()
    {
        var g = new CellGrid { TimeMs = 123456789L };
        // 4224 is the highest index ZoneCells hands out (64 * 65 + 64), so the round trip covers
        // the last cell.
        g.SetWear(4224, 0.7f);
        g.SetDayCount(4224, 2);
        g.Set(4224, CellFlags.WasPath, true);
        g.Painted[10] = 200;
        g.Floor[11] = 51;
        g.LastDay[12] = 250;
        byte[] data = g.Serialize();
        // The first byte of the serialized form is the format version.
        Assert.Equal(CellGrid.FormatVersion, data[0]);

        var back = CellGrid.Deserialize(data);
        Assert.Equal(g.TimeMs, back.TimeMs);
        // Wear may come back off by up to 1/65535, the tolerance allowed here. The flag, paint,
        // floor and last-day arrays must match exactly.
        Assert.Equal(0.7f, back.GetWear(4224), 1f / 65535f);
        Assert.Equal(g.Flags, back.Flags);
        Assert.Equal(g.Painted, back.Painted);
        Assert.Equal(g.Floor, back.Floor);
        Assert.Equal(g.LastDay, back.LastDay);

        var wrongVersion = (byte[])data.Clone();
        wrongVersion[0] = 1;
        // The bad inputs are: null, an empty array, a lone version byte, a wrong version, a
        // truncated copy, and a short array with other bytes after a valid version byte.
        var bad = new[]
        {
            null, new byte[0], new[] { CellGrid.FormatVersion }, wrongVersion,
            data.Take(data.Length / 2).ToArray(),
            new byte[] { CellGrid.FormatVersion, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x13 },
        };
        // Every bad input must give an empty grid. An exception here would make Assert.All fail.
        Assert.All(bad, d => Assert.True(CellGrid.Deserialize(d).IsEmpty));
    }

    [Fact]
    public void CellGrid_DecayToKeepsPathsAndDropsDayCountOfFadedCells()
    {
        var g = new CellGrid();
        g.SetWear(0, 0.8f);
        g.SetDayCount(0, 2);
        g.SetWear(1, 0.9f);
        g.Set(1, CellFlags.WasPath, true);
        g.SetDayCount(1, 3);
        // This is forty days after the new grid's time. With a 20-day half-life for ordinary cells
        // and 40 days for paths, 0.8 falls to 0.2 and 0.9 falls to 0.45.
        long now = (long)(40 * Day * 1000);
        g.DecayTo(now, Day);
        Assert.Equal(0.2f, g.GetWear(0), 4);    // two half-lives
        Assert.Equal(0, g.DayCount(0));         // below 0.3 and never a path
        Assert.Equal(0.45f, g.GetWear(1), 4);   // one path half-life
        Assert.Equal(3, g.DayCount(1));
        Assert.Equal(now, g.TimeMs);

        // A clock earlier than TimeMs decays nothing, but it still becomes the grid's time.
        g.DecayTo(now - 1000, Day);             // clock moved back: wear kept, time follows
        Assert.Equal(0.2f, g.GetWear(0), 4);
        Assert.Equal(now - 1000, g.TimeMs);
    }

    [Fact]
    public void CreatorRank_CountsLowerPeerIds()
        => Assert.Equal(2, CreatorRank.Rank(5, new long[] { 9, 1, 5, 3 }));

    /// <summary>
    /// A peer of rank r creates once 10 + 3r seconds have passed, so rank 2 waits 16. The exact
    /// boundary values count as ready.
    /// </summary>
    [Theory]
    [InlineData(0, 9.9, false)]
    [InlineData(0, 10.0, true)]
    [InlineData(2, 15.9, false)]
    [InlineData(2, 16.0, true)]
    public void CreatorRank_WaitsTenSecondsPlusThreePerRank(int rank, double readySec, bool expected)
        => Assert.Equal(expected, CreatorRank.ShouldCreate(rank, readySec));

    /// <summary>
    /// Zone (1,-1) is centred on (64,-64). Points count when they lie up to 36 m from that centre
    /// along each axis, 4 m beyond the zone's 32 m half width. So 100 and -100 pass, while 100.5
    /// and -100.5 fail.
    /// </summary>
    [Theory]
    [InlineData(100f, -64f, true)]
    [InlineData(100.5f, -64f, false)]
    [InlineData(28f, -100f, true)]
    [InlineData(64f, -100.5f, false)]
    public void CreatorRank_InZoneReaches36m(float x, float z, bool expected)
        => Assert.Equal(expected, CreatorRank.InZone(x, z, 1, -1));

    [Fact]
    public void GrassMath_FreshShareAndAgeForShareInvert()
    {
        // FreshShare is exp(-age / 30). It stays at 1 for a negative age and reaches 0 at an
        // infinite age. AgeForShare inverts it as -30 ln(share), so a share of 0.5 lies at 30 ln
        // 2.
        Assert.Equal(1f, GrassMath.FreshShare(-1f));
        Assert.Equal(Math.Exp(-1), GrassMath.FreshShare(30f), 5);
        Assert.Equal(0f, GrassMath.FreshShare(float.PositiveInfinity));
        Assert.Equal(30 * Math.Log(2), GrassMath.AgeForShare(0.5f), 3);
        Assert.Equal(0f, GrassMath.AgeForShare(1f));
        Assert.Equal(float.PositiveInfinity, GrassMath.AgeForShare(0f));
        foreach (var s in new[] { 0.9f, 0.5f, 0.05f })
            Assert.Equal(s, GrassMath.FreshShare(GrassMath.AgeForShare(s)), 5);
    }

    /// <summary>
    /// The fresh share weights the walking heading against the hashed one along the shorter arc. So
    /// 350 and 10 blend to 0, not 180, and 10 moved a quarter of the way toward 350 gives 5.
    /// </summary>
    [Theory]
    [InlineData(350f, 10f, 1f, 10f)]
    [InlineData(350f, 10f, 0.5f, 0f)]
    [InlineData(10f, 350f, 0.25f, 5f)]
    [InlineData(90f, 80f, 0.5f, 85f)]
    [InlineData(90f, 80f, 0f, 90f)]
    public void GrassMath_BlendHeadingTakesShortArc(float hash, float walk, float fresh, float expected)
        => Assert.Equal(expected, GrassMath.BlendHeading(hash, walk, fresh), 3);

    [Fact]
    public void GrassMath_SpringStepOvershootsThenSettles()
    {
        float x = 0f, v = 0f, max = 0f;
        for (int n = 0; n < 300; n++)
        {
            // Starting from rest and stepping toward 70, the spring must overshoot by more than
            // half a degree but by less than 10. Within 300 steps it must settle on 70 with no
            // speed left.
            GrassMath.SpringStep(ref x, ref v, 70f, GrassMath.FallOmega, GrassMath.FallMaxStep);
            max = Math.Max(max, x);
        }
        Assert.InRange(max, 70.5f, 80f);
        Assert.Equal(70f, x, 1);
        Assert.Equal(0f, v, 1);
    }

    [Theory]
    [InlineData(0.2f, 1.25f, 1f)]
    [InlineData(3f, 0.2f, 1f)]
    [InlineData(0.75f, 1.25f, 0.625f)]
    [InlineData(2f, 1.25f, 0.25f)]
    public void GrassMath_FallShareFadesAhead(float ahead, float radius, float expected)
        => Assert.Equal(expected, GrassMath.FallShare(ahead, radius), 4);

    /// <summary>
    /// The share ignores the sign of lateral: 0.8 and -0.8 both give 0.575. At the edge, where
    /// lateral equals the radius, it is still 0.15, not 0.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 1.3f, 1f)]
    [InlineData(-0.8f, 1.3f, 0.575f)]
    [InlineData(0.8f, 1.3f, 0.575f)]
    [InlineData(1.3f, 1.3f, 0.15f)]
    public void GrassMath_LateralShareFadesToEdge(float lateral, float radius, float expected)
        => Assert.Equal(expected, GrassMath.LateralShare(lateral, radius), 4);

    [Fact]
    public void GrassMath_NextWriteAgeIsWhenTheAngleDropsOneDegree()
    {
        // The next write falls when the shown angle has dropped one degree, here to 39. FreshShare
        // reaches 29/60 at age -30 ln(29/60), which is when that happens.
        float age = GrassMath.NextWriteAge(10f, 0.5f);
        Assert.Equal(-30 * Math.Log(29.0 / 60.0), age, 3);
        Assert.Equal(39f, GrassMath.DisplayAngle(10f, GrassMath.FreshShare(age)), 3);
        // Infinity means no later write ever comes due for these inputs.
        Assert.Equal(float.PositiveInfinity, GrassMath.NextWriteAge(70f, 1f));
        Assert.Equal(float.PositiveInfinity, GrassMath.NextWriteAge(10f, 0.01f));
    }

    [Theory]
    [InlineData(0.17f, 0, 0)]
    [InlineData(0.21f, 1, 399)]   // frayed edge
    [InlineData(0.24f, 400, 400)]
    [InlineData(0.6f, 400, 400)]
    [InlineData(0.7f, 1, 399)]    // earth shows through
    [InlineData(0.8f, 0, 0)]
    public void MarkLayout_PresentByWearThresholds(float w, int min, int max)
    {
        // Each case counts marks over a 20 by 20 patch of 400 positions. Too little or too much
        // wear shows no mark, the bands in between show some, and wear from 0.24 to 0.6 shows a
        // mark at every position.
        int count = 0;
        for (int x = 0; x < 20; x++)
            for (int z = 0; z < 20; z++)
                if (MarkLayout.Present(w, x, z)) count++;
        Assert.InRange(count, min, max);
    }

    // Directions: 0 +x, 1 +z, 2 (1,1), 3 (1,-1).
    [Theory]
    [InlineData(0.5f, new[] { 0.2f, 0.5f, 0.2f, 0.2f }, new[] { 0.2f, 0.5f, 0.2f, 0.2f }, 0)]  // ridge along z
    [InlineData(0.5f, new[] { 0.5f, 0.5f, 0.5f, 0.5f }, new[] { 0.5f, 0.5f, 0.5f, 0.5f }, MarkLayout.Area)]
    [InlineData(0.5f, new[] { 0.6f, 0.5f, 0.6f, 0.6f }, new[] { 0.4f, 0.5f, 0.4f, 0.4f }, MarkLayout.None)]  // slope
    [InlineData(0.5f, new[] { 0.5f, 0.7f, 0.6f, 0.4f }, new[] { 0.5f, 0.1f, 0.4f, 0.6f }, MarkLayout.None)]  // bend, not a ridge
    public void MarkLayout_ClassifiesRidgeAreaOrNone(float w0, float[] plus, float[] minus, int expected)
        => Assert.Equal(expected, MarkLayout.Classify(w0, plus, minus));

    /// <summary>
    /// For direction 0 the result follows z whatever x is: 0.5 gives 1, -0.5 gives -1 and 0.49
    /// gives 0. So halves round away from zero.
    /// </summary>
    [Theory]
    [InlineData(0, 0.3f, 0.5f, 1)]
    [InlineData(0, 0f, -0.5f, -1)]
    [InlineData(0, 0.9f, 0.49f, 0)]
    [InlineData(1, 0.5f, 9f, -1)]
    [InlineData(2, 1f, 3f, 1)]
    [InlineData(3, 2f, 2f, 2)]
    public void MarkLayout_StepIndexRoundsAwayFromZero(int across, float x, float z, int expected)
        => Assert.Equal(expected, MarkLayout.StepIndex(across, x, z));

    [Fact]
    public void PaintDecision_MaterialChangeClearsRecord()
    {
        var g = new CellGrid();
        g.SetWear(3, 0.6f);
        g.Set(3, CellFlags.WasPath, true);
        g.SetDayCount(3, 2);
        g.Painted[3] = 153;
        // In what the test calls a material change, the call wipes wear, flags and painted. It
        // sets the floor to 51, which is the passed R of 0.2 scaled to a byte.
        var res = PaintDecision.Reconcile(g, 3, 0.2f, 0.8f, 0f);
        Assert.Equal(PaintAction.None, res.Action);
        Assert.Equal(0f, g.GetWear(3));
        Assert.Equal(0, g.Flags[3]);
        Assert.Equal(0, g.Painted[3]);
        Assert.Equal(51, g.Floor[3]);
    }

    [Fact]
    public void PaintDecision_ForeignPaintRaisesFloorAndClearsMaintained()
    {
        var g = new CellGrid();
        g.Set(3, CellFlags.Maintained, true);
        // Paint of 0.6 that this cell never recorded raises the floor to 153 (0.6 * 255) and
        // clears Maintained. The cell can then be credited again.
        var res = PaintDecision.Reconcile(g, 3, 0.6f, 0f, 0f);
        Assert.Equal(PaintAction.None, res.Action);   // already shows 0.6
        Assert.Equal(153, g.Floor[3]);
        Assert.True(PaintDecision.CanCredit(g, 3));
    }

    [Fact]
    public void PaintDecision_LowerPaintMaintainsCell()
    {
        var g = new CellGrid();
        g.SetWear(3, 0.9f);
        g.Set(3, CellFlags.WasPath, true);
        g.SetDayCount(3, 3);
        g.Painted[3] = 230;
        g.LastDay[3] = 40;
        // The shown R of 0.2 is below the recorded 230, so the cell turns maintained. Every other
        // flag and the day count go, wear, painted and last day reset, and the floor drops to 51.
        Assert.Equal(PaintAction.None, PaintDecision.Reconcile(g, 3, 0.2f, 0f, 0f).Action);
        Assert.Equal((byte)CellFlags.Maintained, g.Flags[3]);
        Assert.Equal(0f, g.GetWear(3));
        Assert.Equal(0, g.Painted[3]);
        Assert.Equal(0, g.LastDay[3]);
        Assert.Equal(51, g.Floor[3]);
        Assert.False(PaintDecision.CanCredit(g, 3));
        g.SetWear(3, 0.9f);   // even with wear a maintained cell is not painted
        Assert.Equal(PaintAction.None, PaintDecision.Reconcile(g, 3, 0.2f, 0f, 0f).Action);
    }

    /// <summary>
    /// Painted and floor are R values scaled to bytes, so 102 is 0.4. Wear of 0.2 wants no paint,
    /// so the floor's 130/255, about 0.51, becomes the target. The move from 0.495 is small but
    /// crosses 0.5, so it counts.
    /// </summary>
    [Theory]
    [InlineData(0.42f, 102, 0, 0.4f, false, 0f)]          // 0.02 more: not visible
    [InlineData(0.7f, 102, 0, 0.4f, true, 0.7f)]
    [InlineData(0.2f, 0, 130, 0.495f, true, 130 / 255f)]  // no wear to draw, the floor crosses 0.5
    public void PaintDecision_PaintsOnlyVisibleChangesAboveFloor(float wear, int painted, int floor, float vanR, bool paint, float r)
    {
        var g = new CellGrid();
        g.SetWear(3, wear);
        g.Painted[3] = (byte)painted;
        g.Floor[3] = (byte)floor;
        var res = PaintDecision.Reconcile(g, 3, vanR, 0f, 0f);
        Assert.Equal(paint ? PaintAction.Paint : PaintAction.None, res.Action);
        Assert.Equal(r, res.R, 4);
    }

    /// <summary>
    /// The interval is 5 at least and otherwise grows with the bytes: 20480 bytes give 10. That is
    /// 2048 bytes per unit, so 4096 bytes still sit on the floor of 5.
    /// </summary>
    [Theory]
    [InlineData(0, 5.0)]
    [InlineData(4096, 5.0)]
    [InlineData(20480, 10.0)]
    public void PaintScheduler_MinIntervalHasFloorAndByteBudget(int bytes, double expected)
        => Assert.Equal(expected, PaintScheduler.MinInterval(bytes), 6);

    [Fact]
    public void PaintScheduler_PickJobTakesNodesWithin10mOfFirst()
    {
        var pos = new Dictionary<int, (float, float)> { [7] = (100f, 50f), [8] = (111f, 50f), [9] = (106f, 50f), [4] = (100f, 40f) };
        // Node 8 is 11 from the first node and is left out, while node 9 at 6 and node 4 at
        // exactly 10 join. The centre is the middle of the chosen nodes' bounding box, (103,45)
        // rather than their mean, and the radius is half the box's diagonal plus 1.
        var job = PaintScheduler.PickJob(new[] { 7, 8, 9, 4 }, i => pos[i], out float cx, out float cz, out float radius);
        Assert.Equal(new[] { 7, 9, 4 }, job);
        Assert.Equal(103f, cx, 4);
        Assert.Equal(45f, cz, 4);
        Assert.Equal(Math.Sqrt(36 + 100) / 2 + 1, radius, 4);

        // A single node gives a radius of 1 around itself; no nodes give an empty job and a radius
        // of 0.
        job = PaintScheduler.PickJob(new[] { 7 }, i => pos[i], out cx, out cz, out radius);
        Assert.Equal(new[] { 7 }, job);
        Assert.Equal((100f, 50f, 1f), (cx, cz, radius));
        Assert.Empty(PaintScheduler.PickJob(new int[0], i => pos[i], out _, out _, out radius));
        Assert.Equal(0f, radius);
    }

    [Fact]
    public void StepTrace_FillsLinesAndSkipsRepeatedCell()
    {
        var t = new StepTrace();
        var cells = new List<Cell>();
        t.Add(0f, 0f, cells);
        // Points round to whole cells (2.2 to 2, 0.9 to 1), and a jump is filled in as a line.
        // From (0,0) to (2,1), the middle cell comes out as (1,1).
        t.Add(2f, 1f, cells);
        t.Add(2.2f, 0.9f, cells);   // same cell
        t.Add(-1f, -2f, cells);     // diagonal line back
        var expected = new[] { (0, 0), (1, 1), (2, 1), (1, 0), (0, -1), (-1, -2) };
        Assert.Equal(expected.Select(p => new Cell(p.Item1, p.Item2)), cells);
    }

    [Fact]
    public void StepTrace_GapOrResetStartsNewTrace()
    {
        var t = new StepTrace();
        var cells = new List<Cell>();
        t.Add(0f, 0f, cells);
        t.Add(6.1f, 0f, cells);     // over MaxGap: only the new cell
        t.Reset();
        t.Add(6.2f, 0f, cells);     // same cell, but a new trace counts it
        Assert.Equal(new[] { new Cell(0, 0), new Cell(6, 0), new Cell(6, 0) }, cells);
    }

    [Fact]
    public void TrailRules_CountsSeparateDaysAboveHalfWearUntilPath()
    {
        var g = new CellGrid();
        // Each credit of weight 1 closes a quarter of the gap to 1: 0 to 0.25, then 0.4375, then
        // about 0.58. The values returned here, 0 and 0.25, equal the wear before each call.
        Assert.Equal(0f, TrailRules.Credit(g, 0, 1f, 250));
        Assert.Equal(0.25f, TrailRules.Credit(g, 0, 1f, 250));
        Assert.Equal(0, g.DayCount(0));              // 0.4375: not yet over 0.5
        // The third credit lifts wear over 0.5, so day 250 counts as the first day.
        TrailRules.Credit(g, 0, 1f, 250);
        Assert.Equal(1, g.DayCount(0));
        TrailRules.Credit(g, 0, 1f, 254);            // 4 days on: not counted
        Assert.Equal((1, 250), (g.DayCount(0), (int)g.LastDay[0]));
        // A day must lie at least five days after the last counted one to count again; 255 is
        // exactly five after 250.
        TrailRules.Credit(g, 0, 1f, 255);
        Assert.Equal(2, g.DayCount(0));
        Assert.False(g.Has(0, CellFlags.WasPath));
        // The day is stored in a byte and wraps at 256, so 259 is kept as 3 and its distance from
        // 255 still reads as 4.
        TrailRules.Credit(g, 0, 1f, 259);            // byte 3, 4 days after 255
        Assert.Equal(2, g.DayCount(0));
        TrailRules.Credit(g, 0, 1f, 260);            // byte 4, 5 days after 255
        Assert.Equal((3, 4), (g.DayCount(0), (int)g.LastDay[0]));
        // The third counted day makes the cell a path. Later credits leave the count at its cap of
        // 3.
        Assert.True(g.Has(0, CellFlags.WasPath));
        TrailRules.Credit(g, 0, 1f, 300);
        Assert.Equal(3, g.DayCount(0));
    }

    /// <summary>
    /// Grow adds (1 - w) * weight / 4 and stops at 1. From 0.25, that closes a quarter of the 0.75
    /// gap to reach 0.4375, and 0.9 with weight 10 would pass 1. The case 0 → 0.125 shows
    /// SideWeight gives half the step of weight 1.
    /// </summary>
    [Theory]
    [InlineData(0f, 1f, 0.25f)]
    [InlineData(0.25f, 1f, 0.4375f)]
    [InlineData(0f, WearModel.SideWeight, 0.125f)]
    [InlineData(0.9f, 10f, 1f)]
    public void WearModel_GrowClosesQuarterOfGap(float w, float weight, float expected)
        => Assert.Equal(expected, WearModel.Grow(w, weight), 5);

    /// <summary>
    /// Wear below 0.3 asks for no paint; from 0.3 up, the desired R equals the wear.
    /// </summary>
    [Theory]
    [InlineData(0.2f, 0f)]
    [InlineData(0.3f, 0.3f)]
    [InlineData(0.45f, 0.45f)]
    public void WearModel_DesiredRStartsAtPaintMin(float w, float expected)
        => Assert.Equal(expected, WearModel.DesiredR(w));

    /// <summary>
    /// Ordinary wear halves every 20 days and path wear every 40. A path never decays below 0.4,
    /// and one already under 0.4 is left as it is.
    /// </summary>
    [Theory]
    [InlineData(0.8f, 20, false, 0.4f)]
    [InlineData(0.9f, 40, true, 0.45f)]
    [InlineData(0.8f, 400, true, 0.4f)]    // path floor
    [InlineData(0.3f, 400, true, 0.3f)]    // a path under the floor keeps what it has
    [InlineData(0.07f, 20, false, 0.035f)]
    [InlineData(0.05f, 20, false, 0f)]     // under MinWear
    [InlineData(0.5f, 0, false, 0.5f)]
    public void WearModel_DecayByHalfLife(float w, double days, bool path, float expected)
        => Assert.Equal(expected, WearModel.Decay(w, days * Day, Day, path), 5);

    /// <summary>
    /// A change of 0.05 shows and 0.03 does not. Any change that crosses 0.5 shows, even one of
    /// 0.02.
    /// </summary>
    [Theory]
    [InlineData(0.4f, 0.45f, true)]
    [InlineData(0.4f, 0.43f, false)]
    [InlineData(0.49f, 0.51f, true)]   // crosses ClearedR
    [InlineData(0.51f, 0.53f, false)]
    public void WearModel_IsVisibleChange(float current, float target, bool expected)
        => Assert.Equal(expected, WearModel.IsVisibleChange(current, target));

    /// <summary>
    /// Tilt rises 35 degrees per quarter of wear, so it reaches its full 70 at wear 0.5 and stays
    /// there. Negative wear gives 0.
    /// </summary>
    [Theory]
    [InlineData(-0.1f, 0f)]
    [InlineData(0.25f, 35f)]    // one ordinary step from zero tilts half way
    [InlineData(0.9f, 70f)]
    public void WearModel_TiltDegLinearToFull(float w, float expected)
        => Assert.Equal(expected, WearModel.TiltDeg(w), 4);

    [Fact]
    public void WearModel_Hash01InRangeAndDeterministic()
    {
        var values = new List<float>();
        for (int x = -20; x < 20; x++)
            for (int z = -20; z < 20; z++)
            {
                float h = WearModel.Hash01(x * 0.5f, z * 0.75f);
                // 0.99999994 is the largest float below 1, so every value falls in [0, 1).
                Assert.InRange(h, 0f, 0.99999994f);
                // A shift of 0.001 in x gives the same value, so points that close together share
                // a hash.
                Assert.Equal(h, WearModel.Hash01(x * 0.5f + 0.001f, z * 0.75f));
                values.Add(h);
            }
        // Over these 1600 positions the mean must lie between 0.4 and 0.6.
        Assert.InRange(values.Average(), 0.4f, 0.6f);
    }

    [Fact]
    public void ZoneCells_MapGivesBorderNodeTwoZonesAndCornerFour()
    {
        // Zones are 65 vertices wide and local coordinates are offset by 32, so cell (5,5) sits at
        // local (37,37) in zone (0,0).
        Assert.Equal(new[] { (0, 0, 37 * 65 + 37) }, ZoneCells.Map(new Cell(5, 5)));
        // x = 32 lies on the border between two zones: local 0 in zone 1 and local 64 in zone 0,
        // so it maps twice. A corner cell maps four times.
        Assert.Equal(new[] { (1, 0, 37 * 65), (0, 0, 37 * 65 + 64) }, ZoneCells.Map(new Cell(32, 5)));
        Assert.Equal(new[] { (0, 1, 0), (0, 0, 64 * 65), (-1, 1, 64), (-1, 0, 64 * 65 + 64) },
            ZoneCells.Map(new Cell(-32, 32)));
    }

    /// <summary>
    /// Border cells go to the zone where their local coordinate is 0: (32,5) goes to zone 1, and
    /// (-32,-96) goes to (0,-1) at index 0. (-97,-150) lands at local (63,10) in zone (-2,-2),
    /// since -97 + 128 + 32 = 63 and -150 + 128 + 32 = 10.
    /// </summary>
    [Theory]
    [InlineData(32, 5, 1, 0, 37 * 65)]
    [InlineData(-33, -1, -1, 0, 31 * 65 + 63)]
    [InlineData(-32, -96, 0, -1, 0)]
    [InlineData(-97, -150, -2, -2, 10 * 65 + 63)]
    public void ZoneCells_PrimaryIsOneOfMapped(int x, int z, int zx, int zz, int index)
    {
        ZoneCells.Primary(new Cell(x, z), out int ox, out int oz, out int oi);
        Assert.Equal((zx, zz, index), (ox, oz, oi));
        Assert.Contains((zx, zz, index), ZoneCells.Map(new Cell(x, z)));
    }
}
