using System;
using System.Collections.Generic;
using Footpath.Core;
using Footpath.Integration;
using UnityEngine;

namespace Footpath.Game
{
    /// <summary>
    /// Runs the Grass Layer as a post-pass over Valheim's own renderer.
    /// Every patch with trail wear under it gets every eligible instanced
    /// clutter type on it in its own <see cref="BladeSet"/>; patches without
    /// wear, or whose sets are no longer alive, are retired again.
    ///
    /// Changes to wear and clearing are queued per trail cell, and at most a
    /// fixed number of them are applied per pass; the rest wait for the next.
    /// </summary>
    internal sealed class GrassLayer : MonoBehaviour
    {
        private const float LiveInterval = 0.1f;
        private const float RelaxInterval = 0.25f;
        /// <summary>
        /// How much the walking heading of an already settled blade must
        /// change before it is redrawn, so circling or crossing again does
        /// not recompute every bent blade around.
        /// </summary>
        private const float RewriteHeadingDeg = 30f;
        /// <summary>
        /// Falling blades live on the Update clock until their spring has
        /// come to rest. The cap bounds the per-frame cost of many falls at
        /// once; past it the angle is written directly.
        /// </summary>
        private const int MaxFalling = 6000;
        private static GrassLayer _instance;
        private static readonly Dictionary<Vector2Int, PatchEntry> Patches = new Dictionary<Vector2Int, PatchEntry>();
        /// <summary>
        /// Trail cells whose wear may have changed since the last pass. A
        /// set, so the same cell twice is one write.
        /// </summary>
        private static readonly HashSet<long> PendingWear = new HashSet<long>();
        /// <summary>The trodden cells that may have started or stopped clearing.</summary>
        private static readonly HashSet<long> PendingPaint = new HashSet<long>();
        private static readonly List<long> Drain = new List<long>();
        private static readonly List<Fall> Falls = new List<Fall>();
        /// <summary>
        /// Clutter asset lookup by spawned object name, rebuilt only when the
        /// game's clutter list changes size.
        /// </summary>
        private static Dictionary<string, ClutterSystem.Clutter> _clutterByPrefab;
        private static int _clutterCount = -1;
        /// <summary>Advances whenever the lookup is renewed, so cached decisions refresh once.</summary>
        private static int _lookupVersion;
        private float _nextLive;
        private float _nextRelax;
        /// <summary>Cells handled per pass; the rest wait for the next one.</summary>
        private const int MaxPendingPerPass = 400;
        private readonly List<LivePress> _presses = new List<LivePress>();
        private readonly List<Vector2Int> _dead = new List<Vector2Int>();

