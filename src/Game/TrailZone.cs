using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Footpath.Core;
using Footpath.Integration;
using UnityEngine;

namespace Footpath.Game
{
  /// <summary>
  /// The trail state of one zone. Lives on the zone's terrain object.
  ///  - THE OWNER of the zone receives everybody's steps, decays and credits the wear, paints the worn
  ///    cells into the terrain and saves the grid on the zone's ZDO.
  ///  - EVERYBODY ELSE predicts remote steps locally and reloads the grid whenever the ZDO changes.
  /// </summary>
  internal sealed class TrailZone : MonoBehaviour
  {
    /// <summary>
    /// Both sender and receiver cap a packet at this many cells: the sender splits longer lists,
    /// and a packet claiming more is read only up to this count.
    /// </summary>
    private const int MaxPerPacket = 120;

    private TerrainComp _tc;
    private ZNetView _nview;
    private bool _visibleWear;
    private bool _wasOwner;
    private bool _unsavedWear;
    private float _nextPaint;
    private float _nextWearSave;
    private static TrailZone _lastFound;
    private static readonly List<TrailZone> All = new List<TrailZone>();
    public CellGrid Grid { get; private set; } = new CellGrid();
    /// <summary>
    /// MaxValue never matches a fresh revision, so the first comparison always reloads.
    /// </summary>
    private uint _seenRevision = uint.MaxValue;
    private uint _tcDataRevision = uint.MaxValue;
    /// <summary>
    /// The tilt last reported to the grass for every cell, so decay steps too small to notice
    /// do not make the grass update.
    /// </summary>
    private readonly float[] _notifiedTilt = new float[CellGrid.Count];
    private readonly List<(int, float)> _candidates = new List<(int, float)>();
    /// <summary>
    /// Reused snapshot for Decay, so each decay does not allocate a new array.
    /// </summary>
    private float[] _beforeDecay = new float[CellGrid.Count];
    /// <summary>The terrain blob the zone's terrain was last seen with.</summary>
    public byte[] LastTcData { get; set; }
    public Vector2s Zone { get; private set; }
    /// <summary>Whether this client owns the zone's ZDO and so writes its cells.</summary>
    public bool IsOwner => _nview != null && _nview.IsValid() && _nview.IsOwner();

    // ---- reading -------------------------------------------------------------

    /// <summary>Wear of cell c, whichever zone holds it.</summary>
    internal static float WearAt(Cell c)
    {
      ZoneCells.Primary(c, out int zx, out int zz, out int i);
      var zone = FindCached(zx, zz);
      return zone != null ? zone.Grid.GetWear(i) : 0f;
    }

    /// <summary>
    /// Caches only hits. A destroyed zone compares equal to null under Unity's equality, so it
    /// falls through to a fresh search.
    /// </summary>
    private static TrailZone FindCached(int zx, int zz)
    {
      var cached = _lastFound;
      if (cached != null && cached.Zone.x == zx && cached.Zone.y == zz) return cached;
      var found = Find(zx, zz);
      if (found != null) _lastFound = found;
      return found;
    }

    /// <summary>
    /// True only when the cell's primary zone is a different zone that is currently loaded.
    /// </summary>
    internal static bool HasPrimaryElsewhere(TrailZone zone, Vector3 cellWorld)
    {
      ZoneCells.Primary(Cell.FromWorld(cellWorld.x, cellWorld.z), out int zx, out int zz, out _);
      if (zx == zone.Zone.x && zz == zone.Zone.y) return false;
      return FindCached(zx, zz) != null;
    }

    internal static IReadOnlyList<TrailZone> Loaded => All;
    /// <summary>Bumped when wear changes visibly; read by the grass instead of rescanning every zone's cells.</summary>
    internal int WearVersion { get; private set; }
    public static TrailZone Of(TerrainComp tc) => tc != null ? tc.GetComponent<TrailZone>() : null;
    public static TrailZone Find(int zoneX, int zoneZ)
    {
      foreach (var tz in All)
        if (tz != null && tz.Zone.x == zoneX && tz.Zone.y == zoneZ) return tz;
      return null;
    }

