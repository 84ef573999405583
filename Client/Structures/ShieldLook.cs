using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The shield surface's constants and one pure mapping. The shader only evaluates and
    /// clamps; every number the material is driven with is named here once.
    /// </summary>
    public static class ShieldLook
    {
        /// <summary>The shield hue, #5fc8ff.</summary>
        public const int ColorHex = 0x5fc8ff;
        /// <summary>Fresnel exponent of the rim.</summary>
        public const float RimPower = 2.6f;
        public const float RimGain = 1f;
        public const float BaseAlpha = 0.1f;
        /// <summary>Shell/field blend width in metres.</summary>
        public const float Blend = 2.4f;
        public const float HexScale = 9f;
        public const float HexScaleB = 1.7f;
        public const float HexSharpness = 0.72f;
        public const float HexGain = 0.55f;
        public const float ScrollA = 0.35f;
        public const float ScrollB = -0.22f;
        public const float BreathPeriodS = 3.2f;
        public const float BreathAmount = 0.16f;
        public const float ImpactSpeed = 7f;
        public const float ImpactLifeS = 0.65f;
        public const float ImpactWidth = 0.9f;
        public const float ImpactGain = 2.2f;
        /// <summary>Generator slots per upload.</summary>
        public const int GeneratorSlots = 32;
        public const int ImpactSlots = 12;
        /// <summary>Occluder spheres per dome pool.</summary>
        public const int OccluderSlots = 64;
        /// <summary>Damage at which the impact amplitude saturates.</summary>
        public const float SaturationDamage = 900f;
        /// <summary>Duration of the collapse flash in seconds.</summary>
        public const float FlashS = 0.12f;
        public const float RetractPerS = 2.5f;
        public const float GrowPerS = 1f;
        public const float SlotHysteresisTiles = 6f;
        public const float FocusResyncTiles = 2f;
        /// <summary>Hemisphere mesh resolution.</summary>
        public const int SegmentsAround = 40;
        public const int SegmentsUp = 20;

        /// <summary>Damage → impact amplitude: <c>clamp(sqrt(d/900), 0.15, 1)</c>.</summary>
        public static float ImpactStrength(double damage)
        {
            // Negative damage counts as 0. Example: 225 gives √0.25 = 0.5, 900 or more gives 1,
            // and 10 gives ≈ 0.105, raised to the 0.15 floor.
            float d = Mathf.Max(0f, (float)damage);
            return Mathf.Max(0.15f, Mathf.Min(1f, Mathf.Sqrt(d / SaturationDamage)));
        }

        /// <summary>The hue in LINEAR — what the shared surface constant carries.</summary>
        public static Color LinearColor => new Color(
            ((ColorHex >> 16) & 0xff) / 255f,
            ((ColorHex >> 8) & 0xff) / 255f,
            (ColorHex & 0xff) / 255f).linear;
    }
}
