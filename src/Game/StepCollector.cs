/*
 * Turns the local player's movement, and that of whatever it rides or pulls, into per-zone lists
 * of cell wear, and delivers them to trail zones. Update gates everything on the player, network,
 * scene and the Active setting. It then calls Sample every 0.25 s and Send every 2 s. Sample keeps
 * one StepTrace per emitter id and turns positions into cells, which it attracts, widens and files
 * into _buffer by zone. Send merges each zone's list and hands it to the zone if one exists.
 * Otherwise it trims the list and may create the zone once it has stayed ready, timed through
 * _readySince.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Footpath.Core;
using Footpath.Integration;
using UnityEngine;

namespace Footpath.Game
{
    // Takes the steps of the local player and of what it rides or pulls, sends them to the
    // owner of the zone holding each cell, and decides when this client creates a zone that
    // has no owner yet.
    internal sealed class StepCollector : MonoBehaviour
    {
        private const float SampleInterval = 0.25f;
        private const float SendInterval = 2f;
        /// <summary>
        /// Upper bound for a zone's list while no zone object exists; after merging, the oldest
        /// entries beyond it are dropped.
        /// </summary>
        private const int MaxBufferedPerZone = 512;

        /// <summary>
        /// One trace per emitter id, created on first sight and kept between samples, so each new
        /// position is added to the same trace.
        /// </summary>
        private readonly Dictionary<int, StepTrace> _traces = new Dictionary<int, StepTrace>();
        /// <summary>
        /// Keyed by zone coordinates; each entry is a cell index inside that zone and its wear.
        /// Sample fills it and Send merges and empties it.
        /// </summary>
        private readonly Dictionary<(int, int), List<(int Cell, float Wear)>> _buffer =
            new Dictionary<(int, int), List<(int, float)>>();
        /// <summary>
        /// Time a zone was first seen ready for creation. An entry is removed when the zone is not
        /// ready, when it is found, when creation is triggered, or during teleport.
        /// </summary>
        private readonly Dictionary<(int, int), float> _readySince = new Dictionary<(int, int), float>();
        /// <summary>
        /// Scratch collections reused on every call and cleared before each use; _mergeIndex maps a
        /// cell to its slot in _merged.
        /// </summary>
        private readonly List<Emitter> _emitters = new List<Emitter>();
        private readonly List<Cell> _cells = new List<Cell>();
        private readonly List<(Cell Cell, float Wear)> _wide = new List<(Cell, float)>();
        private readonly Dictionary<int, int> _mergeIndex = new Dictionary<int, int>();
        private readonly List<(int Cell, float Wear)> _merged = new List<(int, float)>();

        private float _nextSample;
        private float _nextSend;

        private void Update()
        {
            var local = Player.m_localPlayer;
            if (local == null || ZNet.instance == null || ZNetScene.instance == null) return;
            if (TrailConfig.Active == null || !TrailConfig.Active.Value) return;

            if (Time.time >= _nextSample)
            {
                // The next deadline counts from now, not from the old deadline, so after a long
                // frame one sample runs instead of several catching up.
                _nextSample = Time.time + SampleInterval;
                Sample(local);
            }

            if (Time.time >= _nextSend)
            {
                _nextSend = Time.time + SendInterval;
                Send(local);
            }
        }

        private void Sample(Player local)
        {
            Emitters.Collect(local, _emitters);
            foreach (var e in _emitters)
            {
                if (!_traces.TryGetValue(e.Id, out var trace)) _traces[e.Id] = trace = new StepTrace();
                if (!e.Valid || !AllowedAt(e.Pos))
                {
                    // A disallowed or invalid emitter resets its trace and yields no cells in this
                    // sample.
                    trace.Reset();
                    continue;
                }

                _cells.Clear();
                // One position may add zero, one or several cells to _cells.
                trace.Add(e.Pos.x, e.Pos.z, _cells);
                foreach (var cell in _cells)
                {
                    // Attraction first, then width: a step never gets worn from its rest
                    // position onto bare ground next to an existing path.
                    var attracted = Bundling.Attract(cell, e.Dir.x, e.Dir.z, TrailZone.WearAt);
                    _wide.Clear();
                    // Widen spreads the attracted cell over the emitter's half width, writing each
                    // covered cell with its own wear into _wide.
                    Bundling.Widen(attracted, e.Dir.x, e.Dir.z, e.HalfWidth, _wide);
                    foreach (var (c, wear) in _wide)
                    {
                        // One cell may map into more than one zone, and the same wear is then
                        // buffered for each of them.
                        foreach (var (zx, zz, index) in ZoneCells.Map(c))
                            Buffer((zx, zz)).Add((index, wear));
                    }
                }
            }
        }

        /// <summary>
        /// A position counts only if the ground allows a trail (paint not checked), the area access
        /// check passes, and it is outside a no-build location.
        /// </summary>
        private static bool AllowedAt(Vector3 pos)
            => TrailGround.Allows(pos, checkPaint:false) && PrivateArea.CheckAccess(pos, 0f, false, true) && !Location.IsInsideNoBuildLocation(pos);

        private List<(int Cell, float Wear)> Buffer((int, int) zone)
        {
            // Creates a zone's list on first use; the list stays in _buffer even after Send
            // empties it.
            if (!_buffer.TryGetValue(zone, out var list)) _buffer[zone] = list = new List<(int, float)>();
            return list;
        }

        private void Send(Player local)
        {
            // During teleport the camera may sit far away; never create a zone then.
            if (local.IsTeleporting()) _readySince.Clear();

            foreach (var kv in _buffer.ToList())
            {
                var (zx, zz) = kv.Key;
                var cells = kv.Value;
                // Lists emptied by an earlier Send stay in the dictionary and are skipped here.
                if (cells.Count == 0) continue;

                var zone = TrailZone.Find(zx, zz);
                if (zone != null)
                {
                    // The merged list, one entry per cell at its highest wear, goes both to
                    // SendSteps and to Predict before it is emptied.
                    Merge(cells);
                    zone.SendSteps(cells);
                    zone.Predict(cells);
                    cells.Clear();
                    // With a zone present, no creation is pending any more.
                    _readySince.Remove(kv.Key);
                    continue;
                }

                // Keep a bounded live buffer even without an owner: the data is applied
                // once the zone exists, if it is still worn then.
                Merge(cells);
                // Merge keeps first-appearance order, so the front holds the oldest cells; with
                // 600 entries the first 88 are removed, leaving 512.
                if (cells.Count > MaxBufferedPerZone) cells.RemoveRange(0, cells.Count - MaxBufferedPerZone);
                TryCreate(kv.Key, local);
            }
        }

        // Several steps of one burst can fall into the same cell; keep the highest wear.
        private void Merge(List<(int Cell, float Wear)> cells)
        {
            // Example: [(5,0.2),(7,0.4),(5,0.6)] becomes [(5,0.6),(7,0.4)], keeping the order in
            // which each cell first appeared.
            _mergeIndex.Clear();
            _merged.Clear();
            foreach (var (cell, wear) in cells)
            {
                if (!_mergeIndex.TryGetValue(cell, out var i))
                {
                    _mergeIndex[cell] = _merged.Count;
                    _merged.Add((cell, wear));
                }
                else _merged[i] = (cell, Mathf.Max(_merged[i].Wear, wear));
            }
            // The result is copied back into the same list object, so the entry in _buffer keeps
            // pointing at it.
            cells.Clear();
            cells.AddRange(_merged);
        }

        private void TryCreate((int, int) zone, Player local)
        {
            // Zone coordinates times ZoneSize give the probe point; zone (2,-1) becomes
            // (2·ZoneSize, 0, −ZoneSize).
            var center = new Vector3(zone.Item1 * ZoneCells.ZoneSize, 0f, zone.Item2 * ZoneCells.ZoneSize);
            var hm = Heightmap.FindHeightmap(center);
            bool ready = !local.IsTeleporting() && ZNetScene.instance.IsAreaReady(center) && hm != null
                         && TerrainComp.FindTerrainCompiler(center) == null; // no compiler exists there yet
            if (!ready)
            {
                // Any failed check restarts the wait from zero at the next ready Send.
                _readySince.Remove(zone);
                return;
            }

            // Time stays recorded across Sends for as long as the zone remains ready.
            if (!_readySince.TryGetValue(zone, out var since)) _readySince[zone] = since = Time.time;

            // Collects the ZDO owner of every valid player standing in the zone. Rank places this
            // session among them, and ShouldCreate weighs that rank against how long the zone has
            // been ready.
            long session = ZDOMan.GetSessionID();
            var owners = new List<long>();
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.m_nview == null || !player.m_nview.IsValid()) continue;
                var p = player.transform.position;
                if (CreatorRank.InZone(p.x, p.z, zone.Item1, zone.Item2)) owners.Add(player.m_nview.GetZDO().GetOwner());
            }
            int rank = CreatorRank.Rank(session, owners);

            if (!CreatorRank.ShouldCreate(rank, Time.time - since)) return;
            _readySince.Remove(zone);
            // Creating the compiler on the zone's heightmap is what this client contributes; the
            // zone object itself is not built here.
            hm.GetAndCreateTerrainCompiler();
        }
    }
}