    public static TrailZone Find(Vector3 worldPos)
    {
      var z = ZoneSystem.GetZone(worldPos);
      return Find(z.x, z.y);
    }

    private void Awake()
    {
      _tc = GetComponent<TerrainComp>();
      _nview = GetComponent<ZNetView>();
      Zone = ZoneSystem.GetZone(transform.position);
      All.Add(this);
      // Registered on every client; only the owner applies the steps.
      if (_nview != null && _nview.IsValid()) _nview.Register<ZPackage>(TrailKeys.StepsRpc, RPC_Steps);
      LoadFromZdo();
      SyncLastTcData();
    }

    private void OnDestroy() => All.Remove(this);

    // ---- persistence ---------------------------------------------------------
    // Written by the owner only.

    private static long NowMs() => ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000) : 0L;

    /// <summary>Length of an in-game day in seconds, which is what the decay is measured in.</summary>
    private static double DayLength() => EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0
      ? EnvMan.instance.m_dayLengthSec
      : 1800.0;

    private void LoadFromZdo()
    {
      var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
      if (zdo == null) return;
      Grid = CellGrid.Deserialize(zdo.GetByteArray(TrailKeys.Cells, null));
      // A grid with no stored data starts its clock at load time rather than at zero, so elapsed
      // time is not counted from the start of network time.
      if (Grid.IsEmpty && Grid.TimeMs == 0L) Grid.TimeMs = NowMs();
      _seenRevision = zdo.DataRevision;
      WearVersion++;
      for (int i = 0; i < CellGrid.Count; i++) NotifyIfTiltChanged(i);
    }

    /// <summary>Tells the grass about a cell only when its tilt moved by a degree or more, or crossed zero.</summary>
    private void NotifyIfTiltChanged(int i)
    {
      float t = WearModel.TiltDeg(Grid.Wear[i]);
      if (Math.Abs(t - _notifiedTilt[i]) < 1f
       && (t == 0f) == (_notifiedTilt[i] == 0f)) return;
      _notifiedTilt[i] = t;
      GrassLayer.OnWearChanged(this, i);
    }

    private void NotifyWear(int i)
    {
      WearVersion++;
      // Resets the baseline, so later tilt checks measure from this notification.
      _notifiedTilt[i] = WearModel.TiltDeg(Grid.Wear[i]);
      GrassLayer.OnWearChanged(this, i);
    }

    /// <summary>Whether the terrain shows any vanilla paint (dirt, cultivated or paved) at cell i.</summary>
    internal bool IsClearedAt(int i)
    {
      if (_tc == null || !_tc.m_initialized) return false;
      Color paint = PaintAt(i);
      return paint.r > 0.5f || paint.g > 0.5f || paint.b > 0.5f;
    }

    private Color PaintAt(int i)
    {
      int w = _tc.m_width + 1;
      // Paint edited by a terrain op overrides the heightmap's own mask. Rows are m_width + 1
      // vertices wide.
      return _tc.m_modifiedPaint[i] ? _tc.m_paintMask[i] : _tc.m_hmap.GetPaintMask(i % w, i / w);
    }

    /// <summary>
    /// On becoming owner, the saved grid replaces any local prediction, and painting starts at
    /// once.
    /// </summary>
    private void EnsureOwnerState()
    {
      if (_wasOwner) return;
      _wasOwner = true;
      LoadFromZdo();
      _nextPaint = Time.time;
    }

    /// <summary>Reloads the grid from the ZDO when it changed since the last load.</summary>
    internal void ReloadCells()
    {
      var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
      if (zdo != null && zdo.DataRevision != _seenRevision) LoadFromZdo();
    }

