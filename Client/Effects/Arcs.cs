/*
 * Keeps a fixed ring of 256 lobbed-round flights and animates them each frame. Fire claims the
 * next slot, ending any round still in it, then builds its path with ProjectileFlight.Launch,
 * holds a glow light for some kinds and plays launch effects when the muzzle is visible. Update
 * ages each live round by dt, draws it according to its kind, and stops Spitter and Howitzer
 * rounds at shield domes. When a round's time runs out, Update ends it; Spitter, Howitzer and Bomb
 * rounds landing in view also go through Landed, which plays the blast, scorches the ground and
 * pushes a ProjectileImpact. Land ends a round early, and every path that frees a slot goes
 * through End, so the Live count and held lights stay in step.
 */
using UnityEngine;
using Perimeter.Client.Structures;

/*
 * Lobbed ballistics: the mortar and the super-heavy tube, the Spitter's acid,
 * the Howitzer's round, the bomb, the Strategic and Nuclear missiles, and the
 * plasma salvo. Each flies from the shooter's muzzle to a point just above
 * the target's feet, fixed at fire time. The arc is pure computation; the
 * model is a mesh, a glow or a streak, depending on the kind.
 *
 * Everything is capped: a full pool reuses the oldest slot rather than
 * allocating or refusing new volleys.
 */
namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The flight, the marker, the trail. Slots are reused oldest-first.
    /// </summary>
    public sealed class Arcs
    {
        /// <summary>
        /// Ring size. The next index advances by one per shot, so when all 256 slots are live the
        /// next Fire overwrites the round fired 256 shots earlier, which is the oldest.
        /// </summary>
        const int Capacity = 256;

        /// The mortar's smoke trail: a puff every this many seconds.
        const float TrailInterval = 0.05f;

        /// Acid rings fizz constantly: 12.5 a second the whole flight, so a
        /// longer arc blinks more often and the ring visibly crackles.
        const float CrackleInterval = 0.08f;

        /// <summary>
        /// Bomb rounds take the Mortar flight (FlightOf's default case), and Fire then overwrites
        /// that flight's Shape with this value.
        /// </summary>
        const double BombArc = 0.1;

        const float SpitterGlowRadius = 0.3f;
        const float SpitterGlowIntensity = 0.8f;

        // The plasma round: a halo, a body, a tail of shrinking stages and a
        // hot core.
        const float PlasmaHotRadius = 0.07f;
        const float PlasmaHotIntensity = 2.4f;
        const float PlasmaBodyRadius = 0.13f;
        const float PlasmaBodyLength = 0.16f;
        const float PlasmaBodyCore = 0.7f;
        const float PlasmaBodyIntensity = 1.8f;
        public const int PlasmaStages = 6;
        /// <summary>
        /// Stage i has a radius of body radius × (1 − 0.12·i). At scale 1 the body is 0.13, stage 1
        /// is 0.1144 and stage 6 is 0.0364. Because 6 × 0.12 = 0.72, no stage reaches zero.
        /// </summary>
        const float PlasmaStageShrink = 0.12f;
        /// <summary>
        /// Each stage's intensity is multiplied by this. Starting from 1.3, stage 1 is 0.91 and
        /// stage 6 is about 0.153.
        /// </summary>
        const float PlasmaStageFade = 0.7f;
        const float PlasmaStageStep = 0.6f;
        const float PlasmaStageCore = 0.6f;
        const float PlasmaStageIntensity = 1.3f;
        const float PlasmaHaloRadius = 0.42f;
        const float PlasmaHaloIntensity = 0.9f;

        /// <summary>
        /// Structs are stored by value, so every write goes through a ref to the array element.
        /// </summary>
        readonly Arc[] arcs = new Arc[Capacity];
        /// <summary>
        /// The slot Fire writes next; it wraps modulo Capacity.
        /// </summary>
        int next;

        /// <summary>
        /// The count of slots with Live set; Update returns at once when it is zero.
        /// </summary>
        public int Live;
        /// <summary>
        /// Counts every Fire and is never decremented.
        /// </summary>
        public int Spawned;
        /// <summary>
        /// The unit direction of the most recent round's first step out of the muzzle.
        /// </summary>
        public Vector3 LastLaunch;

        /// <summary>
        /// Mortar, Bomb and any unlisted kind all fall to the Mortar flight.
        /// </summary>
        static FlightKind FlightOf(ArcKind kind)
        {
            switch (kind)
            {
                case ArcKind.SuperMortar: return FlightKind.SuperMortar;
                case ArcKind.Spitter: return FlightKind.Spitter;
                case ArcKind.Howitzer: return FlightKind.Howitzer;
                case ArcKind.Strategic: return FlightKind.Strategic;
                case ArcKind.Nuclear: return FlightKind.Nuclear;
                case ArcKind.Plasma: return FlightKind.Plasma;
                default: return FlightKind.Mortar;
            }
        }

        /// <summary>
        /// Put a round in the air. Strategic and Nuclear launches ignite and
        /// flash at the muzzle; guns with a known muzzle show a muzzle effect.
        /// </summary>
        public void Fire(EffectsContext fx, ArcKind kind, int shooter,
            bool hasFrom, Vector3 from, float launchX, float launchY,
            float toX, float toY, float flightS, float radius,
            float scale = 1f, float elevationRad = float.NaN)
        {
            ref Arc a = ref arcs[next];
            if (a.Live) End(fx, ref a);     // overwriting: release its light
            next = (next + 1) % Capacity;

            // The ground height at the target, in sim coordinates, is shared by the flight's end
            // and the impact point. Sim x is negated into world x, and sim y becomes world z.
            float floor = CoreBridge.Ground(toX, toY);
            a.Flight = ProjectileFlight.Launch(FlightOf(kind), hasFrom,
                new FlightPoint(from.x, from.y, from.z),
                -launchX, launchY, CoreBridge.Ground(launchX, launchY),
                -toX, toY, floor, elevationRad);
            if (kind == ArcKind.Bomb) a.Flight.Shape = BombArc;

            // The impact point sits just above the ground at the target.
            a.Impact = new FlightPoint(-toX, floor + 0.06, toY);
            a.Live = true;
            a.Kind = kind;
            a.Shooter = shooter;
            // A floor of TrailInterval keeps Age / Seconds from dividing by zero. It also means a
            // zero flight time still lasts 0.05 s.
            a.Seconds = Mathf.Max(flightS, TrailInterval);
            a.Age = 0f;
            a.Radius = radius;
            a.Scale = scale;
            // Setting this to now makes the first visible Update frame emit a puff or crackle at
            // once.
            a.NextPuff = fx.Time;
            a.Light = -1;

            Vector3 p0 = ToUnity(a.Flight.From);
            // A sample at t = 0.001 gives the launch direction. Prev starts at the muzzle, so
            // Update's first shield test spans from there.
            Vector3 p1 = At(a, 0.001f);
            a.Prev = p0;
            LastLaunch = (p1 - p0).normalized;

            // Lights are held whether or not the muzzle is seen; Update parks hidden ones at y =
            // -1000 instead of releasing them.
            if (kind == ArcKind.Spitter)
                a.Light = fx.Lights.Hold(in Flashes.ArcGlow, p0);
            else if (kind == ArcKind.Plasma)
                a.Light = fx.Lights.Hold(in Flashes.PlasmaGlow, p0);
            else if (kind == ArcKind.Strategic || kind == ArcKind.Nuclear)
                a.Light = fx.Lights.Hold(in Flashes.MissileGlow, p0);

            // The round is counted before the visibility check, so a hidden launch still flies and
            // can still land.
            Live++; Spawned++;
            if (!CoreBridge.VisibleAt(p0)) return;

            // Missile launches return after the ignition and flash, so they never get the gun
            // muzzle effect.
            if (kind == ArcKind.Strategic || kind == ArcKind.Nuclear)
            {
                Blasts.EmitAlong(fx, in Blasts.Ignition, p0, Vector3.up,
                    0.4f, 2f, 0u);
                fx.Lights.Flash(in Flashes.MissileLaunch, p0);
                return;
            }

            // Of the kinds left, only Mortar, SuperMortar and Howitzer rounds with a known muzzle
            // reach this effect.
            if (kind != ArcKind.Bomb && hasFrom
                && kind != ArcKind.Spitter && kind != ArcKind.Plasma)
            {
                Vector3 impact = ToUnity(a.Impact);
                Bolts.WeaponFx(fx, "weapon-gun-muzzle", p0,
                    (impact - p0).normalized, true, 0u, 1f);
            }
        }

        static Vector3 ToUnity(FlightPoint p) => new Vector3(
            (float)p.X, (float)p.Y, (float)p.Z);

        /// <summary>
        /// Stop the oldest live flight for this shooter and projectile, if any.
        /// </summary>
        public void Land(EffectsContext fx, int shooter, ArcKind kind)
        {
            // The scan keeps the largest Age, which is the oldest match. Starting at -1 lets a
            // round of age 0 qualify, and the <= test keeps the lower index on a tie.
            float best = -1f;
            int at = -1;
            for (int i = 0; i < Capacity; i++)
            {
                // A copy is enough for reading; End below takes the slot by ref.
                Arc a = arcs[i];
                if (!a.Live || a.Shooter != shooter || a.Kind != kind
                    || a.Age <= best) continue;
                best = a.Age;
                at = i;
            }
            if (at >= 0) End(fx, ref arcs[at]);
        }

        /// <summary>
        /// Callers pass only live slots: Fire checks Live first, Land filters on it and Update
        /// skips dead slots. That keeps Live from going negative.
        /// </summary>
        void End(EffectsContext fx, ref Arc a)
        {
            // Every light that outlives its arc is a leak.
            fx.Lights.Release(a.Light);
            a.Light = -1;

            a.Live = false;
            Live--;
        }

        /// <summary>Where the shell is at fraction t of its flight.</summary>
        Vector3 At(in Arc a, float t) => ToUnity(ProjectileFlight.At(in a.Flight,
            a.Impact, t));

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;

            for (int k = 0; k < Capacity; k++)
            {
                ref Arc a = ref arcs[k];
                if (!a.Live) continue;

                a.Age += dt;

                // Once its time is up, a round ends this frame whatever its kind. Ground undoes
                // the 0.06 lift so the landing effects sit on the floor.
                if (a.Age >= a.Seconds)
                {
                    // Spitter, Howitzer and bomb rounds land here; the rest
                    // land through the shooter's own events.
                    Vector3 ground = new Vector3((float)a.Impact.X,
                        (float)(a.Impact.Y - 0.06), (float)a.Impact.Z);
                    // A landing out of sight skips Landed entirely, so it gives no blast, no
                    // KillLedger note and no ProjectileImpact event.
                    if (a.Kind == ArcKind.Spitter || a.Kind == ArcKind.Howitzer
                        || a.Kind == ArcKind.Bomb)
                    {
                        if (CoreBridge.VisibleAt(ground))
                            Landed(fx, ref a, ground);
                    }
                    End(fx, ref a);
                    continue;
                }

                // Here t lies in [0, 1), because Age is still below Seconds.
                float t = a.Age / a.Seconds;
                Vector3 pos = At(a, t);

                if (a.Kind == ArcKind.Spitter || a.Kind == ArcKind.Howitzer)
                {
                    // The test covers the segment travelled since last frame. A hit marks the dome
                    // with 15 damage for a Spitter round and 70 for a Howitzer round, then ends
                    // the round.
                    if (ShieldStop(a.Prev, pos,
                            a.Kind == ArcKind.Spitter ? 15f : 70f,
                            out Vector3 stop))
                    {
                        if (CoreBridge.VisibleAt(stop))
                            Landed(fx, ref a, stop);
                        End(fx, ref a);
                        continue;
                    }
                }

                // Prev is updated only after the shield test, so the next segment starts where
                // this one ended.
                a.Prev = pos;

                // Tip the model along where it is going.
                Vector3 ahead = At(a, Mathf.Min(1f, t + 0.02f)) - pos;
                if (ahead.sqrMagnitude < 1e-8f) ahead = Vector3.down;
                ahead.Normalize();

                bool seen = CoreBridge.VisibleAt(pos);

                switch (a.Kind)
                {
                    case ArcKind.Spitter:
                    {
                        // The sine term maps to [0, 1], so the level flickers between 0.55 and 1.0
                        // at 24 Hz. Adding k offsets the phase for each slot.
                        float level = 1f - 0.45f * (0.5f + 0.5f
                            * Mathf.Sin(fx.Time * 24f * Mathf.PI * 2f + k));
                        if (seen)
                        {
                            fx.SpitterGlowList.Add(pos, pos, SpitterGlowRadius,
                                1f, SpitterGlow, SpitterGlowIntensity, 1f, 1f);
                            BodyBatch body = fx.Body(BodyPool.SpitterShell);
                            Matrix4x4 trs = Matrix4x4.TRS(pos,
                                Quaternion.FromToRotation(Vector3.up, ahead),
                                new Vector3(0.12f, 0.18f, 0.12f));
                            body.Add(in trs);
                        }
                        fx.Lights.Move(a.Light, seen
                            ? pos : new Vector3(pos.x, -1000f, pos.z));
                        fx.Lights.SetLevel(a.Light, level);
                        // These continue statements skip the shell drawing after the switch.
                        if (!seen || fx.Time < a.NextPuff) continue;
                        a.NextPuff = fx.Time + CrackleInterval;
                        Blasts.Emit(fx, in Blasts.Crackle, pos, 1f);
                        continue;
                    }
                    case ArcKind.Plasma:
                        // Plasma rounds emit no trail puffs, only the streak model.
                        if (seen) PlasmaRound(fx.Streaks, pos, ahead, a.Scale);
                        fx.Lights.Move(a.Light, seen
                            ? pos : new Vector3(pos.x, -1000f, pos.z));
                        continue;
                    case ArcKind.Strategic:
                    case ArcKind.Nuclear:
                        if (seen)
                        {
                            BodyBatch body = fx.Body(BodyPool.Strategic);
                            Matrix4x4 trs = Matrix4x4.TRS(pos,
                                Quaternion.FromToRotation(Vector3.up, ahead),
                                new Vector3(0.25f, 1.2f, 0.25f));
                            body.Add(in trs);
                            // A motor streak is drawn 0.5 to 1.2 units behind the nose, opposite
                            // the heading.
                            fx.Streaks.Add(pos - ahead * 1.2f, pos - ahead * 0.5f,
                                0.35f, 0.4f, MotorGlow, 2.2f, 0.1f, 1f);
                        }
                        fx.Lights.Move(a.Light, seen
                            ? pos : new Vector3(pos.x, -1000f, pos.z));
                        if (!seen || fx.Time < a.NextPuff) continue;
                        // Denser smoke while the missile is still climbing.
                        a.NextPuff = fx.Time + (t < 0.16f ? 0.03f : 0.12f);
                        WebPresets.Emit(fx, in WebPresets.SiloTrail, pos, -1);
                        continue;
                }

                // Mortar, SuperMortar, Howitzer and Bomb reach here. A SuperMortar scales both its
                // shell and its trail puffs by 1.9.
                float size = a.Kind == ArcKind.SuperMortar ? 1.9f : 1f;
                if (seen)
                {
                    BodyBatch shell = fx.Body(BodyPool.MortarShell);
                    Matrix4x4 trs = Matrix4x4.TRS(pos,
                        Quaternion.FromToRotation(Vector3.up, ahead),
                        new Vector3(0.14f, 0.22f, 0.14f) * size);
                    shell.Add(in trs);
                }
                // Bombs draw a shell but leave no smoke trail.
                if (seen && a.Kind != ArcKind.Bomb && fx.Time >= a.NextPuff)
                {
                    a.NextPuff = fx.Time + TrailInterval;
                    Blasts.Emit(fx, in Blasts.ShellTrail, pos, size);
                }
            }
        }

        /// <summary>Draw one plasma round heading along `dir`.</summary>
        public static void PlasmaRound(StreakList list, Vector3 p, Vector3 dir,
            float scale)
        {
            // The round is layered as a wide faint halo, a body streak from the tail to p, a chain
            // of stages behind the tail, and finally a small bright core at p.
            list.Add(p, p, PlasmaHaloRadius * scale, 0.01f, PlasmaHalo,
                PlasmaHaloIntensity, 1f, 1f);

            float bodyRadius = PlasmaBodyRadius * scale;
            Vector3 tail = p - dir * (PlasmaBodyLength * scale);
            list.Add(tail, p, bodyRadius, PlasmaBodyCore, PlasmaBody,
                PlasmaBodyIntensity, 0.75f, 1f);

            float along = 0f;
            float intensity = PlasmaStageIntensity;
            for (int i = 1; i <= PlasmaStages; i++)
            {
                float stageRadius = bodyRadius * (1f - i * PlasmaStageShrink);
                // Each stage steps back by 0.6 of its own radius. At scale 1, stage 1 sits about
                // 0.069 behind the tail.
                along += stageRadius * PlasmaStageStep;
                intensity *= PlasmaStageFade;
                Vector3 at = tail - dir * along;
                list.Add(at, at, stageRadius, PlasmaStageCore, PlasmaStage,
                    intensity, 1f, 1f);
            }

            list.Add(p, p, PlasmaHotRadius * scale, 1f, PlasmaHot,
                PlasmaHotIntensity, 1f, 1f);
        }

        /// <summary>
        /// Whether the segment from `from` to `to` hits a live shield dome.
        /// On a hit, `stop` is the contact point and the dome takes `damage`.
        /// </summary>
        public static bool ShieldStop(Vector3 from, Vector3 to, float damage,
            out Vector3 stop)
        {
            // Stop is preset so the out value is defined when no shield system is active.
            stop = to;
            ShieldDomeSystem shields = ShieldDomeSystem.Active;
            if (shields is null || !shields.StopAt(from, to, out stop))
                return false;
            shields.MarkImpact(stop, damage);
            return true;
        }

        static void Landed(EffectsContext fx, ref Arc a, Vector3 at)
        {
            // The landing point is converted to sim coordinates for the ledger and the event.
            Vector2 sim = CoreBridge.ToSim(at);
            ProjectileImpactKind impactKind;
            float area;
            switch (a.Kind)
            {
                case ArcKind.Spitter:
                    Blasts.Fire(fx, BlastKind.SpitterImpact, at, 1f);
                    GroundMarks.Scorch(fx, at, DeathPaths.SpitterScorchRadius);
                    area = 1.6f;
                    impactKind = ProjectileImpactKind.SpitterShell;
                    break;
                case ArcKind.Howitzer:
                    // The blast scales with half the radius, with a floor of 0.6: radius 3 gives
                    // 1.5, and radius 0.8 gives 0.6.
                    Blasts.Fire(fx, BlastKind.HowitzerImpact, at,
                        Mathf.Max(0.6f, a.Radius / 2f));
                    GroundMarks.Scorch(fx, at,
                        DeathPaths.MortarScorchRadius(a.Radius));
                    // A radius of zero or less falls back to an area of 1.5 for the ledger, while
                    // the event keeps the raw Radius.
                    area = a.Radius > 0f ? a.Radius : 1.5f;
                    impactKind = ProjectileImpactKind.HowitzerShell;
                    break;
                // Only Bomb rounds reach this case from Update, and they report as aircraft bombs.
                default:
                    Missiles.Impact(fx, at, a.Radius);
                    GroundMarks.Scorch(fx, at, a.Radius * 0.5f);
                    area = a.Radius > 0f ? a.Radius : 1.5f;
                    impactKind = ProjectileImpactKind.AircraftBomb;
                    break;
            }

            KillLedger.NoteArea(sim.x, sim.y, area, HitClass.Explosive, fx.Time);
            ProjectileImpact impact = new ProjectileImpact
            {
                Kind = impactKind,
                X = sim.x,
                Y = sim.y,
                Height = at.y,
                Radius = a.Radius,
            };
            GameEvents.ProjectileImpacts.Push(ref impact);
        }

        /// <summary>
        /// Colors are packed once when the type initialises and reused by the glow and streak
        /// calls.
        /// </summary>
        static readonly uint SpitterGlow = Fx.Pack(0x8FD8FF, 1.0f);
        static readonly uint MotorGlow = Fx.Pack(0xFFA552, 1.0f);
        static readonly uint PlasmaHot = Fx.Pack(0xFFF0FF, 1.0f);
        static readonly uint PlasmaBody = Fx.Pack(0xFF7CF6, 1.0f);
        static readonly uint PlasmaStage = Fx.Pack(0xE01CF0, 1.0f);
        static readonly uint PlasmaHalo = Fx.Pack(0xD808E7, 1.0f);

        private struct Arc
        {
            public bool Live;
            public ArcKind Kind;
            public int Shooter;
            public Flight Flight;
            public FlightPoint Impact;
            public float Seconds;
            public float Age;
            public float Radius;
            /// <summary>
            /// A time in fx.Time units. It gates trail puffs and Spitter crackles, and the missile
            /// smoke rate.
            /// </summary>
            public float NextPuff;
            public float Scale;
            public int Light;           // < 0: none
            /// <summary>
            /// The position drawn last frame; it is the start of the next shield-test segment.
            /// </summary>
            public Vector3 Prev;
        }
    }
}
