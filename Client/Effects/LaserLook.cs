using System;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>Class styling for the procedural laser look.</summary>
    public readonly struct LaserStyle
    {
        public readonly float HalfWidth;
        public readonly float Core;
        public readonly float Intensity;
        public readonly float Flicker;
        public readonly float FlickerHz;
        public readonly float Noise;
        public readonly float Scroll;
        public readonly float Motes;
        public readonly float Swirl;
        public readonly float Shed;
        public readonly float Muzzle;
        public readonly float Flare;
        public readonly float LightRadius;
        public readonly float Flat;

        public LaserStyle(float halfWidth, float core, float intensity, float flicker,
            float flickerHz, float noise, float scroll, float motes, float swirl, float shed,
            float muzzle, float flare, float lightRadius, float flat = 0f)
        {
            Flat = flat;
            HalfWidth = halfWidth; Core = core; Intensity = intensity; Flicker = flicker;
            FlickerHz = flickerHz; Noise = noise; Scroll = scroll; Motes = motes;
            Swirl = swirl; Shed = shed; Muzzle = muzzle; Flare = flare;
            LightRadius = lightRadius;
        }
    }

    /// <summary>
    /// The shared look of the six weapon classes' beams, emitted as segments for the
    /// procedural <see cref="LaserBeamList"/>, plus muzzle flares, lights and shed sparks.
    /// The <c>-laserFx 0</c> command-line switch turns the beams off.
    /// </summary>
    public static class LaserLook
    {
        public const float BeamerHalfWidth = 0.4f;

        public static readonly bool Enabled = ReadSwitch();

        /// <summary>
        /// Indexed by LaserClass and parallel to MuzzleFx. The fifth style has zero flicker and
        /// burns steady. Only the last style sets Flat.
        /// </summary>
        public static readonly LaserStyle[] Styles =
        {
            new(0.1f, 0.30f, 1.8f, 0.08f, 23f, 0.25f, 6f, 0f, 0f, 0f, 0.6f, 0.16f, 1.6f),
            new(0.15f, 0.30f, 2.0f, 0.12f, 19f, 0.45f, 8f, 1.2f, 0f, 1f, 0.8f, 0.24f, 1.9f),
            new(0.24f, 0.32f, 2.3f, 0.15f, 17f, 0.6f, 10f, 2f, 0.45f, 3f, 1.1f, 0.36f, 2.4f),
            new(1.0f, 0.34f, 2.4f, 0.12f, 13f, 0.8f, 12f, 1.6f, 0.8f, 36f, 1.8f, 0.9f, 3.8f),
            new(0.30f, 0.20f, 3.2f, 0, 0, 0.3f, 34f, 0f, 1f, 6f, 1.4f, 0.45f, 2.6f),
            new(0.4f, 0.55f, 1.7f, 0.12f, 11f, 0.9f, 9f, 2.5f, 0.5f, 12f, 1f, 0.5f, 2.6f, 1f),
        };

        private static readonly Preset ShedSpark = Blasts.BeamSpark.WithCount(1);
        private static readonly string[] MuzzleFx =
        {
            "weapon-laser-flare", "weapon-laser-flare",
            "weapon-laser-flare-heavy", "weapon-laser-flare-heavy", "weapon-laser-flare-heavy",
            "weapon-laser-flare-heavy",
        };

        private static bool ReadSwitch()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-laserFx");
            // Beams are on unless "-laserFx" is followed by "0". A missing value leaves them on.
            return i < 0 || i + 1 >= args.Length || args[i + 1] != "0";
        }

        /// <summary>
        /// The flicker factor at time <paramref name="t"/>, from two summed sines.
        /// </summary>
        public static float FlickerAt(in LaserStyle s, float t, float seed)
        {
            if (s.Flicker <= 0f)
                return 1f;
            // f lies in [-1, 1], so the factor lies between 1 - Flicker and 1. Flicker 0.12 gives
            // 0.88 to 1.0.
            float f = 0.6f * Mathf.Sin((t * s.FlickerHz + seed) * Mathf.PI * 2f)
                + 0.4f * Mathf.Sin((t * s.FlickerHz * 2.31f + seed * 1.7f) * Mathf.PI * 2f);
            return 1f - s.Flicker * (0.5f + 0.5f * f);
        }

        /// <summary>
        /// One class's beam for one frame: the segment, its muzzle glow and its light.
        /// </summary>
        public static void Beam(EffectsContext fx, LaserClass c, Vector3 from, Vector3 to,
            uint packed, float level, float seed, BeamLightKind light,
            float widthScale = 1f, float flareScale = 1f)
        {
            ref LaserStyle st = ref Styles[(int)c];
            float flick = FlickerAt(in st, fx.Time, seed);
            float w = st.HalfWidth * widthScale;

            fx.Lasers.Add(from, to, w, st.Core, packed, st.Intensity * flick, level, level,
                seed, st.Noise, st.Scroll, st.Motes, st.Swirl, st.Flat);
            // flick - 1 + Flicker spans 0 to Flicker, so the flare pulses with the beam. Level
            // 0.25 halves it through the square root.
            float flare = st.Flare * flareScale * (0.85f + 0.3f * (flick - 1f + st.Flicker))
                * Mathf.Sqrt(Mathf.Clamp01(level));
            // The muzzle glow is a zero-length segment at the source.
            fx.Lasers.Add(from, from, flare, 0.45f, packed, st.Intensity * 1.2f * flick,
                level, level, seed, 0f, 0f, 0f, 0f, 0f);
            // The light radius never scales below 0.6 times the style radius, however thin the
            // beam.
            fx.BeamLights.Add(from, to, packed, light, level * flick,
                st.LightRadius * Mathf.Max(widthScale, 0.6f));
        }

        /// <summary>
        /// Fires the class's muzzle flare burst at the firing point, aimed and tinted.
        /// </summary>
        public static void Muzzle(EffectsContext fx, LaserClass c, Vector3 at, Vector3 aim,
            uint packed)
        {
            if (!CoreBridge.VisibleAt(at))
                return;
            // A zero aim is replaced by up before the burst is aimed.
            if (aim.sqrMagnitude < 1e-8f)
                aim = Vector3.up;
            fx.Bursts.Fire(MuzzleFx[(int)c], at, new BurstFire
            {
                Scale = Styles[(int)c].Muzzle, Air = true, Aim = aim, Tint = packed
            });
        }

        /// <summary>
        /// Emits <paramref name="count"/> sparks at random points along the beam, launched
        /// across it, class-tinted.
        /// </summary>
        public static void Shed(EffectsContext fx, LaserClass c, Vector3 from, Vector3 to,
            uint packed, int count)
        {
            if (count <= 0)
                return;
            Vector3 axis = to - from;
            float len = axis.magnitude;
            if (len < 1e-3f)
                return;
            Vector3 dir = axis / len;
            // Scale runs from 0.7 for a zero-width beam to 1.3 for half-widths of 0.3 or more.
            float scale = 0.7f + 0.6f * Mathf.Min(1f, Styles[(int)c].HalfWidth / 0.3f);
            for (int n = 0; n < count; n++)
            {
                // Sparks start between 8% and 95% of the way along the beam. Points that are not
                // visible are skipped, not retried.
                Vector3 at = from + axis * Fx.Range(0.08f, 0.95f);
                if (!CoreBridge.VisibleAt(at))
                    continue;
                // The cross product with a random direction gives a launch direction perpendicular
                // to the beam.
                Vector3 across = Vector3.Cross(dir, Fx.OnSphere());
                Blasts.EmitAlong(fx, ShedSpark,
                    at + across * (Styles[(int)c].HalfWidth * BeamerHalfWidth),
                    across + dir * 0.6f, 0.5f, scale, packed);
            }
        }

        /// <summary>
        /// Accumulates the class's shed rate into <paramref name="bank"/>, emits the whole
        /// count (at most six) and keeps the remainder.
        /// </summary>
        public static void ShedHeld(EffectsContext fx, LaserClass c, Vector3 from, Vector3 to,
            uint packed, float dt, ref float bank)
        {
            // The fractional remainder carries across frames. Shed 3 at dt 0.1 adds 0.3 a frame,
            // giving a spark about every fourth frame.
            bank += Styles[(int)c].Shed * dt;
            int n = (int)bank;
            if (n <= 0)
                return;
            // The whole count is removed from the bank even when more than six, so the excess over
            // six is discarded. Shed 36 at dt 0.25 gives 9, emits 6 and drops 3.
            bank -= n;
            Shed(fx, c, from, to, packed, Mathf.Min(n, 6));
        }
    }
}
