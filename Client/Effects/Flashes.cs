/*
 * Defines the light recipes for bursts, glows and muzzles as FlashSpec values for FlashLights.
 * Flash fades a spec over Life using the Falloff exponent, while Hold uses only the colour, radius
 * and peak intensity.
 */
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>A burst light: color, web intensity, radius, life (s) and falloff.</summary>
public readonly struct FlashSpec
{
    public readonly Color Color;
    public readonly float Intensity; // candela: web intensity / pi for a point light
    public readonly float Radius;
    /// <summary>
    /// Seconds a timed flash lasts. An entry with a Life of 0, if passed to Flash, goes dark at the
    /// next FlashLights.Update.
    /// </summary>
    public readonly float Life;
    /// <summary>
    /// Exponent on the remaining fraction of Life. A value of 1 fades linearly; values above 1 drop
    /// most of the light early.
    /// </summary>
    public readonly float Falloff;

    public FlashSpec(uint rgb, float webIntensity, float radius, float life, float falloff)
    {
        // Channels come straight from the 0xRRGGBB bytes as 0–1 values, with no gamma-to-linear
        // step.
        Color = new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f, (rgb & 0xFF) / 255f);
        // Example: Blast's 90 becomes 90 / π ≈ 28.6 candela.
        Intensity = webIntensity / Mathf.PI;
        Radius = radius;
        Life = life;
        Falloff = falloff;
    }
}

/// <summary>The burst flashes attached to the effects. Intensities are in candela because the light is a point
/// light.</summary>
public static class Flashes
{
    /// <summary>
    /// Arguments are colour, web intensity, radius, life in seconds and falloff. The four blast
    /// entries that follow share colour and falloff, and intensity, radius and life rise from
    /// RocketBlast to SiegeBlast.
    /// </summary>
    public static readonly FlashSpec Blast = new FlashSpec(0xFFB14A, 90f, 7f, 0.14f, 2.2f);
    public static readonly FlashSpec RocketBlast = new FlashSpec(0xFFB14A, 60f, 3.5f, 0.10f, 2.2f);
    public static readonly FlashSpec LargeBlast = new FlashSpec(0xFFB14A, 140f, 11f, 0.26f, 2.2f);
    public static readonly FlashSpec SiegeBlast = new FlashSpec(0xFFB14A, 200f, 13f, 0.34f, 2.2f);
    public static readonly FlashSpec Nuke = new FlashSpec(0xFFFFFF, 260f, 14f, 0.18f, 2.6f);
    public static readonly FlashSpec GigaFlash = new FlashSpec(0xFFFFFF, 420f, 20f, 0.14f, 3f);
    /// <summary>
    /// Falloff 1 and a 1.6 s life give a slow linear fade, unlike the sharp, short GigaFlash above
    /// it.
    /// </summary>
    public static readonly FlashSpec GigaGlow = new FlashSpec(0xFF8A2A, 170f, 16f, 1.6f, 1f);
    public static readonly FlashSpec Death = new FlashSpec(0xFFFFFF, 14f, 3f, 0.11f, 1.6f);
    public static readonly FlashSpec Hit = new FlashSpec(0xFFFFFF, 5f, 1.8f, 0.06f, 1f);
    /// <summary>
    /// The entries here with life 0 do not fade on their own and fit Hold, where Life is ignored.
    /// </summary>
    public static readonly FlashSpec ArcGlow = new FlashSpec(0x8FD8FF, 12f, 3.2f, 0f, 1.2f);
    public static readonly FlashSpec PlasmaGlow = new FlashSpec(0xE05CFF, 8f, 2.2f, 0f, 1.2f);
    public static readonly FlashSpec PlasmaBlast = new FlashSpec(0xE05CFF, 95f, 7f, 0.14f, 2.2f);
    public static readonly FlashSpec PlasmaMuzzleT1 = new FlashSpec(0xE05CFF, 5f, 0.9f, 0.07f, 1.6f);
    public static readonly FlashSpec PlasmaMuzzleT2 = new FlashSpec(0xE05CFF, 6f, 1.0f, 0.07f, 1.6f);
    public static readonly FlashSpec PlasmaMuzzleT3 = new FlashSpec(0xE05CFF, 8f, 1.1f, 0.08f, 1.6f);
    public static readonly FlashSpec MissileGlow = new FlashSpec(0xFFA552, 7f, 2.2f, 0f, 1.2f);
    public static readonly FlashSpec ElectricBlast = new FlashSpec(0x9FE0FF, 95f, 7f, 0.11f, 2.2f);
    public static readonly FlashSpec BeamMuzzle = new FlashSpec(0x8FF0FF, 3f, 2f, 0f, 1f);
    public static readonly FlashSpec BeamMelt = new FlashSpec(0x8FF0FF, 6f, 2.6f, 0f, 1f);
    public static readonly FlashSpec MissileLaunch = new FlashSpec(0xFFB14A, 10f, 1.6f, 0.08f, 1.5f);
}
