/*
 * Draws glowing bolts that fly in a straight line from a firing point to a target, then leave a
 * wake that fades out. Fire takes the next of sixteen slots in a fixed ring, holds a light for the
 * bolt head and plays the muzzle effects. Update runs each frame with the elapsed time and moves
 * every live bolt forward. It draws the head, tail and wake streaks, limits how often sparks are
 * thrown, and on arrival calls Land for the impact blast, flash and scorch before fading the wake.
 * Fire, Update and End share the Live counter and the light handles, and End is where a slot stops
 * being live and the counter drops.
 */
using UnityEngine;
namespace Perimeter.Client.Effects
{
    public sealed class OverchargeBolts
    {
        /// <summary>
        /// Size of the ring. When more than 16 bolts are in flight or still fading, Fire reuses
        /// slots in index order, so the oldest bolt is ended early.
        /// </summary>
        const int Capacity = 16;
        /// <summary>
        /// Seconds the wake fades over after the bolt lands. Its strength falls in a straight line
        /// from 1 to 0 across this time.
        /// </summary>
        public const float FadeS = 0.35f;
        /// <summary>
        /// Shortest gap, in seconds, between spark bursts from one bolt's head.
        /// </summary>
        const float SparkInterval = 0.03f;
        /// <summary>
        /// Longest tail drawn behind the head, in world units. Near the firing point the tail is
        /// shorter (see Update).
        /// </summary>
        const float TailLength = 1.6f;
        const float HaloRadius = 0.55f;
        const float HaloIntensity = 0.9f;
        const float HeadRadius = 0.13f;
        const float HeadIntensity = 3f;
        const float TailRadius = 0.2f;
        const float TailCore = 0.65f;
        const float TailIntensity = 2.2f;
        const float WakeRadius = 0.09f;
        const float WakeCore = 0.5f;
        const float WakeIntensity = 1.1f;
        const float ScorchRadius = 0.9f;
        const float MuzzleScale = 1.6f;
        const float ImpactScale = 0.9f;
        static readonly uint Hot = Fx.Pack(0xfff4dc, 1f);
        static readonly uint Body = Fx.Pack(0xffa23a, 1f);
        static readonly uint Halo = Fx.Pack(0xff7a18, 1f);
        static readonly uint Wake = Fx.Pack(0xffb45a, 1f);
        static readonly uint SparkTint = Fx.Pack(0xffc070, 1f);
        static readonly FlashSpec HeadGlow = new FlashSpec(0xffa23a, 14f, 3f, 0f, 1.2f);
        static readonly FlashSpec MuzzleFlash = new FlashSpec(0xffc070, 30f, 3f, 0.1f, 1.6f);
        static readonly FlashSpec ImpactFlash = new FlashSpec(0xffa23a, 110f, 8f, 0.2f, 2.2f);
        /// <summary>
        /// State for one slot. Light holds a handle from fx.Lights while the head is flying and is
        /// -1 once that handle is released.
        /// </summary>
        struct Bolt
        {
            public bool Live;
            public Vector3 From;
            public Vector3 To;
            public Vector3 Dir;
            public float Seconds;
            public float Age;
            public float NextSpark;
            public bool Landed;
            public int Light;
        }
        readonly Bolt[] bolts = new Bolt[Capacity];
        /// <summary>
        /// Slot that the next Fire will overwrite; it wraps modulo Capacity.
        /// </summary>
        int next;
        /// <summary>
        /// Number of slots with Live set. Update skips its scan when this is zero.
        /// </summary>
        public int Live;
        public int Spawned;
        /// <summary>
        /// Flight time at a fixed 60 tiles per second, with a floor of 0.05 s so very short shots
        /// still show. For example, 12 tiles gives 0.2 s, while 2 tiles gives 0.033 s and is raised
        /// to 0.05 s.
        /// </summary>
        public static float FlightSeconds(float tiles)
        {
            float speed = 60f;
            return Mathf.Max(0.05f, tiles / speed);
        }
        public void Fire(EffectsContext fx, Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float length = delta.magnitude;
            // Shots of almost zero length are dropped, because working out Dir divides by this
            // length.
            if (length < 0.001f)
            {
                return;
            }
            ref Bolt bolt = ref bolts[next];
            // A live slot is ended before it is overwritten, so its light is released and Live
            // stays correct.
            if (bolt.Live)
            {
                End(fx, ref bolt);
            }
            next = (next + 1) % Capacity;
            bolt.Live = true;
            bolt.From = from;
            bolt.To = to;
            bolt.Dir = delta / length;
            bolt.Seconds = FlightSeconds(length);
            bolt.Age = 0f;
            // NextSpark starts at the current time, so the first Update in flight throws a spark
            // straight away.
            bolt.NextSpark = fx.Time;
            bolt.Landed = false;
            bolt.Light = fx.Lights.Hold(HeadGlow, from);
            Live++;
            Spawned++;
            // An unseen bolt is still tracked and lands; only the muzzle effect and flash are
            // skipped.
            if (!CoreBridge.VisibleAt(from))
            {
                return;
            }
            Bolts.WeaponFx(fx, "weapon-gun-muzzle", from, bolt.Dir, true, SparkTint, MuzzleScale);
            fx.Lights.Flash(MuzzleFlash, from);
        }
        void End(EffectsContext fx, ref Bolt b)
        {
            fx.Lights.Release(b.Light);
            b.Light = -1;
            b.Live = false;
            Live--;
        }
        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0)
            {
                return;
            }
            for (int i = 0; i < Capacity; i++)
            {
                ref Bolt b = ref bolts[i];
                if (!b.Live)
                {
                    continue;
                }
                b.Age += dt;
                // Landing happens once, on the first update where the age reaches the flight time.
                // The head light is released there because the head is no longer drawn.
                if (!b.Landed && b.Age >= b.Seconds)
                {
                    b.Landed = true;
                    fx.Lights.Release(b.Light);
                    b.Light = -1;
                    Land(fx, b.To, b.Dir);
                }
                if (b.Landed)
                {
                    // e is 1 at landing and 0 after FadeS. For example, 0.175 s after landing e =
                    // 1 − 0.175/0.35 = 0.5, which scales the wake's strength and its last two
                    // streak arguments.
                    float e = 1f - (b.Age - b.Seconds) / FadeS;
                    if (e <= 0f)
                    {
                        End(fx, ref b);
                        continue;
                    }
                    // The wake keeps drawing while either end of the bolt can be seen.
                    if (!CoreBridge.VisibleAt(b.To) && !CoreBridge.VisibleAt(b.From))
                    {
                        continue;
                    }
                    fx.Streaks.Add(b.From, b.To, WakeRadius, WakeCore, Wake, WakeIntensity * e, e, e);
                    continue;
                }
                // The bolt has not landed here, so Age < Seconds and the fraction stays below 1.
                float fraction = b.Age / b.Seconds;
                Vector3 head = Vector3.Lerp(b.From, b.To, fraction);
                bool seen = CoreBridge.VisibleAt(head);
                // When the head is unseen, its light keeps its handle but is moved far below the
                // scene instead of being released and held again.
                fx.Lights.Move(b.Light, seen ? head : new Vector3(head.x, -1000f, head.z));
                if (!seen)
                {
                    continue;
                }
                float travelled = (head - b.From).magnitude;
                // While less than 1.6 units have been travelled, the tail starts at From, so it
                // never reaches behind the firing point.
                Vector3 rear = head - b.Dir * Mathf.Min(TailLength, travelled);
                fx.Streaks.Add(b.From, head, WakeRadius, WakeCore, Wake, WakeIntensity, 0.4f, 1f);
                fx.Streaks.Add(rear, head, TailRadius, TailCore, Body, TailIntensity, 0.2f, 1f);
                // Zero-length streaks at the head draw a wide dim halo, then a small bright core
                // on top of it.
                fx.Streaks.Add(head, head, HaloRadius, 0.01f, Halo, HaloIntensity, 1f, 1f);
                fx.Streaks.Add(head, head, HeadRadius, 1f, Hot, HeadIntensity, 1f, 1f);
                if (fx.Time < b.NextSpark)
                {
                    continue;
                }
                b.NextSpark = fx.Time + SparkInterval;
                // Sparks are thrown backwards along −Dir, away from the direction of travel.
                Blasts.EmitAlong(fx, Blasts.HitSpark, head, -b.Dir, 0.7f, 1f, SparkTint);
            }
        }
        /// <summary>
        /// Shows the impact only where it can be seen. The scorch is placed at ground height under
        /// the impact point, found through simulation coordinates.
        /// </summary>
        static void Land(EffectsContext fx, Vector3 at, Vector3 dir)
        {
            if (!CoreBridge.VisibleAt(at))
            {
                return;
            }
            var sim = CoreBridge.ToSim(at);
            Vector3 ground = CoreBridge.AboveGround(sim.x, sim.y, 0f);
            Blasts.Fire(fx, BlastKind.MortarImpact, at, ImpactScale);
            Blasts.EmitAlong(fx, Blasts.HitSpark, at, dir, 0.9f, 1.4f, SparkTint);
            fx.Lights.Flash(ImpactFlash, at);
            GroundMarks.Scorch(fx, ground, ScorchRadius);
        }
    }
}
