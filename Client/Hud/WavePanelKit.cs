using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Shared mounting helpers for the wave HUD panels (their stylesheets carry the
    /// geometry; these only assemble element trees).</summary>
    internal static class WavePanelKit
    {
        /// <summary>
        /// Keyed by resource name. A missing sheet is cached as null, so it logs once and is not
        /// reloaded until the next ResetForPlay.
        /// </summary>
        static readonly Dictionary<string, StyleSheet> Sheets = new Dictionary<string, StyleSheet>();
        static readonly Dictionary<int, VectorImage> Emblems = new Dictionary<int, VectorImage>();
        static readonly char[] ClassSeparators = { ',', ' ' };

        /// <summary>Load a panel's stylesheet (<c>Resources/HudPanels/{name}.uss</c>) once and
        /// attach it — class selectors apply only from an ancestor that holds the sheet, so each
        /// panel attaches its own.</summary>
        /// <remarks>The attach checks <c>styleSheets.Contains</c> itself, so attaching twice is
        /// harmless.</remarks>
        public static void Style(VisualElement element, string name)
        {
            if (!Sheets.TryGetValue(name, out StyleSheet sheet))
            {
                sheet = Resources.Load<StyleSheet>("HudPanels/" + name);
                if (sheet == null) Debug.LogError($"[hud] missing stylesheet Resources/HudPanels/{name}.uss");
                Sheets[name] = sheet;
            }
            if (sheet != null && !element.styleSheets.Contains(sheet))
                element.styleSheets.Add(sheet);
        }

        /// <summary>The faction's emblem artwork (<c>Resources/HudPanels/Factions</c>), loaded
        /// once: the Weave for faction 0, the Foundry for faction 1; any other value reads
        /// empty.</summary>
        public static VectorImage Emblem(int faction)
        {
            // Other faction values return null without touching the cache.
            if (faction != 0 && faction != 1) return null;
            if (!Emblems.TryGetValue(faction, out VectorImage image))
            {
                image = Resources.Load<VectorImage>(faction == 0 ? "HudPanels/Factions/weave"
                                                                 : "HudPanels/Factions/foundry");
                // A failed load caches null, so it is not retried until ResetForPlay.
                Emblems[faction] = image;
            }
            return image;
        }

        /// <summary>A plain box, classes split on spaces and commas alike so one string can carry
        /// both separators.</summary>
        /// <param name="picking">The box's picking mode, ignored by default.</param>
        public static VisualElement Box(VisualElement parent, string classes,
            PickingMode picking = PickingMode.Ignore)
        {
            var e = new VisualElement { pickingMode = picking };
            Classes(e, classes);
            // A null parent leaves the element detached for the caller to place.
            parent?.Add(e);
            return e;
        }

        /// <summary>A themed label at its base font and mapped contrast role.</summary>
        public static HudLabel Text(VisualElement parent, HudTone tone, string classes)
        {
            var label = new HudLabel(tone) { displayTooltipWhenElided = false };
            Classes(label, classes);
            parent?.Add(label);
            return label;
        }

        /// <summary>A <see cref="HudGradient"/> fill, sized by its classes or an inline style;
        /// <see cref="Classes"/>' split convention applies.</summary>
        public static HudGradient Fill(VisualElement parent, string classes)
        {
            var fill = new HudGradient();
            Classes(fill, classes);
            // First child, so it stacks behind its siblings.
            parent.Insert(0, fill);
            return fill;
        }

        /// <summary>Add space-separated class names (commas too — see <see cref="ClassSeparators"/>).</summary>
        public static void Classes(VisualElement e, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            // RemoveEmptyEntries drops the gaps, so "a, b" yields "a" and "b".
            foreach (var c in classes.Split(ClassSeparators, StringSplitOptions.RemoveEmptyEntries))
                if (c.Length > 0) e.AddToClassList(c);
        }

        /// <summary>Clears the stylesheet and emblem caches on entering play mode, so no unloaded
        /// asset is handed back; they are re-resolved on next use.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            // Static dictionaries can outlive a play session when the domain is not reloaded, so
            // both are emptied here.
            Sheets.Clear();
            Emblems.Clear();
        }
    }
}