        private void Awake()
        {
            _instance = this;
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        public static void OnWearChanged(TrailZone zone, int index)
        {
            // Changes reported while no layer exists are not queued and are never applied later.
            if (_instance != null)
            {
                PendingWear.Add(Key(zone, index));
            }
        }

        public static void OnPaintChanged(TrailZone zone, IEnumerable<int> indices)
        {
            if (_instance == null)
            {
                return;
            }

            foreach (int cell in indices)
            {
                PendingPaint.Add(Key(zone, cell));
            }
        }

        /// <summary>
        /// Packs zone x into bits 32 to 47, zone y into bits 16 to 31 and the cell index into the
        /// low bits. The index must stay below 65536, or it runs into the zone y field. For zone
        /// (-1, 2) and index 5 the key is 0xFFFF_0002_0005, and Unpack turns it back into (-1, 2,
        /// 5).
        /// </summary>
        private static long Key(TrailZone zone, int index)
        {
            // Masked, because a negative coordinate sign-extends and would
            // then overwrite the more significant one.
            return ((long)(zone.Zone.x & 0xFFFF) << 32)
                | ((long)(zone.Zone.y & 0xFFFF) << 16)
                | (uint)index;
        }

        public static void OnPatchBuilt(Vector2Int id, ClutterSystem.PatchData data)
        {
            if (_instance == null || data == null)
            {
                return;
            }

            // A patch with no wear under it keeps no entry. Any later press rebuilds it through
            // Get.
            if (!WearUnder(data.center))
            {
                Retire(id);
                return;
            }

            PatchEntry entry = Build(id, data);

            // A patch built on already worn ground shows its wear at once.
            foreach (BladeSet set in entry.Sets)
            {
                for (int i = 0; i < set.Count; i++)
                {
                    set.ApplyPersistent(i);
                }
            }
        }

        /// <summary>
        /// Whether any trail cell within the patch's footprint, widened by
        /// one cell on every side, carries wear.
        /// </summary>
        private static bool WearUnder(Vector3 center)
        {
            ClutterSystem cs = ClutterSystem.instance;

            // Half the patch size plus one cell. For a patch size of 10 this scans a 12 by 12 area
            // around the centre.
            float half = cs.m_grassPatchSize / 2f + 1f;
            Cell min = Cell.FromWorld(center.x - half, center.z - half);
            Cell max = Cell.FromWorld(center.x + half, center.z + half);

            TrailZone zone = null;
            int zx = int.MinValue;
            int zz = int.MinValue;

            for (int z = min.Z; z <= max.Z; z++)
            {
                for (int x = min.X; x <= max.X; x++)
                {
                    ZoneCells.Primary(new Cell(x, z), out int tryZx, out int tryZz, out int index);

                    // The zone is looked up again only when the cell falls in a different zone
                    // than the one before.
                    if (tryZx != zx || tryZz != zz)
                    {
                        zx = tryZx;
                        zz = tryZz;
                        zone = TrailZone.Find(tryZx, tryZz);
                    }

                    if (zone != null && zone.Grid.Wear[index] > 0f)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static PatchEntry Get(Vector2Int id)
        {
            ClutterSystem cs = ClutterSystem.instance;

            // Returns null when the game has no patch here, so presses and touches skip it.
            if (cs == null || !cs.m_patches.TryGetValue(id, out ClutterSystem.PatchData data))
            {
                return null;
            }

            EnsureLookup(cs);

            // The cached entry is reused only if it belongs to the same PatchData instance and
            // every set is still alive. Otherwise the patch is rebuilt and the old sets are
            // retired.
            if (Patches.TryGetValue(id, out PatchEntry entry) && ReferenceEquals(entry.Data, data) && AllAlive(entry))
            {
                if (entry.LookupVersion != _lookupVersion)
                {
                    AddMissingSets(entry);
                }

                return entry;
            }

            return Build(id, data);
        }

        /// <summary>
        /// Adds sets for clutter types that became eligible after this patch
        /// was built, once the lookup has been renewed.
        /// </summary>
        private static void AddMissingSets(PatchEntry entry)
        {
            // The version is set before the scan, so this runs at most once per lookup renewal.
            entry.LookupVersion = _lookupVersion;

            foreach (GameObject spawned in entry.Data.m_objects)
            {
                if (spawned == null)
                {
                    continue;
                }

                InstanceRenderer renderer = spawned.GetComponent<InstanceRenderer>();
                if (renderer == null || renderer.m_instanceCount == 0 || !Eligible(spawned.name))
                {
                    continue;
                }

                bool exists = false;
                foreach (BladeSet set in entry.Sets)
                {
                    if (ReferenceEquals(set.Renderer, renderer)) { exists = true; break; }
                }
                if (exists) continue;

                BladeSet added = new BladeSet(renderer);
                entry.Sets.Add(added);
                // A newly added set shows the current wear at once, just as a freshly built patch
                // does.
                for (int i = 0; i < added.Count; i++) added.ApplyPersistent(i);
            }
        }

        private static bool AllAlive(PatchEntry entry)
        {
            foreach (BladeSet set in entry.Sets)
            {
                if (!set.Alive)
                {
                    return false;
                }
            }
            return true;
        }

        private static PatchEntry Build(Vector2Int id, ClutterSystem.PatchData data)
        {
            // Retiring first marks any earlier sets of this id, so nothing keeps writing to
            // renderers that have been replaced.
            Retire(id);

            EnsureLookup(ClutterSystem.instance);

            // The version is read after the lookup is brought up to date, so
            // the entry does not look outdated on its next visit.
            PatchEntry entry = new PatchEntry { Data = data, LookupVersion = _lookupVersion };

            foreach (GameObject spawned in data.m_objects)
            {
                if (spawned == null)
                {
                    continue;
                }

                InstanceRenderer renderer = spawned.GetComponent<InstanceRenderer>();
                if (renderer == null || renderer.m_instanceCount == 0 || !Eligible(spawned.name))
                {
                    continue;
                }

                entry.Sets.Add(new BladeSet(renderer));
            }

            Patches[id] = entry;
            return entry;
        }

        /// <summary>
        /// Debug summary: every tracked type around a position, how many of
        /// its blades are touched, and the mean tilt and drawn height.
        /// </summary>
        internal static string DebugBlades(Vector3 pos, float radius)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            float radiusSquared = radius * radius;

            foreach (var patch in Patches)
            {
                foreach (BladeSet set in patch.Value.Sets)
                {
                    if (!set.Alive)
                    {
                        continue;
                    }

                    int inRange = 0, bent = 0;
                    float angleSum = 0f, heightSum = 0f;

                    for (int i = 0; i < set.Count; i++)
                    {
                        float dx = set.Original[i].m03 - pos.x;
                        float dz = set.Original[i].m23 - pos.z;
                        if (dx * dx + dz * dz > radiusSquared)
                        {
                            continue;
                        }

                        inRange++;
                        angleSum += set.Angle[i];
                        // Drawn height is the up column's y divided by the original scale, so 1 is
                        // upright and 0 is flat. A zero scale counts as upright.
                        float scale = ((Vector3)set.Original[i].GetColumn(1)).magnitude;
                        Vector4 up = set.Renderer.m_instances[i].GetColumn(1);
                        heightSum += scale > 0.0001f ? up.y / scale : 1f;
                        if (set.Angle[i] > 0.5f || set.Scale[i] < 0.999f)
                        {
                            bent++;
                        }
                    }

                    if (inRange == 0)
                    {
                        continue;
                    }

                    builder.Append(
                        set.Renderer.name + (set.Flat ? " flach" : " hoch") + ": "
                        + inRange + " Halme, angefasst " + bent + ", ")
                        .Append("Neigung " + (angleSum / inRange).ToString("0") + "°, Höhe "
                        + (heightSum / inRange).ToString("0.00") + "; ");
                }
            }

            return builder.Length > 0
                ? builder.ToString()
                : "Keine erfassten Halme im Umkreis (Feld ohne Abnutzung und ohne Tritt).";
        }

        /// <summary>
        /// Marks every set of the patch as retired and forgets the patch.
        /// </summary>
        private static void Retire(Vector2Int id)
        {
            if (!Patches.TryGetValue(id, out PatchEntry entry))
            {
                return;
            }

            foreach (BladeSet set in entry.Sets)
            {
                set.Retired = true;
            }

            Patches.Remove(id);
        }

        /// <summary>
        /// Rebuilt only when the clutter asset list changes size, so the
        /// per-patch work is a dictionary read.
        /// </summary>
        private static void EnsureLookup(ClutterSystem cs)
        {
            if (cs == null || (_clutterByPrefab != null && _clutterCount == cs.m_clutter.Count))
            {
                return;
            }

            _clutterByPrefab = new Dictionary<string, ClutterSystem.Clutter>();
            foreach (ClutterSystem.Clutter clutter in cs.m_clutter)
            {
                if (clutter.m_prefab != null)
                {
                    // Unity names spawned copies with a "(Clone)" suffix. Keys carry it, so they
                    // match the spawned objects' names.
                    _clutterByPrefab[clutter.m_prefab.name + "(Clone)"] = clutter;
                }
            }

            _clutterCount = cs.m_clutter.Count;
            _lookupVersion++;
        }

        /// <summary>
        /// A clutter type counts when it is instanced and grows only on
        /// uncleared ground, read from the game's own clutter settings.
        /// </summary>
        private static bool Eligible(string objectName)
        {
            // False until the lookup exists, so no set is built before the clutter list has been
            // read.
            return _clutterByPrefab != null
                && _clutterByPrefab.TryGetValue(objectName, out ClutterSystem.Clutter clutter)
                && clutter.m_instanced && clutter.m_onUncleared && !clutter.m_onCleared;
        }

        private void Update()
        {
            ClutterSystem cs = ClutterSystem.instance;

            if (cs == null)
            {
                return;
            }

            float now = Time.time;

            // Falling blades are integrated every frame, outside the throttle
            // below, so a lowered frame rate stretches a blade's fall rather
            // than breaking its balance.
            if (Falls.Count > 0)
            {
                StepFalls(Time.deltaTime);
            }

            if (now >= _nextLive)
            {
                _nextLive = now + LiveInterval;

                // Live presses are collected only while the layer is active. Queued changes and
                // relaxing go on regardless.
                if (TrailConfig.Active != null && TrailConfig.Active.Value)
                {
                    Live(cs, now);
                }
            }

            // ApplyPending runs before Relax, so blades it activates are handled in the same pass.
            if (now >= _nextRelax)
            {
                _nextRelax = now + RelaxInterval;
                ApplyPending(cs);
                Relax(now, RelaxInterval);
            }
        }

        private void Live(ClutterSystem cs, float now)
        {
            LiveEmitters.Collect(Player.m_localPlayer, cs.m_distance, _presses);

            foreach (LivePress press in _presses)
            {
                Press(cs, press, now);
            }
        }

        private static void Press(ClutterSystem cs, LivePress press, float now)
        {
            float radius = press.Radius;
            Vector2Int min = cs.GetVegPatch(press.Pos - new Vector3(radius, 0f, radius));
            Vector2Int max = cs.GetVegPatch(press.Pos + new Vector3(radius, 0f, radius));
            Cell bladeMin = Cell.FromWorld(press.Pos.x - radius, press.Pos.z - radius);
            Cell bladeMax = Cell.FromWorld(press.Pos.x + radius, press.Pos.z + radius);
            float radiusSquared = radius * radius;
            // Brings any heading into [0, 360). For example -90 becomes 270, and 450 becomes 90.
            float heading = (press.Heading % 360f + 360f) % 360f;
            float headingRad = heading * Mathf.Deg2Rad;
            // Headings run from +z toward +x, as in HeadingOf. (aheadX, aheadZ) = (sin h, cos h)
            // points along the heading, and (sideX, sideZ) = (cos h, -sin h) lies at right
            // angles to it.
            float sideX = Mathf.Cos(headingRad), sideZ = -Mathf.Sin(headingRad);
            float aheadX = -sideZ, aheadZ = sideX;

            for (int pz = min.y; pz <= max.y; pz++)
            {
                for (int px = min.x; px <= max.x; px++)
                {
                    PatchEntry entry = Get(new Vector2Int(px, pz));
                    if (entry == null)
                    {
                        continue;
                    }

                    foreach (BladeSet set in entry.Sets)
                    {
                        for (int bz = bladeMin.Z; bz <= bladeMax.Z; bz++)
                        {
                            for (int bx = bladeMin.X; bx <= bladeMax.X; bx++)
                            {
                                if (!set.BladesAt(new Cell(bx, bz), out int first, out int end, out int[] items))
                                {
                                    continue;
                                }

                                // The blades of one cell share a bucket with
                                // anything their jitter rounds across the
                                // border, so each one's own position decides.
                                for (int j = first; j < end; j++)
                                {
                                    int i = items[j];
                                    float dx = set.Original[i].m03 - press.Pos.x;
                                    float dz = set.Original[i].m23 - press.Pos.z;
                                    if (dx * dx + dz * dz > radiusSquared
                                        || set.Cleared[i])
                                    {
                                        continue;
                                    }

                                    float blade = (GrassMath.OutwardHeading(heading,
                                        dx * sideX + dz * sideZ, radius)
                                        + GrassMath.HeadingJitter(set.Original[i].m03, set.Original[i].m23)) % 360f;
                                    if (blade < 0f) blade += 360f;
                                    float fallShare = GrassMath.FallShare(dx * aheadX + dz * aheadZ, radius) * GrassMath.LateralShare(dx * sideX + dz * sideZ, radius);
                                    // A full contact bends a blade to 70 degrees; a partial one
                                    // bends it in proportion.
                                    float target = WearModel.TiltMaxDeg * fallShare;
                                    bool turned = Mathf.Abs(Mathf.DeltaAngle(set.Heading[i], blade)) > RewriteHeadingDeg;

                                    // Only a blade that is settled, not turned and already at
                                    // least 1 degree short of the target is left where it is.
                                    if (!turned && set.Angle[i] >= target - 1f && set.FallSlot[i] == 0)
                                    {
                                        // Already down in this heading: a full
                                        // contact only renews the press time.
                                        if (fallShare >= 1f) { set.PressedAt[i] = now; set.Activate(i); }
                                    }
                                    else
                                    {
                                        // A partial contact is backdated by the age matching its
                                        // share, so it looks like an older press. PressedAt only
                                        // ever moves forward, and negative infinity marks a blade
                                        // never pressed.
                                        float age = now - GrassMath.AgeForShare(fallShare);
                                        if (float.IsNegativeInfinity(set.PressedAt[i]) || age > set.PressedAt[i])
                                        {
                                            set.PressedAt[i] = age;
                                        }

                                        set.WalkHeading[i] = blade;
                                        set.Activate(i);
                                        StartFall(set, i, target, blade, turned);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Drains as much of each pending set as this pass is allowed to
        /// touch: paints first, the remaining budget goes to wear, and the
        /// rest waits for the next pass.
        /// </summary>
        private static void ApplyPending(ClutterSystem cs)
        {
            if (PendingWear.Count == 0 && PendingPaint.Count == 0)
            {
                return;
            }

            int budget = MaxPendingPerPass;

            // Paint changes take the budget first, and wear gets what is left. With 300 paints
            // pending, wear gets 100 this pass. If paints use all 400, Take returns nothing for
            // wear.
            budget -= Take(PendingPaint, budget);
            // Drain is shared and Take clears it, so each loop must finish before the next Take.
            foreach (long key in Drain)
            {
                TouchPaint(cs, key);
            }

            Take(PendingWear, budget);
            foreach (long key in Drain)
            {
                TouchWear(cs, key);
            }
        }

        /// <summary>
        /// Moves at most <paramref name="max"/> keys out of a pending set,
        /// clearing it when everything fits so the common case costs nothing.
        /// </summary>
        private static int Take(HashSet<long> pending, int max)
        {
            Drain.Clear();
            if (max <= 0)
            {
                return 0;
            }

            // Keys are collected first and removed afterwards, since changing a HashSet while
            // enumerating it throws.
            foreach (long key in pending)
            {
                if (Drain.Count >= max)
                {
                    break;
                }

                Drain.Add(key);
            }

            // When everything fit, a single Clear replaces removing every key one by one.
            if (Drain.Count == pending.Count)
            {
                pending.Clear();
            }
            else
            {
                foreach (long key in Drain)
                {
                    pending.Remove(key);
                }
            }

            return Drain.Count;
        }

        private static TrailZone Unpack(long key, out int index)
        {
            // The cast to short restores the sign that Key masked away, so 0xFFFF reads back as
            // -1.
            int zx = (short)((key >> 32) & 0xFFFF);
            int zz = (short)((key >> 16) & 0xFFFF);
            index = (int)(key & 0xFFFF);
            return TrailZone.Find(zx, zz);
        }

        private static void TouchWear(ClutterSystem cs, long key)
        {
            TrailZone zone = Unpack(key, out int index);
            if (zone == null)
            {
                return;
            }

            Vector3 pos = zone.CellWorld(index);
            // Blades within one unit of the cell centre on either axis are activated; Relax then
            // reads the new wear. The 3 by 3 cell loop covers that band.
            int cx = (int)pos.x;
            int cz = (int)pos.z;

            // Blades within one unit of the wear cell may lie in a
            // neighbouring patch, so the search covers that band.
            Vector2Int min = cs.GetVegPatch(pos - new Vector3(1f, 0f, 1f));
            // 0.99 rather than 1 keeps the upper edge inside the patch the band actually reaches.
            Vector2Int max = cs.GetVegPatch(pos + new Vector3(0.99f, 0f, 0.99f));

            for (int pz = min.y; pz <= max.y; pz++)
            {
                for (int px = min.x; px <= max.x; px++)
                {
                    PatchEntry entry = Get(new Vector2Int(px, pz));
                    if (entry == null)
                    {
                        continue;
                    }

                    foreach (BladeSet set in entry.Sets)
                    {
                        for (int bz = cz - 1; bz <= cz + 1; bz++)
                        {
                            for (int bx = cx - 1; bx <= cx + 1; bx++)
                            {
                                if (!set.BladesAt(new Cell(bx, bz), out int first, out int end, out int[] items))
                                {
                                    continue;
                                }

                                for (int j = first; j < end; j++)
                                {
                                    int i = items[j];
                                    if (Mathf.Abs(set.Original[i].m03 - pos.x) >= 1f
                                        || Mathf.Abs(set.Original[i].m23 - pos.z) >= 1f)
                                    {
                                        continue;
                                    }

                                    set.Activate(i);
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void TouchPaint(ClutterSystem cs, long key)
        {
            TrailZone zone = Unpack(key, out int index);
            if (zone == null)
            {
                return;
            }

            bool cleared = zone.IsClearedAt(index);
            Vector3 pos = zone.CellWorld(index);
            Cell cell = new Cell((int)pos.x, (int)pos.z);
            Vector2Int min = cs.GetVegPatch(pos);
            Vector2Int max = cs.GetVegPatch(pos + new Vector3(0.99f, 0f, 0.99f));

            for (int pz = min.y; pz <= max.y; pz++)
            {
                for (int px = min.x; px <= max.x; px++)
                {
                    PatchEntry entry = Get(new Vector2Int(px, pz));
                    if (entry == null)
                    {
                        continue;
                    }

                    foreach (BladeSet set in entry.Sets)
                    {
                        for (int bz = cell.Z; bz <= cell.Z + 1; bz++)
                        {
                            for (int bx = cell.X; bx <= cell.X + 1; bx++)
                            {
                                if (!set.BladesAt(new Cell(bx, bz), out int first, out int end, out int[] items))
                                {
                                    continue;
                                }

                                for (int j = first; j < end; j++)
                                {
                                    int i = items[j];
                                    // Only blades whose clearing cell is exactly this one are
                                    // changed. The neighbouring buckets are searched because
                                    // jitter can place such a blade across the border.
                                    if (!set.ClearCell(i).Equals(cell))
                                    {
                                        continue;
                                    }

                                    // Set both for clearing and un-clearing. Relax fades the scale
                                    // toward 0 or 1 afterwards.
                                    set.Cleared[i] = cleared;
                                    set.Activate(i);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands this blade to the Update clock or, if it is already on it,
        /// updates the target of the fall in flight. The spring's current
        /// state is left alone, so the blade does not jump.
        /// </summary>
        private static void StartFall(BladeSet set, int i, float angle, float heading, bool turned)
        {
            float rad = heading * Mathf.Deg2Rad;
            // Polar to a tilt vector in the ground plane. Angle 70 at heading 90 gives (70, 0),
            // and at heading 0 gives (0, 70).
            float tx = angle * Mathf.Sin(rad);
            float tz = angle * Mathf.Cos(rad);
            // FallSlot is one-based, so -1 here means the blade is not falling yet.
            int slot = set.FallSlot[i] - 1;

            if (slot >= 0)
            {
                Fall fall = Falls[slot];
                // In flight, the target only moves when the heading turned or the new tilt is
                // deeper. A weaker later contact therefore never lifts a blade partway through its
                // fall.
                if (turned || angle * angle > fall.Tx * fall.Tx + fall.Tz * fall.Tz)
                {
                    fall.Tx = tx;
                    fall.Tz = tz;
                    Falls[slot] = fall;
                }
                return;
            }

            // A blade written here gets no FallSlot, so the Relax pass keeps handling it as usual.
            if (Falls.Count >= MaxFalling)
            {
                // Past the cap: write the target angle directly.
                set.Write(i, angle, heading, set.Scale[i]);
                return;
            }

            float current = set.Angle[i];
            float currentHeading = set.Heading[i] * Mathf.Deg2Rad;
            float cx = set.Original[i].m03, cz = set.Original[i].m23;
            // The spring starts from the blade's present tilt with zero velocity, so taking over
            // an already bent blade causes no jump.
            Falls.Add(new Fall
            {
                Set = set, Blade = i,
                X = current * Mathf.Sin(currentHeading), Z = current * Mathf.Cos(currentHeading),
                Tx = tx, Tz = tz,
                Omega = GrassMath.FallOmegaAt(cx, cz),
            });
            set.FallSlot[i] = Falls.Count;
        }

        private static void StepFalls(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }

            // Sub-steps of at most 1/60 s, capped at eight. At dt = 0.05 that is 3 steps of 0.0167
            // s. At dt = 0.2 the cap gives 8 steps of 0.025 s, so a long frame takes coarser steps
            // rather than more of them.
            int steps = Mathf.Min(8, Mathf.CeilToInt(dt / GrassMath.FallMaxStep));
            float step = dt / steps;
            float settle = GrassMath.FallRestDeg * GrassMath.FallRestDeg;
            float settleSpeed = GrassMath.FallRestDegPerSec * GrassMath.FallRestDegPerSec;

            // Walks backwards because RemoveFall pulls the last entry into slot f. That entry has
            // already been stepped this frame, so no fall is stepped twice or skipped.
            for (int f = Falls.Count - 1; f >= 0; f--)
            {
                Fall fall = Falls[f];
                BladeSet set = fall.Set;

                if (!set.Alive)
                {
                    RemoveFall(f);
                    continue;
                }

                for (int s = 0; s < steps; s++)
                {
                    GrassMath.SpringStep(ref fall.X, ref fall.Vx, fall.Tx, fall.Omega, step);
                    GrassMath.SpringStep(ref fall.Z, ref fall.Vz, fall.Tz, fall.Omega, step);
                }

                // Landed means the squared error is under 0.25 (about half a degree off) and the
                // squared speed is under 9 (under 3 degrees per second).
                float errX = fall.X - fall.Tx, errZ = fall.Z - fall.Tz;
                bool landed = errX * errX + errZ * errZ < settle && fall.Vx * fall.Vx + fall.Vz * fall.Vz < settleSpeed;

                // The last step is pinned to the target exactly, so what is
                // handed back to the cheap clock is the angle it would have
                // written anyway: the handover cannot pop.
                float px = landed ? fall.Tx : fall.X;
                float pz = landed ? fall.Tz : fall.Z;
                // The tilt vector's length is the angle, capped at 80 degrees. Its direction is
                // the heading. Near zero length the direction is meaningless, so the walk heading
                // is kept instead.
                float angle = Mathf.Min(GrassMath.FallMaxDeg, Mathf.Sqrt(px * px + pz * pz));
                float heading = angle > 0.01f
                    ? Mathf.Atan2(px, pz) * Mathf.Rad2Deg
                    : set.WalkHeading[fall.Blade];
                if (heading < 0f) heading += 360f;

                set.Write(fall.Blade, angle, heading, set.Scale[fall.Blade]);

                if (landed)
                {
                    RemoveFall(f);
                    // One more round on the cheap clock at the new angle.
                    set.Activate(fall.Blade);
                }
                else
                {
                    Falls[f] = fall;
                }
            }
        }

        /// <summary>
        /// Swap-remove. The last fall moves into slot k and its blade's FallSlot is rewritten to k
        /// + 1. FallSlot is one-based, so 0 always means "not on the Update clock".
        /// </summary>
        private static void RemoveFall(int k)
        {
            Fall removed = Falls[k];
            removed.Set.FallSlot[removed.Blade] = 0;

            int last = Falls.Count - 1;
            if (k != last)
            {
                Fall moved = Falls[last];
                Falls[k] = moved;
                moved.Set.FallSlot[moved.Blade] = k + 1;
            }

            Falls.RemoveAt(last);
        }

        private void Relax(float now, float dt)
        {
            _dead.Clear();
            // Per pass: 14 × 0.25 = 3.5 degrees of tilt, which is 14 degrees per second. The scale
            // changes by 0.25 / 1.5 per pass, so a full fade takes 1.5 s or six passes.
            float approach = GrassMath.ApproachDegPerSec * dt;
            float fade = dt / GrassMath.ShrinkSec;

            // Every set's active blades are visited; patches holding a set
            // that is no longer alive are retired afterwards.
            foreach (KeyValuePair<Vector2Int, PatchEntry> patch in Patches)
            {
                PatchEntry entry = patch.Value;
                bool anyLeft = true;

                foreach (BladeSet set in entry.Sets)
                {
                    // One set that is no longer alive retires the whole patch. Its remaining sets
                    // are not relaxed this pass.
                    if (!set.Alive)
                    {
                        anyLeft = false;
                        break;
                    }

                    if (set.Active.Count == 0)
                    {
                        continue;
                    }

                    // Walks backwards, so removing the current entry leaves the entries not yet
                    // visited in place.
                    for (int k = set.Active.Count - 1; k >= 0; k--)
                    {
                        int i = set.Active[k];

                        if (now < set.Due[i] || set.FallSlot[i] != 0)
                        {
                            // Not yet due, or falling on the fast clock.
                            continue;
                        }

                        float target = WearModel.TiltDeg(set.WearOf(i));

                        // The freshness of the last press decides how far the
                        // blade is still held down beyond its wear tilt.
                        float age = now - set.PressedAt[i];
                        float fresh = GrassMath.FreshShare(age);
                        float wanted = GrassMath.DisplayAngle(target, fresh);
                        float scale = set.Cleared[i] ? 0f : 1f;

                        float angle = GrassMath.Approach(set.Angle[i], wanted, approach);
                        float newScale = GrassMath.Approach(set.Scale[i], scale, fade);
                        bool keepGoing = angle != wanted || newScale != scale;
                        float pressedAge = keepGoing ? 0f : GrassMath.NextWriteAge(target, fresh);
                        bool settled = !keepGoing && float.IsPositiveInfinity(pressedAge);

                        if (settled)
                        {
                            // Nothing further will change: the blade rests at
                            // its wear tilt exactly.
                            angle = target;
                        }

                        // Renderer writes happen only for a change of at least a degree, a scale
                        // change or the final snap to the wear tilt. Smaller steps pile up in the
                        // spring state until they pass the threshold.
                        if (Mathf.Abs(angle - set.Angle[i]) >= GrassMath.WriteStepDeg || newScale != set.Scale[i]
                            || (settled && angle != set.Angle[i]))
                        {
                            set.Write(i, angle, set.HeadingOf(i), newScale);
                        }

                        if (settled)
                        {
                            // Off the list until something activates it again.
                            set.DeactivateAt(k);
                        }
                        else
                        {
                            // A blade still moving is due again next pass. Otherwise it waits
                            // until its press has aged enough for the next visible change.
                            set.Due[i] = keepGoing ? now : set.PressedAt[i] + pressedAge;
                        }
                    }
                }

                if (!anyLeft)
                {
                    _dead.Add(patch.Key);
                }
            }

            // Retired after the loop, because Retire removes from Patches, which is being
            // enumerated above.
            foreach (Vector2Int id in _dead)
            {
                Retire(id);
            }
        }

        private sealed class PatchEntry
        {
            public ClutterSystem.PatchData Data;
            public int LookupVersion;
            public readonly List<BladeSet> Sets = new List<BladeSet>();
        }

        private struct Fall
        {
            public BladeSet Set;
            public int Blade;
            public float X;
            public float Z;
            public float Vx;
            public float Vz;
            public float Tx;
            public float Tz;
            public float Omega;
        }
    }

    /// <summary>One live foot or hoof: where it is and which way it faces.</summary>
    internal readonly struct LivePress
    {
        public readonly Vector3 Pos;
        public readonly float Heading;
        public readonly float Radius;

        public LivePress(Vector3 pos, float heading, float radius)
        {
            Pos = pos;
            Heading = heading;
            Radius = radius;
        }
    }

    /// <summary>
    /// Collects everything that presses grass right now: the local player
    /// and what it emits, other players on the ground, ridden mounts, and
    /// the spinning wheels of carts.
    /// </summary>
    internal static class LiveEmitters
    {
        /// <summary>The press radius of a player.</summary>
        private const float PlayerRadius = 1.5f;

        /// <summary>Added to a mount's half width.</summary>
        private const float MountExtra = 0.5f;

        private const float WheelRadius = 0.4f;

        /// <summary>
        /// Anything further above the terrain height counts as airborne and
        /// presses nothing.
        /// </summary>
        private const float MaxAboveGround = 0.3f;

        /// <summary>
        /// Minimum squared angular velocity of a wheel before it counts as
        /// rolling over grass.
        /// </summary>
        private const float MinWheelSpin = 1f;

        private static readonly List<Emitter> Own = new List<Emitter>();
        private static readonly Dictionary<int, Vector3> LastPos = new Dictionary<int, Vector3>();
        private static readonly Dictionary<Character, Sadle> Saddles = new Dictionary<Character, Sadle>();

        /// <summary>
        /// All live presses within <paramref name="maxDistance"/>
        /// (Valheim's own clutter draw distance) of the camera, into
        /// <paramref name="output"/>. The local player is asked first,
        /// reusing a List so no garbage is produced per tick.
        /// </summary>
        public static void Collect(Player local, float maxDistance, List<LivePress> output)
        {
            output.Clear();

            Camera camera = Utils.GetMainCamera();
            if (camera == null)
            {
                return;
            }

            Vector3 centre = camera.transform.position;
            float max2 = maxDistance * maxDistance;

            Character riding = null;

            if (local != null)
            {
                Emitters.Collect(local, Own);
                int localId = local.GetInstanceID();

                foreach (Emitter emitter in Own)
                {
                    if (!emitter.Valid || Flat2(emitter.Pos - centre) > max2)
                    {
                        continue;
                    }

                    // Wheels press with a fixed 0.4, the local player with 1.5, and anything else
                    // from the local emitters with half its width plus 0.5.
                    float radius = emitter.Wheel
                        ? WheelRadius
                        : emitter.Id == localId ? PlayerRadius : emitter.HalfWidth + MountExtra;
                    output.Add(new LivePress(emitter.Pos, HeadingOf(emitter.Dir), radius));
                }

                // The character the local player rides is kept, so the creature pass and the cart
                // checks below leave it out.
                Sadle own = local.GetDoodadController() as Sadle;
                riding = own != null ? own.GetCharacter() : null;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player == local)
                {
                    continue;
                }

                Vector3 pos = player.transform.position;
                if (Flat2(pos - centre) > max2 || !OnGround(player, pos))
                {
                    continue;
                }

                output.Add(new LivePress(pos, Moved(player.GetInstanceID(), pos,
                    player.transform.forward), PlayerRadius));
            }

            foreach (Character creature in Character.GetAllCharacters())
            {
                // Players are handled in the pass above. The local player's own mount is left out
                // here.
                if (creature == null || creature is Player || creature == riding)
                {
                    continue;
                }

                Vector3 pos = creature.transform.position;
                if (Flat2(pos - centre) > max2)
                {
                    continue;
                }

                // Only mounts with a rider count.
                Sadle saddle = SaddleOf(creature);
                // A saddle found in the cache still has to be enabled and have a rider at the time
                // of each pass.
                if (saddle == null || !saddle.isActiveAndEnabled || !saddle.HaveValidUser()
                    || !OnGround(creature, pos))
                {
                    continue;
                }

                float half = Bundling.MountHalfWidth(creature.GetRadius()) + MountExtra;
                output.Add(new LivePress(pos, Moved(creature.GetInstanceID(), pos,
                    creature.transform.forward), half));
            }

            foreach (Vagon vagon in Vagon.m_instances)
            {
                if (vagon == null || vagon.m_wheels == null)
                {
                    continue;
                }

                if (local != null && vagon.IsAttached(local))
                {
                    continue;
                }

                // A cart pulled by the local player's mount is skipped too.
                if (riding != null && vagon.IsAttached(riding))
                {
                    continue;
                }

                if (Flat2(vagon.transform.position - centre) > max2)
                {
                    continue;
                }

                foreach (Rigidbody wheel in vagon.m_wheels)
                {
                    // A squared angular velocity under 1 means less than 1 radian per second,
                    // which counts as standing.
                    if (wheel == null || wheel.angularVelocity.sqrMagnitude < MinWheelSpin)
                    {
                        continue;
                    }

                    if (!Emitters.OnTerrain(wheel.position))
                    {
                        continue;
                    }

                    output.Add(new LivePress(wheel.position, HeadingOf(vagon.transform.forward), WheelRadius));
                }
            }
        }

        private static bool OnGround(Character c, Vector3 pos)
        {
            // Swimming or more than 0.3 above the terrain counts as airborne. Without terrain
            // height under the position, nothing presses either.
            return !c.IsSwimming()
                && Heightmap.GetHeight(pos, out float height)
                && pos.y - height <= MaxAboveGround;
        }

        /// <summary>
        /// Cached: the same creatures repeat every update and the search for
        /// a saddle is per object. The cache is cleared once it holds more
        /// than 512 entries.
        /// </summary>
        private static Sadle SaddleOf(Character c)
        {
            if (!Saddles.TryGetValue(c, out Sadle saddle))
            {
                // The whole cache is dropped at once, and each creature is searched again on its
                // next visit.
                if (Saddles.Count > 512)
                {
                    Saddles.Clear();
                }

                // A missing saddle is cached too, as null, so creatures without one are not
                // searched again. Passing true also finds saddles on inactive children.
                Saddles[c] = saddle = c.GetComponentInChildren<Sadle>(true);
            }

            return saddle;
        }

        /// <summary>
        /// The heading of the movement since the last sighting; the first
        /// sighting, or standing still, uses where they face.
        /// </summary>
        private static float Moved(int id, Vector3 pos, Vector3 forward)
        {
            Vector3 move = forward;
            if (LastPos.TryGetValue(id, out Vector3 before))
            {
                Vector3 d = pos - before;
                d.y = 0f;
                // Moves of under 0.02 units (0.0004 squared) are ignored, so standing still or
                // jittering keeps the facing.
                if (d.sqrMagnitude > 0.0004f)
                {
                    move = d;
                }
            }

            // Dropping the whole table makes every creature's next sighting fall back to its
            // facing.
            if (LastPos.Count > 512)
            {
                LastPos.Clear();
            }

            LastPos[id] = pos;
            return HeadingOf(move);
        }

        private static float HeadingOf(Vector3 dir)
        {
            // Degrees from +z toward +x in the range -180 to 180. Press brings it into [0, 360).
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        private static float Flat2(Vector3 d)
        {
            // Horizontal distance only. Height is ignored for the view-distance check.
            return d.x * d.x + d.z * d.z;
        }
    }
}
