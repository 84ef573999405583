using UnityEngine;
using Perimeter.Client.Structures;

/*
 * Guided missiles: the interceptors, which read as deliberate little rockets,
 * and the Guardian's gravity bomb. Unlike a straight line they FOLLOW their
 * target as it moves, chasing the point the renderer currently has for it.
 */
namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The guided missiles and the Guardian's gravity bombs. Slots are reused
    /// oldest-first.
    /// </summary>
    public sealed class Missiles
    {
        const int Capacity = 512;
        /// <summary>
        /// This also serves as the threshold on the squared target offset: offsets under 0.3 units
        /// (0.3² = 0.09) count as aiming at the unit itself.
        /// </summary>
        const float SmokeSpacing = 0.09f;       // world units per puff

        readonly Missile[] missiles = new Missile[Capacity];
        int next;

        public int Live;
        public int Spawned;
        /// <summary>
        /// High-water mark of Live; nothing here ever lowers it.
        /// </summary>
        public int PeakLive;

        /// <summary>
        /// Guardian and Lancer both fly the Lancer flight.
        /// </summary>
        static FlightKind FlightOf(MissileKind kind)
        {
            switch (kind)
            {
                case MissileKind.Stinger: return FlightKind.Stinger;
                case MissileKind.MissileTower: return FlightKind.MissileTower;
                case MissileKind.Ranger: return FlightKind.Ranger;
                default: return FlightKind.Lancer;
            }
        }

        /// <summary>
        /// The Guardian uses the Lancer body.
        /// </summary>
        static BodyPool PoolOf(MissileKind kind)
        {
            switch (kind)
            {
                case MissileKind.Stinger: return BodyPool.Stinger;
                case MissileKind.MissileTower: return BodyPool.MissileTower;
                case MissileKind.Ranger: return BodyPool.Ranger;
                default: return BodyPool.Lancer;
            }
        }

        /// <summary>
        /// A Stinger reports a Stinger impact, and the Guardian reports a Lancer impact.
        /// </summary>
        static ProjectileImpactKind ImpactOf(MissileKind kind)
        {
            switch (kind)
            {
                case MissileKind.Stinger: return ProjectileImpactKind.StingerMissile;
                case MissileKind.MissileTower:
                    return ProjectileImpactKind.MissileTowerRocket;
                case MissileKind.Ranger: return ProjectileImpactKind.RangerRocket;
                default: return ProjectileImpactKind.LancerMissile;
            }
        }

        /// <summary>
        /// Launch a missile. `target` is the entity it is chasing and
        /// `offsetX/Y` its offset from it; `fallbackX/Y` are where it flies if
        /// that entity is gone. Pass target = 0 for a point fixed at fire time.
        /// </summary>
        public void Fire(EffectsContext fx, MissileKind kind, bool hasFrom,
            Vector3 from, float launchX, float launchY, int target,
            float offsetX, float offsetY, float fallbackX, float fallbackY,
            float flightS, float radius)
        {
            ref Missile m = ref missiles[next];
            if (m.Live) End(fx, ref m);     // overwriting: release its light
            next = (next + 1) % Capacity;

            m.Live = true;
            m.Kind = kind;
            m.Pool = PoolOf(kind);
            m.Target = target;
            m.OffsetX = offsetX;
            m.OffsetY = offsetY;
            m.FallbackX = fallbackX;
            m.FallbackY = fallbackY;
            // The 1 ms floor keeps t = Age / Seconds finite.
            m.Seconds = Mathf.Max(flightS, 0.001f);
            m.Age = 0f;
            m.Radius = radius;
            m.SmokeCarry = 0f;
            // Clears the previous occupant's surface contact so AimPoint doesn't follow it.
            m.Contact = default;

            // A surface contact is resolved only when chasing an entity within 0.3 units of its
            // centre. The reference point is the muzzle, or the ground at the launch point when
            // there is none.
            if (target > 0 && offsetX * offsetX + offsetY * offsetY < SmokeSpacing)
            {
                fx.Surfaces.Resolve(target,
                    hasFrom
                        ? from
                        : CoreBridge.AboveGround(launchX, launchY, 0f),
                    out m.Contact);
            }

            // This must run after Contact is set so the launch aims at the surface point. `air` is
            // already in world space, which is why it is passed unnegated, unlike launchX.
            Vector3 air = AimPoint(fx, ref m);
            m.Flight = ProjectileFlight.Launch(FlightOf(kind), hasFrom,
                new FlightPoint(from.x, from.y, from.z),
                -launchX, launchY, CoreBridge.Ground(launchX, launchY),
                air.x, air.z, air.y - 0.06, double.NaN);
            Vector3 p0 = new Vector3((float)m.Flight.From.X,
                (float)m.Flight.From.Y, (float)m.Flight.From.Z);
            m.Prev = p0;

            bool seen = CoreBridge.VisibleAt(p0);
            // A missile launched out of sight takes its light once it shows.
            m.Light = seen ? fx.Lights.Hold(in Flashes.MissileGlow, p0) : -1;

            Live++;
            Spawned++;
            if (Live > PeakLive) PeakLive = Live;

            if (seen)
            {
                // The ignition follows the launch direction; the Guardian's
                // bomb ignites straight up.
                Vector3 axis = kind == MissileKind.Guardian ? Vector3.up
                             : (air - p0).normalized;
                Blasts.EmitAlong(fx, in Blasts.Ignition, p0, axis, 0.25f, 1f, 0u);
                // Touching the trail NOW keeps it from beginning as a
                // star in the launcher's face, before Update has run.
                for (int i = 0; i < 3; i++)
                    Blasts.Emit(fx, in Blasts.MissileTrail, p0, 1f);
                fx.Lights.Flash(in Flashes.MissileLaunch, p0);
            }
        }

        /// <summary>
        /// The point the missile is heading for right NOW: the resolved surface
        /// contact if it still holds, else the target's position as the
        /// RENDERER currently has it, or its fire-time point if the renderer
        /// no longer has the entity at all.
        /// </summary>
        static Vector3 AimPoint(EffectsContext fx, ref Missile m)
        {
            // Priority: a contact that still follows, then the live entity, then the fire-time
            // fallback point.
            if (m.Contact.Valid && fx.Surfaces.Follow(ref m.Contact))
                return m.Contact.Point;
            if (m.Target > 0 && CoreBridge.TryEntity(
                    m.Target, out float tx, out float ty, out int type))
            {
                float x = tx + m.OffsetX, y = ty + m.OffsetY;
                float height = m.OffsetX * m.OffsetX + m.OffsetY * m.OffsetY
                             < SmokeSpacing
                    ? TypeInfo.HitHeight(type)   // on a unit
                    : 0.06f;                    // point launch: hugs the ground
                return CoreBridge.AboveGround(x, y, height);
            }
            return CoreBridge.AboveGround(
                m.FallbackX, m.FallbackY, 0.06f);
        }

        void End(EffectsContext fx, ref Missile m)
        {
            // Every light that outlives its missile is a leak.
            fx.Lights.Release(m.Light);
            m.Light = -1;

            m.Live = false;
            Live--;
        }

        /// <summary>
        /// Evaluates the fixed flight toward this frame's chase point, so the path bends as the
        /// target moves.
        /// </summary>
        static Vector3 At(in Missile m, Vector3 to, float t) =>
            ProjectileFlight.At(in m.Flight, new FlightPoint(
                to.x, to.y, to.z), t) is var pos
            ? new Vector3((float)pos.X, (float)pos.Y, (float)pos.Z) : default;

        /// <summary>
        /// SmokeCarry is the distance travelled since the last puff. With a carry of 0.05 and a
        /// step of 0.2, total = 2: puffs fall at 0.2 and 0.65 of the step, and 0.07 carries over.
        /// </summary>
        void Smoke(EffectsContext fx, ref Missile m, Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            int total = Mathf.FloorToInt(
                (m.SmokeCarry + length + 0.000001f) / SmokeSpacing);
            if (length > 0.000001f)
            {
                // Short smoothing steps retain a visible chain. Only an
                // unusually long step is gathered back to a bounded number
                // of puffs.
                int steps = Mathf.Min(12, total);
                for (int i = 0; i < steps; i++)
                {
                    // A step worth more than 12 puffs emits 12 evenly spaced ones. A 3-unit jump
                    // is worth 33 puffs but emits 12.
                    float s = total > 12
                        ? (i + 1f) / 12f
                        : Mathf.Min(1f,
                            (SmokeSpacing - m.SmokeCarry
                             + i * SmokeSpacing) / length);
                    Blasts.Emit(
                        fx, in Blasts.MissileTrail, from + delta * s, 1f);
                }
            }
            // Subtracting every puff the step was worth, even past the 12 emitted, keeps the carry
            // below one spacing. Max clamps the tiny negative the epsilon can cause.
            m.SmokeCarry = Mathf.Max(
                0f, m.SmokeCarry + length - total * SmokeSpacing);
        }

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;

            for (int k = 0; k < Capacity; k++)
            {
                ref Missile m = ref missiles[k];
                if (!m.Live) continue;

                m.Age += dt;
                // The aim is refreshed before the landing check so a landing uses the target's
                // latest position.
                Vector3 to = AimPoint(fx, ref m);

                if (m.Age >= m.Seconds)
                {
                    // Re-casts from the last drawn position so the blast sits on the surface where
                    // the missile actually arrives.
                    if (m.Contact.Valid
                        && fx.Surfaces.Recast(ref m.Contact, m.Prev,
                            out SurfaceContact target))
                    {
                        m.Contact = target;
                        to = target.Point;
                    }
                    // A landing out of sight shows nothing; the light is
                    // released either way.
                    if (CoreBridge.VisibleAt(to))
                    {
                        Smoke(fx, ref m, m.Prev, to);
                        Impact(fx, to, m.Radius);
                        Vector2 sp = CoreBridge.ToSim(to);
                        // Only a blast near the ground leaves a scorch.
                        if (to.y - CoreBridge.Ground(sp.x, sp.y) < 0.7f)
                        {
                            GroundMarks.Scorch(fx, new Vector3(to.x,
                                CoreBridge.Ground(sp.x, sp.y), to.z),
                                Mathf.Max(0.12f, m.Radius * 0.5f));
                        }
                        KillLedger.NoteArea(sp.x, sp.y, m.Radius,
                            HitClass.Explosive, fx.Time);
                        ProjectileImpact impact = new ProjectileImpact
                        {
                            Kind = ImpactOf(m.Kind),
                            X = sp.x,
                            Y = sp.y,
                            Height = to.y,
                            Radius = m.Radius,
                        };
                        GameEvents.ProjectileImpacts.Push(ref impact);
                    }
                    End(fx, ref m);
                    continue;
                }

                float t = m.Age / m.Seconds;
                Vector3 pos = At(m, to, t);

                // Guardian bombs and Lancers stop against a live shield dome.
                if (m.Kind == MissileKind.Guardian
                    || m.Kind == MissileKind.Lancer)
                {
                    // The Guardian hits the dome for 20 and the Lancer for 18. A dome stop leaves
                    // no scorch.
                    if (Arcs.ShieldStop(m.Prev, pos,
                            m.Kind == MissileKind.Guardian ? 20f : 18f,
                            out Vector3 stop))
                    {
                        if (CoreBridge.VisibleAt(stop))
                        {
                            Smoke(fx, ref m, m.Prev, stop);
                            Impact(fx, stop, m.Radius);
                            Vector2 sp = CoreBridge.ToSim(stop);
                            KillLedger.NoteArea(sp.x, sp.y, m.Radius,
                                HitClass.Explosive, fx.Time);
                            ProjectileImpact impact = new ProjectileImpact
                            {
                                Kind = ImpactOf(m.Kind),
                                X = sp.x,
                                Y = sp.y,
                                Height = stop.y,
                                Radius = m.Radius,
                            };
                            GameEvents.ProjectileImpacts.Push(ref impact);
                        }
                        End(fx, ref m);
                        continue;
                    }
                }

                bool seen = CoreBridge.VisibleAt(pos);
                // Streamed exhaust must be contiguous across every step.
                if (seen) Smoke(fx, ref m, m.Prev, pos);

                // Tip it along where it is actually going, from this frame's
                // chase point. Nudging along the FIXED path instead would leave
                // a homing missile drawn pointing where it used to be aimed.
                Vector3 ahead = At(m, to, Mathf.Min(1f, t + 0.02f)) - pos;
                if (ahead.sqrMagnitude < 1e-10f) ahead = Vector3.down;
                ahead.Normalize();

                m.Prev = pos;
                // While unseen, Prev still advances but no smoke is laid, so the trail resumes
                // from where the missile reappears.
                if (!seen)
                {
                    fx.Lights.Move(m.Light, new Vector3(pos.x, -1000f, pos.z));
                    continue;
                }

                // A missile launched out of sight takes its light on its first visible frame.
                if (m.Light < 0)
                    m.Light = fx.Lights.Hold(in Flashes.MissileGlow, pos);
                else
                    fx.Lights.Move(m.Light, pos);

                BodyBatch body = fx.Body(m.Pool);
                Matrix4x4 trs = Matrix4x4.TRS(pos,
                    Quaternion.FromToRotation(Vector3.up, ahead),
                    new Vector3(0.07f, 0.3f, 0.07f));
                body.Add(in trs);

                // The motor glow runs from 0.42 to 0.15 units behind the centre.
                fx.Streaks.Add(pos - ahead * 0.42f, pos - ahead * 0.15f,
                    0.12f, 0.45f, MotorGlow, 2f, 0.1f, 1f);
            }
        }

        public static void Impact(EffectsContext fx, Vector3 at,
            float blastRadius)
        {
            // Blast radii under 0.22 flash as 0.22. A radius of 1 gives flash values of 50 and 3;
            // anything up to 0.22 gives 22.7 and 1.44.
            float ground = Mathf.Max(0.22f, blastRadius);
            Blasts.Fired++;

            // The burst plays as an air burst when the blast is well above
            // the ground.
            Vector2 sim = CoreBridge.ToSim(at);
            // This uses the same 0.7 threshold as the scorch check in Update, so an air burst
            // never leaves a scorch mark.
            bool air = at.y - CoreBridge.Ground(sim.x, sim.y) >= 0.7f;
            // A blast radius of 1.1 gives a ring of 1.0. Small radii floor at 0.25, and a radius
            // of zero or less gives 0.3.
            float ring = blastRadius <= 0 ? 0.3f
                : Mathf.Max(0.25f, blastRadius / 1.1f);
            fx.Bursts.Fire("shell-missile", at,
                new BurstFire { Scale = ring, Air = air });
            fx.Lights.Flash(new FlashSpec(
                0xFFB14A, 15f + ground * 35f, 1f + ground * 2f, 0.1f, 2.2f), at);
        }

        static readonly uint MotorGlow = Fx.Pack(0xFFC070, 1.0f);

        private struct Missile
        {
            public bool Live;
            public MissileKind Kind;
            public BodyPool Pool;
            public Flight Flight;
            public int Target;
            public float OffsetX;
            public float OffsetY;
            public float FallbackX;
            public float FallbackY;
            public Vector3 Prev;
            public float Seconds;
            public float Age;
            public float Radius;
            /// <summary>
            /// Kept below SmokeSpacing between Updates.
            /// </summary>
            public float SmokeCarry;
            public int Light;           // < 0: none
            public SurfaceContact Contact;
        }
    }
}
