/*
 * Builds the supply toggle and two overlays, a log bubble and a centred statistics modal, with UI
 * Toolkit elements. The panel feeds it a SupplyReviewModel each frame through Bind, which compares
 * the model version, the log version and the sector filter with the values last drawn and rebuilds
 * only what changed and is open. SetOpen and SetStatsOpen reset the matching drawn counters, so
 * the next Bind rebuilds whatever was just opened. Place follows Bind each frame to keep the
 * bubble under the toggle. Row clicks go back through ISupplyActions.
 */
using System;
using System.Globalization;
using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>One rebuild input for the view: the latest report, the event
    /// log and the derived notices. The version tells the view when to
    /// redraw.</summary>
    public sealed class SupplyReviewModel
    {
        /// <summary>
        /// Null while no report for the current match exists; the list and the statistics then show
        /// waiting text.
        /// </summary>
        public Packed.SupplyReadinessView Data;
        public SupplyLog Log;
        public int Alerts;
        public bool MatchEnded;
        public string FinalNotice = "";
        /// <summary>
        /// Any change here makes Bind refresh the badge, notice and footer and mark the statistics
        /// stale.
        /// </summary>
        public int Version;
    }

    /// <summary>
    /// The event log bubble opened from its toggle, and the centered
    /// statistics viewer. The bubble is anchored below the toggle.
    /// </summary>
    public sealed class SupplyReviewView
    {
        public const string StyleSheet = "SupplyReview";
        /// <summary>
        /// Sector codes in display order for the filter buttons and the statistics quadrants;
        /// Filters[0] is "ALL", so Filters[i] uses Directions[i - 1].
        /// </summary>
        public static readonly int[] Directions = { 0, 3, 1, 2 };
        public readonly HudButton Toggle;
        // Pickable: this panel is the thing the toggle opens, and a click
        // must not reach the map underneath it.
        public readonly VisualElement Shell;
        public readonly HudLabel FinalNotice;
        public readonly HudButton[] Filters = new HudButton[5];
        public readonly ScrollView List;
        public readonly HudLabel Count;
        public readonly HudLabel FooterLeft;
        public readonly HudLabel Badge;
        public readonly HudButton StatsButton;
        public readonly VisualElement StatsLayer;
        public readonly ScrollView StatsContent;
        readonly ISupplyActions actions;
        readonly VisualElement layer;
        SupplyReviewModel model;
        bool open;
        bool statsOpen;
        /// <summary>
        /// -1 means no sector filter.
        /// </summary>
        int sector = -1;
        /// <summary>
        /// Starting values differ from any real version or sector (drawnSector -2 is below the -1
        /// used for "all"), so the first Bind after opening always builds.
        /// </summary>
        int drawnLog = -1, drawnSector = -2, drawnModel = -1, drawnStats = -1;
        /// <summary>
        /// NaN never compares equal, so the first Place always writes the position.
        /// </summary>
        Vector2 placed = new Vector2(float.NaN, float.NaN);

        public SupplyReviewView(VisualElement toggleParent, VisualElement layerParent,
            ISupplyActions actions)
        {
            this.actions = actions;
            Toggle = new HudButton(() => SetOpen(!open)) { name = "supply-toggle" };
            Toggle.AddToClassList("supply-toggle");
            HudPanelStyles.Apply(Toggle, StyleSheet);
            VisualElement mark = HudTree.Box(Toggle, "supply-toggle-icon");
            // Three bars for the icon; the last one carries the "short" class.
            for (int i = 0; i < 3; i++)
                HudTree.Box(mark, "supply-toggle-line" + (i == 2 ? " short" : ""));
            Badge = HudTree.Label(Toggle, HudTone.Text, "supply-badge");
            // Hidden until Bind sees at least one alert.
            HudText.SetDisplay(Badge, false);
            Toggle.SetTooltip("Event log and supply statistics.");
            toggleParent?.Add(Toggle);

            layer = HudTree.Box(layerParent, "supply-layer");
            HudTree.Stretch(layer);
            HudPanelStyles.Apply(layer, StyleSheet);
            Shell = HudTree.Box(layer, "supply-shell", PickingMode.Position);
            Shell.name = "operations-log";
            FinalNotice = HudTree.Label(Shell, HudTone.Text, "final-assault-notice");
            VisualElement card = HudTree.Box(Shell, "supply-log-panel", PickingMode.Position);
            HudTree.Frame(card, "panel");
            VisualElement header = HudTree.Box(card, "supply-header");
            HudTree.Frame(header, "panel-head");
            // The header's title button closes the bubble; the toggle is what opens it.
            HudButton disclosure = new HudButton(() => SetOpen(false));
            disclosure.AddToClassList("supply-log-toggle");
            HudTree.Box(disclosure, "supply-live-dot");
            HudTree.Label(disclosure, HudTone.Hi, "supply-log-title").SetUpper("Event log");
            Count = HudTree.Label(disclosure, HudTone.Muted, "supply-count");
            header.Add(disclosure);
            StatsButton = new HudButton(() => SetStatsOpen(true));
            StatsButton.AddToClassList("supply-small-button");
            StatsButton.SetUpper("Statistics");
            header.Add(StatsButton);
            VisualElement flow = HudTree.Box(card, "supply-filter");
            for (int index = 0; index < 5; index++)
            {
                // The local is captured separately for each button. Example: index 2 gives
                // Directions[1], which is 3.
                int dir = index == 0 ? -1 : Directions[index - 1];
                HudButton button = new HudButton(() => SetSector(dir));
                button.AddToClassList("supply-filter-button");
                if (index == 0) button.AddToClassList("first");
                button.SetText(dir < 0 ? "ALL" : Copy.SupplySectorLetter(dir));
                flow.Add(button);
                Filters[index] = button;
            }
            HudTree.Box(flow, "supply-filter-spacer");
            HudTree.Label(flow, HudTone.Muted, "supply-filter-caption").Set("TIME / EVENT");
            List = new ScrollView(ScrollViewMode.Vertical) { name = "supply-log-list" };
            List.AddToClassList("supply-log-list");
            card.Add(List);
            VisualElement footer = HudTree.Box(card, "supply-log-footer");
            FooterLeft = HudTree.Label(footer, HudTone.Muted, "supply-footer-left");
            HudTree.Label(footer, HudTone.Muted, "supply-footer-right")
                .Set("Select an event to locate it");

            // A sibling of the log layer under the same parent, so the modal can be shown or
            // hidden on its own.
            StatsLayer = HudTree.Box(layerParent, "supply-modal-layer");
            HudTree.Stretch(StatsLayer);
            HudPanelStyles.Apply(StatsLayer, StyleSheet);
            VisualElement scrim = HudTree.Box(StatsLayer, "supply-scrim", PickingMode.Position);
            // The modal is a sibling of the scrim, not its child, so clicks inside the modal do
            // not bubble to this close handler.
            scrim.RegisterCallback<ClickEvent>(_ => SetStatsOpen(false));
            VisualElement modal = HudTree.Box(StatsLayer, "supply-modal", PickingMode.Position);
            modal.name = "supply-statistics";
            HudTree.Frame(modal, "panel");
            VisualElement modalHead = HudTree.Box(modal, "supply-header supply-modal-header");
            HudTree.Frame(modalHead, "panel-head");
            VisualElement titles = HudTree.Box(modalHead, "supply-modal-titles");
            HudTree.Label(titles, HudTone.Muted, "supply-kicker").Set("SUPPLY STATISTICS");
            HudTree.Label(titles, HudTone.Hi, "supply-modal-title")
                .SetUpper("Production & consumption");
            HudButton close = new HudButton(() => SetStatsOpen(false));
            close.AddToClassList("supply-small-button");
            close.SetUpper("Close");
            modalHead.Add(close);
            StatsContent = new ScrollView(ScrollViewMode.Vertical){
                name = "supply-modal-content" };
            StatsContent.AddToClassList("supply-modal-content");
            modal.Add(StatsContent);
            // Both overlays start hidden; SetOpen and SetStatsOpen are the only paths here that
            // show them.
            HudText.SetDisplay(Shell, false);
            HudText.SetDisplay(StatsLayer, false);
        }

        public bool LogOpen { get { return open; } }
        public bool StatsOpen { get { return statsOpen; } }
        public int Sector { get { return sector; } }

        public void SetOpen(bool value)
        {
            open = value;
            HudText.SetDisplay(Shell, value);
            Toggle.Selected = value;
            // Forces a list rebuild on the next Bind, since Bind skips the list while the bubble
            // is closed and it may be out of date.
            drawnLog = -1;
        }

        public void SetStatsOpen(bool value)
        {
            statsOpen = value;
            HudText.SetDisplay(StatsLayer, value);
            HudCovered.Set(Toggle, value);
            HudCovered.Set(Shell, value);
            // Forces the statistics to rebuild on the next Bind when opened.
            drawnStats = -1;
        }

        public void SetSector(int value)
        {
            sector = value;
            // The list compares its filter during Bind's ordinary cheap
            // version check, so no rebuild is forced here; while the log is
            // closed, pressing a filter leaves the hidden list untouched.
        }

        /// <summary>Escape closes the innermost popup (modal before list),
        /// reporting whether anything was consumed.</summary>
        public bool Escape()
        {
            if (statsOpen) { SetStatsOpen(false); return true; }
            if (open) { SetOpen(false); return true; }
            return false;
        }

        public void Bind(SupplyReviewModel m)
        {
            model = m;
            // Badge, notice and footer are refreshed whether or not the popups are open.
            if (m.Version != drawnModel)
            {
                drawnModel = m.Version;
                Badge.Set(Copy.SupplyAlerts(m.Alerts));
                HudText.SetDisplay(Badge, m.Alerts > 0);
                FinalNotice.Set(m.FinalNotice);
                HudText.SetDisplay(FinalNotice, m.FinalNotice.Length > 0);
                FooterLeft.Set(m.MatchEnded
                    ? "MATCH ENDED" : "SUPPLY MONITOR");
                // The statistics read the same model, so a new model version makes them stale.
                drawnStats = -1;
            }
            // The list is rebuilt only while open and only when the log changed or the filter
            // moved; SetOpen's reset covers changes made while it was closed.
            if (open && (m.Log.Version != drawnLog || sector != drawnSector))
            { drawnLog = m.Log.Version; drawnSector = sector; BuildList(); }
            if (statsOpen && drawnStats != m.Version)
            { drawnStats = m.Version; BuildStats(); }
        }

        /// <summary>
        /// Places the bubble just below the toggle, both measured in layer
        /// space so the numbers are comparable.
        /// </summary>
        public void Place()
        {
            // Without a panel the toggle's worldBound is not yet laid out, so nothing is placed.
            if (!open || Toggle.panel == null) return;
            UnityEngine.Rect t = Toggle.worldBound, l = layer.worldBound;
            // Example: toggle at x 300, bottom 40 in world space and layer at 0, 0 gives a bubble
            // at 308, 48.
            Vector2 at = new Vector2(t.xMin - l.xMin + 8, t.yMax - l.yMin + 8);
            // The style is written only when the position moves, so an unchanged layout is not
            // touched every frame.
            if (at != placed)
            {
                placed = at;
                Shell.style.left = at.x;
                Shell.style.top = at.y;
            }
        }

        void BuildList()
        {
            // Highlights the one filter whose sector matches the current one.
            for (int index = 0; index < Filters.Length; index++)
            {
                int dir = index == 0 ? -1 : Directions[index - 1];
                Filters[index].Selected = dir == sector;
            }
            List.Clear();
            System.Collections.Generic.IReadOnlyList<SupplyEvent> source = model.Log.Entries;
            int visible = 0;
            bool hasState = model.Data != null;
            // While no report belongs to the current match, no entries are shown even if the log
            // still holds some.
            for (int i = 0; hasState && i < source.Count; i++)
            {
                SupplyEvent e = source[i];
                // With a sector chosen, only events recorded in that sector are listed.
                if (sector >= 0 && e.Sector != sector) continue;
                List.Add(Entry(e));
                visible++;
            }
            Count.Set(visible.ToString(CultureInfo.InvariantCulture));
            // The empty text depends on whether a report is present or still awaited.
            if (visible == 0)
                HudTree.Label(List, HudTone.Muted, "supply-empty").Set(
                    model.Data != null ? "No supply events" : "Waiting for supply report.");
        }

        HudButton Entry(SupplyEvent e)
        {
            // The lambda captures this call's copy of the event, so each row locates its own
            // event.
            HudButton row = new HudButton(() => actions.Locate(in e));
            row.AddToClassList("supply-log-entry");
            row.AddToClassList(e.Recovered ? "recovered" : "warning");
            HudTree.Label(row, HudTone.Muted, "supply-time").Set(Copy.SupplyTime(e.Tick));
            VisualElement content = HudTree.Box(row, "supply-event-content");
            HudTree.Label(content, e.Recovered ? HudTone.Good : HudTone.Warn,
                "supply-event-message").Set(e.Message);
            HudTree.Label(content, HudTone.Muted, "supply-event-where")
                .Set(SessionLabels.Type(e.Type) + " · " + Copy.SupplySector(e.Sector));
            HudTree.Box(row, "glyph glyph-target supply-locate");
            row.SetTooltip("Selects the structure and moves the camera to it.");
            return row;
        }

        void BuildStats()
        {
            StatsContent.Clear();
            Packed.SupplyReadinessView d = model.Data;
            // Without data only a placeholder is drawn and the rest is skipped.
            if (d == null) { HudTree.Label(StatsContent, HudTone.Muted,
                "supply-empty").Set("Collecting supply data."); return; }
            VisualElement meta = HudTree.Box(StatsContent, "supply-report-meta");
            HudTree.Label(meta, HudTone.Muted, "supply-meta").Set(
                d.Collecting ? "Collecting delivery history" : Copy.SupplyWindow());
            HudTree.Label(meta, HudTone.Muted, "supply-meta").Set(Copy.SupplyMatchTime(d.Tick));
            VisualElement shared = HudTree.Box(StatsContent, "supply-shared");
            VisualElement sharedTitle = HudTree.Box(shared, "supply-section-title");
            HudTree.Label(sharedTitle, HudTone.Body, "supply-section-name")
                .Set("TEAM RESOURCES");
            HudTree.Label(sharedTitle, HudTone.Muted, "supply-section-note")
                .Set("Shared by the whole team");
            VisualElement sharedGrid = HudTree.Box(shared, "supply-shared-grid");
            // Mass income and energy supply are drawn as the GEN bar, and expense as USE.
            RateBars(sharedGrid, Copy.SupplyMassStored(d.Mass.Stock), d.Mass.Income,
                d.Mass.Expense, "/s", true);
            RateBars(sharedGrid, Copy.SupplyEnergyStored(d.Energy.Stock), d.Energy.Supply,
                d.Energy.Expense, "/s", false);
            VisualElement row = null;
            // A new row starts at each even index, so the quadrants fill two rows of two in
            // Directions order; the first card in each row is tagged "first".
            for (int index = 0; index < Directions.Length; index++)
            {
                if (index % 2 == 0) row = HudTree.Box(StatsContent, "supply-quadrant-row" + (index == 0 ? " first" : ""));
                Quadrant(row, d, Directions[index], index % 2 == 0);
            }
            HudTree.Label(StatsContent, HudTone.Muted, "supply-stats-footer")
                .Set("Gen: machine output. Use: crafting and Depot draws. Depot throughput: items in and out.");
        }

        static void Quadrant(VisualElement row, Packed.SupplyReadinessView data, int s,
            bool first)
        {
            VisualElement card = HudTree.Box(row, "supply-quadrant" + (first ? " first" : ""));
            VisualElement head = HudTree.Box(card, "supply-quadrant-head");
            HudTree.Fill(head, "supply-quadrant-head-fill");
            HudTree.Label(head, HudTone.Accent, "supply-direction").Set(Copy.SupplySectorLetter(s));
            VisualElement names = HudTree.Box(head, "supply-quadrant-names");
            HudTree.Label(names, HudTone.Text, "supply-quadrant-title").SetUpper(Copy.SupplySector(s));
            // blocked counts any blocker, including refilling, which Alerts skips.
            int defences = 0, blocked = 0;
            for (int index = 0; index < data.Consumers.Count; index++)
            {
                Packed.SupplyConsumerView consumer = data.Consumers[index];
                if (consumer.Sector != s) continue;
                defences++;
                if (consumer.Blockers.Count > 0) blocked++;
            }
            HudTree.Label(names, HudTone.Muted, "supply-quadrant-note").Set(Copy.SupplyDefenses(defences, blocked));
            VisualElement body = HudTree.Box(card, "supply-quadrant-body");
            int items = 0;
            // Item ids 0 to 255 are visited in order, so rows come out sorted by id whatever the
            // order of Activity; one row is drawn for each matching activity record.
            for (int itemIndex = 0; itemIndex < 256; itemIndex++)
            {
                for (int index = 0; index < data.Activity.Count; index++)
                {
                    Packed.SectorActivityView activity = data.Activity[index];
                    if (activity.Sector != s || activity.Item != itemIndex) continue;
                    RateBars(body, SessionLabels.Item(itemIndex),
                        activity.Generation, activity.Usage, "items/s",
                        true);
                    VisualElement throughput = HudTree.Box(body, "supply-throughput");
                    HudTree.Label(throughput, HudTone.Muted, "supply-throughput-label").Set("DEPOT THROUGHPUT");
                    HudTree.Label(throughput, HudTone.Body, "supply-throughput-value")
                        .Set(Copy.SupplyInOut(activity.Incoming, activity.Outgoing));
                    items++;
                }
            }
            // Shown when no activity record matches this sector.
            if (items == 0)
                HudTree.Label(body, HudTone.Muted, "supply-empty").Set("No recorded item activity");
        }

        static void RateBars(VisualElement parent, string label, double generation,
            double usage, string unit, bool first)
        {
            VisualElement row = HudTree.Box(parent, "supply-rate" + (first ? " first" : ""));
            VisualElement head = HudTree.Box(row, "supply-rate-title");
            HudTree.Label(head, HudTone.Text, "supply-rate-name").Set(label);
            HudTree.Label(head, HudTone.Muted, "supply-rate-unit").Set(unit);
            // Both bars share the larger rate as 100%. Example: generation 4, usage 1 gives 100%
            // and 25%. The 0.01 floor avoids division by zero, so two zero rates draw empty bars.
            double scale = Math.Max(Math.Max(generation, usage), 0.01);
            Bar(row, "GEN", generation, scale, false);
            Bar(row, "USE", usage, scale, true);
        }

        static void Bar(VisualElement parent, string name, double value, double scale, bool usage)
        {
            VisualElement row = HudTree.Box(parent, "supply-bar-row" + (usage ? " usage" : ""));
            HudTree.Label(row, usage ? HudTone.Warn : HudTone.Good, "supply-bar-name").Set(name);
            VisualElement track = HudTree.Box(row, "supply-track");
            VisualElement fill = HudTree.Box(track, "supply-track-fill");
            // Width is a percentage of the track; value / scale is never above 1 for the rates
            // passed by RateBars.
            fill.style.width = Length.Percent((float)(value / scale * 100d));
            HudTree.Label(row, usage ? HudTone.Warn : HudTone.Good, "supply-bar-value").Set(Copy.SupplyRate(value));
        }
    }
}
