/*
 * Weapon shots are kept as records in a fixed ring of 512 slots. Fire, FireArc and FireRail each
 * claim the next slot in ring order and overwrite whatever it held. Update ages every live record
 * each frame: rails and lasers fade out after a fixed life, and tracers advance until they reach
 * their distance and impact. Impact runs at most once per record, guarded by Flashed, whether it
 * is reached at fire time, on arrival or through SnapImpact. The static per-calibre tables are
 * indexed by the calibre's byte value. Packed and LightColors are filled by the constructor, so an
 * instance must exist before those tables are read.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Weapon projectiles. Lasers are drawn as a fading beam straight to the target position at fire time;
    /// tracer weapons travel the path and impact when they arrive; rail shots are an instant beam. All of
    /// this is cosmetic.
    /// </summary>
    public sealed class Bolts
    {
        /// <summary>
        /// Spawn and FireRail take slot next and advance it modulo 512, so the 513th shot reuses
        /// the first shot's slot whether or not that shot has finished.
        /// </summary>
        private const int Capacity = 512;

        private readonly Bolt[] bolts = new Bolt[Capacity];
        private int next;
        /// <summary>
        /// Spawned counts every shot ever started. Live counts occupied slots and is decremented
        /// when a live slot is overwritten, so it never exceeds Capacity.
        /// </summary>
        public int Spawned;
        public int Live;

        /// <summary>
        /// Every per-calibre table has five entries and is indexed by (byte)calibre, so a new
        /// calibre needs an entry in each table, in the same position.
        /// </summary>
        private static readonly uint[] Colors = { 16721720u, 4456293u, 9427711u, 0xFFFFFFu, 16769200u };
        /// <summary>Beam half-width per calibre.</summary>
        private static readonly float[] Glow = { 0.055f, 0.075f, 0.105f, 0.03f, 0.05f };
        /// <summary>White-hot core's share of the width.</summary>
        private static readonly float[] CoreFrac = { 0.36f, 0.37f, 0.38f, 0.6f, 0.6f };
        /// <summary>
        /// These arrays are static but only the constructor fills them, so the tintless Hit
        /// overload reads a zero tint from Packed until a Bolts instance has been built.
        /// </summary>
        private static readonly uint[] Packed = new uint[5];
        private static readonly Color[] LightColors = new Color[5];

        public Bolts()
        {
            for (var i = 0; i < Colors.Length; i++)
            {
                Packed[i] = Fx.Pack(Colors[i]);
                LightColors[i] = Fx.ToColor(Colors[i]);
            }
        }

        /// <summary>The heavy projectiles that travel visibly in flight.</summary>
        public static bool IsTracer(Calibre c) => c == Calibre.Gun || c == Calibre.Cannon;

        public const string SiegeImpact = "weapon-siegeLaser-impact";
        public const string GunMuzzle = "weapon-gun-muzzle";

        /// <summary>The effect graph one weapon calibre uses at its muzzle or at its impact.</summary>
        private static readonly string[] MuzzleFx = { "weapon-lightLaser-muzzle", "weapon-mediumLaser-muzzle",
            "weapon-heavyLaser-muzzle", "weapon-gun-muzzle", "weapon-cannon-muzzle" };
        private static readonly string[] ImpactFx = { "weapon-lightLaser-impact", "weapon-mediumLaser-impact",
            "weapon-heavyLaser-impact", "weapon-gun-impact", "weapon-cannon-impact" };

        /// <summary>
        /// One weapon effect, fired only where it is visible. A muzzle burst is drawn at 0.6 of
        /// <c>scale</c>.
        /// </summary>
        public static void WeaponFx(EffectsContext fx, string effect, Vector3 at, Vector3 aim,
                                    bool muzzle, uint tint = 0, float scale = 1f)
        {
            // Effects outside the visible area are skipped entirely, so nothing is queued for
            // them.
            if (!CoreBridge.VisibleAt(at)) return;
            // A zero-length aim has no direction, so it falls back to straight up.
            if (aim.sqrMagnitude < 1e-8f) aim = Vector3.up;
            fx.Bursts.Fire(effect, at,
                new BurstFire { Scale = (muzzle ? 0.6f : 1f) * scale, Air = true, Aim = aim, Tint = tint });
        }

        public static void Muzzle(EffectsContext fx, Calibre c, Vector3 at, Vector3 aim)
            => WeaponFx(fx, MuzzleFx[(byte)c], at, aim, muzzle: true);

        /// <summary>
        /// Tracer calibres hit untinted (tint 0), while lasers take their packed beam colour.
        /// </summary>
        public static void Hit(EffectsContext fx, Calibre c, Vector3 at, Vector3 aim)
            => Hit(fx, c, at, aim, IsTracer(c) ? 0u : Packed[(byte)c]);

        /// <summary>An impact with an explicit tint and scale.</summary>
        public static void Hit(EffectsContext fx, Calibre c, Vector3 at, Vector3 aim,
                               uint tint, float scale = 1f)
            => WeaponFx(fx, ImpactFx[(byte)c], at, aim, muzzle: false, tint, scale);

        /// <summary>
        /// Performs the cosmetic for one shot. Returns the destination after optional surface retargeting.
        /// </summary>
        public Vector3 Fire(EffectsContext fx, Vector3 from, Vector3 to, Calibre calibre,
                            int shooter, bool muzzleVisible, int target = 0)
        {
            var contact = default(SurfaceContact);
            // A positive target id redirects the shot to the resolved surface point and keeps the
            // contact, so later updates can follow it. Otherwise to is used as given.
            if (target > 0 && fx.Surfaces.Resolve(target, from, out contact)) to = contact.Point;
            var delta = to - from; var distance = delta.magnitude;
            // A shot shorter than 1e-4 spawns nothing and draws no muzzle, because delta /
            // distance would have no defined direction.
            if (distance < 1e-4f) return to;
            ref var projectile = ref Spawn(calibre, shooter, from, delta / distance,
                distance, contact);
            if (muzzleVisible)
            {
                // The flash and muzzle burst play only when the caller marks the muzzle visible;
                // the shot itself is spawned either way.
                fx.Lights.Flash(in Flashes.Hit, from, LightColors[(byte)calibre]);
                if (LaserLook.Enabled && !projectile.Tracer)
                    LaserLook.Muzzle(fx, Class(calibre), from, projectile.Dir, Packed[(byte)calibre]);
                else Muzzle(fx, calibre, from, projectile.Dir);
            }
            // Non-tracer shots impact at once. Impact sets Flashed, so Update only fades the beam
            // over LaserLife and never impacts it a second time.
            if (!projectile.Tracer)
            {
                if (LaserLook.Enabled)
                    LaserLook.Shed(fx, Class(calibre), from, to, Packed[(byte)calibre],
                        (int)LaserLook.Styles[(byte)Class(calibre)].Shed);
                Impact(fx, ref projectile);
            }
            return to;
        }

        public const float PrismArcWidth = 0.5f, PrismArcImpact = 0.5f;
        private const int PrismArcShed = 1;

        /// <summary>A heavy-laser arc drawn at reduced width and impact size.</summary>
        public void FireArc(EffectsContext fx, Vector3 from, Vector3 to)
        {
            var d = to - from; var dist = d.magnitude;
            if (dist < 1e-4f) return;
            // Shooter 0 and an empty contact mean the arc is never re-aimed. Width 0.5 makes
            // Update draw it at half width, and impact size 0.5 halves the blasts and gives a
            // ground-mark radius of 0.3 × 0.5 = 0.15.
            ref var b = ref Spawn(Calibre.HeavyLaser, 0, from, d / dist, dist, default,
                PrismArcWidth, PrismArcImpact);
            if (LaserLook.Enabled) LaserLook.Shed(fx, LaserClass.Heavy, from, to, Packed[(byte)Calibre.HeavyLaser], PrismArcShed);
            Impact(fx, ref b);
        }

        /// <summary>
        /// Any calibre other than the heavy or medium laser, including gun and cannon, maps to the
        /// light class.
        /// </summary>
        private static LaserClass Class(Calibre c) => c == Calibre.HeavyLaser ? LaserClass.Heavy
            : c == Calibre.MediumLaser ? LaserClass.Medium : LaserClass.Light;

        private static BeamLightKind LightKind(Calibre c) => c == Calibre.HeavyLaser ? BeamLightKind.HeavyLaser
            : c == Calibre.MediumLaser ? BeamLightKind.MediumLaser : BeamLightKind.LightLaser;

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;
            for (var i = 0; i < Capacity; i++)
            {
                ref var b = ref bolts[i];
                if (!b.Live) continue;
                b.Age += dt;
                var c = (byte)b.Calibre;
                if (b.Rail)
                {
                    // Rail example: at Age 0.1 the fade f is 0.6 and the light weight is 0.45 +
                    // 0.55 × 0.36 ≈ 0.65. The slot is freed once Age reaches 0.25. Slot index ×
                    // 0.618 gives each beam its own phase.
                    if (b.Age >= RailLife) { b.Live = false; Live--; continue; }
                    var f = 1f - b.Age / RailLife;
                    if (LaserLook.Enabled)
                        LaserLook.Beam(fx, LaserClass.Rail, b.From, b.From + b.Dir * b.Distance, Packed[c], f,
                            i * 0.618f, BeamLightKind.Rail, 0.45f + 0.55f * f * f, 1f);
                    else
                    {
                        fx.Streaks.Add(b.From, b.From + b.Dir * b.Distance, 0.32f * (0.6f + 0.4f * f), 0.3f,
                            Packed[c], 2.5f, f, f);
                        fx.BeamLights.Add(b.From, b.From + b.Dir * b.Distance, Packed[c], BeamLightKind.Rail, f);
                    }
                    continue;
                }
                // Lasers and tracers re-aim each frame at their contact's current point, so a
                // tracer's Distance can change while it is in flight.
                FollowContact(fx, ref b);
                if (b.Tracer)
                {
                    b.Travelled += TracerSpeed * dt;
                    // Arrival is tested against the possibly shortened Distance. After SnapImpact,
                    // this Impact call returns at once because Flashed is already set, and only
                    // the slot is freed.
                    if (b.Travelled >= b.Distance) { Impact(fx, ref b); b.Live = false; Live--; continue; }
                    var head = b.Travelled;
                    // At 40 units per second with a 0.65 trail, the tail stays at the muzzle for
                    // about the first 0.016 s, and a 20-unit shot arrives after 0.5 s.
                    var tail = Mathf.Max(0f, head - TracerLength);
                    fx.TracerList.Add(b.From + b.Dir * tail, b.From + b.Dir * head,
                        Glow[c] * 2f, CoreFrac[c], Packed[c], 1.4f, 0.2f, 1f);
                    continue;
                }
                if (b.Age >= LaserLife) { b.Live = false; Live--; continue; }
                // The laser fade a runs from 1 at spawn to 0 at LaserLife, for example 0.5 at Age
                // 0.065.
                var a = 1f - b.Age / LaserLife;
                if (LaserLook.Enabled)
                    LaserLook.Beam(fx, Class(b.Calibre), b.From, b.From + b.Dir * b.Distance, Packed[c], a,
                        i * 0.618f, LightKind(b.Calibre), b.Width, b.Width);
                else
                {
                    fx.Streaks.Add(b.From, b.From + b.Dir * b.Distance, Glow[c] * 2f * b.Width, CoreFrac[c],
                        Packed[c], 1.6f, a, a);
                    fx.BeamLights.Add(b.From, b.From + b.Dir * b.Distance, Packed[c], LightKind(b.Calibre), a);
                }
            }
        }

        /// <summary>
        /// Lifetimes are in seconds and TracerSpeed is in units per second, since Update scales
        /// them by dt.
        /// </summary>
        private const float LaserLife = 0.13f, TracerSpeed = 40f, TracerLength = 0.65f, RailLife = 0.25f;

        private struct Bolt
        {
            /// <summary>
            /// Flashed records that Impact has run, which blocks a second impact from SnapImpact,
            /// arrival or the instant laser path.
            /// </summary>
            public bool Live, Tracer, Rail, Flashed;
            public Calibre Calibre;
            public int Shooter;
            public Vector3 From, Dir;
            public float Distance, Travelled, Age, Width, ImpactSize;
            public SurfaceContact Contact;
        }

        /// <summary>
        /// Rail shot: an instant beam along the path with no travel or impact of its own; each hit is
        /// marked with a spark spaced evenly along the path.
        /// </summary>
        public void FireRail(EffectsContext fx, Vector3 from, Vector3 to, int hits)
        {
            var d = to - from; var dist = d.magnitude;
            if (dist < 1e-4f) return;
            // FireRail fills its ring slot directly instead of calling Spawn. Travelled = distance
            // and Flashed = true mean Impact never runs for it, and Update frees it after
            // RailLife.
            ref var b = ref bolts[next];
            if (b.Live) Live--;
            next = (next + 1) % Capacity;
            b.Live = true; b.Rail = true; b.Tracer = false; b.Calibre = Calibre.HeavyLaser;
            b.From = from; b.Dir = d / dist; b.Distance = dist; b.Travelled = dist;
            b.Age = 0; b.Flashed = true; b.Width = 1; b.ImpactSize = 1;
            b.Contact = default;
            Live++; Spawned++;
            fx.Lights.Flash(in Flashes.Hit, from, LightColors[(byte)Calibre.HeavyLaser]);
            if (LaserLook.Enabled)
            {
                LaserLook.Muzzle(fx, LaserClass.Rail, from, b.Dir, Packed[(byte)Calibre.HeavyLaser]);
                LaserLook.Shed(fx, LaserClass.Rail, from, to, Packed[(byte)Calibre.HeavyLaser], (int)LaserLook.Styles[(byte)LaserClass.Rail].Shed);
            }
            else WeaponFx(fx, GunMuzzle, from, b.Dir, muzzle: true);
            // Hits are clamped to 1–6 sparks, spaced evenly between the ends. Three hits place
            // sparks at 1/4, 1/2 and 3/4 of the path, and zero hits still give one spark at the
            // midpoint.
            var n = Mathf.Clamp(hits, 1, 6);
            for (var k = 0; k < n; k++)
                Blasts.EmitAlong(fx, Blasts.HitSpark,
                    from + b.Dir * (dist * (k + 1) / (n + 1)), -b.Dir, 0.8f, 1f, Packed[(byte)Calibre.HeavyLaser]);
        }

        /// <summary>
        /// Ends the first in-flight tracer of <paramref name="shooter"/> whose path passes within a hull's
        /// width of <paramref name="at"/>, impacting it there.
        /// </summary>
        public void SnapImpact(EffectsContext fx, Vector3 at, int shooter)
        {
            for (var i = 0; i < Capacity; i++)
            {
                ref var b = ref bolts[i];
                if (!b.Live || !b.Tracer || b.Shooter != shooter) continue;
                // along is the projection of at onto the shot's path; points behind the muzzle are
                // ignored.
                var along = Vector3.Dot(at - b.From, b.Dir);
                if (along < 0f) continue;
                // Height is dropped from the offset, so only horizontal distance is compared
                // against 0.75.
                var across = at - (b.From + b.Dir * along); across.y = 0f;
                if (across.sqrMagnitude > 0.75f * 0.75f) continue;   // a hull's width, not the whole line
                // The first match in slot order wins, not the nearest one. Distance only ever
                // shrinks here, and the tracer keeps drawing until Update reaches the new
                // distance.
                if (along < b.Distance) b.Distance = along;
                Impact(fx, ref b);
                return;
            }
        }

        /// <summary>
        /// Re-anchors the shot on its followed surface contact. Returns false when there is no contact
        /// to follow.
        /// </summary>
        private static bool FollowContact(EffectsContext fx, ref Bolt b)
        {
            // Also returns false when Follow reports the contact lost; the shot then keeps its
            // last direction and distance.
            if (!b.Contact.Valid || !fx.Surfaces.Follow(ref b.Contact)) return false;
            var delta = b.Contact.Point - b.From;
            // The 0.0001 floor keeps the division defined when the contact point sits on the
            // muzzle.
            b.Distance = Mathf.Max(0.0001f, delta.magnitude); b.Dir = delta / b.Distance;
            return true;
        }

        private void Impact(EffectsContext fx, ref Bolt b)
        {
            if (b.Flashed) return;
            b.Flashed = true;
            // A tracer re-casts from its muzzle just before impact, so it lands where the surface
            // is at arrival rather than where it was at fire time.
            if (b.Tracer && b.Contact.Valid && fx.Surfaces.Recast(ref b.Contact, b.From, out var current))
            {
                b.Contact = current;
                FollowContact(fx, ref b);
            }
            var at = b.From + b.Dir * b.Distance;
            // Normal against travel; without a surface contact the reverse direction is used.
            var normal = b.Contact.Valid ? b.Contact.Normal : -b.Dir;
            var tint = b.Tracer ? 0u : Packed[(byte)b.Calibre];
            var size = b.ImpactSize;
            Blasts.EmitAlong(fx, Blasts.HitFlash, at, normal, 0, size, tint);
            Blasts.EmitAlong(fx, Blasts.HitSpark, at, normal, 0.7f, size, tint);
            Hit(fx, b.Calibre, at, normal, tint, scale: size);
            // The final argument is true only when the shooter's record resolves and its kind is a
            // unit.
            GroundMarks.Impact(fx, at, 0.3f * size,
                CoreBridge.TryRecord(b.Shooter, out var shooterRecord)
                && shooterRecord.Kind == EntityKind.Unit);
        }

        private ref Bolt Spawn(Calibre calibre, int shooter, Vector3 from, Vector3 dir, float distance,
                               SurfaceContact contact, float width = 1f, float impactSize = 1f)
        {
            // Every field is reset because the slot may still hold an older shot. The slot is
            // returned by reference so callers can read its Dir and Tracer.
            ref var b = ref bolts[next];
            if (b.Live) Live--;   // overwriting an unfinished shot
            next = (next + 1) % Capacity;
            b.Live = true; b.Rail = false; b.Tracer = IsTracer(calibre);
            b.Calibre = calibre; b.Shooter = shooter; b.From = from; b.Dir = dir;
            b.Distance = distance; b.Travelled = 0; b.Age = 0; b.Flashed = false;
            b.Width = width; b.ImpactSize = impactSize; b.Contact = contact;
            Live++; Spawned++;
            return ref b;
        }
    }
}
