using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Resolves a weapon fire event to a world muzzle tip. Per-model anchor tables are built on
    /// first use and dropped by Unregister.
    /// </summary>
    public static class UnitMuzzles
    {
        /// <summary>Gun-mount weapon-point anchors share this prefix. `gun.muzzle` is the first/default mount,
        /// `gun.muzzle.0`, `gun.muzzle.1`... name the barrels of a multi-barrel gun in fire order.
        /// The suffix picks the barrel.</summary>
        private const string MuzzleSuffix = ".muzzle";
        private const string GunMuzzle = "gun.muzzle";

        private sealed class UnitTable
        {
            public int Gun = -1;     // `gun.muzzle`, or the first authored `*.muzzle`
            public int[] Tubes;      // gun.muzzle.0..n, by index
            public int[] Named;      // every `*.muzzle` anchor, matched by part-key hash against a weapon's mount
            public int[] NamedHash;
        }

        /// <summary>
        /// Keyed by model instance. A table lives until Unregister clears the cache.
        /// </summary>
        private static readonly Dictionary<UnitRigModel, UnitTable> Tables = new Dictionary<UnitRigModel, UnitTable>();

        public static void Register() => RigPoses.UnitMuzzle = Muzzle;
        public static void Unregister() { RigPoses.UnitMuzzle = null; Tables.Clear(); }

        /// <summary>Muzzle tip + shot axis of a visible unit this frame, for the fire overlays.
        /// False when the unit is hidden, unbuilt, not seen this frame, or has no anchor.</summary>
        public static bool Muzzle(int id, int mount, int barrel, out Vector3 tip, out Vector3 axis)
        {
            axis = default;
            // A negative barrel means barrel 0 here and is not wrapped. So AnchorFor always takes
            // the tube path when tubes exist.
            if (barrel < 0) barrel = 0;
            int frame = UnitsState.FrameIndex;
            // First match wins, in the order units, walkers, foundries. Only walkers set an axis;
            // for the other two it stays zero.
            if (UnitsState.Units.TryGetValue(id, out var u)) return UnitTip(u, frame, mount, barrel, out tip);
            if (UnitsState.Walkers.TryGetValue(id, out var w)) return WalkerTip(w, frame, mount, barrel, out tip, out axis);
            if (UnitsState.Foundry.TryGetValue(id, out var f)) return FoundryTip(f, frame, mount, barrel, out tip);
            tip = default;
            return false;
        }

        /// <summary>web → Unity: X → −X.</summary>
        public static Vector3 Mirror(Vector3 web) => new Vector3(-web.x, web.y, web.z);

        /// <summary>Barrel index → slot. <c>%</c> keeps a negative index in range.</summary>
        private static int Wrap(int index, int count) => ((index % count) + count) % count;

        private static UnitTable TableOf(UnitRigModel model)
        {
            if (Tables.TryGetValue(model, out var t)) return t;
            t = Build(model.Spec.anchors, model.PartCount);
            Tables[model] = t;
            return t;
        }

        private static UnitTable Build(UnitAnchorSpec[] anchors, int partCount)
        {
            var t = new UnitTable();
            var tubes = new List<(int index, int slot)>();
            var named = new List<int>();
            var hashes = new List<int>();
            int first = -1;
            for (int i = 0; i < anchors.Length; i++)
            {
                string n = anchors[i].name;
                // A nameless anchor, or one on a part past the part count, never becomes Gun, a
                // tube or a named mount. Part -1 (root) passes.
                if (n == null || anchors[i].part >= partCount) continue;
                // `gun.muzzle.2` gives tube index 2. A non-numeric or negative suffix is ignored.
                if (n == GunMuzzle) t.Gun = i;
                else if (n.StartsWith(GunMuzzle + ".", StringComparison.Ordinal) && int.TryParse(n.Substring(GunMuzzle.Length + 1), out int idx) && idx >= 0)
                    tubes.Add((idx, i));
                // `gun.muzzle` also ends with the suffix, so it is listed under the hash of "gun".
                // `gun.muzzle.0` and its siblings are not.
                if (n.EndsWith(MuzzleSuffix, StringComparison.Ordinal))
                {
                    named.Add(i);
                    hashes.Add(RigPoses.NameHash(n.Substring(0, n.Length - MuzzleSuffix.Length)));
                    if (first < 0) first = i;
                }
            }
            // Falls back to the first `*.muzzle` in authored order, and stays -1 if there is none.
            if (t.Gun < 0) t.Gun = first;
            // Sorting closes gaps: indices 0, 2, 5 fill slots 0, 1, 2, so barrel 1 fires
            // `gun.muzzle.2`. The order between duplicate indices is not fixed.
            tubes.Sort((x, y) => x.index.CompareTo(y.index));
            t.Tubes = new int[tubes.Count];
            for (int i = 0; i < tubes.Count; i++) t.Tubes[i] = tubes[i].slot;
            t.Named = named.ToArray();
            t.NamedHash = hashes.ToArray();
            return t;
        }

        /// <summary>Weapon fire event → anchor: a named mount wins, else a barrel index picks a
        /// <c>gun.muzzle.N</c>, else <c>gun.muzzle</c>.</summary>
        private static int AnchorFor(UnitTable t, int mount, int barrel)
        {
            // -1 is no mount and -2 the body rack; neither names a `*.muzzle`.
            if (mount != -1 && mount != -2)
                for (int i = 0; i < t.NamedHash.Length; i++)
                    if (t.NamedHash[i] == mount) return t.Named[i];
            // Barrels cycle through the tubes: with 3 tubes, barrel 4 picks slot 1.
            if (t.Tubes.Length > 0 && barrel >= 0) return t.Tubes[Wrap(barrel, t.Tubes.Length)];
            return t.Gun;
        }

        /// <summary>Which anchor a shot names (-1 = nothing addressable).</summary>
        public static int AnchorIndex(UnitAnchorSpec[] anchors, int partCount, int mount, int barrel)
            => AnchorFor(Build(anchors, partCount), mount, barrel);

        private static bool UnitTip(UnitState u, int frame, int mount, int barrel, out Vector3 tip)
        {
            tip = default;
            if (u.Hidden || u.Unbuilt || u.Model == null || u.SeenFrame != frame) return false;
            int a = AnchorFor(TableOf(u.Model), mount, barrel);
            if (a < 0) return false;
            var anchor = u.Model.Spec.anchors[a];
            // Pose slot 0 is the root and part i sits at 1+i, so an anchor on part -1 reads slot
            // 0.
            int part = anchor.part < 0 ? 0 : 1 + anchor.part;
            Matrix4x4 m;
            if (u.Slot >= 0 && UnitJobs.Units != null)
            {
                // The pool holds 33 matrices per unit: the root plus 32 parts. Parts beyond that
                // cannot be addressed.
                if (part >= UnitPool.Stride) return false;
                m = UnitJobs.Units.Parts[u.Slot * UnitPool.Stride + part].ToMatrix();
            }
            else
            {
                if (u.Parts == null || part >= u.Parts.Length) return false;
                m = u.Parts[part];
            }
            // Anchor positions are in web space and are mirrored in X before the part transform.
            tip = m.MultiplyPoint3x4(Mirror(anchor.position));
            return true;
        }

        private static bool WalkerSlot(WalkerState w, int slot, out Matrix4x4 m)
        {
            var pool = UnitJobs.Walkers;
            if (w.Slot >= 0 && pool != null)
            {
                if (slot >= pool.Table.MaxSlots) { m = default; return false; }
                // Each pooled walker owns MaxSlots consecutive matrices starting at Slot*MaxSlots.
                m = pool.Parts[w.Slot * pool.Table.MaxSlots + slot].ToMatrix();
                return true;
            }
            if (w.Parts == null || slot >= w.Parts.Length) { m = default; return false; }
            m = w.Parts[slot];
            return true;
        }

        private static bool WalkerTip(WalkerState w, int frame, int mount, int barrel, out Vector3 tip, out Vector3 axis)
        {
            tip = default; axis = default;
            if (w.Hidden || w.Culled || w.SeenFrame != frame) return false;
            var s = w.Spec;
            var layout = w.Layout;
            Matrix4x4 m;
            // A mount of 0 or more is a hardpoint index. -2 is the body rack. -1 and any other
            // negative fall through to the weapon muzzle, then the body muzzles, then the spec
            // muzzle.
            if (mount >= 0)
            {
                var hps = s.hardpointMounts;
                // An empty muzzle list is rejected here, because HardpointTip cannot wrap over
                // zero muzzles.
                if (mount >= hps.Length || hps[mount].muzzles.Length == 0) return false;
                if (!WalkerSlot(w, layout.HardpointBase + mount, out m)) return false;
                HardpointTip(m, hps[mount], barrel, out tip, out axis);
                return true;
            }
            // -2 is the body rack: on the weapon part when the rack rides it, else on the root.
            if (mount == -2 && s.bodyMuzzles.Length > 0)
            {
                int slot = s.rackOnWeapon && layout.WeaponSlot >= 0 ? layout.WeaponSlot : 0;
                if (!WalkerSlot(w, slot, out m)) return false;
                tip = m.MultiplyPoint3x4(Mirror(s.bodyMuzzles[Wrap(barrel, s.bodyMuzzles.Length)].V));
                // A rack on the root gives no axis, so it stays zero.
                if (slot != 0) axis = Forward(m);
                return true;
            }
            if (layout.WeaponSlot >= 0)
            {
                if (!WalkerSlot(w, layout.WeaponSlot, out m)) return false;
                tip = m.MultiplyPoint3x4(Mirror(s.weaponMuzzle.V));
                axis = Forward(m);
                return true;
            }
            if (s.bodyMuzzles.Length > 0)
            {
                if (!WalkerSlot(w, 0, out m)) return false;
                tip = m.MultiplyPoint3x4(Mirror(s.bodyMuzzles[Wrap(barrel, s.bodyMuzzles.Length)].V));
                return true;
            }
            if (!WalkerSlot(w, 0, out m)) return false;
            tip = m.MultiplyPoint3x4(Mirror(s.muzzle.V));
            return true;
        }

        private static Vector3 Forward(in Matrix4x4 m)
        {
            // The shot axis is the part's local -X, normalised. A near-degenerate matrix yields
            // zero rather than NaN.
            var p = m.MultiplyVector(new Vector3(-1f, 0f, 0f));
            float mag = p.magnitude;
            return mag > 1e-6f ? p / mag : default;
        }

        /// <summary>A hardpoint's muzzle tip for the given barrel and its shot axis.</summary>
        public static void HardpointTip(in Matrix4x4 gun, WalkerHardpointSpec hp, int barrel, out Vector3 tip, out Vector3 axis)
        {
            var muzzles = hp.muzzles;
            // Needs at least one muzzle, because Wrap divides by the count.
            tip = gun.MultiplyPoint3x4(Mirror(muzzles[Wrap(barrel, muzzles.Length)].V));
            axis = Forward(gun);
        }

        /// <summary>Chase a hardpoint mount toward its tracked world point. Pool walkers go through the
        /// pool, the rest through WalkerGait. Out-of-range mounts are no-ops.</summary>
        public static void AimHardpoint(WalkerState w, int mount, float simX, float simY)
        {
            if (mount < 0 || mount >= w.Spec.hardpointMounts.Length) return;
            if (w.Slot >= 0 && UnitJobs.Walkers != null) UnitJobs.Walkers.AimHardpoint(w.Slot, mount, simX, simY);
            else WalkerGait.AimHardpoint(w, mount, simX, simY);
        }

        private static bool FoundryTip(FoundryState f, int frame, int mount, int barrel, out Vector3 tip)
        {
            tip = default;
            // Foundries resolve only through the pool. There is no managed fallback.
            if (f.Hidden || f.PosedFrame != frame || f.Slot < 0 || UnitJobs.Foundry == null) return false;
            var spec = f.Model.Spec;
            // Every negative mount is treated as -1, so -2 matches muzzles authored with mount -1.
            int a = FoundryAnchor(spec.muzzles, mount < 0 ? -1 : mount, barrel);
            if (a < 0) return false;
            var mz = spec.muzzles[a];
            var pool = UnitJobs.Foundry;
            // Foundry muzzle parts index the pool directly, with no root offset.
            if (mz.part < 0 || mz.part >= pool.Table.MaxParts) return false;
            var part = pool.Parts[f.Slot * pool.Table.MaxParts + mz.part].ToMatrix();
            tip = FoundryPoint(part, mz.part, mz.point.V, spec.scale);
            return true;
        }

        /// <summary>Mount → muzzle: the barrel-th muzzle (wrapped) among those on the mount.
        /// No match is a miss.</summary>
        public static int FoundryAnchor(FoundryMuzzleSpec[] muzzles, int mount, int barrel)
        {
            if (muzzles == null) return -1;
            int n = 0;
            for (int i = 0; i < muzzles.Length; i++) if (muzzles[i].mount == mount) n++;
            // Returning here on zero matches keeps Wrap from dividing by zero.
            if (n == 0) return -1;
            int want = Wrap(barrel, n);
            for (int i = 0; i < muzzles.Length; i++)
                if (muzzles[i].mount == mount && want-- == 0) return i;
            return -1;
        }

        /// <summary>Foundry-local muzzle → world: points on the base part are scaled by the model scale first.</summary>
        public static Vector3 FoundryPoint(in Matrix4x4 part, int partIndex, Vector3 webPoint, float scale)
        {
            // Only base-part points are scaled. Points on other parts are used as authored.
            if (partIndex == 0) webPoint *= scale;
            return part.MultiplyPoint3x4(Mirror(webPoint));
        }
    }
}
