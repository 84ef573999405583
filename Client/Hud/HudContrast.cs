/*
 * Computes WCAG-style contrast between colours: each sRGB channel is linearised, the channels are
 * weighted into relative luminance, and two luminances give a ratio that MinimumText can be
 * checked against. For channels in 0 to 1 the ratio runs from 1 to 21. BlendedLuminance first
 * composites a translucent foreground over its background in linear light, and its result goes
 * straight into the float overload of Ratio. TryParseHex turns "#rgb" or "#rrggbb" text into
 * opaque colours for these checks.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    public static class HudContrast
    {
        // Small labels must clear 4.5:1 or they fail WCAG AA.
        public const float MinimumText = 4.5f;

        // WCAG uses the gamma-compressed channel; relative luminance is taken
        // on linear light.
        public static float ToLinear(float c)
        {
            // Below the 0.04045 knee the curve is a straight line, and above it an offset power
            // law applies; for example, 0.5 maps to about 0.214.
            return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);
        }

        public static float Luminance(Color srgb)
        {
            return (0.2126f * ToLinear(srgb.r)) + (0.7152f * ToLinear(srgb.g)) + (0.0722f * ToLinear(srgb.b));
        }

        public static float Ratio(float luminanceA, float luminanceB)
        {
            var lighter = Math.Max(luminanceA, luminanceB);
            var darker = Math.Min(luminanceA, luminanceB);
            // The 0.05 added to both sides keeps a black denominator above zero, so white on black
            // gives 1.05 / 0.05 = 21, and equal luminances give 1.
            return (lighter + 0.05f) / (darker + 0.05f);
        }

        public static float Ratio(Color a, Color b)
        {
            return Ratio(Luminance(a), Luminance(b));
        }

        // Colours carry alpha (overlays, scanline washes), so compositing must
        // happen on linear light before the contrast can be measured.
        public static float BlendedLuminance(Color fgSrgb, Color bgSrgb)
        {
            // Only the foreground alpha is used, clamped to 0 to 1, and the background is treated
            // as opaque.
            var a = Mathf.Clamp01(fgSrgb.a);
            var r = (ToLinear(fgSrgb.r) * a) + (ToLinear(bgSrgb.r) * (1f - a));
            var g = (ToLinear(fgSrgb.g) * a) + (ToLinear(bgSrgb.g) * (1f - a));
            var b = (ToLinear(fgSrgb.b) * a) + (ToLinear(bgSrgb.b) * (1f - a));
            return (0.2126f * r) + (0.7152f * g) + (0.0722f * b);
        }

        public static bool TryParseHex(string hex, out Color color)
        {
            color = Color.clear;
            if (string.IsNullOrEmpty(hex) || hex[0] != '#')
            {
                return false;
            }

            var body = hex.Substring(1);
            if (body.Length == 3)
            {
                // A short form is widened digit by digit, so "#abc" becomes "aabbcc".
                body = new string(new[] { body[0], body[0], body[1], body[1], body[2], body[2] });
            }

            if (body.Length != 6 || !int.TryParse(body, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
            {
                return false;
            }

            // "#ff8000" gives r = 1, g ≈ 0.502, b = 0. Alpha is always 1, because a body must be
            // exactly 6 digits.
            color = new Color(((rgb >> 16) & 0xff) / 255f, ((rgb >> 8) & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);
            return true;
        }
    }
}
