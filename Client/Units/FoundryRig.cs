using System;
using System.Collections.Generic;
using UnityEngine;
using Perimeter.Client.Packed;

namespace Perimeter.Client.Units
{
    // One spec'd model per kind.
    public sealed class FoundryModel
    {
        public readonly FoundrySpec Spec;
        public readonly int Type;
        public readonly int PartCount;
        public readonly FoundryDrive[] Drive;   // parsed once
        public readonly int[] Axis;             // 0=x 1=y 2=z
        public readonly Matrix4x4[] Bind;       // spec article -> node-local
        public readonly bool[] Rotor;           // node name contains "rotor"
        public readonly float TurretRate, Suspension, DefaultAltitude;

        const float DefaultTurretRate = 3.2f;          // rad/s
        const float AirborneFallbackAltitude = 0.7f;   // rest height when FLIGHT is absent

        /// <summary>
        /// Spec strings are parsed once: unknown drive names become Fixed, and any axis other than
        /// "x" or "z" is y.
        /// </summary>
        public FoundryModel(FoundrySpec spec)
        {
            Spec = spec; Type = spec.type; PartCount = spec.parts.Length;
            Drive = new FoundryDrive[PartCount];
            Axis = new int[PartCount]; Bind = new Matrix4x4[PartCount]; Rotor = new bool[PartCount];
            for (int i = 0; i < PartCount; i++)
            {
                var p = spec.parts[i];
                Drive[i] = p.drive == "yaw" ? FoundryDrive.Yaw :
                    p.drive == "pitch" ? FoundryDrive.Pitch :
                    p.drive == "spin" ? FoundryDrive.Spin :
                    p.drive == "door" ? FoundryDrive.Door : FoundryDrive.Fixed;
                Axis[i] = p.axis == "x" ? 0 : p.axis == "z" ? 2 : 1;
                Bind[i] = ColumnMajor(p.bind);
                // Case-insensitive substring match, so "MainRotor" and "rotor_tail" both count.
                Rotor[i] = p.node != null && p.node.IndexOf("rotor", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            TurretRate = UnitRigData.TurretRate(spec.type, DefaultTurretRate);
            Suspension = UnitRigData.Suspension(spec.type);
            // The aircraft table wins; without it, airborne specs rest at 0.7 and ground units at
            // 0.
            DefaultAltitude = UnitRigData.TryAircraftAltitude(spec.type, out var flight) ?
                flight
                : spec.airborne ? AirborneFallbackAltitude : 0;
        }

        // The spec stores bind as a flat 16 floats, column-major.
        static Matrix4x4 ColumnMajor(float[] e)
        {
            // Null or short arrays fall back to identity instead of throwing.
            if (e == null || e.Length < 16) return Matrix4x4.identity;
            var m = new Matrix4x4();
            for (int c = 0; c < 4; c++)
                for (int r = 0; r < 4; r++)
                    m[r, c] = e[c * 4 + r];
            return m;
        }
    }

    // Per-entity record.
    public sealed class FoundryState
    {
        public int            Id;
        public int            Slot = -1;          // pooled job slot, -1 = none
        public FoundryModel   Model;
        public float X, Y, Z, Yaw;                // articulation origin and body yaw

        // Visual modifiers: Fade shrinks the body and dims the dome,
        // Hidden hides the dome.
        public float Fade;
        public bool  Hidden;

        public int   PosedFrame = -1;
        public int   SeenFrame;

        // Sampled motion drives the body pitch.
        public bool  HasSample;
        public float SampleX, SampleZ, SampleSpeed;
        public float Pitch, Bank;

        public string FlightRaw;
        public FlightState Flight;

        public float[]    Angles;                 // turret channels, rad
        public readonly Dictionary<int, Vector3> Targets = new Dictionary<int, Vector3>(); // mount -> world point the turret seeks

        // The shield pool drives the dome opacity.
        public float ShieldPool;
        public float Charge, DrawnCharge;
        public Matrix4x4[]    Local;              // articulated part poses
        public Matrix4x4[]    Parts;              // mirrored poses for drawing
        public bool[]         PartVisible;

        public float LastShot = float.NegativeInfinity;   // mount heat: spin-down after firing
        public readonly Dictionary<int, float> EmptyUntil = new Dictionary<int, float>(); // tube id -> sim-clock reload
        public float RecoilAge = float.PositiveInfinity;  // sim-clock, +inf until a kick lands
    }

    public static class FoundryRig
    {
        const float FadeMinScale = 0.72f;     // spawn/damage fade bottoms out here
        const float AirBobAmp = 0.035f;       // bob amplitude of an airborne body
        const float AirBobRate = 2.4f;
        const float BankDamp = 9f;            // rate toward the simulated bank
        const float DoorDamp = 7f;            // rate toward the open angle
        const float SpinRate = 37.699112f;    // rad/s: 6 rev/s once a mount is firing
        const float RecoilS = 0.35f;          // sim-s of barrel kick
        const float RecoilTravel = 0.16f;
        const int BombRack = 6;                 // airframe.weapon.rack.count
        const float AimLift = 0.2f;

        // Drives the time-keyed effects: airborne bob, firing spin-down, tube reloads.
        public static float Clock;

        static readonly Dictionary<int, FoundryModel> Models = new Dictionary<int, FoundryModel>();

        public static FoundryModel ModelFor(int type)
        {
            FoundryModel m;
            if (Models.TryGetValue(type, out m)) return m;
            var spec = UnitRigData.Foundry(type);
            m = spec != null ? new FoundryModel(spec) : null;
            // A missing spec is not looked up again until Clear.
            Models[type] = m; // a failed lookup is memoised too
            return m;
        }

        // Drop the memoised models and reset the clock.
        public static void Clear()
        {
            Models.Clear(); Clock = 0f;
        }

        public static FoundryState Create(int id, FoundryModel model)
        {
            int n = model.PartCount;
            return new FoundryState
            {
                Id = id, Model = model,
                Angles = new float[n], Local = new Matrix4x4[n],
                Parts = new Matrix4x4[n], PartVisible = new bool[n],
                Flight = PackedFlight.Read(null),
            };
        }

        // Apply a snapshot's FLIGHT field, skipping the parse when the wire
        // string is the same instance.
        public static void SetFlight(FoundryState p, string flight, float shieldPool, float charge = 0f)
        {
            // Charge is taken only from snapshots that carry FLIGHT; an empty string keeps the
            // last charge.
            if (!string.IsNullOrEmpty(flight)) p.Charge = charge;
            if (!ReferenceEquals(flight, p.FlightRaw))
                { p.FlightRaw = flight; p.Flight = PackedFlight.Read(flight); }
            p.ShieldPool = shieldPool;
        }

        // Turret target.  Only yaw/pitch mounts follow it.
        public static void AimAt(FoundryState p, int mount, float x, float z)
        {
            // The stored height is this unit's Y plus AimLift; the target's own height is not
            // used.
            p.Targets[mount] = new Vector3(x, p.Y + AimLift, z);
        }

        // Barrel kick for a committed shot; animation only.
        public static void NoteRecoil(FoundryState p)
        {
            // With a pooled job slot the job owns the kick; otherwise the local age restarts at 0
            // and Step advances it.
            if (p.Slot >= 0 && UnitJobs.Foundry != null) UnitJobs.Foundry.NoteRecoil(p.Slot);
            else p.RecoilAge = 0f;
        }

        public static void NoteFired(FoundryState p) { p.LastShot = Clock; }

        public static void NoteTubeFired(FoundryState p, int tube, float refillSeconds)
        {
            float until = Clock + refillSeconds;
            var keys = UnitsState.Scratch;
            keys.Clear();
            // Keys are copied first because writing to EmptyUntil while enumerating its keys
            // throws. Every tube still reloading gets the same reload time as the one that fired;
            // a tube already reloaded stays loaded. Scratch is shared with Couriers.Sweep.
            foreach (int key in p.EmptyUntil.Keys) keys.Add(key);
            for (int i = 0; i < keys.Count; i++) if (p.EmptyUntil[keys[i]] > Clock) p.EmptyUntil[keys[i]] = until;
            p.EmptyUntil[tube] = until;
        }

        // Frame-rate independent drift toward a target.
        static float Damp(float x, float y, float lambda, float dt)
        {
            return Mathf.Lerp(x, y, 1f - Mathf.Exp(-lambda * dt));
        }

        // One equivalent-angle wrap.
        static float Wrap(float a) { return Mathf.Atan2(Mathf.Sin(a), Mathf.Cos(a)); }

        // Bounded slew toward b by at most step this tick.
        static float Slew(float a, float b, float step)
        {
            // Wrap takes the short way round: from 3.0 toward -3.0 the difference of -6.0 wraps to
            // about +0.28, so the mount turns 0.28 rad instead of 6.
            return a + Mathf.Clamp(Wrap(b - a), -step, step);
        }

        public static void Step(FoundryState p, float dt)
        {
            var model = p.Model;
            var spec = model.Spec;

            // Acceleration proxy from the sampled position: speeding and
            // braking tilt the body.
            float speed = 0f, accel = 0f;
            // With no previous sample or zero dt, speed and acceleration read as 0.
            if (p.HasSample && dt > 0f)
            {
                float dx = p.X - p.SampleX, dz = p.Z - p.SampleZ;
                speed = Mathf.Sqrt(dx * dx + dz * dz) / dt;
                accel = (speed - p.SampleSpeed) / dt;
            }
            // Tilt stays within -0.035..0.035 rad whatever the suspension.
            float targetPitch = Mathf.Clamp(accel * model.Suspension * 0.12f, -0.035f, AirBobAmp);
            p.Pitch = Damp(p.Pitch, targetPitch, 7f, dt);
            p.HasSample = true;
            p.SampleX = p.X; p.SampleZ = p.Z; p.SampleSpeed = speed;

            p.RecoilAge += dt;

            bool airborne = spec.airborne;
            // Cruise altitude: simulated FLIGHT when the snapshot carries it,
            // else the model's default altitude.
            float altitude = p.Flight.Count > 0 ? (float)p.Flight.Altitude : model.DefaultAltitude;
            // Offsetting by Id keeps neighbouring aircraft from bobbing in step.
            float bob = airborne ? Mathf.Sin(Clock * AirBobRate + p.Id) * AirBobAmp : 0f;
            var root = new Vector3(p.X, p.Y + altitude + bob, p.Z);

            // Flight fields are read only up to Count: altitude needs 1, bank 2, phase 3, bombs 4.
            float banked = p.Flight.Count > 1 ? (float)p.Flight.Bank : 0f;
            p.Bank = Damp(p.Bank, banked, BankDamp, dt);

            // The entity yaw is offset by a quarter-turn for the model's nose.
            var yaw = RigMath.AxisY(p.Yaw + Mathf.PI * 0.5f);
            var pitch = RigMath.AxisX(p.Pitch);
            var bank = RigMath.AxisZ(-p.Bank);
            var rotation = RigMath.QMul(RigMath.QMul(yaw, pitch), bank);
            // Fade 0 draws at 0.72 of full size, Fade 0.5 at 0.86, Fade 1 at full size.
            float scale = FadeMinScale + (1f - FadeMinScale) * p.Fade;
            var bodyScale = Vector3.one * (spec.scale * scale);
            var body = RigMath.Compose(root, rotation, bodyScale);

            // A Cruise phase opens the doors.
            bool cruise = p.Flight.Count > 2 && p.Flight.Phase == 1;
            // Without a bomb count the rack counts as full, so no bomb part is hidden.
            double bombs = p.Flight.Count > 3 ? p.Flight.Bombs : BombRack;

            for (int i = 0; i < model.PartCount; i++)
            {
                var part = spec.parts[i];
                // Parents must come before their children in spec.parts; a later parent would be
                // read from last frame's pose.
                var parent = part.parent < 0 ? body : p.Local[part.parent];
                var art = RigMath.Mul(parent, model.Bind[i]);

                var drive = model.Drive[i];
                if (drive == FoundryDrive.Yaw || drive == FoundryDrive.Pitch)
                {
                    // Seek the target, clamped to the mount's own cone, then
                    // slew by at most TurretRate*dt this tick.
                    float want = 0f;
                    Vector3 tgt;
                    if (p.Targets.TryGetValue(part.mount, out tgt))
                    {
                        // The target is taken into the mount's frame before its own channel
                        // rotation, so want is an absolute channel angle.
                        var inv = RigMath.InverseAffine(art);
                        var local = RigMath.MulPoint(inv, tgt);
                        if (drive == FoundryDrive.Yaw)
                        {
                            want = Mathf.Atan2(local.x, local.z);
                        }
                        else
                        {
                            want = Mathf.Atan2(-local.y, local.z);
                        }
                        // min and max include the rest angle: rest 0.3, max 0.5 and a raw 0.4 give
                        // 0.7, clamped to 0.5, stored as 0.2. Without a target want stays 0 and
                        // the mount slews back to rest.
                        want = Mathf.Clamp(want + part.rest, part.min, part.max) - part.rest;
                    }
                    p.Angles[i] = Slew(p.Angles[i], want, model.TurretRate * dt);
                }
                else if (drive == FoundryDrive.Door)
                {
                    p.Angles[i] = Damp(p.Angles[i], cruise ? part.openAngle : 0f, DoorDamp, dt);
                }
                else if (drive == FoundryDrive.Spin)
                {
                    // Rotors always spin at full rate. Other spinners keep full rate for 0.12 s
                    // after a shot, then slow linearly to a stop at 0.92 s; 0.52 s after a shot
                    // gives half speed. Before any shot LastShot is -infinity and h is 0.
                    float h = model.Rotor[i] ? 1f : Mathf.Clamp01(1f - (Clock - p.LastShot - 0.12f) / 0.8f);
                    // The modulo keeps the angle small so float precision holds over long
                    // sessions.
                    p.Angles[i] = (p.Angles[i] + dt * SpinRate * h) % (2f * Mathf.PI);
                }

                if (drive != FoundryDrive.Fixed)
                {
                    var step = RigMath.Compose(Vector3.zero, RigMath.Axis(model.Axis[i], p.Angles[i]));
                    art = RigMath.Mul(art, step);
                }
                // Barrel kick rides the pitch gimbal only, not the yaw parent.
                if (drive == FoundryDrive.Pitch && p.RecoilAge < RecoilS)
                {
                    var kick = Matrix4x4.identity;
                    // One sine half-wave: 0 at the shot, the full 0.16 back along -z at 0.175 s, 0
                    // again at 0.35 s. An infinite RecoilAge skips the kick.
                    kick.m23 = -RecoilTravel * Mathf.Sin(Mathf.PI * p.RecoilAge / RecoilS);
                    art = RigMath.Mul(art, kick);
                }
                // Stored before mirroring, so children compose from unmirrored poses.
                p.Local[i] = art;

                // Mount N owns BombRack-N and vanishes once its tube has fired.
                p.PartVisible[i] = !((part.bomb >= 0 && part.bomb < BombRack - bombs) ||
                    (part.missile >= 0 && p.EmptyUntil.TryGetValue(part.missile, out float reload) && reload > Clock));

                var pose = i == 0 ? RigMath.Compose(root, rotation, Vector3.one * scale) : art;
                RigMath.Mirror(ref pose);
                p.Parts[i] = pose;
            }
        }

        // Dome opacity from the shield pool, scaled by the fade.
        public static float DomeOpacity(FoundryState p)
        {
            if (p.Hidden || p.ShieldPool <= 0f) return 0f;
            // Opacity runs from 0.035 for a tiny pool up to 0.07 for a pool of 700 or more, times
            // Fade: a pool of 350 at Fade 1 gives 0.0525.
            return (AirBobAmp + Mathf.Min(1f, p.ShieldPool / 700f) * AirBobAmp) * p.Fade;
        }
    }
}
