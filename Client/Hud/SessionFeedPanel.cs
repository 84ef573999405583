using Perimeter.Client.Input;
using UnityEngine;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// The HUD's one read of the live session: runs the feed into HudSession.View every frame, so
    /// every panel bound to it sees one coherent read. Ordered before the other panels.
    internal sealed class SessionFeedPanel : IHudPanel
    {
        /// <summary>
        /// Below the status line's 100, so this frame's view is fed before the panels read it.
        /// </summary>
        public const int Order = -1000;

        SessionFeed feed;
        IHudClock clock;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("session-feed", Order, () => new SessionFeedPanel());

        public void Mount(HudContext context)
        {
            clock = context.Clock;
            feed = new SessionFeed(HudSession.View);
        }

        public void Frame(float deltaSeconds)
        {
            var session = GameSession.Current;
            // Called every frame, but Poll throttles itself to 200 ms; a null session passes a
            // null state and clears the view.
            feed.Poll(session?.State, session != null && session.Reconnecting, clock.NowMs);
        }
    }
}
