using UnityEngine;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// The prerendered loops are not how these sounds work. Two voices can be firing in one view
    /// at the same instant; intensities have to expose both; a tick after the fire ends has to let
    /// go of the voice — so the sound is computed on the audio thread, from state the main thread
    /// writes as spans change rather than once per match.
    /// </summary>
    public sealed class LoopDef
    {
        public readonly string Id;
        public readonly float Gain;
        public readonly float BaseHz;
        public readonly float Hiss;
        public LoopDef(string id, float gain, float baseHz, float hiss) { Id = id; Gain = gain; BaseHz = baseHz; Hiss = hiss; }
    }

    public static class AudioLoops
    {
        public const int TurretBeam = 0;
        public const int WorkBeam = 1;
        public const int Count = 2;
        /// <summary>
        /// Indexed by the constants above; Count must equal the array length, since AudioEngine
        /// sizes and walks its loops by Count.
        /// </summary>
        public static readonly LoopDef[] Defs =
        {
            new LoopDef("loop.beam.turret", 0.14f, 110f, 0.16f),
            new LoopDef("loop.beam.work", 0.07f, 196f, 0.14f),
        };
    }

    /// <summary>
    /// Loop spans accumulate over a tick and later spans must lift an already-accumulated voice,
    /// so the bed collects contributions and resolves once the field is complete.
    /// </summary>
    public sealed class LoopBed
    {
        /// <summary>Cap on the accumulated level, in units of the loudest contribution.</summary>
        public const float MaxStack = 1.6f;

        private float _sum;
        private float _loudest;
        private float _weighted;

        public void Clear()
        {
            _sum = 0f;
            _loudest = 0f;
            _weighted = 0f;
        }

        /// <summary>One span, already attenuated to the listener. No-op at full distance.</summary>
        public void Add(float attenuation, float strength)
        {
            // Zero or negative attenuation leaves all three sums untouched; strength is clamped to
            // 0..1 before weighting.
            if (attenuation <= 0f) return;
            _sum += attenuation;
            _weighted += attenuation * Mathf.Clamp01(strength);
            if (attenuation > _loudest) _loudest = attenuation;
        }

        /// <summary>
        /// The final gain and the attenuation-weighted intensity. Climbs with stacking rather than
        /// staying at the loudest span's own level, and caps the climb.
        /// </summary>
        public LoopLevel Resolve(float rowGain)
        {
            // A positive sum means a positive loudest, so the ratio below cannot divide by zero.
            if (_sum <= 0f) return default;
            // Three spans at 0.5 give sqrt(1.5 / 0.5) ≈ 1.73, capped at 1.6, so the turret beam
            // resolves to 0.14 × 0.5 × 1.6 = 0.112. Intensity is the attenuation-weighted mean
            // strength.
            float stack = Mathf.Min(MaxStack, Mathf.Sqrt(_sum / _loudest));
            return new LoopLevel { Gain = rowGain * _loudest * stack, Intensity = _weighted / _sum };
        }
    }

    public struct LoopLevel
    {
        public float Gain;
        public float Intensity;
    }
}
