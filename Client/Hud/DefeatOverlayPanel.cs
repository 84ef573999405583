/*
 * Registers the end-of-match HUD panel, whose view sends its return button to the session end
 * request. Each frame it reads the wave slice and records the clock time when a match result first
 * appears, resetting that time to -1 while there is none. It then asks DefeatRules.Ready whether
 * the delay has passed and binds a result model to the view, including whether the local player
 * holds a role.
 */
using Perimeter.Client.Game;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The end-of-match report covering the screen when the game ends, for victory
    /// and defeat both. It appears once <see cref="DefeatRules.Ready"/> allows it.
    /// </summary>
    internal sealed class DefeatOverlayPanel : IHudPanel
    {
        public const int Order = 1000;
        private HudContext ctx;
        private DefeatOverlayView view;
        private double resultSeenMs = -1;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() =>
            HudPanels.Register("defeat-overlay", Order, () => new DefeatOverlayPanel());

        public void Mount(HudContext context)
        {
            ctx = context;
            view = new DefeatOverlayView(context.Root, () => ctx.Commands?.RequestEndSession());
        }

        public void Frame(float deltaSeconds)
        {
            WaveSlice w = ctx.Store.Wave.Value;
            MatchInfo m = w.Match;
            double now = ctx.Clock.NowMs;
            // resultSeenMs drives the victory delay: a victory shows 1200 ms after the first frame
            // that had a result.
            bool visible = m.HasResult;
            if (!visible)
                resultSeenMs = -1;
            else if (resultSeenMs < 0) resultSeenMs = now;

            MatchResultInfo r = m.Result;
            bool show = visible && DefeatRules.Ready(r.Outcome, w.DefeatedAtMs, resultSeenMs, now);
            view.Bind(new MatchResultModel
            {
                Show = show,
                Victory = r.Outcome == "victory",
                Tick = r.Tick,
                WavesCleared = r.WavesCleared,
                WaveReached = r.WaveReached,
                HqHp = r.HqHp,
                Seed = r.Seed,
                Faction = r.Faction,
                Participant = ctx.Store.Local.Value.Role != (int)Perimeter.Sim.Role.Unassigned,
            });
        }
    }
}
