/*
 * Provides pure helpers for select-all-of-type: a double-click test on two SelectClick records,
 * and a filter that collects the ids of one owner's units of a given type that are visible on
 * screen.
 */
namespace Perimeter.Client.Game
{
    using System.Collections.Generic;
    using UnityEngine;

    /// Double-click detection and the on-screen filter behind select-all-of-type.
    public static class TypeSelectRules
    {
        public const double DoubleClickWindowMs = 350d;
        public const float DoubleClickSlopPx = 6f;

        public static bool IsDoubleClick(bool hasPrevious, in SelectClick previous, in SelectClick current, float pixelScale = 1f)
        {
            if (!hasPrevious || previous.EntityId != current.EntityId) return false;

            double elapsed = current.TimeMs - previous.TimeMs;
            // Rejects a negative elapsed time. The window is inclusive, so 350 ms counts.
            if (elapsed < 0d || elapsed > DoubleClickWindowMs) return false;

            // A non-positive scale falls back to 1. At scale 2 the allowed slop is 12 px on each
            // axis separately, not as a distance.
            float slop = DoubleClickSlopPx * (pixelScale > 0f ? pixelScale : 1f);
            return Mathf.Abs(current.X - previous.X) <= slop && Mathf.Abs(current.Y - previous.Y) <= slop;
        }

        public static void UnitsOfTypeOnScreen(IReadOnlyList<ScreenUnit> units, int type, string owner, float width, float height, List<int> into)
        {
            for (int i = 0; i < units.Count; i++)
            {
                ScreenUnit unit = units[i];
                if (unit.Type != type || unit.Owner != owner || unit.BehindCamera) continue;
                // The screen bounds are inclusive, and into is appended to, not cleared.
                if (unit.ScreenX < 0f || unit.ScreenX > width || unit.ScreenY < 0f || unit.ScreenY > height) continue;
                into.Add(unit.Id);
            }
        }
    }
}
