using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Perimeter.Client;

namespace Perimeter.Client.Units
{
    // ─────────────────────────── type data ───────────────────────────
    // Every walker spec's rig, copied into NativeArray span tables so the step job runs with no managed
    // references. The span layout is one WalkerTypeData per type, then every type's legs, hubs, seats and
    // hardpoints concatenated back to back, indexed by each type's own Start/Count.

    /// <summary>The walker setup of every spec type, flattened into native span tables.</summary>
    public sealed class WalkerTypeTable : IDisposable
    {
        // Native span tables. Legs, Hubs, Seats and Hardpoints are in type-major spans indexed by each
        // type's own Start and Count:
        public NativeArray<WalkerTypeData> Types;
        public NativeArray<WalkerLegData> Legs;
        public NativeArray<float3> Hubs;
        public NativeArray<float3> Seats;
        // Every walker type's hardpoint mounts, in the same type-major span shape as Legs.
        public NativeArray<WalkerHardpointData> Hardpoints;
        /// <summary>The max leg / mount / slot / seat counts over every type, at least one each: the pool's
        /// per-slot block sizes.</summary>
        public int MaxLegs;
        public int MaxMounts;
        public int MaxSlots;
        public int MaxSeats;

        public bool IsCreated => Types.IsCreated;

        readonly Dictionary<int, int> indexOfType = new();   // unit type id to span index

        public WalkerTypeTable(IEnumerable<WalkerSpec> specs)
        {
            var types = new List<WalkerTypeData>();
            var legs = new List<WalkerLegData>();
            var hubs = new List<float3>();
            var seats = new List<float3>();
            var hardpoints = new List<WalkerHardpointData>();
            foreach (var spec in specs)
            {
                var layout = new WalkerLayout(spec);
                var data = new WalkerTypeData
                {
                    LegStart = legs.Count, LegCount = spec.legs.Length,
                    HubStart = hubs.Count, HubCount = spec.rotorHubs.Length,
                    SeatStart = seats.Count, SeatCount = spec.rackSeats.Length,
                    SlotCount = layout.SlotCount, LegBase = layout.LegBase, WeaponSlot = layout.WeaponSlot,
                    SpinnerSlot = layout.SpinnerSlot, RotorBase = layout.RotorBase, RackBase = layout.RackBase,
                    HardpointStart = hardpoints.Count, HardpointCount = layout.HardpointCount,
                    HardpointBase = layout.HardpointBase,
                    HasAir = spec.hasAir, HasWeapon = spec.hasWeapon, RackOnWeapon = spec.rackOnWeapon,
                    HasLaunchPitch = spec.hasLaunchPitch, LaunchPitchRad = spec.launchPitchRad,
                    BodyRestY = spec.bodyRestY, BobAmp = spec.bobAmp, RackRise = spec.rackRise,
                    WeaponMount = V(spec.weaponMount), SpinnerPivot = V(spec.spinnerPivot),
                    RotorSpinRadPerS = spec.rotorSpinRadPerS, AirBobAmp = spec.airBobAmp,
                    BobPeriodS = spec.bobPeriodS, Altitude = spec.altitude,
                    TiltPerSpeed = spec.tiltPerSpeed, MaxTiltRad = spec.maxTiltRad,
                };
                foreach (var leg in spec.legs)
                    legs.Add(new WalkerLegData
                    {
                        hipX = leg.hipX, hipY = leg.hipY, hipZ = leg.hipZ,
                        azimuth = leg.azimuth, reach = leg.reach, phase = leg.phase,
                        strideBase = leg.strideBase, femurLength = leg.femurLength, tibiaLength = leg.tibiaLength,
                    });
                foreach (var hub in spec.rotorHubs) hubs.Add(V(hub));
                foreach (var seat in spec.rackSeats) seats.Add(V(seat));
                for (int h = 0; h < spec.hardpointMounts.Length; h++)
                {
                    var mount = spec.hardpointMounts[h];
                    hardpoints.Add(new WalkerHardpointData
                    {
                        Mount = V(mount.mount), SpinnerPivot = V(mount.spinnerPivot),
                        MaxDepressionRad = mount.maxDepressionRad, MaxElevationRad = mount.maxElevationRad,
                        RestPitchRad = mount.restPitchRad, SpinnerSlot = layout.HardpointSpinnerSlot[h],
                    });
                }
                MaxMounts = Math.Max(MaxMounts, spec.hardpointMounts.Length);
                MaxLegs = Math.Max(MaxLegs, spec.legs.Length);
                MaxSlots = Math.Max(MaxSlots, layout.SlotCount);
                MaxSeats = Math.Max(MaxSeats, spec.rackSeats.Length);
                // If a type id appears twice, the later spec takes the index. The earlier spec's
                // spans stay in the tables, but IndexOf can no longer reach them.
                indexOfType[spec.type] = types.Count;
                types.Add(data);
            }
            // Floors of one keep every per-slot block stride above zero, so slot * MaxLegs and the
            // other block offsets still separate walkers, and the pool arrays are never zero
            // length even when no type has legs, seats or mounts.
            MaxLegs = Math.Max(1, MaxLegs);
            MaxSlots = Math.Max(1, MaxSlots);
            MaxSeats = Math.Max(1, MaxSeats);
            MaxMounts = Math.Max(1, MaxMounts);
            Types = ToNative(types);
            Legs = ToNative(legs);
            Hubs = ToNative(hubs);
            Seats = ToNative(seats);
            Hardpoints = ToNative(hardpoints);
        }

