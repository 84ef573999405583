using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Retained-motion setters: a geometry style value is written
    /// only when it moved by at least a threshold since the last write,
    /// tracked through a caller-held <c>last</c> value (NaN forces the
    /// first write).</summary>
    public static class HudMotion
    {
        /// <summary>Smallest change of <c>left</c> that gets written,
        /// logical px.</summary>
        public const float Step = 0.25f;

        public static void SetLeft(VisualElement element, float x, ref float last)
        {
            // The threshold compares against the last written value, not the last requested one.
            // With last 10, x 10.2 is skipped and 10.3 is written.
            if (!float.IsNaN(last) && Math.Abs(x - last) < Step) return;
            last = x;
            element.style.left = x;
        }

        public static void SetWidthPercent(VisualElement element, float percent, ref float last)
        {
            // The threshold here is 0.1 percentage point, not Step.
            if (!float.IsNaN(last) && Math.Abs(percent - last) < 0.1f) return;
            last = percent;
            element.style.width = Length.Percent(percent);
        }
    }
}
