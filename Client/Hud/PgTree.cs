/*
 * Wraps the HudTree box and label builders so class lists can be written joined by dots, which are
 * turned into spaces before being passed on.
 */
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // Tree construction that takes dot-separated class lists.
    internal static class PgTree
    {
        public static VisualElement Box(VisualElement parent, string classes,
                                        PickingMode picking = PickingMode.Ignore)
        {
            // For example, "refit-group.first" becomes "refit-group first".
            return HudTree.Box(parent, classes.Replace('.', ' '), picking);
        }

        public static HudLabel Label(VisualElement parent, HudTone tone, string classes)
        {
            return HudTree.Label(parent, tone, classes.Replace('.', ' '));
        }
    }
}
