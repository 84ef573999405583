using System;
using Perimeter.Client.Input;
using UnityEngine;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// Drives the status line: rebinds it when the UI state, status or selection changes, samples
    /// frame rate every frame, pings the room once a second for latency, and feeds the server's
    /// statistics reports into the detailed read.
    internal sealed class StatusLinePanel : IHudPanel
    {
        public const int Order = 100;
        HudContext ctx;
        StatusLineView view;
        Action<int> onPong;               // one delegate for the panel's lifetime, not per call
        GameSession probed;
        double nextProbeMs;
        readonly FrameMeter frames = new FrameMeter();
        readonly LatencyMeter latency = new LatencyMeter();
        readonly ServerStatsMeter serverStats = new ServerStatsMeter();
        double zoom = 1.0;
        /// <summary>
        /// -1 differs from any non-negative version, forcing the first bind.
        /// </summary>
        int drawnUi = -1, drawnStatus = -1, drawnSelection = -1;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() => HudPanels.Register("status-line", Order, () => new StatusLinePanel());

        public void Mount(HudContext context)
        {
            ctx = context;
            view = new StatusLineView(context.Root);
            onPong = ms => latency.Sample(ms);
        }

        public void Frame(float deltaSeconds)
        {
            // Unscaled time, so pausing or a time scale does not change the fps read.
            frames.Sample(UnityEngine.Time.unscaledDeltaTime);
            Probe();        // the panel owns its liveness; there is no second caller to forget
            var store = ctx.Store;
            // Rebinds only when a version moved; fps, latency and zoom go through their own cached
            // setters every frame.
            if (ctx.Ui.Version != drawnUi || store.Status.Version != drawnStatus || store.Selection.Version != drawnSelection)
            {
                drawnUi = ctx.Ui.Version; drawnStatus = store.Status.Version; drawnSelection = store.Selection.Version;
                var status = store.Status.Value;
                var sel = store.Selection.Value;
                string selection = ctx.Ui.StatusDetail == StatusDetail.Detailed
                    ? Copy.StatusSelection(sel, SessionLabels.Type.Invoke(sel.Type)) : "";
                view.Bind(ctx.Ui.StatusDetail, status.Connection, status.EntityCount, selection, status.LastReject);
            }
            view.Frame(frames.Fps, latency.Ms);

            // Every server statistics report received since the last frame.
            var reports = GameEvents.ServerStats;
            // Reports are taken in every mode, so switching to Detailed shows current statistics.
            for (int i = 0; i < reports.Count; i++) serverStats.Receive(reports[i], ctx.Clock.NowMs);
            if (ctx.Ui.StatusDetail == StatusDetail.Detailed)
            {
                var rig = CameraRig.Active;
                zoom = ZoomMeter.Ratio(rig != null ? rig.ViewHeight : 0f, zoom);
                view.FrameZoom(zoom);
                // The server line is set only when Refresh reports new text.
                if (serverStats.Refresh(ctx.Clock.NowMs))
                    view.Server.Set(serverStats.Text);
            }
        }

        void Probe()
        {
            var session = GameSession.Current;
            // A new session object, or going to none, resets both meters.
            if (!ReferenceEquals(session, probed))
            {
                probed = session;
                latency.Reset();
                serverStats.Reset();                  // another session's report is not this one's
                view.Server.Set(serverStats.Text);    // a new session blanks the line, not freezes it
                // Zero is already past, so the next check below pings at once.
                nextProbeMs = 0;                      // a new session is measurable at once
            }
            var room = session?.Room;
            if (room == null || !session.Connected) return;     // no room, no wire to measure -- never a zero
            double now = ctx.Clock.NowMs;
            if (now < nextProbeMs) return;
            // At most one ping per second, measured from this ping.
            nextProbeMs = now + 1000;
            room.Ping(onPong);
        }
    }
}
