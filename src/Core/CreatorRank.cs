using System;
using System.Collections.Generic;
using System.Linq;

namespace Footpath.Core
{
  /// <summary>
  /// Picks which client creates a contested zone's controller. The lower the peer id, the lower the
  /// rank and the shorter the wait, so the result is deterministic for the same set of players.
  /// </summary>
  public static class CreatorRank
  {
    public const double DelayPerRankSec = 3.0;
    public const double SettleSec = 10.0;
    public const float ZoneMargin = 4f;

    /// <summary>Number of peers in the zone with a lower id than me.</summary>
    public static int Rank(long me, IEnumerable<long> peersInZone) => peersInZone.Count(p => p < me);

    /// <summary>Whether enough time has passed since the zone was ready for this rank to create.</summary>
    public static bool ShouldCreate(int rank, double zoneReadySec)
      => zoneReadySec >= SettleSec + rank * DelayPerRankSec;

    /// <summary>Within the zone's 32 m half width plus ZoneMargin on both axes.</summary>
    public static bool InZone(float x, float z, int zoneX, int zoneZ)
    {
      // The zone is centred at zoneX * 64, so reach is 36 m on each axis.
      float reach = ZoneCells.Half + ZoneMargin;
      return Math.Abs(x - zoneX * ZoneCells.ZoneSize) <= reach
          && Math.Abs(z - zoneZ * ZoneCells.ZoneSize) <= reach;
    }
  }
}