    /// <summary>Whether the terrain at cell i is cultivated or paved.</summary>
    internal bool IsFieldOrPavedAt(int i)
    {
      if (_tc == null || !_tc.m_initialized) return false;
      Color paint = PaintAt(i);
      return paint.g > 0.5f || paint.b > 0.5f;
    }

    /// <summary>World-space centre of cell i.</summary>
    internal Vector3 CellWorld(int i) => new Vector3(Zone.x * ZoneCells.ZoneSize + (i % CellGrid.Size - ZoneCells.Half), 0f,
      Zone.y * ZoneCells.ZoneSize + (i / CellGrid.Size - ZoneCells.Half));

    internal bool HasAnyWear()
    {
      float[] wear = Grid.Wear;
      for (int i = 0; i < wear.Length; i++)
        if (wear[i] > 0f) return true;
      return false;
    }

    private void Decay()
    {
      Array.Copy(Grid.Wear, _beforeDecay, CellGrid.Count);
      Grid.DecayTo(NowMs(), DayLength());
      float[] wear = Grid.Wear;
      bool visible = false;
      for (int i = 0; i < CellGrid.Count; i++)
      {
        if (_beforeDecay[i] == wear[i]) continue;
        // Only a change in the 1/64 step counts as visible. For example, 0.50 to 0.49 goes from
        // step 32 to step 31 and bumps WearVersion.
        if ((int)(_beforeDecay[i] * 64f) != (int)(wear[i] * 64f)) visible = true;
        NotifyIfTiltChanged(i);
      }
      if (visible) WearVersion++;
    }

    private static int Today()
    {
      // Day 0 when there is no environment or network.
      if (EnvMan.instance == null || ZNet.instance == null) return 0;
      return EnvMan.instance.GetDay(ZNet.instance.GetTimeSeconds());
    }

    /// <summary>Remembers the terrain blob once the terrain has loaded the ZDO's current revision.</summary>
    private void SyncLastTcData()
    {
      var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
      // Waits until the terrain has applied the current revision, and records each revision only
      // once.
      if (zdo == null || _tc == null || _tc.m_lastDataRevision != zdo.DataRevision) return;
      if (_tcDataRevision == zdo.DataRevision) return;
      LastTcData = zdo.GetByteArray(ZDOVars.s_TCData, null);
      _tcDataRevision = zdo.DataRevision;
    }

    // ---- steps ---------------------------------------------------------------

    /// <summary>Sends steps to the zone's owner: cell index and strength rounded to hundredths.</summary>
    public void SendSteps(List<(int, float)> cells)
    {
      if (cells.Count == 0 || _nview == null || !_nview.IsValid()) return;
      var pkg = new ZPackage();
      // Cells beyond MaxPerPacket go out in further packets, so none is dropped.
      int n = Math.Min(cells.Count, MaxPerPacket);
      pkg.Write(n);
      for (int k = 0; k < n; k++)
      {
        pkg.Write((ushort)cells[k].Item1);
        // Strength is sent in hundredths, for example 0.337 becomes 34.
        pkg.Write((byte)Mathf.Clamp(Mathf.RoundToInt(cells[k].Item2 * 100f), 0, 100));
      }
      _nview.InvokeRPC(TrailKeys.StepsRpc, pkg);
      if (cells.Count > n) SendSteps(cells.GetRange(n, cells.Count - n));
    }

    private void RPC_Steps(long sender, ZPackage pkg)
    {
      if (!IsOwner || !TrailConfig.Active.Value) return;
      EnsureOwnerState();
      // A negative count reads nothing. A larger count reads only MaxPerPacket entries.
      int n = Math.Min(pkg.ReadInt(), MaxPerPacket);
      // Decays before crediting, so new steps are not aged by the time that passed before they
      // arrived.
      Decay();
      int today = Today();
      for (int k = 0; k < n; k++)
      {
        int i = pkg.ReadUShort();
        float r = pkg.ReadByte() / 100f;
        // A byte above 100 gives r > 1 and is dropped, as is zero strength.
        if (i < 0 || i >= CellGrid.Count || r <= 0f || r > 1f) continue;
        if (!PaintDecision.CanCredit(Grid, i)) continue;
        float before = TrailRules.Credit(Grid, i, r, today);
        // Visible wear makes the next paint pass save even when it finds nothing to paint.
        if (before < 0.25f) _visibleWear = true;
        _unsavedWear = true;
        NotifyWear(i);
      }
    }

