/*
 * Builds two non-interactive elements in the parent, a screen outline and a text banner, both
 * styled from the debug tools sheet and hidden on creation; Bind shows or hides them together.
 */
using Perimeter.Client.Game;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The sandbox outline and banner, shown to everyone while sandbox mode is on.
    /// </summary>
    public sealed class SandboxBannerView
    {
        public const string StyleSheet = "DebugTools";

        public readonly VisualElement Outline;
        public readonly VisualElement Banner;

        public SandboxBannerView(VisualElement parent)
        {
            Outline = HudTree.Box(parent, "sandbox-outline", PickingMode.Ignore);
            Outline.name = "sandbox-outline";
            HudPanelStyles.Apply(Outline, StyleSheet);

            // Added to the parent rather than inside the outline, so each element is placed by its
            // own style.
            Banner = HudTree.Box(parent, "sandbox-banner", PickingMode.Ignore);
            Banner.name = "sandbox-banner";
            HudPanelStyles.Apply(Banner, StyleSheet);

            HudTree.Label(Banner, HudTone.Text, "sandbox-banner-title").Set("SANDBOX MODE");
            HudTree.Label(Banner, HudTone.Text, "sandbox-banner-detail").Set(
                "Waves stopped, resources unlimited, build range unrestricted. On for everyone in this room.");

            // Starts hidden until the owner binds the sandbox state.
            Bind(false);
        }

        public void Bind(bool active)
        {
            HudText.SetDisplay(Outline, active);
            HudText.SetDisplay(Banner, active);
        }
    }
}