        /// <summary>
        /// A missing vector reads as the origin.
        /// </summary>
        static float3 V(SpecVector v) => v != null ? new float3(v.x, v.y, v.z) : float3.zero;

        static NativeArray<T> ToNative<T>(List<T> list) where T : struct
        {
            // The length is never below one, so a type list with no legs, hubs, seats or
            // hardpoints still yields created arrays the job can take. The spare element is left
            // uninitialized; no span reaches it because every Count is zero.
            var array = new NativeArray<T>(Math.Max(1, list.Count), Allocator.Persistent,
                NativeArrayOptions.UninitializedMemory);
            for (int i = 0; i < list.Count; i++) array[i] = list[i];
            return array;
        }

        /// <summary>The span index of a unit type, or -1 if it has no walker rig.</summary>
        public int IndexOf(int type) => indexOfType.TryGetValue(type, out int index) ? index : -1;

        public void Dispose()
        {
            // Types is the marker for the whole table, so a second Dispose returns here without
            // touching the other arrays.
            if (!Types.IsCreated) return;
            Types.Dispose();
            Legs.Dispose();
            Hubs.Dispose();
            Seats.Dispose();
            Hardpoints.Dispose();
        }
    }

    // ─────────────────────────── the pool ───────────────────────────

    /// <summary>
    /// The walkers' plain-data arrays and their lifetime. Each live walker owns MaxSlots consecutive
    /// part slots, one MaxLegs block of leg state, one MaxSeats block of rack rise and one MaxMounts
    /// block of turret state.
    /// </summary>
    public sealed class WalkerPool : IDisposable
    {
        public readonly WalkerTypeTable Table;
        public NativeArray<WalkerCore> Cores;
        public NativeArray<WalkerLegState> Legs;
        public NativeArray<Affine> Parts;
        public NativeArray<bool> Visible;
        public NativeArray<float> Climb;
        /// <summary>Every turret's simulation record, in MaxMounts blocks per slot.</summary>
        public NativeArray<WalkerMountState> Mounts;
        /// <summary>The slots the step job runs over each frame.</summary>
        public NativeList<int> StepList;
        /// <summary>The last scheduled step; completed before any main-thread write to the arrays.</summary>
        public JobHandle Pending;

        int capacity;
        int used;
        /// <summary>
        /// Last-freed slots are reused first.
        /// </summary>
        readonly Stack<int> free = new(64);

        const int InitialSlots = 256;   // the arrays' first capacity

        public WalkerPool(WalkerTypeTable table)
        {
            Table = table;
            StepList = new NativeList<int>(InitialSlots, Allocator.Persistent);
            Grow(InitialSlots);
            NativeOwners.Register(this);
        }

        /// <summary>
        /// Freed slots below used are not counted as live.
        /// </summary>
        public int Live => used - free.Count;

