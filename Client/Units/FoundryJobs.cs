/*
 * Flattens each model's part data once into shared native lists, then keeps per-unit simulation
 * state in slot-strided native arrays, where each slot owns MaxParts consecutive entries in every
 * per-part array. FoundryTypeTable gives each model a type index whose parts occupy a contiguous
 * run of the Parts list. FoundryPool hands out recycled or new slots, grows its arrays by
 * doubling, and takes interpolated samples through Prepare. Schedule runs FoundryStepJob over the
 * slots listed in StepList. For each listed slot, the job eases part angles, composes
 * parent-relative matrices, and writes visibility and mirrored world matrices. Create, Free,
 * NoteRecoil, Clear, Schedule and Dispose first complete the pending job before touching the
 * arrays.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Units {
    /// The quaternion the foundry core composes with.
    public struct Quat {
        public float x, y, z, w;
        public Quat(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        /// <summary>
        /// Zero vector part with w = 1 is the no-rotation quaternion.
        /// </summary>
        public static Quat Identity => new Quat(0f, 0f, 0f, 1f);
    }

    /// Unity-matrix-free affine part record for Burst.
    public struct Affine {
        /// <summary>
        /// Field mRC holds row R, column C of a 4x4 matrix whose fourth row is implied as 0,0,0,1,
        /// so m03, m13 and m23 carry the translation.
        /// </summary>
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        /// <summary>
        /// Only the diagonal is set; every other field defaults to zero, so the translation is
        /// zero.
        /// </summary>
        public static Affine Identity => new Affine { m00 = 1, m11 = 1, m22 = 1 };
        public static Affine From(in Matrix4x4 m) => new Affine {
            m00 = m.m00, m01 = m.m01, m02 = m.m02, m03 = m.m03,
            m10 = m.m10, m11 = m.m11, m12 = m.m12, m13 = m.m13,
            m20 = m.m20, m21 = m.m21, m22 = m.m22, m23 = m.m23
        };
        /// <summary>
        /// Matrix4x4's constructor takes columns, so each Vector4 here is a column, and the last
        /// one restores the implied 1 under the translation.
        /// </summary>
        public Matrix4x4 ToMatrix() => new Matrix4x4(
            new Vector4(m00, m10, m20, 0f), new Vector4(m01, m11, m21, 0f),
            new Vector4(m02, m12, m22, 0f), new Vector4(m03, m13, m23, 1f));
    }

    /// Burst-readable table of foundry type and part data, appended to as
    /// models are first registered.
    public sealed class FoundryTypeTable : IDisposable {
        public NativeList<FoundryTypeData> Types;
        /// <summary>
        /// Holds the parts of every registered type back to back; a type's parts run from PartStart
        /// for PartCount entries.
        /// </summary>
        public NativeList<FoundryPartData> Parts;
        public int MaxParts;

        private readonly Dictionary<FoundryModel, int> indexOf = new Dictionary<FoundryModel, int>();

        public FoundryTypeTable(int maxParts) {
            // Clamped to at least 1 so that slot * MaxParts still separates slots.
            MaxParts = Math.Max(1, maxParts);
            Types = new NativeList<FoundryTypeData>(16, Allocator.Persistent);
            Parts = new NativeList<FoundryPartData>(256, Allocator.Persistent);
        }

        /// <summary>Registers a model's flattened graph and returns its type index.</summary>
        public int IndexOf(FoundryModel model) {
            // Repeat calls return the cached index without appending anything.
            if (indexOf.TryGetValue(model, out var known)) return known;
            // A model with more parts than a slot holds is not registered.
            if (model.PartCount > MaxParts) return -1;
            // A rejected model gets -1 and is not cached, so it is checked again on each call.
            var spec = model.Spec;
            // The new type goes at the end, and PartStart is read before its parts are appended;
            // with 3 types and 40 parts already stored, a 5-part model gets index 3 and parts 40
            // to 44.
            int index = Types.Length;
            Types.Add(new FoundryTypeData {
                PartStart = Parts.Length,
                PartCount = model.PartCount,
                Scale = spec.scale,
                Airborne = spec.airborne,
                TurretRate = model.TurretRate,
                Suspension = model.Suspension,
                DefaultAltitude = model.DefaultAltitude
            });
            // Parent indices stay relative to the type's own parts, and the job adds the slot's
            // base index to them.
            for (int i = 0; i < model.PartCount; i++) {
                var p = spec.parts[i];
                Parts.Add(new FoundryPartData {
                    Parent = p.parent,
                    Drive = model.Drive[i],
                    Axis = model.Axis[i],
                    Bind = Affine.From(model.Bind[i]),
                    Rest = p.rest,
                    Min = p.min,
                    Max = p.max,
                    OpenAngle = p.openAngle,
                    Rotor = model.Rotor[i],
                    Bomb = p.bomb,
                    Missile = p.missile,
                });
            }
            indexOf[model] = index;
            return index;
        }

        public void Dispose() {
            if (Types.IsCreated) Types.Dispose();
            if (Parts.IsCreated) Parts.Dispose();
            indexOf.Clear();
        }
    }

    public sealed class FoundryPool : IDisposable {
        private const int InitialSlots = 128;
        public readonly FoundryTypeTable Table;

        /// Per-slot sim core (aligned to slots).
        public NativeArray<FoundryCore> Cores;
        /// Per-part drive angle, [slots * MaxParts].
        public NativeArray<float> Angles;
        /// Per-part model-local matrix, [slots * MaxParts].
        public NativeArray<Affine> Local;
        /// Per-part mirrored world matrix: the jobs' output and the draw list.
        public NativeArray<Affine> Parts;
        /// Per-part visibility.
        public NativeArray<bool> Visible;
        /// Per-part turret target direction (w = 0: none).
        public NativeArray<float4> Targets;
        /// Per-part empty-missile flags.
        public NativeArray<bool> MissileEmpty;
        /// Slots the current frame's job advances.
        public NativeList<int> StepList;
        /// <summary>
        /// Handle of the last scheduled step, completed before main-thread code writes the arrays
        /// it uses.
        /// </summary>
        public JobHandle Pending;

        /// <summary>
        /// Freed slots are reused before new ones; used is the high-water mark of slots handed out,
        /// and capacity is the allocated slot count.
        /// </summary>
        private readonly Stack<int> free = new Stack<int>(64);
        private int capacity;
        private int used;

        public FoundryPool(FoundryTypeTable table) {
            Table = table;
            StepList = new NativeList<int>(InitialSlots, Allocator.Persistent);
            Grow(InitialSlots);
            NativeOwners.Register(this);
        }

        private int MaxParts => Table.MaxParts;

        /// Takes a freed or new slot and resets its per-part state.
        public int Create(int typeIndex, int id) {
            // The arrays below are written, and Grow may reallocate them, so the running job must
            // finish first.
            Pending.Complete();
            int slot;
            if (free.Count > 0) {
                slot = free.Pop();
            } else {
                // Doubling: with 128 slots all used, the next new slot grows every array to 256
                // slots, and the old contents are copied.
                if (used == capacity) Grow(capacity * 2);
                slot = used++;
            }
            // For example, slot 3 with MaxParts 12 owns entries 36 to 47.
            int baseIndex = slot * MaxParts;
            // All MaxParts entries are reset, not just the type's part count, so a recycled slot
            // keeps nothing from its previous unit.
            for (int p = 0; p < MaxParts; p++) {
                Angles[baseIndex + p] = 0f;
                Local[baseIndex + p] = default;
                Parts[baseIndex + p] = default;
                Visible[baseIndex + p] = false;
                Targets[baseIndex + p] = default;
                MissileEmpty[baseIndex + p] = false;
            }
            // LastShot at negative infinity makes the job's shot-driven spin factor clamp to 0.
            // RecoilAge at positive infinity keeps the recoil plunge off. HasSample starts false,
            // so the first step derives no speed.
            Cores[slot] = new FoundryCore {
                TypeIndex = typeIndex,
                Id = id,
                LastShot = float.NegativeInfinity,
                RecoilAge = float.PositiveInfinity,
                Flight = PackedFlight.Read(null),
            };
            return slot;
        }

        public void Free(int slot) {
            // A negative slot, such as one never created, is ignored; slot data is reset by
            // Create, not here.
            if (slot < 0) return;
            Pending.Complete();
            free.Push(slot);
        }

        public void NoteRecoil(int slot) {
            Pending.Complete();
            var core = Cores[slot];
            // Restarts the plunge; the job adds Dt each step and applies it while the age is below
            // RecoilS.
            core.RecoilAge = 0f;
            Cores[slot] = core;
        }

        public bool HasSample(int slot) => Cores[slot].HasSample;

        /// Writes one interpolated sample into the core and its per-part inputs.
        public void Prepare(FoundryState p, float clock) {
            int slot = p.Slot;
            var core = Cores[slot];
            core.X = p.X; core.Y = p.Y; core.Z = p.Z;
            core.Yaw = p.Yaw; core.Fade = p.Fade; core.LastShot = p.LastShot;
            core.Flight = p.Flight;
            Cores[slot] = core;

            var model = p.Model;
            var specParts = model.Spec.parts;
            int baseIndex = slot * MaxParts;
            for (int i = 0; i < model.PartCount; i++) {
                var drive = model.Drive[i];
                if (drive == FoundryDrive.Yaw || drive == FoundryDrive.Pitch) {
                    Targets[baseIndex + i] = p.Targets.TryGetValue(specParts[i].mount, out var target)
                        ? new float4(target.x, target.y, target.z, 1f)
                        : new float4();
                }
                int missile = specParts[i].missile;
                if (missile >= 0) {
                    MissileEmpty[baseIndex + i] = p.EmptyUntil.TryGetValue(missile, out var until)
                        && until > clock;
                }
            }
        }

        /// <summary>
        /// Keeps the native allocations and capacity; slots are handed out again from 0, and Create
        /// resets each one.
        /// </summary>
        public void Clear() {
            Pending.Complete();
            used = 0;
            free.Clear();
            StepList.Clear();
        }

        /// <summary>
        /// The job reads the table through AsArray views of its lists taken here, and runs one
        /// index per StepList entry in batches of 8.
        /// </summary>
        public JobHandle Schedule(float dt, float clock, JobHandle dependsOn) {
            Pending.Complete();
            var job = new FoundryStepJob {
                Types = Table.Types.AsArray(),
                PartSpecs = Table.Parts.AsArray(),
                Slots = StepList.AsArray(),
                Targets = Targets,
                MissileEmpty = MissileEmpty,
                Dt = dt,
                Clock = clock,
                MaxParts = MaxParts,
                Cores = Cores,
                Angles = Angles,
                Local = Local,
                Parts = Parts,
                Visible = Visible,
            };
            // The new handle replaces Pending, so later main-thread calls wait on this step.
            Pending = job.Schedule(StepList.Length, 8, dependsOn);
            return Pending;
        }

        public void Dispose() {
            Pending.Complete();
            if (Cores.IsCreated) {
                Cores.Dispose();
                Angles.Dispose();
                Local.Dispose();
                Parts.Dispose();
                Visible.Dispose();
                Targets.Dispose();
                MissileEmpty.Dispose();
            }
            if (StepList.IsCreated) StepList.Dispose();
            // The pool also disposes the type table it was given.
            Table.Dispose();
            capacity = 0;
            used = 0;
            free.Clear();
            NativeOwners.Unregister(this);
        }

        /// <summary>
        /// Cores has one entry per slot; every per-part array has slots * MaxParts entries.
        /// </summary>
        private void Grow(int slots) {
            Resize(ref Cores, slots);
            Resize(ref Angles, slots * MaxParts);
            Resize(ref Local, slots * MaxParts);
            Resize(ref Parts, slots * MaxParts);
            Resize(ref Visible, slots * MaxParts);
            Resize(ref Targets, slots * MaxParts);
            Resize(ref MissileEmpty, slots * MaxParts);
            capacity = slots;
        }

        /// <summary>
        /// Allocates the new array, copies as many elements as both lengths allow, and disposes the
        /// old one; a grown tail starts zeroed.
        /// </summary>
        private static void Resize<T>(ref NativeArray<T> array, int length) where T : struct {
            var grown = new NativeArray<T>(length, Allocator.Persistent);
            if (array.IsCreated) {
                NativeArray<T>.Copy(array, grown, Math.Min(array.Length, length));
                array.Dispose();
            }
            array = grown;
        }
    }

    /// One foundry unit per job index: the flight lean and bob, turret aim
    /// easing, and asset-sourced child drives (spin, door swing, recoil
    /// plunge).
    [BurstCompile(CompileSynchronously = true, FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.Standard)]
    public struct FoundryStepJob : IJobParallelFor {
        /// <summary>
        /// The draw scale is 0.72 + 0.28 * Fade, so Fade 0 draws at 72% and Fade 0.5 draws at 86%.
        /// </summary>
        private const float FadeMinScale = 0.72f;
        private const float AirBobAmp = 0.035f;
        private const float AirBobRate = 2.4f;
        private const float BankDamp = 9f;
        private const float DoorDamp = 7f;
        private const float SpinRate = 37.699112f;
        private const float RecoilS = 0.35f;
        private const float RecoilTravel = 0.16f;
        /// <summary>
        /// Full rack assumed when the flight sample carries no bomb count.
        /// </summary>
        private const int BombRack = 6;

        [ReadOnly] public NativeArray<FoundryTypeData> Types;
        [ReadOnly] public NativeArray<FoundryPartData> PartSpecs;
        [ReadOnly] public NativeArray<int> Slots;
        [ReadOnly] public NativeArray<float4> Targets;
        [ReadOnly] public NativeArray<bool> MissileEmpty;

        public float Dt;
        /// The level clock, for continuously driven child drives.
        public float Clock;
        public int MaxParts;

        /// <summary>
        /// Each job index writes a whole slot's strided range rather than only its own index, so
        /// StepList must not list a slot twice.
        /// </summary>
        [NativeDisableParallelForRestriction] public NativeArray<FoundryCore> Cores;
        [NativeDisableParallelForRestriction] public NativeArray<float> Angles;
        [NativeDisableParallelForRestriction] public NativeArray<Affine> Local;
        [NativeDisableParallelForRestriction] public NativeArray<Affine> Parts;
        [NativeDisableParallelForRestriction] public NativeArray<bool> Visible;

        /// framerate-independent exponential approach
        private static float Damp(float x, float y, float lambda, float dt)
            => RigBurst.Lerp(x, y, 1f - RigBurst.Exp(-lambda * dt));

        /// <summary>
        /// Wraps an angle into the range -π to π, so 3π/2 becomes -π/2.
        /// </summary>
        private static float Wrap(float a) => RigBurst.Atan2(RigBurst.Sin(a), RigBurst.Cos(a));

        /// shortest-path slew by at most `step`
        private static float Slew(float a, float b, float step) {
            // Takes the short way across the seam: with a = 3, b = -3 and step 0.5, delta is
            // Wrap(-6) ≈ 0.283, so the result is about 3.283. The result itself is not wrapped.
            float delta = Wrap(b - a);
            return a + RigBurst.Clamp(delta, -step, step);
        }

        public void Execute(int k) {
            // k indexes StepList, not the slot arrays.
            int slot = Slots[k];
            var core = Cores[slot];
            var type = Types[core.TypeIndex];

            // the sampled ground speed's change drives a small pitch lean
            float speed = 0f, accel = 0f;
            // After Create, HasSample is false, and a zero Dt would divide by zero, so both cases
            // leave speed and acceleration at 0.
            if (core.HasSample && Dt > 0f) {
                float dx = core.X - core.SampleX, dz = core.Z - core.SampleZ;
                speed = RigBurst.Sqrt(dx * dx + dz * dz) / Dt;
                accel = (speed - core.SampleSpeed) / Dt;
            }
            // For example, an acceleration of 1 with Suspension 0.2 gives a 0.024 rad lean; the
            // lean is capped at ±0.035 rad.
            float pitch = RigBurst.Clamp(accel * type.Suspension * 0.12f, -0.035f, 0.035f);
            core.Pitch = Damp(core.Pitch, pitch, 7f, Dt);
            core.HasSample = true;
            // Stored so the next step can difference against this one.
            core.SampleX = core.X; core.SampleZ = core.Z; core.SampleSpeed = speed;
            core.RecoilAge += Dt;

            // altitude from the flight sample when it carries one; airborne
            // units bob, phased by their id
            float alt = core.Flight.Count > 0 ? (float)core.Flight.Altitude : type.DefaultAltitude;
            float bob = type.Airborne
                ? RigBurst.Sin(Clock * AirBobRate + core.Id) * AirBobAmp : 0f;
            var chassis = new float3(core.X, core.Y + alt + bob, core.Z);
            // Flight.Count gates which sample fields are used: over 0 for altitude, over 1 for
            // bank, over 2 for phase, over 3 for bombs.
            float bank = core.Flight.Count > 1 ? (float)core.Flight.Bank : 0f;
            core.Bank = Damp(core.Bank, bank, BankDamp, Dt);

            // Yaw is offset by a quarter turn, then pitch is applied, then the negated bank.
            var pitchRot = RigBurst.QMul(RigBurst.AxisY(core.Yaw + MathF.PI / 2f),
                                         RigBurst.AxisX(core.Pitch));
            var orientation = RigBurst.QMul(pitchRot, RigBurst.AxisZ(-core.Bank));
            float fade = FadeMinScale + (1f - FadeMinScale) * core.Fade;
            float s = type.Scale * fade;
            // Root parts hang from this matrix, which includes the type scale and the fade.
            var chassisAffine = RigBurst.Compose(chassis, orientation, new float3(s, s, s));

            bool extended = core.Flight.Count > 2
                && core.Flight.Phase == 1d;
            double remaining = core.Flight.Count > 3
                ? core.Flight.Bombs : BombRack;
            int baseIndex = slot * MaxParts;

            // A parent's Local entry is read from this step only if the parent index is lower than
            // the child's; otherwise the child gets the previous step's value.
            for (int p = 0; p < type.PartCount; p++) {
                var part = PartSpecs[type.PartStart + p];
                var parentMatrix = part.Parent < 0 ? chassisAffine
                    : Local[baseIndex + part.Parent];
                var bind = RigBurst.Mul(parentMatrix, part.Bind);
                var drive = part.Drive;
                float angle = Angles[baseIndex + p];

                if (drive == FoundryDrive.Yaw || drive == FoundryDrive.Pitch) {
                    // aim in the part's bind frame, clamped to its limits and
                    // slewed at the turret rate
                    float target = 0f;
                    var t = Targets[baseIndex + p];
                    // With no target, the aim target stays 0, so the turret slews back to its rest
                    // angle.
                    if (t.w != 0f) {
                        // Moves the world target into the part's bind frame. Yaw takes atan2(x, z)
                        // about y; pitch takes atan2(-y, z).
                        var inv = RigBurst.InverseAffine(bind);
                        var local = RigBurst.MulPoint(inv, t.xyz);
                        target = drive == FoundryDrive.Yaw
                            ? RigBurst.Atan2(local.x, local.z)
                            : RigBurst.Atan2(-local.y, local.z);
                        // The limits apply to Rest + angle: with Rest 0.2, Max 0.5 and a raw
                        // target of 0.6, the clamped target is 0.3.
                        target = RigBurst.Clamp(target + part.Rest, part.Min, part.Max) - part.Rest;
                    }
                    angle = Slew(angle, target, type.TurretRate * Dt);
                } else if (drive == FoundryDrive.Door) {
                    angle = Damp(angle, extended ? part.OpenAngle : 0f, DoorDamp, Dt);
                } else if (drive == FoundryDrive.Spin) {
                    // rotors spin continuously; other spinners spin up after a
                    // shot and wind down over 0.8 s
                    float spin = part.Rotor
                        ? 1f
                        : RigBurst.Clamp01(1f - (Clock - core.LastShot - 0.12f) / 0.8f);
                    // A non-rotor part spins at full speed until 0.12 s after LastShot, then slows
                    // linearly to 0 at 0.92 s. The angle wraps at 2π.
                    angle = (angle + Dt * SpinRate * spin) % (2f * MathF.PI);
                }
                Angles[baseIndex + p] = angle;

                // Fixed parts keep their bind matrix with no rotation.
                if (drive != FoundryDrive.Fixed) {
                    var offset = RigBurst.Compose(float3.zero, RigBurst.Axis(part.Axis, angle));
                    bind = RigBurst.Mul(bind, offset);
                }

                // recoil: a sine plunge along the part's -z over RecoilS after a shot
                if (drive == FoundryDrive.Pitch && core.RecoilAge < RecoilS) {
                    // The plunge peaks at half of RecoilS: at an age of 0.175 s it moves the part
                    // -0.16 along z.
                    var plunge = Affine.Identity;
                    plunge.m23 = -RecoilTravel
                        * RigBurst.Sin(MathF.PI * core.RecoilAge / RecoilS);
                    bind = RigBurst.Mul(bind, plunge);
                }
                // Stored before mirroring, so child parts compose in the unmirrored frame.
                Local[baseIndex + p] = bind;

                // && binds before ||. With 4 of 6 bombs remaining, bomb indices 0 and 1 are
                // hidden.
                bool blank = part.Bomb >= 0 && part.Bomb < BombRack - remaining
                    || part.Missile >= 0 && MissileEmpty[baseIndex + p];
                Visible[baseIndex + p] = !blank;

                // Part 0 is drawn at the chassis pose scaled by fade only. Its Local entry, which
                // children use, still holds the composed bind.
                var world = p == 0
                    ? RigBurst.Compose(chassis, orientation, new float3(fade, fade, fade))
                    : bind;
                RigBurst.Mirror(ref world);
                Parts[baseIndex + p] = world;
            }
            // Written back once, after all parts; no other job index touches this slot.
            Cores[slot] = core;
        }
    }
}
