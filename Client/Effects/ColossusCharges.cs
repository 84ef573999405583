using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The Colossus's build-up: non-lethal ray marks on the air that converge,
    /// brighter and faster as the discharge nears (`colossalLas.js
    /// rdrChargeFx`). One charge is open per Colossus per charge cycle
    /// (ColossusChargeEventMessage).
    /// </summary>
    public sealed class ColossusCharges
    {
        /// <summary>
        /// Only eight charges can be open at once; Open drops a new one when every slot is held by
        /// another id.
        /// </summary>
        const int Capacity = 8;
        /// <summary>ChargeRing (colossalLas.js).</summary>
        const float ConvergeRing = 3.6f;
        /// <summary>
        /// Sparks per second, from the onset (p = 0) up to full charge (p = 1).
        /// </summary>
        const float RateMin = 10f;
        const float RateMax = 46f;
        /// <summary>
        /// Sparks per burst scale over the same span, rounded to the nearest whole count.
        /// </summary>
        const int CountMin = 2;
        const int CountMax = 5;
        /// <summary>
        /// How long past its last window a charge keeps its light. The server
        /// closes it at Discharge; a burst lost to the unreliable channel has no
        /// `_ev: fire` edge, so nothing else would close it.
        /// </summary>
        const float GraceS = 0.6f;

        /// <summary>
        /// Only the spark count is varied per frame (WithCount); every other field stays as given
        /// here.
        /// </summary>
        static readonly Preset Sparks = new Preset(
            2, 0.36f, 0.44f, 8.4f, 9.6f, 0.16f, 0.34f, 1f, 0f, 0f, 0.25f, 0f,
            0x00FFFFFFu, 1f, 0x008FDAFFu, 0f, 3f, 1u);

        static readonly FlashSpec Glow = new FlashSpec(0x008FDAFFu, 18f, 5f, 0f, 1f);

        struct Charge
        {
            public bool Live;
            public int Id;
            public float Elapsed;
            public float Duration;
            public float RingPhase;
            public float Bank;
            public int Light;
        }

        /// <summary>
        /// Slots are reused in place; Live counts how many are set and lets Update skip the loop
        /// when none are.
        /// </summary>
        readonly Charge[] charges = new Charge[Capacity];

        public int Live;

        /// <summary>
        /// charge: onset (colossalLas.js rdrChargeFx). A second charge while one
        /// is open replaces it.
        /// </summary>
        public void Open(EffectsContext fx, int id, float durationS)
        {
            int free = -1;
            // One pass both closes any open charge for this id and finds the first free slot. The
            // freed check follows the close, so the slot just released can be taken again.
            for (int i = 0; i < Capacity; i++)
            {
                if (charges[i].Live && charges[i].Id == id)
                {
                    fx.Lights.Release(charges[i].Light);
                    charges[i].Live = false;
                    Live--;
                }
                if (!charges[i].Live && free < 0) free = i;
            }
            // With all slots held by other ids the charge is not shown at all.
            if (free < 0) return;

            ref var c = ref charges[free];
            c.Live = true;
            c.Id = id;
            c.Elapsed = 0f;
            // The floor of about 0.067 s keeps Elapsed / Duration finite when a zero or negative
            // duration arrives.
            c.Duration = Mathf.Max(durationS, 0.0666666672f);
            c.RingPhase = 0f;
            c.Bank = 0f;
            // -1 means no light is held; Update takes one lazily once the lens is known.
            c.Light = -1;
            Live++;
        }

        /// <summary>
        /// The rays sucking in: a converging spark ring at the lens, and the
        /// hold's own breath in the light and the tempo.
        /// </summary>
        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;

            for (int i = 0; i < Capacity; i++)
            {
                ref var c = ref charges[i];
                if (!c.Live) continue;
                c.Elapsed += dt;

                // The charge ends Duration + 0.6 s after onset. For example, a 2 s charge is gone
                // at 2.6 s whether or not a fire event arrived.
                if (c.Elapsed > c.Duration + GraceS)
                {
                    fx.Lights.Release(c.Light);
                    c.Light = -1;
                    c.Live = false;
                    Live--;
                    continue;
                }

                // With no lens this frame, only the light goes; the charge stays live and its
                // clock keeps running, so the grace limit still closes it.
                if (!Muzzles.Lens(c.Id, out var mz))
                {
                    fx.Lights.Release(c.Light);
                    c.Light = -1;
                    continue;
                }

                // p holds at 1 through the grace period, so the last 0.6 s runs at full light, 46
                // sparks/s and 5 per burst.
                float p = Mathf.Min(c.Elapsed / c.Duration, 1f);
                if (c.Light < 0) c.Light = fx.Lights.Hold(Glow, mz);
                fx.Lights.Move(c.Light, mz);
                // Level climbs from 0.15 at onset to 1 at full charge; at p = 0.5 it is 0.575.
                fx.Lights.SetLevel(c.Light, 0.15f + 0.85f * p);

                // Bank carries the fractional spark count across frames, so the emission rate does
                // not depend on frame rate. At p = 0.5 it gains 28 per second.
                c.Bank += dt * (RateMin + (RateMax - RateMin) * p);
                int count = Mathf.RoundToInt(CountMin + (CountMax - CountMin) * p);
                var preset = Sparks.WithCount(count);
                Converge.Burst(fx, preset, mz, ConvergeRing, ref c.Bank, ref c.RingPhase, 0u);
            }
        }
    }

    /// <summary>
    /// The ring of sparks the Colossus's and the Spider's charges share:
    /// `colossalLas.js rdrChargeFx`'s `rayRing`, `n` of them along the shared
    /// golden-angle spiral with the sink it converges into.
    /// </summary>
    internal static class Converge
    {
        /// <summary>
        /// Each spark advances by this angle in radians (about 137.5°), so successive starts spread
        /// round the ring without lining up.
        /// </summary>
        const float GoldenAngle = 2.399963f;

        public static void Burst(EffectsContext fx, in Preset preset, Vector3 lens,
                                 float ring, ref float bank, ref float phase, uint tint)
        {
            // Only whole units of the bank are spent; the remainder below 1 is left for the next
            // frame.
            while (bank >= 1f)
            {
                bank -= 1f;
                phase += GoldenAngle;
                // The vertical offset is at most 0.55 × 0.45 = 0.2475 of the ring radius. For the
                // Colossus's 3.6 ring that is about ±0.89.
                float vert = Mathf.Sin(phase * 0.7f) * 0.55f;
                var from = new Vector3(
                    -Mathf.Cos(phase) * ring, vert * ring * 0.45f, Mathf.Sin(phase) * ring);
                // The direction points from the start back at the lens, so every spark travels
                // inward.
                Blasts.EmitAlong(fx, preset, lens + from, -from.normalized, 0.15f, 1f, tint);
            }
        }
    }

    /// <summary>
    /// The Spider Bomber's prototype beam (spiderBomber-experimental.js
    /// rdrSBeamStart/rdrSBeamEnd): a parted-keypad charge at the head that pulls
    /// its particles into the lens, then one full-length beam from the lens to
    /// the landing point, a glowing mark on the ground where it lands.
    /// </summary>
    public sealed class SpiderBeams
    {
        /// <summary>
        /// Up to three Spiders can show a charge or beam at once; beyond that Begin returns -1 and
        /// the event is not shown.
        /// </summary>
        const int Pool = 3;
        const float ConvergeRing = 5.5f;
        const float RateMin = 14f;
        const float RateMax = 70f;
        const int CountMin = 3;
        const int CountMax = 7;
        const float ImpactRate = 15f;
        /// <summary>3.4 become 1.2 (spiderBomber-experimental.js).</summary>
        const float ScorchSpacing = 1.2f;
        const float GroundLift = 0.06f;
        const float ChargeGraceS = 1.5f;
        const float OuterRadius = 0.8f;
        const float CoreRadius = 0.14f;
        const float HaloRadius = 0.38f;

        static readonly Preset Sparks = new Preset(
            2, 0.48f, 0.56f, 10f, 11.4f, 0.2f, 0.45f, 1f, 0f, 0f, 0.35f, 0f,
            0x00FFFFFFu, 1f, 0x00FFC477u, 0f, 3f, 1u);

        static readonly FlashSpec ChargeGlow = new FlashSpec(0x00FFC477u, 26f, 6f, 0f, 1f);

        static readonly FlashSpec GroundGlow = new FlashSpec(0x00FFC477u, 40f, 9f, 0f, 1f);

        static readonly Color BeamColor = Fx.ToColor(0x00FFC477);
        static readonly Color ChargeStart = Fx.ToColor(0x009C3500);

        static readonly uint HaloPacked = Fx.Pack(0x00FFC477);
        /// <summary>
        /// The core colour is the beam colour moved 30% of the way toward white.
        /// </summary>
        static readonly uint CorePacked = PackColor(Color.Lerp(Fx.ToColor(0x00FFC477), Color.white, 0.3f));

        static uint PackColor(Color c)
        {
            int red = Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
            uint green = (uint)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
            uint blue = (uint)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
            return Fx.Pack(((uint)red << 16) | (green << 8) | blue);
        }

        struct Slot
        {
            public bool Live;
            public bool Firing;
            public int Id;
            public float Elapsed;

            public double Cx, Cy, Aim, Sx, Sy;

            public int ChargeLight;
            public int GroundLight;
            public float ConvergeBank;
            public float ImpactBank;
            public float RingPhase;
            public Vector3 LastScorch;
            public bool HasScorch;

            /// <summary>Held-look shedding (spiderBomber-experimental.js):
            /// 140 shards/s along the spine.</summary>
            public float ShedBank;

            /// <summary>Now past this, lay another muzzle halo (every 0.20s).</summary>
            public float NextMuzzle;
        }

        readonly Slot[] slots = new Slot[Pool];

        public int Live;

        /// <summary>
        /// Returns the slot index of a live entry with this id, or -1 when there is none.
        /// </summary>
        int Find(int id)
        {
            for (int i = 0; i < Pool; i++)
                if (slots[i].Live && slots[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Begin prototypes.begin: the message restarts a left-behind fire.
        /// </summary>
        int Begin(EffectsContext fx, int id)
        {
            int found = Find(id);
            // A repeated begin for the same id releases the old slot's lights first, so the
            // restart never leaves a light held.
            if (found >= 0) Release(fx, ref slots[found]);

            for (int i = 0; i < Pool; i++)
            {
                if (slots[i].Live) continue;
                // A fresh Slot zeroes every field, so Firing, the banks, HasScorch and NextMuzzle
                // all start over; only the light handles need -1.
                slots[i] = new Slot
                {
                    Live = true, Id = id, ChargeLight = -1, GroundLight = -1,
                };
                Live++;
                return i;
            }
            return -1;
        }

        void Release(EffectsContext fx, ref Slot s)
        {
            fx.Lights.Release(s.ChargeLight);
            fx.Lights.Release(s.GroundLight);
            s.ChargeLight = -1;
            s.GroundLight = -1;
            s.Live = false;
            Live--;
        }

        /// <summary>event 1: the head parts, the charge appears.</summary>
        public void OnCharge(EffectsContext fx, int id)
        {
            Begin(fx, id);
        }

        /// <summary>event 2: the beam appears.</summary>
        public void OnBeam(EffectsContext fx, in SpiderExperimentalBeamEventMessage e)
        {
            int id = (int)e.EnemyId;
            int found = Find(id);
            // A beam whose charge message never arrived still gets a slot, so it plays without its
            // charge-up.
            if (found < 0) found = Begin(fx, id);
            if (found < 0) return;

            ref var s = ref slots[found];
            s.Firing = true;
            // Elapsed restarts here, so the 7 s beam is timed from the beam event rather than from
            // the charge.
            s.Elapsed = 0f;
            s.Cx = e.Cx; s.Cy = e.Cy; s.Aim = e.Aim;
            s.Sx = e.Sx; s.Sy = e.Sy;
            fx.Lights.Release(s.ChargeLight); //the charge is spent
            s.ChargeLight = -1;
        }

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;
            for (int i = 0; i < Pool; i++)
            {
                ref var s = ref slots[i];
                if (!s.Live) continue;
                s.Elapsed += dt;
                if (s.Firing) Firing(fx, ref s, dt);
                else Charging(fx, ref s, dt);
            }
        }

        void Charging(EffectsContext fx, ref Slot s, float dt)
        {
            //the trace's chargeLife is 5s; a lost balance message leaves the fire
            //lit only that long again (spiderBomber-experimental.js)
            const float LifeS = 5f;
            // An unanswered charge is released 5 + 1.5 = 6.5 s after it began.
            if (s.Elapsed > LifeS + ChargeGraceS) { Release(fx, ref s); return; }

            if (!Muzzles.Lens(s.Id, out var mz))
            {
                fx.Lights.Release(s.ChargeLight);
                s.ChargeLight = -1;
                return;
            }

            // Colour, light level and spark rate all ramp over the 5 s life and then hold; at 2.5
            // s the rate is 42 sparks/s and the count is 5.
            float t = Mathf.Min(s.Elapsed / LifeS, 1f);
            var color = Color.Lerp(ChargeStart, BeamColor, t);

            if (s.ChargeLight < 0) s.ChargeLight = fx.Lights.Hold(ChargeGlow, mz);
            fx.Lights.Move(s.ChargeLight, mz);
            fx.Lights.SetColor(s.ChargeLight, color);
            fx.Lights.SetLevel(s.ChargeLight, 0.15f + 0.85f * t);

            s.ConvergeBank += dt * (RateMin + (RateMax - RateMin) * t);
            int count = Mathf.RoundToInt(CountMin + (CountMax - CountMin) * t);
            var preset = Sparks.WithCount(count);
            Converge.Burst(fx, preset, mz, ConvergeRing, ref s.ConvergeBank, ref s.RingPhase, PackColor(color));
        }

        void Firing(EffectsContext fx, ref Slot s, float dt)
        {
            const float BeamS = 7f;
            // p runs from 0 to 1 over 7 s and picks the point along the beam's path; the slot ends
            // as soon as p reaches 1.
            float p = s.Elapsed / BeamS;
            if (p >= 1f) { Release(fx, ref s); return; }

            //the head's beam: glowing mark 14 along the lit part, hotter at the
            //lens than at the landing point (spiderBomber-experimental.js
            //rdSBeamLine)
            ProjectileFlight.SpiderBeamPoint(p, s.Cx, s.Cy, s.Aim, s.Sx, s.Sy,
                                             out double gx, out double gy);
            var spot = CoreBridge.AboveGround((float)gx, (float)gy, GroundLift);

            // Without a lens the beam keeps its timer, but it draws nothing and lays no impacts or
            // scorches that frame.
            if (!Muzzles.Lens(s.Id, out var mz))
            {
                fx.Lights.Release(s.GroundLight);
                s.GroundLight = -1;
            }
            else
            {
                //The lit beam: PERIMETER_LASER clips the cylinder to the body,
                //PERIMETER_LIGHT_BEAMS the textured sheet (each superseding the
                //one below); off, spiderBomber-experimental.js's own streaks
                if (LaserLook.Enabled)
                {
                    LaserLook.Beam(fx, LaserClass.Siege, mz, spot, HaloPacked, 1f, s.Id * 0.37f,
                                   BeamLightKind.SiegeBeam, widthScale: 1f, flareScale: 1f);
                    LaserLook.ShedHeld(fx, LaserClass.Siege, mz, spot, HaloPacked, dt, ref s.ShedBank);
                    //a new muzzle ring every 0.20 s
                    if (s.Elapsed >= s.NextMuzzle)
                    {
                        s.NextMuzzle = s.Elapsed + 0.2f;
                        LaserLook.Muzzle(fx, LaserClass.Siege, mz, (spot - mz).normalized, HaloPacked);
                    }
                }
                else
                {
                    //a wide warm fill over the whole traversal
                    fx.Streaks.Add(mz, spot, 1.6f, 0.2f, HaloPacked, 0.6f, 1f, 1f);
                    //the bright white-warm core; length-locked like the Ranger laser
                    fx.Streaks.Add(mz, spot, 0.76f, 0.36842105f, CorePacked, 2.6f, 1f, 1f);
                    fx.BeamLights.Add(mz, spot, HaloPacked, BeamLightKind.SiegeBeam, 1f);
                }

                if (s.GroundLight < 0) s.GroundLight = fx.Lights.Hold(GroundGlow, spot);
                fx.Lights.Move(s.GroundLight, spot);

                // 15 impacts per second; each lays one flash and one spark burst at the landing
                // point.
                s.ImpactBank += dt * ImpactRate;
                while (s.ImpactBank >= 1f)
                {
                    s.ImpactBank -= 1f;
                    Blasts.EmitAlong(fx, Blasts.HitFlash, spot, Vector3.up, 0f, 2f, HaloPacked);
                    Blasts.EmitAlong(fx, Blasts.HitSpark, spot, Vector3.up, 0.7f, 2f, HaloPacked);
                }

                // The squared distance is compared with the squared spacing (1.44), which avoids a
                // square root. The first point always scorches.
                if (!s.HasScorch || (spot - s.LastScorch).sqrMagnitude >= ScorchSpacing * ScorchSpacing)
                {
                    GroundMarks.Scorch(fx, spot, ChargeGraceS);
                    s.LastScorch = spot;
                    s.HasScorch = true;
                }
            }
        }
    }
}
