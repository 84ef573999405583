using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Shared helpers for the effects: materials from Resources, a cheap random source and colour packing.</summary>
public static class Fx
{
    /// <summary>One shared instance of a dense-effects material: instancing on so a batch draws as one call, named so it
    /// reads in the debugger.</summary>
    public static Material LoadMaterial(string asset, string name)
    {
        // A missing asset is logged and gives null, so callers get no material and must cope with
        // that.
        Material source = Resources.Load<Material>("PerimeterEffects/" + asset);
        if (source == null)
        {
            Debug.LogError("[effects] missing material Resources/PerimeterEffects/" + asset);
            return null;
        }

        // A copy is made so that renaming it and turning on instancing leave the loaded asset
        // untouched.
        Material material = new Material(source);
        material.name = name;
        material.enableInstancing = true;
        return material;
    }

    // xorshift32
    private static uint state = 0x9E3779B9;

    public static float Rand()
    {
        state ^= state << 13;
        state ^= state >> 17;
        state ^= state << 5;
        // The top 24 bits times 2^-24 fit a float exactly, so the result lies in [0, 1) and never
        // reaches 1.
        return (state >> 8) * (1f / 16777216f);
    }

    public static float Range(float min, float max) => min + (max - min) * Rand();

    /// <summary>Uniform on the sphere.</summary>
    public static Vector3 OnSphere()
    {
        // A uniform z with a uniform heading spreads points evenly over the sphere's area, not
        // bunched at the poles.
        float z = Rand() * 2f - 1f;
        float a = Rand() * Mathf.PI * 2f;
        float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
        return new Vector3(r * Mathf.Cos(a), z, r * Mathf.Sin(a));
    }

    /// <summary>A unit direction with y uniform in [minY, 1) and a random heading, for smoke and fire that rise.</summary>
    public static Vector3 UpCone(float minY)
    {
        // For the same reason, a uniform y spreads directions evenly over the cap above minY.
        float y = Range(minY, 1f);
        float a = Rand() * Mathf.PI * 2f;
        float r = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
        return new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
    }

    /// <summary>Packs an sRGB colour, linearised, and an alpha (opaque when left out) into RGBA bytes.</summary>
    public static uint Pack(uint rgb, float alpha = 1f)
    {
        float r = Mathf.GammaToLinearSpace((rgb >> 16 & 0xFF) / 255f);
        float g = Mathf.GammaToLinearSpace((rgb >> 8 & 0xFF) / 255f);
        float b = Mathf.GammaToLinearSpace((rgb & 0xFF) / 255f);
        // R goes in the low byte and alpha in the top byte, so memory order is RGBA. For example,
        // alpha 0.5 rounds to 128.
        return (uint)(r * 255f + .5f) | ((uint)(g * 255f + .5f) << 8) | ((uint)(b * 255f + .5f) << 16)
             | ((uint)(Mathf.Clamp01(alpha) * 255f + .5f) << 24);
    }

    /// <summary>An sRGB colour from a packed 0xRRGGBB value.</summary>
    public static Color ToColor(uint rgb) => new Color((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f,
        (rgb & 0xFF) / 255f);
}
