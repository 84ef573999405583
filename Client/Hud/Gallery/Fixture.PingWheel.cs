using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// The ping wheel open at its centre, aimed at a kind, and aimed at another kind at 1.5× UI scale.
    /// </summary>
    internal sealed class PingWheelFixture : GalleryFixture
    {
        public override string Name { get { return "session-ping-wheel"; } }
        public override string[] States { get { return new[] { "open", "danger", "scale-150" }; } }
        public override bool Translucent { get { return true; } }

        public override float UiScale(string state)
        {
            return state == "scale-150" ? 1.5f : 1f;
        }

        public override void Build(GalleryStage stage, string state)
        {
            PingWheelView wheel = PingWheelView.FromCatalog(stage.Root);
            // The centre of a 1920×1080 surface is divided by the HUD scale to give root
            // coordinates. For example, if For returns 1.5, the centre becomes (640, 360).
            float scale = HudScale.For(1920f, 1080f, UiScale(state));
            Vector2 centre = new Vector2(960f, 540f) / scale;

            // The aim offset is scaled the same way, so the wheel is aimed the same screen
            // distance from the centre at both scales.
            Vector2 aim = state == "open" ? centre : centre + new Vector2(60f, -10f) / scale;
            // "open" aims at the centre with kind -1. "danger" passes 1 and "scale-150" passes 2.
            wheel.Show(centre, aim, state == "open" ? -1 : state == "danger" ? 1 : 2, 1f / scale);
        }
    }
}
