/*
 * HUD panel that shows the supply review: it registers itself with the HUD, puts the toggle in a
 * topbar cluster and builds the view on Mount. Each frame it checks the wave slice's version; only
 * when it changes does it parse the supply text (if the text differs from the last one parsed),
 * feed the log while the report belongs to the current match, and refill the shared model. It then
 * binds the model and places the bubble every frame, leaving the view's version checks to skip
 * work. Locate handles clicks on log rows.
 */
using System;
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Report parsing, stable event log, and the two on-demand views.
    ///
    /// This panel never extrapolates: blocked machines stay blocked until the
    /// authoritative blocker becomes empty. A report is only shown while it
    /// belongs to the current match.
    /// </summary>
    internal sealed class SupplyReviewPanel : IHudPanel, ISupplyActions
    {
        public const int Order = 500;
        HudContext ctx; SupplyReviewView view; Func<bool> onEscape;
        TopbarCluster cluster;
        readonly Packed.SupplyReadinessView report = new Packed.SupplyReadinessView();
        readonly SupplyLog log = new SupplyLog();
        readonly SupplyReviewModel model = new SupplyReviewModel();
        /// <summary>
        /// Last raw report text read into report; when it is unchanged the text is not parsed
        /// again.
        /// </summary>
        string parsed;
        /// <summary>
        /// Starts at -1 so the first Frame refreshes unless the slice's version is also -1.
        /// </summary>
        int drawnWave = -1;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register() { HudPanels.Register("supply-review", Order,
            () => new SupplyReviewPanel()); }

        public void Mount(HudContext context)
        {
            ctx = context;
            cluster = new TopbarCluster(TopbarSlot.Supply, 0f);
            HudPanelStyles.Apply(cluster.Row, "SystemMenu");
            view = new SupplyReviewView(cluster.Row, context.Root, this);
            // Must be set before the first Bind, which reads the log's Version.
            model.Log = log;
            // The delegate is kept in a field so the same instance is the one handed to HudEscape.
            onEscape = view.Escape;
            HudEscape.Add(onEscape);
        }

        public void Frame(float deltaSeconds)
        {
            HudSlice<WaveSlice> slice = ctx.Store.Wave;
            // Refresh runs only on a new wave version; placement and Bind run every frame and do
            // little when nothing changed.
            if (slice.Version != drawnWave) { drawnWave = slice.Version; Refresh(slice.Value); }
            cluster.Place(ctx.Root);
            view.Bind(model);
            view.Place();
        }

        void Refresh(WaveSlice w)
        {
            string raw = w.Supply ?? "";
            // The reference check is a quick path; value equality then catches equal text in a new
            // string. The first call always parses, since parsed starts null and raw is never
            // null.
            if (!ReferenceEquals(raw, parsed) && raw != parsed) {
                parsed = raw;
                report.Read(raw);
            }
            MatchInfo match = w.Match;
            // When the report is absent or from another match, model.Data is null and the alert
            // count is 0, and the log is left untouched.
            bool sameMatch = report.Present && match.Known
                && report.MatchId == match.Id;
            if (sameMatch) log.Update(report);
            model.Data = sameMatch ? report : null;
            model.Alerts = sameMatch ? SupplyLog.Alerts(report) : 0;
            // Priority: victory, then final preparation, then wave 16 with its enemy and reveal
            // counts, otherwise no notice.
            bool victory = match.HasResult && match.Result.Outcome == "victory";
            model.FinalNotice = victory ? "Victory"
                : match.FinalPreparation
                ? "Final assault preparing · full intel available"
                : w.WaveNumber == 16
                ? Copy.SupplyFinalAssault(w.EnemiesAlive, match.RevealRemaining) : "";
            model.MatchEnded = match.HasResult;
            // Bumped on every refresh, even when nothing differs, which also marks the statistics
            // for a rebuild.
            model.Version++;
        }

        /// <summary>Re-resolves the stable id first; the event's coordinates
        /// are the fallback when the entity is gone or its serial
        /// changed.</summary>
        public void Locate(in SupplyEvent e)
        {
            GameController c = ctx.Controller;
            if (c == null) return;
            EntityFacts f = default;
            // A live entity with the same serial is selected and the camera pans to its current
            // position; otherwise the selection is cleared and the camera goes to the event's
            // stored coordinates. If PanTo is null, the camera does not move.
            if (c.Lookup.TryGet(e.Id, out f) && f.Serial == e.Serial) {
                c.SelectEntity(e.Id);
                c.PanTo?.Invoke(f.X, f.Y);
            } else {
                c.ClearSelection();
                c.PanTo?.Invoke((float)e.X, (float)e.Y);
            }
        }
    }
}
