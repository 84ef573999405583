using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The two currency marks, mass and energy, as icon elements.
    /// </summary>
    public static class HudMarks
    {
        public const string MarkClass = "hud-mark";
        public const string MassClass = "hud-mark-mass";
        public const string EnergyClass = "hud-mark-energy";

        private static StyleSheet styles;

        /// <summary>
        /// Loaded from Resources on first use.
        /// </summary>
        public static StyleSheet Styles =>
            styles != null ? styles : styles = Resources.Load<StyleSheet>("HudMarks");

        /// <summary>
        /// Add to any root that uses the .hud-mark* classes.
        /// </summary>
        public static void Use(VisualElement root)
        {
            StyleSheet sheet = Styles;
            // Without the sheet nothing is added, and the mark classes have no rules.
            if (sheet == null) return;
            // The Contains check stops a second call on the same root from adding the sheet twice.
            if (root.styleSheets.Contains(sheet)) return;
            root.styleSheets.Add(sheet);
        }

        /// <summary>
        /// The mass icon.
        /// </summary>
        public static VisualElement Mass(string sizeClass)
            => Make("mass", MassClass, sizeClass);

        /// <summary>
        /// The energy icon.
        /// </summary>
        public static VisualElement Energy(string sizeClass)
            => Make("energy", EnergyClass, sizeClass);

        /// <summary>
        /// Applies the named HUD icon to an existing element.
        /// </summary>
        public static void Apply(VisualElement element, string hudIcon)
        {
            Icons.ApplyIcon(element, Icons.Hud(hudIcon));
        }

        private static VisualElement Make(string hudIcon, string tintClass, string sizeClass)
        {
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList(MarkClass);
            icon.AddToClassList(tintClass);
            // A null or empty sizeClass adds no size class.
            if (!string.IsNullOrEmpty(sizeClass)) icon.AddToClassList(sizeClass);
            Apply(icon, hudIcon);
            return icon;
        }
    }
}