    /// <summary>
    /// Remote players' real steps on this client only. No terrain paint, no save: this is visual
    /// prediction until the owner's saved grid replaces it.
    /// </summary>
    public void Predict(List<(int, float)> cells)
    {
      // The owner gets real steps through RPC_Steps, so it never predicts.
      if (IsOwner || cells.Count == 0) return;
      foreach (var (i, r) in cells)
      {
        if (i < 0 || i >= CellGrid.Count || r <= 0f) continue;
        if (!PaintDecision.CanCredit(Grid, i)) continue;
        // Rounded to hundredths the same way SendSteps sends it.
        Grid.SetWear(i, WearModel.Grow(Grid.GetWear(i), Mathf.Round(r * 100f) / 100f));
        NotifyWear(i);
      }
    }

    /// <summary>
    /// Keeps the wear under a terrain paint operation in step with the dirt it paints, on plain ground only.
    /// </summary>
    internal void MaintainAround(Vector3 pos, TerrainOp.Settings settings)
    {
      if (!IsOwner) return;
      EnsureOwnerState();
      Decay();
      if (settings.m_halfOffset)
      {
        pos.x -= 0.5f;
        pos.z -= 0.5f;
      }
      _tc.m_hmap.WorldToVertexMask(pos, out int cx, out int cz);
      // Converts the paint radius from metres to vertices.
      float radius = settings.m_paintRadius / _tc.m_hmap.m_scale;
      int reach = Mathf.CeilToInt(radius);
      // Op height relative to the terrain object, compared against local vertex heights.
      float levelY = pos.y - transform.position.y;
      int width = _tc.m_width + 1;
      bool changed = false;
      for (int z = Math.Max(0, cz - reach); z <= Math.Min(_tc.m_width, cz + reach); z++)
      {
        for (int x = Math.Max(0, cx - reach); x <= Math.Min(_tc.m_width, cx + reach); x++)
        {
          float dx = x - cx;
          float dz = z - cz;
          // Strictly inside the radius.
          if (dx * dx + dz * dz >= radius * radius) continue;
          if (settings.m_paintHeightCheck && _tc.m_hmap.GetHeight(x, z) > levelY) continue;
          int i = z * width + x;
          Color paint = _tc.m_modifiedPaint[i] ? _tc.m_paintMask[i] : _tc.m_hmap.GetPaintMask(x, z);
          // Cultivated or paved ground keeps its wear untouched.
          if (paint.g > 0.5f || paint.b > 0.5f) continue;
          PaintDecision.Maintain(Grid, i, paint.r);
          NotifyWear(i);
          changed = true;
        }
      }
      if (!changed) return;
      _visibleWear = true;
      _unsavedWear = true;
      // Paint on the next Update instead of waiting for the scheduled pass.
      _nextPaint = Time.time;
    }

    private void Update()
    {
      if (_nview == null || !_nview.IsValid() || _tc == null || !_tc.m_initialized) return;
      ZDO zdo = _nview.GetZDO();
      bool owner = _nview.IsOwner();
      SyncLastTcData();
      if (!owner)
      {
        // Cleared so that regaining ownership reloads the saved grid.
        _wasOwner = false;
        if (zdo.DataRevision != _seenRevision) LoadFromZdo();
        return;
      }
      EnsureOwnerState();
      if (!TrailConfig.Active.Value) return;
      // Paint only once the terrain has loaded the ZDO's current data.
      if (_tc.m_lastDataRevision != zdo.DataRevision) return;
      // A paint pass takes priority and also saves. A wear-only save happens between passes, at
      // most once per 60 s.
      if (Time.time >= _nextPaint) PaintPass(zdo);
      else if (_unsavedWear && Time.time >= _nextWearSave) SaveWearOnly(zdo);
    }