        /// <summary>Track a fresh walker of type typeIndex at world x, z, heading yaw, with every
        /// foot planted on the ground. Returns its slot.</summary>
        public int Create(int typeIndex, float x, float groundY, float z, float yaw, float fade,
            in HeightGrid ground)
        {
            // The scheduled step may still be reading or writing these arrays, so it is finished
            // before any write here.
            Pending.Complete();
            int slot;
            if (free.Count > 0) slot = free.Pop();
            else
            {
                // Capacity doubles, for example 256 to 512 to 1024. Resize copies the old
                // contents, so live slots keep their state.
                if (used == capacity) Grow(capacity * 2);
                slot = used++;
            }

            var t = Table.Types[typeIndex];
            // Part slots for a slot are pb to pb + MaxSlots - 1. For example, slot 3 with MaxSlots
            // 12 covers 36 to 47.
            int pb = slot * Table.MaxSlots;
            for (int i = 0; i < Table.MaxSlots; i++)
            {
                Parts[pb + i] = default;
                Visible[pb + i] = true;
            }

            var p = new WalkerCore
            {
                TypeIndex = typeIndex, X = x, Z = z, Yaw = yaw, Fade = fade,
                GroundY = groundY, PrevX = x, PrevZ = z, PrevYaw = yaw,
                RecoilAge = -1f,                      // no recoil until the weapon's first report
            };
            p.BodyWorldY = ground.Surface(x, z) + t.BodyRestY;
            p.BodyRideY = p.BodyWorldY;               // first frame: ride the terrain outright, no catch-up from zero

            int lb = slot * Table.MaxLegs;
            for (int l = 0; l < t.LegCount; l++)
            {
                var leg = Table.Legs[t.LegStart + l];
                // The leg's home is polar in local space. For example, azimuth 0 with reach 2
                // gives local (2, 0).
                float lx = RigBurst.Cos(leg.azimuth) * leg.reach, lz = RigBurst.Sin(leg.azimuth) * leg.reach;
                float px = WalkerStep.ToWorldX(in p, lx, lz), pz = WalkerStep.ToWorldZ(in p, lx, lz);
                float gy = ground.Surface(px, pz);
                Legs[lb + l] = new WalkerLegState
                {
                    Phase = leg.phase,
                    PlantWorldX = px, PlantWorldZ = pz, PlantY = gy,
                    LiftWorldX = px, LiftWorldZ = pz, LiftY = gy, LandY = gy,
                    WasSwinging = false,
                };
            }

            int mb = slot * Table.MaxMounts;
            for (int m = 0; m < Table.MaxMounts; m++)
            {
                // Mounts past the type's hardpoint count still get a zeroed record, so stale state
                // from a reused slot is not carried over.
                float rest = m < t.HardpointCount ? Table.Hardpoints[t.HardpointStart + m].RestPitchRad : 0f;
                Mounts[mb + m] = new WalkerMountState { Pitch = rest };
            }

            Cores[slot] = p;
            return slot;
        }

        public void Free(int slot)
        {
            // A negative slot means there is nothing to free, and it is ignored.
            if (slot < 0) return;
            Pending.Complete();
            // A slot must be freed only once. A slot pushed twice would be handed out by two
            // Create calls.
            free.Push(slot);
        }

        /// <summary>Re-level the slot's feet: every foot re-homes flat on the ground under it on the
        /// slot's current pose, and the body settles at its rest height with no catch-up.</summary>
        public void Replant(int slot, in HeightGrid ground)
        {
            Pending.Complete();
            var p = Cores[slot];
            var t = Table.Types[p.TypeIndex];
            WalkerStep.ReplantFeet(ref p, in t, Table.Legs, Legs, slot * Table.MaxLegs, in ground);
            Cores[slot] = p;
        }

        /// <summary>Set slot's authoritative pose. reentry re-homes the feet (Uncull); otherwise the
        /// feet keep their plants.</summary>
        public void Place(int slot, float x, float groundY, float z, float yaw, float fade,
            bool reentry, in HeightGrid ground)
        {
            Pending.Complete();
            var c = Cores[slot];
            // Prev is left alone here, so a plain move keeps the step from Prev to the new pose
            // and the feet keep their plants.
            c.X = x; c.Z = z; c.Yaw = yaw; c.GroundY = groundY; c.Fade = fade;
            Cores[slot] = c;
            if (reentry) Uncull(slot, in ground);
        }

        /// <summary>Slot came back from invisible: don't replay the move across the gap, just re-point
        /// the feet at where the slot is now (its authoritative pose).</summary>
        public void Uncull(int slot, in HeightGrid ground)
        {
            Pending.Complete();
            var p = Cores[slot];
            // With Prev set to the current pose, the previous and current pose are equal, so no
            // travel is seen across the gap.
            p.PrevX = p.X;
            p.PrevZ = p.Z;
            p.PrevYaw = p.Yaw;
            var t = Table.Types[p.TypeIndex];
            WalkerStep.ReplantFeet(ref p, in t, Table.Legs, Legs, slot * Table.MaxLegs, in ground);
            Cores[slot] = p;
        }

