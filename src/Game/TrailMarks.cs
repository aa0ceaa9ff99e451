/*
 * Once a second, Update rebuilds ground decals for trail zones near the camera and uploads them
 * into one particle system. When trails are off or there is no player or camera, the zone set is
 * cleared and an empty set is uploaded. Otherwise, zones out of range are dropped and loaded zones
 * in range get a ZoneMarks entry. Stale entries are rebuilt: all of them after Refresh, otherwise
 * only the nearest one per check. Build places one or two particles per qualifying cell on cached
 * ground with hashed jitter. Upload joins the lists nearest first, up to MaxMarks.
 */
using System;
using System.Collections.Generic;
using Footpath.Core;
using Footpath.Integration;
using UnityEngine;

namespace Footpath.Game
{
    // Permanent prints: the local camera's worn grid, in zones within ~100 m, as soft
    // decals in one buffer. Only spatially compact patches read as prints; trails
    // keep the spot masking.
    internal sealed class TrailMarks : MonoBehaviour
    {
        public const float SideOffset = 0.15f; // print centre offset left/right of the walking line (smaller = closer together or overlapping)
        public const float AlongJitter = 0.2f; // rhythm jitter along the walking direction (fraction of the stride)
        public const float AreaJitter = 0.35f; // position jitter of compact patches
        /// <summary>
        /// Compared as squared horizontal distance from the camera to the zone's position: 100 m
        /// gives a limit of 10000.
        /// </summary>
        public const float Range = 100f;
        /// <summary>
        /// Limits both the particles uploaded and the capacity the system is created with.
        /// </summary>
        public const int MaxMarks = 12000;
        /// <summary>
        /// Minimum age of a zone's build before an unforced rebuild.
        /// </summary>
        public const float RebuildSec = 5f;
        /// <summary>
        /// Age after which cached ground hits count as stale and are thrown away.
        /// </summary>
        public const float GroundRefreshSec = 60f;

        /// <summary>
        /// Set in Awake; Refresh and DebugState reach the component through it.
        /// </summary>
        private static TrailMarks _instance;
        private ParticleSystem _system;
        /// <summary>
        /// Set when the zone set or any zone's marks change; Upload does nothing while it is false.
        /// </summary>
        private bool _dirty;
        /// <summary>
        /// Set by Refresh; the next check rebuilds every zone in range at once instead of only the
        /// nearest stale one.
        /// </summary>
        private bool _force;
        private float _nextCheck;

        private const float CheckSec = 1f;
        private const float Lifetime = 1e7f; // effectively forever
        /// <summary>
        /// Cell index i maps to x = i % Size and z = i / Size.
        /// </summary>
        private const int Size = CellGrid.Size; // vertices per zone side

        /// <summary>
        /// Per-zone cache. The MinValue starting times make a new entry stale on its first check
        /// and bypass the rebuild delay.
        /// </summary>
        private sealed class ZoneMarks
        {
            public int Version = int.MinValue;
            public float BuiltAt = float.MinValue;
            public float GroundAt = float.MinValue;
            public int LiveVersion = int.MinValue;
            public float Distance;
            /// <summary>
            /// Compiler data the ground cache was taken for, compared by reference in Build.
            /// </summary>
            public byte[] TcData;
            public readonly List<ParticleSystem.Particle> Marks = new List<ParticleSystem.Particle>();
            /// <summary>
            /// Ground hit per cell index, including misses, so each cell is probed once per cache
            /// period.
            /// </summary>
            public readonly Dictionary<int, (bool Found, Vector3 Pos, Vector3 Normal)> Ground
                = new Dictionary<int, (bool, Vector3, Vector3)>();
        }

        private readonly Dictionary<TrailZone, ZoneMarks> _zones = new Dictionary<TrailZone, ZoneMarks>();
        private readonly List<TrailZone> _gone = new List<TrailZone>();
        private readonly List<ZoneMarks> _byDistance = new List<ZoneMarks>();
        private ParticleSystem.Particle[] _buffer = new ParticleSystem.Particle[256];

