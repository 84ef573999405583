using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// The match-result overlay at every state it paints: defeat, victory, the spectator footer,
    /// and the same card closed for inspection. The fade is skipped so each state paints at once.
    /// </summary>
    internal sealed class MatchResultFixture : GalleryFixture
    {
        public override string Name { get { return "session-match-result"; } }

        public override string[] States { get { return new[] { "defeat", "victory", "spectator", "inspect" }; } }

        private DefeatOverlayView view;

        public override void Build(GalleryStage stage, string state)
        {
            view = new DefeatOverlayView(stage.Root, null);
            // With the fade skipped, each state paints fully on its first frame.
            view.SkipFade = true;

            bool victory = state == "victory";
            // Victory and defeat differ in waves cleared, wave reached and HQ hp, which is 0.0 on
            // defeat. Participant is false only in "spectator", so "inspect" closes a
            // participant's defeat card.
            MatchResultModel result = new MatchResultModel
            {
                Show = true,
                Victory = victory,
                Tick = 19875,
                WavesCleared = victory ? 16 : 11,
                WaveReached = victory ? 16 : 12,
                HqHp = victory ? 1840.2 : 0.0,
                Seed = 1873441029.0,
                Faction = "foundry",
                Participant = state != "spectator",
            };
            view.Bind(ref result);
            if (state == "inspect")
                view.SetClosed(true);
        }
    }
}
