using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The gains the baked particle materials are built at
    /// (Presets.cs Burst*Gain); none folds on emission any more (they rode the
    /// cache on the shared blend programs, which the sprite engine does not
    /// have).
    /// </summary>
    public sealed class EffectPresets : ScriptableObject
    {
        static EffectPresets active;

        public static EffectPresets Active
        {
            get
            {
                // The loaded asset is cached, so Resources.Load runs once. Unity's null test
                // reloads if the cached object was destroyed.
                if (active != null) return active;
                active = Resources.Load<EffectPresets>("PerimeterEffects/EffectPresets");
                // With no asset at that path a fresh instance is used, carrying the default gains
                // below.
                if (active == null) active = CreateInstance<EffectPresets>();
                return active;
            }
        }

        /// <summary>Light gain on the unlit burst particles.</summary>
        [Tooltip("Light gain on the unlit burst particles.")]
        public float burstParticleGain = 1f;

        /// <summary>Light gain on the additive ground decals: flashes and shock rings.</summary>
        [Tooltip("Light gain on the additive ground decals: flashes and shock rings.")]
        public float burstDecalGain = 0.6f;

        /// <summary>Light gain on the oriented quads: muzzle tongues.</summary>
        [Tooltip("Light gain on the oriented quads: muzzle tongues.")]
        public float burstQuadGain = 0.8f;
    }
}