    // ---- own trail painting ---------------------------------------------------
    // Runs only on the client that owns this zone. The cadence is PaintScheduler's.

    private void PaintPass(ZDO zdo)
    {
      byte[] tcData = zdo.GetByteArray(ZDOVars.s_TCData, null);
      // The next pass is scheduled before any work, with an interval that depends on the size of
      // the terrain blob.
      _nextPaint = Time.time + (float)PaintScheduler.MinInterval(tcData != null ? tcData.Length : 0);
      Decay();
      _candidates.Clear();
      int width = _tc.m_width + 1;
      Vector3 origin = transform.position;
      for (int i = 0; i < CellGrid.Count; i++)
      {
        // Cells with no wear, no recorded paint and no flags have nothing to reconcile.
        if (Grid.Wear[i] == 0f && Grid.Painted[i] == 0 && Grid.Flags[i] == 0) continue;
        int x = i % width;
        int z = i / width;
        if (Blocked(origin, x, z)) continue;
        Color paint = _tc.m_modifiedPaint[i] ? _tc.m_paintMask[i] : _tc.m_hmap.GetPaintMask(x, z);
        PaintResult result = PaintDecision.Reconcile(Grid, i, paint.r, paint.g, paint.b);
        if (result.Action == PaintAction.Paint) _candidates.Add((i, result.R));
      }
      if (_candidates.Count == 0)
      {
        if (_visibleWear) SaveWearOnly(zdo);
        return;
      }
      var indices = new List<int>(_candidates.Count);
      foreach (var (i, _) in _candidates) indices.Add(i);
      // Only the scheduler's chosen subset around one centre is painted. The remaining candidates
      // come back next pass.
      List<int> job = PaintScheduler.PickJob(indices, c => WorldXZ(origin, width, c), out float centreX, out float centreZ, out float radius);
      var batch = new List<(int, float)>(job.Count);
      var picked = new HashSet<int>(job);
      foreach (var (i, r) in _candidates)
      {
        if (!picked.Contains(i)) continue;
        batch.Add((i, r));
        // Recorded before WriteKeys, so the saved grid matches what is painted.
        Grid.Painted[i] = PaintDecision.ToByte(r);
      }
      WriteKeys(zdo);
      TerrainPainter.Apply(_tc, batch, new Vector3(centreX, origin.y, centreZ), radius);
      GrassLayer.OnPaintChanged(this, job);
      // Taken after the paint, so this client's own terrain write is treated as already seen.
      LastTcData = zdo.GetByteArray(ZDOVars.s_TCData, null);
      // Keeps ReloadCells from reloading the grid this client just wrote.
      _seenRevision = zdo.DataRevision;
      _unsavedWear = false;
      _visibleWear = false;
      _nextWearSave = Time.time + (float)PaintScheduler.WearOnlyInterval;
    }

    private void SaveWearOnly(ZDO zdo)
    {
      Decay();
      WriteKeys(zdo);
      // Marks the current revision as loaded by the terrain, so this own write does not hold back
      // painting at the revision check in Update.
      _tc.m_lastDataRevision = zdo.DataRevision;
      _seenRevision = zdo.DataRevision;
      _unsavedWear = false;
      _visibleWear = false;
      _nextWearSave = Time.time + (float)PaintScheduler.WearOnlyInterval;
    }

    private void WriteKeys(ZDO zdo)
    {
      zdo.Set(TrailKeys.Cells, Grid.Serialize());
      zdo.Set(TrailKeys.Time, Grid.TimeMs);
      // Writes the version key only when it differs.
      if (zdo.GetInt(TrailKeys.Ver, 0) != TrailKeys.FormatVersion) zdo.Set(TrailKeys.Ver, TrailKeys.FormatVersion, false);
    }

