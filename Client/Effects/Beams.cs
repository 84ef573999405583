using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// A turret's sustained beam link: renewed every tick the turret holds its target, one beam per
    /// turret. The beam dies shortly after it stops being renewed.
    /// </summary>
    public sealed class Beams
    {
        private const int Capacity = 48;        // renew-driven, so this bounds towers firing, not time
        private const float Hold = 0.2f;        // the stream dies this long after its last renewal
        private const float SparkInterval = 0.08f;

        public int Live;
        public int PeakLive;

        private readonly Beam[] beams = new Beam[Capacity];

        /// <summary>The beam colour, packed once.</summary>
        private static readonly uint Color = Fx.Pack(0x8FF0FFu);

        /// <summary>
        /// One beam per turret: an existing beam for the turret is refreshed, otherwise the first
        /// free slot is taken.
        /// </summary>
        public void Renew(EffectsContext fx, int turret, int target, float strength)
        {
            var free = -1;
            for (var i = 0; i < Capacity; i++)
            {
                if (beams[i].Live && beams[i].Turret == turret)
                {
                    // A new target drops the old surface contact, so Update resolves one on the
                    // new target.
                    if (beams[i].Target != target) beams[i].Contact = default;
                    beams[i].Target = target; beams[i].Strength = strength; beams[i].Until = fx.Time + Hold;
                    return;
                }
                if (!beams[i].Live && free < 0) free = i;
            }
            if (free < 0) return;   // saturated: the beam is dropped
            ref var b = ref beams[free];
            b.Live = true; b.Turret = turret; b.Target = target; b.Strength = strength;
            // NextSpark and NextHit start at now, so the first drawn frame sparks and bursts at
            // once.
            b.Until = fx.Time + Hold; b.NextSpark = fx.Time;
            // -1 means no light is held yet; Update acquires both lights on its first draw.
            b.MuzzleLight = -1; b.MeltLight = -1;
            // A random phase keeps two beams from pulsing in step.
            b.Phase = Fx.Rand() * 10f;
            b.NextHit = fx.Time; b.Contact = default;
            // Fixed at creation. It selects the heavy or medium laser impact graph.
            b.Heavy = CoreBridge.TryEntity(turret, out _, out _, out var kind) && kind == (int)Perimeter.Sim.StructureType.HeavyLaserTurret;
            Live++;
            if (Live > PeakLive) PeakLive = Live;
        }

        private void Kill(EffectsContext fx, ref Beam b)
        {
            // Released here because Renew resets the handles to -1 without releasing them.
            fx.Lights.Release(b.MuzzleLight);
            fx.Lights.Release(b.MeltLight);
            b.Live = false; Live--;
        }

        /// <summary>
        /// Advances every live beam: drops it when it has expired or its turret or target is gone,
        /// otherwise draws it with its lights, sparks and hit bursts.
        /// </summary>
        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;
            for (var i = 0; i < Capacity; i++)
            {
                ref var b = ref beams[i];
                if (!b.Live) continue;
                // A beam ends when it is not renewed within Hold, or when its turret or target can
                // no longer be found.
                if (fx.Time > b.Until || !CoreBridge.TryEntity(b.Turret, out var tx, out var tz, out var turretKind)
                    || !CoreBridge.TryEntity(b.Target, out var vx, out var vz, out var targetType))
                { Kill(fx, ref b); continue; }

                if (!Muzzles.Posed(b.Turret, turretKind, -1, -1, out var from, out _))
                    from = Muzzles.Tower(b.Turret, turretKind, tx, tz);
                var to = CoreBridge.AboveGround(vx, vz, TypeInfo.HitHeight(targetType));
                // Retried every frame while no contact resolves.
                if (!b.Contact.Valid) fx.Surfaces.Resolve(b.Target, from, out b.Contact);
                var follows = b.Contact.Valid && fx.Surfaces.Follow(ref b.Contact);
                if (follows) to = b.Contact.Point;
                // Strength sets brightness from 0.6 at 0 to 1 at 1; a strength of 0.5 gives 0.8.
                var s = Mathf.Clamp01(b.Strength);
                var end = to;
                if (LaserLook.Enabled)
                {
                    LaserLook.Beam(fx, LaserClass.Beamer, from, end, Color, 0.6f + 0.4f * s, b.Phase,
                        BeamLightKind.TowerBeam, 1, 1);
                    LaserLook.ShedHeld(fx, LaserClass.Beamer, from, end, Color, dt, ref b.ShedBank);
                }
                else
                {
                    // An 11 Hz flicker that keeps q between 0.88 and 1.
                    var q = 1f - 0.12f * (0.5f + 0.5f * Mathf.Sin((fx.Time + b.Phase) * 11f * Mathf.PI * 2f));
                    fx.Streaks.Add(from, end, 0.16f * (0.6f + 0.4f * s), 0.4f, Color, 2f * q, 1f, 1f);
                    fx.BeamLights.Add(from, end, Color, BeamLightKind.TowerBeam, (0.6f + 0.4f * s) * q);
                }
                if (b.MuzzleLight < 0) b.MuzzleLight = fx.Lights.Hold(in Flashes.BeamMuzzle, from);
                else fx.Lights.Move(b.MuzzleLight, from);
                if (b.MeltLight < 0) b.MeltLight = fx.Lights.Hold(in Flashes.BeamMelt, to);
                else fx.Lights.Move(b.MeltLight, to);

                // The melt point follows the target every frame; sparks and hit bursts are emitted at
                // fixed intervals.
                if (fx.Time < b.NextSpark) continue;
                b.NextSpark = fx.Time + SparkInterval;
                // The contact is recast only on spark ticks, once every SparkInterval.
                if (follows && fx.Surfaces.Recast(ref b.Contact, from, out var current))
                {
                    b.Contact = current; end = current.Point;
                }
                // Without a contact, the normal points back toward the turret.
                var normal = follows ? b.Contact.Normal : (from - end).normalized;
                Blasts.EmitAlong(fx, Blasts.BeamSpark, end, normal, 0.9f, 1, Color);
                // Checked only on spark ticks, so bursts come every other spark, at 0, 0.16 and
                // 0.32 s rather than every 0.15 s.
                if (fx.Time >= b.NextHit)
                {
                    b.NextHit = fx.Time + 0.15f;
                    if (LaserLook.Enabled)
                        LaserLook.Muzzle(fx, LaserClass.Beamer, from, (end - from).normalized, Color);
                    Bolts.Hit(fx, b.Heavy ? Calibre.HeavyLaser : Calibre.MediumLaser, end, normal, Color);
                }
            }
        }

        private struct Beam
        {
            public bool Live;
            public int Turret, Target;
            public float Strength, Until, NextSpark;
            public int MuzzleLight, MeltLight;
            public float Phase, NextHit;
            public bool Heavy;
            /// <summary>
            /// Carried between frames by ShedHeld.
            /// </summary>
            public float ShedBank;
            public SurfaceContact Contact;
        }
    }
}