        /// <summary>Point the walker's turret at a world-space aim point. Just sets the slot's aim; the
        /// step kernel turns it into the motion.</summary>
        public void AimAt(int slot, float worldX, float worldZ)
        {
            Pending.Complete();
            var c = Cores[slot];
            c.HasAim = true;
            c.AimX = worldX;
            c.AimZ = worldZ;
            c.HasAimY = false;          // flat aim, no target height
            Cores[slot] = c;
        }

        /// <summary>Point one walker hardpoint at a world-space aim point. Just records the mount's aim;
        /// mounts outside the slot type's hardpoint count are ignored.</summary>
        public void AimHardpoint(int slot, int mount, float worldX, float worldZ)
        {
            Pending.Complete();
            var t = Table.Types[Cores[slot].TypeIndex];
            // The bound is the type's own count, never over MaxMounts, so the index stays inside
            // this slot's block of mounts.
            if (mount < 0 || mount >= t.HardpointCount) return;
            int mi = slot * Table.MaxMounts + mount;
            var m = Mounts[mi];
            m.HasAim = true;
            m.AimX = worldX; m.AimZ = worldZ;
            Mounts[mi] = m;
        }

        /// <summary>A walker's weapon reported: start its recoil dip.</summary>
        public void NoteRecoil(int slot)
        {
            Pending.Complete();
            var c = Cores[slot];
            // Age 0 starts the dip, and RecoilDip returns 0 for the -1 a fresh walker starts with.
            c.RecoilAge = 0f;
            Cores[slot] = c;
        }

        public void NoteGatlingShot(int slot)
        {
            Pending.Complete();
            var c = Cores[slot];
            c.SpinHold = 0.35f;     // keep the rotary bore spinning for a short hold past the last report
            Cores[slot] = c;
        }

        /// <summary>Per-frame rack prep on the main thread: run the refill countdown and reload every tube
        /// when it elapses, then write each seat's visibility and rise for this frame.</summary>
        public void PrepareRack(WalkerState w, float dt)
        {
            var c = Cores[w.Slot];
            var t = Table.Types[c.TypeIndex];
            // The rack is skipped when the type has no seats, or when the rack rides a weapon the
            // type does not have.
            if (t.SeatCount == 0 || (!t.HasWeapon && t.RackOnWeapon)) return;

            // A negative timer means no countdown. After the refill below it stays negative, so
            // the rack reloads once per countdown.
            if (w.RefillTimer >= 0f)            // a countdown is running: refill the rack when it elapses
            {
                w.RefillTimer -= dt;
                if (w.RefillTimer < 0f)
                    for (int s = 0; s < w.TubesLoaded.Length; s++)
                    {
                        w.TubesLoaded[s] = true;
                        // Tubes restart at staggered negative rises, so they come up one after
                        // another. Tube s starts at -s * 0.14 / 0.5, giving tube 2 a rise of
                        // -0.56, and it reaches 1 after (1 + 0.56) * 0.5 = 0.78 s.
                        w.TubeRise[s] = -s * WalkerStep.RackRoundRiseStaggerS / WalkerStep.RackRoundRiseS;
                    }
            }

            // Seat visibility sits in the part-slot block from the type's RackBase, while rise
            // sits in the slot's separate MaxSeats block.
            int vb = w.Slot * Table.MaxSlots + t.RackBase;
            int ob = w.Slot * Table.MaxSeats;
            for (int s = 0; s < t.SeatCount; s++)
            {
                if (!w.TubesLoaded[s]) { Visible[vb + s] = false; continue; }    // launched: the seat reads empty
                Visible[vb + s] = true;
                float r = w.TubeRise[s];
                // Climb receives the value from before this frame's step. It can be negative for a
                // staggered tube, and the last step may carry it a little past 1, since rise only
                // stops growing once it reaches 1.
                if (r < 1f) w.TubeRise[s] = r + dt / WalkerStep.RackRoundRiseS;
                Climb[ob + s] = r;
            }
        }

        public void Clear()
        {
            Pending.Complete();
            // The arrays keep their capacity and contents. Create overwrites a slot's state when
            // it hands the slot out again.
            used = 0;
            free.Clear();
            StepList.Clear();
        }

