/*
 * Loads named stylesheets from the HudPanels Resources folder once each and attaches each to an
 * element at most once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Loads each overlay's USS once and attaches it to its root.
    public static class HudPanelStyles
    {
        const string Folder = "HudPanels/";
        static readonly Dictionary<string, StyleSheet> Cache = new Dictionary<string, StyleSheet>();

        public static StyleSheet Load(string name)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            var s = Resources.Load<StyleSheet>(Folder + name);
            if (s == null) Debug.LogError($"[hud] missing stylesheet Resources/{Folder}{name}.uss");
            // A missing sheet is cached as null as well, so its error logs once per name and later
            // calls return null without loading again.
            Cache[name] = s;
            return s;
        }

        public static void Apply(VisualElement element, string name)
        {
            var s = Load(name);
            if (s != null && !element.styleSheets.Contains(s)) element.styleSheets.Add(s);
        }

        /// <summary>
        /// Clearing at subsystem registration drops sheets cached in an earlier Play session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay() => Cache.Clear();
    }
}