    /// <summary>Cells in the Deep North or on lava are never painted.</summary>
    private bool Blocked(Vector3 origin, int x, int z)
    {
      // Grid x and z run from -32 to +32 around the zone origin.
      float wx = origin.x + (x - ZoneCells.Half);
      float wz = origin.z + (z - ZoneCells.Half);
      if (WorldGenerator.IsDeepnorth(wx, wz)) return true;
      return _tc.m_hmap.IsLava(new Vector3(wx, origin.y, wz), 0.6f);
    }

    private static (float, float) WorldXZ(Vector3 origin, int width, int i)
      => (origin.x + (i % width - ZoneCells.Half), origin.z + (i / width - ZoneCells.Half));

    // ---- debugging -----------------------------------------------------------

    internal static string DebugInfo(Vector3 p)
    {
      var sb = new StringBuilder();
      // A cell on a zone border can belong to several zones, and each is listed.
      foreach (var (zx, zz, i) in ZoneCells.Map(Cell.FromWorld(p.x, p.z)))
      {
        var zone = Find(zx, zz);
        if (zone == null)
        {
          sb.Append(string.Format("Zone {0},{1}: kein Gelände-Objekt. ", zx, zz));
          continue;
        }
        int width = zone._tc.m_width + 1;
        Color paint = zone._tc.m_modifiedPaint[i] ? zone._tc.m_paintMask[i] : zone._tc.m_hmap.GetPaintMask(i % width, i / width);
        CellGrid grid = zone.Grid;
        sb.Append(string.Format("Zone {0},{1} Punkt {2}: w {3:0.000}, Neigung {4:0}°, ", zx, zz, i, grid.GetWear(i), WearModel.TiltDeg(grid.GetWear(i)))
          + string.Format("Merker {0}, Erd-Tage {1}, gemalt ", (CellFlags)(grid.Flags[i] & 3), grid.DayCount(i))
          + string.Format("{0:0.00}, fremd {1:0.00}, Vanilla r {2:0.00} g {3:0.00} ", grid.Painted[i] / 255f, grid.Floor[i] / 255f, paint.r, paint.g)
          + string.Format("b {0:0.00}, Besitzer {1}. ", paint.b, zone.IsOwner ? "du" : "anderer"));
      }
      return sb.ToString();
    }

    internal static int DebugSetWear(Vector3 p, float w, int radius)
    {
      int count = 0;
      Cell centre = Cell.FromWorld(p.x, p.z);
      for (int dz = -radius; dz <= radius; dz++)
      {
        for (int dx = -radius; dx <= radius; dx++)
        {
          // Disc includes its rim.
          if (dx * dx + dz * dz > radius * radius) continue;
          foreach (var (zx, zz, i) in ZoneCells.Map(new Cell(centre.X + dx, centre.Z + dz)))
          {
            var zone = Find(zx, zz);
            // Only owned copies are changed, since only the owner saves.
            if (zone == null || !zone.IsOwner) continue;
            // Decays first, so the value set here is not aged by time that had already passed.
            zone.Decay();
            zone.Grid.SetWear(i, w);
            zone.WearVersion++;
            GrassLayer.OnWearChanged(zone, i);
            // Zero wear also clears all flags, including the day count.
            if (w <= 0f) zone.Grid.Flags[i] = 0;
            zone._unsavedWear = true;
            zone._nextPaint = Time.time;
            count++;
          }
        }
      }
      return count;
    }

    internal static int DebugAdvanceDays(float days)
    {
      int count = 0;
      // For example, 1 day at 1800 s is 1,800,000 ms.
      long shiftMs = (long)(days * DayLength() * 1000.0);
      foreach (var zone in All)
      {
        if (zone == null || !zone.IsOwner) continue;
        // Moves the clock back, so the next decay treats the days as elapsed.
        zone.Grid.TimeMs -= shiftMs;
        zone._nextPaint = Time.time;
        count++;
      }
      return count;
    }
  }
}