        /// <summary>Run the body step for every listed walker, chained after dependsOn.</summary>
        public JobHandle Schedule(float dt, in HeightGrid ground, JobHandle dependsOn)
        {
            // Completing the previous step first means at most one step runs over the arrays at a
            // time. StepList must not change until Pending completes, because the job reads it in
            // place.
            Pending.Complete();
            // Slots are handed to workers in batches of 8.
            Pending = MakeJob(dt, in ground, StepList.AsArray()).Schedule(StepList.Length, 8, dependsOn);
            return Pending;
        }

        /// <summary>The body step kernel wired to this pool's arrays and the given slot list.</summary>
        public WalkerStepJob MakeJob(float dt, in HeightGrid ground, NativeArray<int> slots) => new()
        {
            Types = Table.Types, LegSpecs = Table.Legs, Hubs = Table.Hubs, Seats = Table.Seats,
            Hardpoints = Table.Hardpoints, Ground = ground,
            Slots = slots, Climb = Climb, Visible = Visible, Dt = dt,
            MaxLegs = Table.MaxLegs, MaxSlots = Table.MaxSlots, MaxSeats = Table.MaxSeats,
            MaxMounts = Table.MaxMounts, Mounts = Mounts,
            Cores = Cores, Legs = Legs, Parts = Parts,
        };

        public void Dispose()
        {
            // The job is finished before the arrays it reads are freed.
            Pending.Complete();
            if (Cores.IsCreated)
            {
                Cores.Dispose(); Legs.Dispose(); Parts.Dispose(); Visible.Dispose(); Climb.Dispose();
                Mounts.Dispose();
            }
            if (StepList.IsCreated) StepList.Dispose();
            // The pool owns its table and disposes it with its own arrays.
            Table.Dispose();
            capacity = 0;
            used = 0;
            free.Clear();
            NativeOwners.Unregister(this);
        }

        void Grow(int slots)
        {
            Resize(ref Cores, slots);
            Resize(ref Legs, slots * Table.MaxLegs);
            Resize(ref Parts, slots * Table.MaxSlots);
            Resize(ref Visible, slots * Table.MaxSlots);
            Resize(ref Climb, slots * Table.MaxSeats);
            Resize(ref Mounts, slots * Table.MaxMounts);
            capacity = slots;
        }

        static void Resize<T>(ref NativeArray<T> array, int length) where T : struct
        {
            // The tail past the copied part is uninitialized. Create writes each slot's part,
            // visibility, leg and mount state before the slot is used.
            var grown = new NativeArray<T>(length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            if (array.IsCreated)
            {
                NativeArray<T>.Copy(array, grown, Math.Min(array.Length, length));
                array.Dispose();
            }
            array = grown;
        }
    }

    // ─────────────────────────── the step kernel ───────────────────────────

    /// <summary>Stateless walker step math and tuning, shared by the pool and the step job.</summary>
    public static class WalkerStep
    {
        public const float DutyFactor = 0.68f;
        public const float Stride = 0.62f;             // world length of one stride at unit speed
        public const float StepHeight = 0.34f;         // peak of the swing arc
        public const float Cadence = 0.75f;            // strides per unit of travel
        public const float MaxTilt = 0.26f;            // body lean under acceleration
        public const float BodyFollowPerS = 8f;        // body settle stiffness
        public const float MoveEpsilon = 1e-4f;
        public const float HeadingSnapRad = 0.5f;      // a jump this large is a destination heading, not locomotion yaw
        public const float TurretArcRad = 0.55850536f; // ±32°
        public const float TurretTraverseRadPerS = 3.2f;
        public const float TurretMaxElevationRad = 0.5f;
        public const float GatlingSpinRadPerS = 18f;   // rotary bore top spin
        public const float GatlingSpinAccelRadPerS2 = 30f;
        public const float TeleportStrides = 3f;
        public const float RecoilDipS = 0.15f;     // recoil descent time
        public const float RecoilRecoverS = 0.4f;  // recovery time
        public const float RecoilDipFraction = 0.2f;    // dip depth as a fraction of leg length
        public const float RackRoundRiseS = 0.5f;        // a seat's new round's rise back into the tube
        public const float RackRoundRiseStaggerS = 0.14f; // reload stagger per tube
        public const float FadeMinScale = 0.72f;       // cloak shrink floor
        public const float MaxDepressionRad = math.PI * 0.25f;   // walker turret depression, 45°
        public const float HardpointTargetLift = 0.3f;  // a target's height above the point its bearing is taken from

