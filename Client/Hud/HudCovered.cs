using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Marks an element as covered by an overlay through one class, so its styles can react.
    public static class HudCovered
    {
        public const string Class = "hud-decor";

        public static void Set(VisualElement element, bool covered)
        {
            // A null element is a no-op, so callers with nothing to cover can pass null.
            if (element != null) HudText.SetClass(element, Class, covered);
        }
    }
}