        private void Awake() => _instance = this;
        internal static void Refresh()
        {
            // Before Awake there is nothing to refresh; setting _nextCheck to 0 makes the next
            // Update run straight away.
            if (_instance == null) return;
            _instance._force = true;
            _instance._nextCheck = 0f;
        }

        private void Update()
        {
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + CheckSec;

            var cam = Utils.GetMainCamera();
            bool visible = TrailConfig.Active != null && TrailConfig.Active.Value
                && Player.m_localPlayer != null && cam != null;

            if (!visible)
            {
                // Clearing marks the state dirty, so Upload sends zero particles to an existing
                // system.
                if (_zones.Count > 0) { _zones.Clear(); _dirty = true; }
                Upload();
                return;
            }
            var camPos = cam.transform.position;
            TrailPrints.Tick(camPos);

            _gone.Clear();
            foreach (var zone in _zones.Keys)
                if (zone == null || !InRange(zone, camPos)) _gone.Add(zone);
            foreach (var zone in _gone) _zones.Remove(zone);
            if (_gone.Count > 0) _dirty = true;

            TrailZone nearest = null;
            ZoneMarks nearestMarks = null;
            float nearestDist = float.MaxValue;
            foreach (var zone in TrailZone.Loaded)
            {
                if (zone == null || !InRange(zone, camPos)) continue;
                if (!_zones.TryGetValue(zone, out var marks)) _zones[zone] = marks = new ZoneMarks();
                var p = zone.transform.position;
                // Squared horizontal distance, used only for comparisons: choosing the nearest
                // stale zone and ordering the upload.
                marks.Distance = (p.x - camPos.x) * (p.x - camPos.x) + (p.z - camPos.z) * (p.z - camPos.z);

                // rebuild when the wear or the live prints changed or the cached ground is old,
                // but not more often than every RebuildSec
                bool stale = (marks.Version != zone.WearVersion || marks.LiveVersion != TrailPrints.LiveVersion) || Time.time - marks.GroundAt >= GroundRefreshSec;
                // Unforced: a zone whose wear changed 3 s after its last build waits until that
                // build is 5 s old.
                if (!_force && (!stale || Time.time - marks.BuiltAt < RebuildSec)) continue;
                // Leaving here also skips resetting _force, so a forced rebuild is tried again at
                // the next check.
                if (!EnsureSystem()) return;
                if (_force)
                {
                    Build(zone, marks);
                    _dirty = true;
                }
                else if (marks.Distance < nearestDist)
                {
                    nearest = zone; nearestMarks = marks; nearestDist = marks.Distance;
                }
            }

            if (nearest != null)
            {
                Build(nearest, nearestMarks); // at most one zone per frame
                _dirty = true;
            }

            _force = false;
            Upload();
        }

        private static bool InRange(TrailZone zone, Vector3 camPos)
        {
            var p = zone.transform.position;
            float dx = p.x - camPos.x, dz = p.z - camPos.z;
            return dx * dx + dz * dz <= Range * Range;
        }

        // Scratch buffers for the neighbour wear on both sides of each direction (Core/MarkLayout).
        private static readonly float[] Plus = new float[4];
        private static readonly float[] Minus = new float[4];
        private static readonly TrailPrints.Part[] Parts = new TrailPrints.Part[2];

