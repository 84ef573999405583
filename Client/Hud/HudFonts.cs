/*
 * Adds operating-system UI fonts to a UI Toolkit panel's text settings as fallback font assets.
 * InstallOsFallbacks picks the macOS family list on an OSX editor or player and the Windows list
 * on every other platform, then creates a font asset for each family. Each asset that loads is
 * appended to the fallback list, which is created first if it is null. The static installed flag
 * makes only the first call with usable settings do any work. Loaded records the names of the
 * families that were added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // The bundled mono font ships no CJK glyphs, so text falls back to the
    // platform UI fonts, which do.
    public static class HudFonts
    {
        private static readonly string[] Windows = { "Segoe UI", "Microsoft YaHei", "Yu Gothic UI", "Malgun Gothic" };
        private static readonly string[] MacOs = { "Helvetica Neue", "PingFang SC", "Hiragino Sans", "Apple SD Gothic Neo" };

        private static bool installed;
        public static readonly List<string> Loaded = new List<string>();

        public static void InstallOsFallbacks(PanelSettings settings)
        {
            if (installed || settings == null || settings.textSettings == null)
            {
                return;
            }
            // The flag is set before anything loads, so a call whose families all fail is never
            // retried.
            installed = true;

            var families = Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer
                ? MacOs
                : Windows;
            var fallbacks = settings.textSettings.fallbackFontAssets;
            if (fallbacks == null)
            {
                fallbacks = new List<FontAsset>();
                settings.textSettings.fallbackFontAssets = fallbacks;
            }

            foreach (var family in families)
            {
                FontAsset font = null;
                try
                {
                    font = FontAsset.CreateFontAsset(family, "Regular", 90);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[hud] fallback font " + family + " failed: " + ex.Message);
                }
                // A family that throws or returns null is skipped, and the others are still
                // appended in list order.
                if (font == null)
                {
                    continue;
                }
                font.name = family;
                fallbacks.Add(font);
                Loaded.Add(family);
            }
        }
    }
}
