/*
 * Particle bursts are described by immutable WebPreset parameter sets, and WebPresets.Emit writes
 * one burst straight into the shared Particles ring. Each call emits at most 64 particles. Every
 * particle gets a direction that is either uniform over the sphere or confined to a cone around a
 * given axis, plus a speed, size, life and a colour blended between the preset's two colours.
 * Fade-in, fade power, opacity and additive share are packed once per call into a single uint,
 * carried in each particle's second colour field. The static presets at the end are ready-made
 * parameter sets for these calls.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The parameters of one particle emission preset.
    /// </summary>
    public readonly struct WebPreset
    {
        public readonly int Count;
        public readonly float LifeMin;
        public readonly float LifeMax;
        public readonly float SpeedMin;
        public readonly float SpeedMax;
        public readonly float SizeMin;
        public readonly float SizeMax;
        public readonly float SpawnRadius;
        public readonly uint ColorA;
        public readonly uint ColorB;
        /// <summary>
        /// ConeAngle is in radians, since Emit passes it to Mathf.Cos.
        /// </summary>
        public readonly float ConeAngle;                 // 0 = full sphere
        public readonly float Drag;
        /// <summary>
        /// Emit stores this value negated in each particle slot.
        /// </summary>
        public readonly float Gravity;                   // applied downwards
        /// <summary>
        /// Emit reads only the sign: zero or above sets flag 128, and below zero sets flag 256.
        /// </summary>
        public readonly float Restitution;
        /// <summary>
        /// Multiplies the start size to give the end size.
        /// </summary>
        public readonly float SizeGrow;
        public readonly float Additive;
        /// <summary>
        /// FadeIn, FadePow, Opacity and Additive are packed into one byte each and clamped to 0–1
        /// first; FadePow is divided by 4 before clamping.
        /// </summary>
        public readonly float FadeIn;
        public readonly float FadePow;
        public readonly float Opacity;

        public WebPreset(int count, float lifeMin, float lifeMax, float speedMin, float speedMax,
                         float sizeMin, float sizeMax, float spawnRadius, uint colorA, uint colorB,
                         float coneAngle, float drag, float gravity, float restitution,
                         float sizeGrow, float additive, float fadeIn, float fadePow, float opacity)
        {
            Count = count; LifeMin = lifeMin; LifeMax = lifeMax;
            SpeedMin = speedMin; SpeedMax = speedMax; SizeMin = sizeMin; SizeMax = sizeMax;
            SpawnRadius = spawnRadius; ColorA = colorA; ColorB = colorB; ConeAngle = coneAngle;
            Drag = drag; Gravity = gravity; Restitution = restitution; SizeGrow = sizeGrow;
            Additive = additive; FadeIn = fadeIn; FadePow = fadePow; Opacity = opacity;
        }
    }

    /// <summary>
    /// The presets below as one-shot emissions into the shared particle ring.
    /// </summary>
    public static class WebPresets
    {
        /// <summary>
        /// Without an axis, every particle leaves in a uniformly random direction.
        /// </summary>
        public static void Emit(EffectsContext fx, in WebPreset p, Vector3 pos, int count = -1)
            => Emit(fx, p, pos, Vector3.zero, count);

        /// <summary>
        /// A non-zero <paramref name="axis"/> restricts the emission directions to within
        /// <c>ConeAngle</c> of it; otherwise particles leave in all directions.
        /// </summary>
        public static void Emit(EffectsContext fx, in WebPreset p, Vector3 pos, Vector3 axis, int count = -1)
        {
            // at most 64 particles per call
            var n = Mathf.Min(64, count < 0 ? p.Count : count);
            // A count of zero, or a preset Count of zero, emits nothing; any negative count falls
            // back to the preset's own Count.
            if (n <= 0) return;
            var t = fx.Time;
            // Cone sampling needs both a non-zero axis and a positive angle. Otherwise the axis
            // stays unnormalised and the basis below goes unused.
            var coned = axis.sqrMagnitude > 1e-10f && p.ConeAngle > 0f;
            if (coned) axis.Normalize();
            // For example, ConeAngle 0.3 gives cone ≈ 0.955, which keeps directions within 0.3 rad
            // of the axis.
            var cone = Mathf.Cos(p.ConeAngle);
            // Orthonormal basis around the axis.
            var sign = axis.z >= 0f ? 1f : -1f;
            var k = -1f / (sign + axis.z);
            var xy = axis.x * axis.y * k;
            var tangent = new Vector3(1f + sign * axis.x * axis.x * k, sign * xy, -sign * axis.x);
            var bitangent = new Vector3(xy, sign + axis.y * axis.y * k, -axis.y);
            // Bit 64 is always set. Every preset below has Restitution 0, so each gets 128.
            var flags = 64u | (p.Restitution >= 0f ? 128u : 256u);
            var envelope = PackEnvelope(in p);
            var ring = fx.Ring(RingId.Particles);
            for (var i = 0; i < n; i++)
            {
                var u = Fx.OnSphere();
                Vector3 dir;
                if (coned)
                {
                    // Drawing cos θ uniformly between cos(ConeAngle) and 1 spreads directions
                    // evenly over the spherical cap around the axis.
                    var cosTheta = cone + (1f - cone) * Fx.Rand();
                    var sinTheta = Mathf.Sqrt(Mathf.Max(0f, 1f - cosTheta * cosTheta));
                    var phi = Fx.Rand() * Mathf.PI * 2f;
                    dir = tangent * (sinTheta * Mathf.Cos(phi)) + bitangent * (sinTheta * Mathf.Sin(phi))
                        + axis * cosTheta;
                }
                else dir = u;
                // One random r sets both the spawn offset and the speed, so particles born farther
                // out move faster. For example, r = 0.5 with speeds 2–5.5 gives 3.75 at half the
                // SpawnRadius.
                var r = Fx.Rand();
                var size = Fx.Range(p.SizeMin, p.SizeMax) * 0.5f;
                ref var slot = ref ring.Next();
                // Position uses the sphere sample u even in cone mode, so the spawn offset stays
                // spherical while velocity follows the cone.
                slot.Pos = pos + u * (p.SpawnRadius * r);
                slot.Birth = t;
                slot.Vel = dir * (p.SpeedMin + (p.SpeedMax - p.SpeedMin) * r);
                slot.Life = Fx.Range(p.LifeMin, p.LifeMax);
                slot.Size0 = size; slot.Size1 = size * p.SizeGrow;
                slot.Drag = p.Drag; slot.Gravity = -p.Gravity;
                slot.Color0 = LerpColor(p.ColorA, p.ColorB, Fx.Rand());
                // Color1 carries the packed envelope, not a second colour.
                slot.Color1 = envelope;
                slot.Flags = flags;
                slot.Intensity = 1f;
            }
        }

        /// <summary>Fade-in, fade power, opacity and additive share, one byte each.</summary>
        private static uint PackEnvelope(in WebPreset p)
        {
            // Example: Opacity 0.9 packs to 0.9 × 255 + 0.5 = 230, and FadePow 0.9 is divided by 4
            // first, which packs to 57.
            uint Byte(float v) => (uint)(Mathf.Clamp01(v) * 255f + 0.5f);
            // FadeIn fills the low byte, FadePow bits 8–15, Opacity bits 16–23 and Additive the
            // top byte.
            return Byte(p.FadeIn) | Byte(p.FadePow / 4f) << 8 | Byte(p.Opacity) << 16 | Byte(p.Additive) << 24;
        }

        /// <summary>Blends two 0xRRGGBB colours in linear space and packs the result opaque, red lowest.</summary>
        private static uint LerpColor(uint a, uint b, float t)
        {
            // Each channel is converted to linear before blending, and the result stays linear.
            // For example, a channel of 0x80 alone packs to about 55.
            float Channel(uint rgb, int shift) => Mathf.GammaToLinearSpace((rgb >> shift & 255u) / 255f);
            var red = Mathf.Lerp(Channel(a, 16), Channel(b, 16), t);
            var green = Mathf.Lerp(Channel(a, 8), Channel(b, 8), t);
            var blue = Mathf.Lerp(Channel(a, 0), Channel(b, 0), t);
            // Red lands in the lowest byte, the reverse of the 0xRRGGBB input order, and alpha is
            // forced to 255.
            return (uint)(red * 255f + 0.5f) | (uint)(green * 255f + 0.5f) << 8
                | (uint)(blue * 255f + 0.5f) << 16 | 0xFF000000u;
        }

        /// <summary>
        /// Arguments follow the constructor order. Every preset here has Restitution 0 and Additive
        /// 0, and the three with ConeAngle 0 emit in all directions even when given an axis.
        /// </summary>
        public static readonly WebPreset ShellTrail = new WebPreset(3, 0.45f, 0.9f, 0.15f, 0.45f, 0.14f, 0.266f,
            0.25f, 14078666u, 7236196u, 0f, 4f, 0f, 0f, 3.14f, 0f, 0.08f, 0.9f, 0.9f);
        /// <summary>
        /// At 54, this is the largest Count here, still under the 64-particle cap in Emit.
        /// </summary>
        public static readonly WebPreset SiloPlume = new WebPreset(54, 2.4f, 4.2f, 2f, 5.5f, 0.5f, 0.95f,
            0.8f, 14078666u, 7236196u, 0f, 1.6f, 3.4f, 0f, 3.14f, 0f, 0.08f, 0.9f, 0.95f);
        public static readonly WebPreset SiloTrail = new WebPreset(4, 1.6f, 3f, 0.15f, 0.45f, 0.3f, 0.62f,
            0.35f, 14078666u, 7236196u, 0f, 4f, 0f, 0f, 4.2f, 0f, 0.08f, 0.9f, 0.9f);
        /// <summary>
        /// This preset and every one after it has a positive ConeAngle, so each follows an axis
        /// when one is given.
        /// </summary>
        public static readonly WebPreset MuzzleBlast = new WebPreset(14, 0.9f, 1.7f, 2.4f, 5.2f, 0.16f, 0.3f,
            0.12f, 14473424u, 7038560u, 0.3f, 2.6f, 0.5f, 0f, 3.4f, 0f, 0.04f, 1.1f, 0.6f);
        public static readonly WebPreset MuzzlePlume = new WebPreset(1, 1.6f, 2.8f, 0.25f, 0.9f, 0.13f, 0.26f,
            0.09f, 12433584u, 5854286u, 0.55f, 1.4f, 0.62f, 0f, 3.8f, 0f, 0.1f, 1.3f, 0.42f);
        public static readonly WebPreset PlasmaCough = new WebPreset(6, 0.6f, 1.1f, 1.2f, 2.6f, 0.18f, 0.3f,
            0.06f, 13288920u, 6249070u, 0.28f, 3.2f, 0.35f, 0f, 3f, 0f, 0.04f, 1.2f, 0.55f);
        public static readonly WebPreset PlasmaWisp = new WebPreset(1, 1f, 1.5f, 0.12f, 0.35f, 0.14f, 0.24f,
            0.04f, 12499659u, 6446706u, 0.4f, 1.2f, 0.55f, 0f, 3f, 0f, 0.12f, 1.3f, 0.42f);
        public static readonly WebPreset MachineSmoke = new WebPreset(1, 1.5f, 2.3f, 0.08f, 0.25f, 0.085f, 0.15f,
            0.06f, 6906975u, 2959654u, 0.22f, 0.6f, 0.35f, 0f, 3.31f, 0f, 0.12f, 0.35f, 0.55f);
        public static readonly WebPreset MachineVapour = new WebPreset(1, 1.1f, 1.7f, 0.08f, 0.18f, 0.065f, 0.117f,
            0.045f, 14279909u, 11452353u, 0.16f, 0.6f, 0.5f, 0f, 2.85f, 0f, 0.12f, 0.35f, 0.4f);
        public static readonly WebPreset VentSteam = new WebPreset(1, 2.6f, 3.6f, 0.3f, 0.55f, 0.38f, 0.56f,
            0.45f, 15134448u, 12043977u, 0.24f, 0.6f, 0.5f, 0f, 3.2f, 0f, 0.18f, 0.45f, 0.3f);
    }
}