        private static void Build(TrailZone zone, ZoneMarks marks)
        {
            // Versions and time are stored first, so the staleness check sees this build even when
            // it yields no marks.
            marks.Version = zone.WearVersion;
            marks.LiveVersion = TrailPrints.LiveVersion;
            marks.BuiltAt = Time.time;
            marks.Marks.Clear();
            // Resetting GroundAt here is what clears the ground-age part of the staleness test.
            if (marks.TcData != zone.LastTcData || Time.time - marks.GroundAt >= GroundRefreshSec)
            {
                // new compiler data or an old cache: find the ground again
                marks.TcData = zone.LastTcData;
                marks.Ground.Clear();
                marks.GroundAt = Time.time;
            }

            // Last vertex index on a side; cells with x or z equal to it lie on a seam shared with
            // a neighbouring zone.
            const int Width = Size - 1;
            var tint = TrailPrints.CurrentTint;
            var wear = zone.Grid.Wear;
            for (int i = 0; i < wear.Length; i++)
            {
                float value = wear[i];
                // Wear below ThinFromW never gives a print.
                if (value < MarkLayout.ThinFromW) continue;
                var cell = zone.CellWorld(i);
                if (!MarkLayout.Present(value, cell.x, cell.z)) continue;
                int x = i % Size, z = i / Size;
                if ((x == Width || z == Width) && TrailZone.HasPrimaryElsewhere(zone, cell)) continue; // seam handled by the owner
                // Gathers the neighbour wear on both sides in four directions; Classify uses this
                // to choose a patch, a directed print or nothing.
                for (int d = 0; d < 4; d++)
                {
                    Plus[d] = WearNear(zone, x, z, MarkLayout.DirX[d], MarkLayout.DirZ[d]);
                    Minus[d] = WearNear(zone, x, z, -MarkLayout.DirX[d], -MarkLayout.DirZ[d]);
                }
                int kind = MarkLayout.Classify(value, Plus, Minus);
                if (kind == MarkLayout.None) continue;
                // The same constant sets both how many area cells keep a print and how far their
                // prints are jittered.
                if (kind == MarkLayout.Area && WearModel.Hash01(cell.x, cell.z) >= AreaJitter) continue; // spotty patch
                var key = Cell.FromWorld(cell.x, cell.z);
                if (TrailPrints.HasLivePrintNear(key)) continue; // fading live print: new prints step around it
                // Ground is probed once per cell and cached, misses included, until the cache is
                // reset.
                if (!marks.Ground.TryGetValue(i, out var ground)) marks.Ground[i] = ground = FindGround(cell);
                if (!ground.Found) continue;
                if (zone.IsFieldOrPavedAt(i)) continue;

                // Maps the hash h to 2h − 1: h 0.75 gives 0.5.
                float jx = WearModel.Hash01(cell.x + 0.11f, cell.z + 0.73f) * 2f - 1f;
                float px, pz, angle;
                if (kind == MarkLayout.Area)
                {
                    px = jx * AreaJitter;
                    pz = (WearModel.Hash01(cell.x - 0.47f, cell.z - 0.29f) * 2f - 1f) * AreaJitter;
                    angle = WearModel.Hash01(cell.x + 0.31f, cell.z - 0.57f) * 360f;
                }
                else
                {
                    MarkLayout.Along(kind, out float fx, out float fz);
                    int step = MarkLayout.StepIndex(kind, cell.x, cell.z);
                    // The print sits across the walking line, alternating by step parity. For
                    // direction (0,1), an even step gives px 0.15 and an odd step −0.15, with pz
                    // carrying the along jitter.
                    float side = (step & 1) == 0 ? SideOffset : -SideOffset;
                    float along = jx * AlongJitter;
                    px = fz * side + fx * along;
                    pz = -fx * side + fz * along;
                    // The print faces the walking direction, turned by up to ±10 degrees from a
                    // hash.
                    angle = TrailPrints.SpinAlong(new Vector3(fx, 0f, fz)) + (WearModel.Hash01(cell.x + 0.31f, cell.z - 0.57f) * 2f - 1f) * 10f;
                }
                var normal = ground.Normal;
                // The height offset keeps the centre on the ground plane through ground.Pos:
                // n·offset = 0. With normal (0.6,0.8,0) and px 0.15 it is −0.1125. It is skipped
                // when the normal is near horizontal.
                Vector3 center = ground.Pos + new Vector3(px, normal.y > 0.1f ? -(normal.x * px + normal.z * pz) / normal.y : 0f, pz);
                float size = Mathf.Lerp(TrailPrints.SizeMin, TrailPrints.SizeMax, WearModel.Hash01(cell.x - 0.83f, cell.z + 0.19f));

                float spin = angle * Mathf.Deg2Rad;
                // Horizontal unit vector for the print angle; angle 0 gives (0,0,−1).
                var down = new Vector3(-Mathf.Sin(spin), 0f, -Mathf.Cos(spin));
                int count = TrailPrints.StepParts(center, normal, down, size, Parts);
                var euler = TrailPrints.DecalEuler(normal, angle);
                for (int p = 0; p < count; p++)
                    marks.Marks.Add(new ParticleSystem.Particle
                    {
                        position = Parts[p].position,
                        rotation3D = euler,
                        velocity = -normal * 0.001f,
                        startSize3D = Parts[p].size,
                        startColor = tint,
                        startLifetime = Lifetime,
                        remainingLifetime = Lifetime,
                        randomSeed = (uint)unchecked((i * 2 + p) * 2654435761L),
                    });
            }
        }

