/*
 * Client-side unit state and the per-frame aim system. UnitsState holds static tables keyed by
 * entity id for walkers, units, foundry rigs and corpses. It also keeps lazily built walker
 * layouts and unit rig models, a per-entity cache of parsed aim strings, and a growable icon
 * buffer. The Remove methods hand an entry to UnitJobs before dropping it. UnitAimsSystem walks
 * World.Entities each frame and parses each enemy's or unit's packed aim string. It sends every
 * resolvable target to a walker's gun, a foundry rig mount, or a unit's gun or mount target point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Units
{
    // A fallen unit kept drawn where it fell.
    public sealed class CorpseState
    {
        public int Id;
        public int EnemyType;
        public FoundryModel Foundry;
        public bool Wreck;
        public Matrix4x4 World;
        public int SeenFrame;
    }

    // One aim decode per entity; the raw string reference is the cache key.
    public sealed class AimEntry
    {
        /// <summary>
        /// Parse compares this by reference, not by content, so an equal string arriving as a new
        /// instance still triggers a reparse.
        /// </summary>
        public string Raw;
        /// <summary>
        /// Parse hands this same list back on every call, so a caller still holding it sees the
        /// result of any later reparse.
        /// </summary>
        public readonly List<MountAim> Aims = new List<MountAim>(4);
    }

    public static class UnitsState
    {
        /// <summary>
        /// Walkers, Units, Foundry and Corpses are keyed by entity id; a single id can sit in
        /// several tables at once, and the event and aim code checks each of them.
        /// </summary>
        public static readonly Dictionary<int, WalkerState> Walkers = new Dictionary<int, WalkerState>(1024);
        public static readonly Dictionary<int, UnitState> Units = new Dictionary<int, UnitState>(256);
        public static readonly Dictionary<int, FoundryState> Foundry = new Dictionary<int, FoundryState>(512);
        public static readonly Dictionary<int, CorpseState> Corpses = new Dictionary<int, CorpseState>(64);

        /// <summary>
        /// Misses are stored too: a type with no WalkerSpecs entry caches null, so the spec lookup
        /// is not repeated.
        /// </summary>
        public static readonly Dictionary<int, WalkerLayout> Layouts = new Dictionary<int, WalkerLayout>();
        /// <summary>
        /// Keyed by model key alone, so the type passed to UnitModelFor is used only when the model
        /// is first created and is ignored on later hits.
        /// </summary>
        public static readonly Dictionary<string, UnitRigModel> UnitModels = new Dictionary<string, UnitRigModel>();
        public static readonly Dictionary<int, float> Fade = new Dictionary<int, float>(1024);
        public static readonly Dictionary<int, AimEntry> AimCache = new Dictionary<int, AimEntry>(512);

        // Icons gathered during the unit walks; the array grows when it is full.
        public static IconEntry[] Icons = new IconEntry[2048];
        /// <summary>
        /// Number of valid entries at the front of Icons; Clear resets it to 0 but leaves the
        /// array's contents in place.
        /// </summary>
        public static int IconCount;

        public static readonly List<int> Scratch = new List<int>(256);
        public static int FrameIndex;

        public static long RigTicks;
        public static long UploadTicks;

        public static int TimedFrames;
        /// <summary>
        /// UnitAimsSystem reads this as the current time and compares it with each unit's
        /// LastAimTime.
        /// </summary>
        public static float Elapsed;

        /// <summary>
        /// Layouts and UnitModels are not touched here, so cached layouts and models carry over to
        /// the next session.
        /// </summary>
        public static void Clear()
        {
            UnitJobs.Clear();
            Walkers.Clear();
            Units.Clear();
            Foundry.Clear();
            Corpses.Clear();
            Fade.Clear();
            AimCache.Clear();
            IconCount = 0;
            RepairDrones.Clear();
        }

        public static void RemoveWalker(int id)
        {
            // An id that is not present does nothing; otherwise UnitJobs.FreeWalker gets the entry
            // before it leaves the table.
            if (Walkers.TryGetValue(id, out var w)) { UnitJobs.FreeWalker(w); Walkers.Remove(id); }
        }

        public static void RemoveUnit(int id)
        {
            if (Units.TryGetValue(id, out var u)) { UnitJobs.FreeUnit(u); Units.Remove(id); }
        }

        public static void RemoveFoundry(int id)
        {
            if (Foundry.TryGetValue(id, out var f)) { UnitJobs.FreeFoundry(f); Foundry.Remove(id); }
        }

        public static void PushIcon(in IconEntry entry)
        {
            // Capacity doubles when the buffer is full, for example from 2048 to 4096 on the
            // 2049th push in a frame.
            if (IconCount == Icons.Length) Array.Resize(ref Icons, Icons.Length * 2);
            Icons[IconCount++] = entry;
        }

        public static WalkerLayout LayoutFor(int type)
        {
            if (Layouts.TryGetValue(type, out var layout)) return layout;
            var spec = WalkerSpecs.Get(type);
            // A null spec leaves layout null, and that null is cached and returned like a real
            // layout.
            layout = spec != null ? new WalkerLayout(spec) : null;
            Layouts[type] = layout;
            return layout;
        }

        // Cached per model key.
        public static UnitRigModel UnitModelFor(string modelKey, int type)
        {
            // A null key returns null without touching the cache, because a dictionary cannot take
            // a null key.
            if (modelKey == null) return null;
            if (UnitModels.TryGetValue(modelKey, out var model)) return model;
            var spec = UnitRig.SpecFor(modelKey);
            model = spec != null ? new UnitRigModel(spec, type) : null;
            UnitModels[modelKey] = model;
            return model;
        }
    }

    internal sealed class UnitAimsSystem : IFrameSystem
    {
        /// <summary>
        /// Seconds after the last accepted aim before a unit with no aim string clears its gun and
        /// mount targets.
        /// </summary>
        const float GunTrackHoldS = 5f;

        public int Order => 210;
        public string Stage => "aims";
        public void Init() { }
        public void Shutdown() { }

        public void Frame(float dt)
        {
            // Time comes from UnitsState.Elapsed, not from dt, so the hold check measures against
            // the same clock that stamped LastAimTime.
            float now = UnitsState.Elapsed;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref var r = ref entities[i];
                if (r.Kind != EntityKind.Enemy && r.Kind != EntityKind.Unit) continue;

                string raw = r.Raw?.mountAims;
                if (string.IsNullOrEmpty(raw))
                {
                    // Without aims, a unit drops its targets once the hold time has passed.
                    if (r.Kind == EntityKind.Unit && UnitsState.Units.TryGetValue(r.Id, out var unit) && now - unit.LastAimTime > GunTrackHoldS)
                    { unit.HasGunTarget = false; unit.MountTargets.Clear(); }
                    continue;
                }

                var aims = Parse(r.Id, raw);
                for (int k = 0; k < aims.Count; k++)
                {
                    var aim = aims[k];
                    // An aim is skipped if its mount name is empty, it carries no target id, or
                    // the target is not in World.Entities this frame.
                    if (aim.Mount.Length == 0 || !aim.TryGetTargetId(out int tid) || !entities.TryGetIndex(tid, out int ti)) continue;
                    ref var target = ref entities[ti];

                    if (r.Kind == EntityKind.Enemy)
                    {
                        bool gun = aim.Mount == "gun";
                        if (gun && UnitsState.Walkers.TryGetValue(r.Id, out var walker))
                            UnitJobs.AimWalker(walker, target.X, target.Y);
                        else if (UnitsState.Foundry.TryGetValue(r.Id, out var f))
                        {
                            // A "gun" aim on a rig with no walker entry goes to foundry mount -1.
                            // Any other mount must be numeric, so a name like "left" gives
                            // int.MinValue and is ignored.
                            int mount = gun ? -1 : ParseMount(aim.Mount);
                            if (gun || mount != int.MinValue) FoundryRig.AimAt(f, mount, target.X, target.Y);
                        }
                        continue;
                    }

                    // Only units whose model has a gun gimbal or a joint take aims; for the rest,
                    // aims are parsed but dropped.
                    if (!UnitsState.Units.TryGetValue(r.Id, out var u) || !(u.Model.GunGimbal || u.Model.HasJoint)) continue;
                    // Sim Y becomes world Z, and height is the target cell's ground plus AimHeight
                    // for the target's type.
                    var point = new Vector3(target.X, Ground.Cell(target.X, target.Y) + AimHeight(target.Type), target.Y);
                    if (aim.Mount == "gun") { u.HasGunTarget = true; u.GunTarget = point; }
                    else u.MountTargets[aim.Mount] = point;
                    // Only aims that actually land refresh this stamp, so a unit whose aims all
                    // fail still times out after GunTrackHoldS.
                    u.LastAimTime = now;
                }
            }
        }

        // Numeric mount key to joint index; a non-numeric key gives int.MinValue.
        static int ParseMount(string mount)
        {
            // Worked values: "12" gives 12, "-3" gives -3, and "", "-" or "2a" give int.MinValue.
            int v = 0;
            bool neg = mount.Length > 0 && mount[0] == '-';
            int start = neg ? 1 : 0;
            if (start >= mount.Length) return int.MinValue;
            for (int i = start; i < mount.Length; i++)
            {
                char c = mount[i];
                if (c < '0' || c > '9') return int.MinValue;
                v = v * 10 + (c - '0');
            }
            return neg ? -v : v;
        }

        // Height above ground to aim at. Air frames use their hover altitude; ground hulls get
        // half their body height.
        static float AimHeight(int type)
        {
            // Worked values: an air walker with altitude 3 aims at 3; a ground walker of height 2
            // aims at 1. A foundry model aims at DefaultAltitude plus half its height, and an
            // unknown type aims at 0.4.
            var ws = WalkerSpecs.Get(type);
            if (ws != null) return ws.hasAir ? ws.altitude : ws.height * 0.5f;
            var fm = FoundryRig.ModelFor(type);
            return fm != null ? fm.DefaultAltitude + fm.Spec.height * 0.5f : 0.4f;
        }

        static List<MountAim> Parse(int id, string raw)
        {
            // The first sight of an id creates an entry and always parses. Later calls reparse
            // only when the string reference differs from the last one parsed.
            if (!UnitsState.AimCache.TryGetValue(id, out var entry)) { entry = new AimEntry(); UnitsState.AimCache[id] = entry; }
            else if (ReferenceEquals(entry.Raw, raw)) return entry.Aims;
            entry.Raw = raw;
            PackedMountAims.Parse(raw, entry.Aims);
            return entry.Aims;
        }
    }
}