        /// <summary>local (x, 0, z) to world: rotate by yaw about +y, all bases at y = 0 in both.</summary>
        public static float ToWorldX(in WalkerCore p, float lx, float lz)
            => p.X + lx * RigBurst.Cos(p.Yaw) + lz * RigBurst.Sin(p.Yaw);

        /// <summary>
        /// For example, at yaw π/2, local (1, 0) lands at world (X, Z - 1).
        /// </summary>
        public static float ToWorldZ(in WalkerCore p, float lx, float lz)
            => p.Z - lx * RigBurst.Sin(p.Yaw) + lz * RigBurst.Cos(p.Yaw);

        /// <summary>
        /// This is not clamped. Callers keep t in 0..1.
        /// </summary>
        public static float Smoothstep(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Each pass moves by one full turn, so 4 becomes 4 - 2π ≈ -2.28.
        /// </summary>
        public static float WrapAngle(float a)
        {
            while (a > math.PI) a -= math.PI * 2f;
            while (a < -math.PI) a += math.PI * 2f;
            return a;
        }

        /// <summary>Recoil descent/recovery, 0..1, no dip before the report or past
        /// RecoilDipS+RecoilRecoverS (0.55s).</summary>
        public static float RecoilDip(float age)
        {
            // For example, age 0.075 gives smoothstep(0.5) = 0.5, the dip peaks at 1 at 0.15 s,
            // and age 0.35 is halfway up again at 0.5.
            if (age < 0f || age >= RecoilDipS + RecoilRecoverS) return 0f;
            return age < RecoilDipS
                ? Smoothstep(age / RecoilDipS)             // descend, ease in and out
                : 1f - Smoothstep((age - RecoilDipS) / RecoilRecoverS); // recover, same easing back up
        }

        /// <summary>Shortest-arc rotation from +Y to dir (dir unit length).</summary>
        public static Quat FromY(float3 dir)
        {
            // The antipodal test below assumes dir has unit length, so that d runs from 0 to 2.
            float d = dir.y + 1f;     // (0,1,0)·dir + 1
            if (d < 1e-6f) return new Quat(0f, 0f, 1f, 0f);   // the antipodal case: 180° about an axis in the xz plane
            // Normalizing (cross, 1 + dot) gives the half-angle quaternion. For example, dir = (1,
            // 0, 0) gives (0, 0, -1, 1) / √2, which is 90° about -z and carries +Y onto +X.
            var q = new Quat(dir.z, 0f, -dir.x, d);           // cross((0,1,0), dir) = (dir.z, 0, -dir.x)
            float m = RigBurst.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quat(q.x / m, q.y / m, q.z / m, q.w / m);
        }

        /// <summary>Plants each leg at its spec plant world position on the current pose, at the ground
        /// under it; Lift and Land ride along as the same positions. The body settles at the ground
        /// under its centre plus its rest height.</summary>
        public static void ReplantFeet(ref WalkerCore p, in WalkerTypeData t,
            NativeArray<WalkerLegData> legSpecs, NativeArray<WalkerLegState> legs, int legBase,
            in HeightGrid ground)
        {
            for (int l = 0; l < t.LegCount; l++)
            {
                var leg = legSpecs[t.LegStart + l];
                float lx = RigBurst.Cos(leg.azimuth) * leg.reach, lz = RigBurst.Sin(leg.azimuth) * leg.reach;
                float px = ToWorldX(in p, lx, lz), pz = ToWorldZ(in p, lx, lz);
                // Only positions and heights are re-homed. Phase and WasSwinging are kept as they
                // are.
                var s = legs[legBase + l];
                s.PlantWorldX = px; s.PlantWorldZ = pz;
                s.LiftWorldX = px; s.LiftWorldZ = pz;
                s.PlantY = ground.Surface(px, pz);
                s.LiftY = s.PlantY; s.LandY = s.PlantY;
                legs[legBase + l] = s;
            }
            // BodyWorldY is set equal to the ride height, so the body settles with no catch-up
            // toward the new height.
            p.BodyRideY = ground.Surface(p.X, p.Z) + t.BodyRestY;
            p.BodyWorldY = p.BodyRideY;
        }
    }
}