        /// <summary>
        /// Inside the grid the wear is read directly. Past an edge, for example x = Width and dx =
        /// 1, it is read from the world cell through TrailZone.WearAt.
        /// </summary>
        private static float WearNear(TrailZone zone, int x, int z, int dx, int dz)
        {
            int nx = x + dx, nz = z + dz;
            if (nx >= 0 && nx < Size && nz >= 0 && nz < Size)
                return zone.Grid.Wear[nz * Size + nx];
            var c = zone.CellWorld(z * Size + x);
            return TrailZone.WearAt(Cell.FromWorld(c.x + dx, c.z + dz));
        }

        /// <summary>
        /// Finds the height, then the terrain collider at that point. It rejects points under
        /// liquid, ground where no trail is allowed, and the Ashlands.
        /// </summary>
        private static (bool Found, Vector3 Pos, Vector3 Normal) FindGround(Vector3 cell)
        {
            var probe = new Vector3(cell.x, 0f, cell.z);
            if (!Heightmap.GetHeight(probe, out float height)) return (false, default, default);
            probe.y = height;
            // rest exactly on the collider the player stands on
            if (!Emitters.TerrainHit(probe, out var hit)) return (false, default, default);
            if (Floating.GetLiquidLevel(hit.point, 1f, LiquidType.All) > hit.point.y) return (false, default, default);
            if (!TrailGround.Allows(hit.point, checkPaint:false)) return (false, default, default);
            // no prints in the Ashlands
            if (Heightmap.FindBiome(hit.point) == Heightmap.Biome.AshLands) return (false, default, default);
            return (true, hit.point, hit.normal);
        }

        private void Upload()
        {
            if (!_dirty) return;
            _dirty = false;

            int total = 0;
            foreach (var marks in _zones.Values) total += marks.Marks.Count;
            // The total is capped before any copying, so the buffer never needs more than MaxMarks
            // entries.
            total = Mathf.Min(total, MaxMarks);
            if (_system == null) return;
            // Grows to the next power of two, so 3000 marks give a 4096 entry buffer.
            if (_buffer.Length < total) _buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(total)];
            _byDistance.Clear();
            _byDistance.AddRange(_zones.Values);
            // Nearest zones are copied first, so when the cap is reached the farthest zones lose
            // their marks.
            _byDistance.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            int count = 0;
            foreach (var marks in _byDistance)
            {
                foreach (var mark in marks.Marks)
                {
                    if (count >= total) break;
                    _buffer[count++] = mark;
                }
            }
            _system.SetParticles(_buffer, count);
            TrailPrints.Settle(_system);
        }

        private bool EnsureSystem()
        {
            if (_system != null) return true;
            // Created on the first build and sized to MaxMarks.
            _system = TrailPrints.CreateSystem("Footpath_Marks", MaxMarks, out _);
            if (_system == null) return false;
            TrailPrints.DisableOverLifetime(_system); // particles live forever
            return true;
        }

        /// <summary>
        /// Status text with the particle count of the system and the number of tracked zones, or a
        /// fixed off text when there is no instance.
        /// </summary>
        internal static string DebugState()
        {
            if (_instance == null) return "Bleibende Abdrücke: aus.";
            int zones = _instance._zones.Count;
            int particles = _instance._system != null ? _instance._system.particleCount : 0;
            return $"Bleibende Abdrücke: {particles} in {zones} Zonen.";
        }
    }
}
