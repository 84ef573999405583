/*
 * Shows the inspector side panel for a selected substrate structure, using either a collector
 * layout or a substation layout. Mount builds every element once and attaches it to the frame's
 * side zone, so it must run before any Bind. Bind refills a shared SubstrateStateView from the
 * selection, then only toggles display and rewrites text on those elements. The upgrade button
 * sends its command through the InspectorView kept by the last Bind.
 */
using System;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using Perimeter.Client;

using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    // The Substrate selection body. The static chrome is built once in Mount.
    public sealed class LogisticsSubstrateBody : InspectorBody
    {
        /// <summary>
        /// Refilled by each Bind from the selection's substrate state, and every later read in Bind
        /// depends on that call.
        /// </summary>
        private readonly SubstrateStateView state = new SubstrateStateView();
        private VisualElement root;

        private Label title, status;
        private Bar mainBar;
        private VisualElement collector;
        private Label deposits, excavating;
        private Bar excavationBar;
        private Label substations;
        private Label collectorIncome, substationIncome, totalIncome;
        private Bar cableBar;
        private Label pending, unconnected;
        private VisualElement substation;
        private Label subIncome, noProduction;
        private Label power, needsCollector;
        private Button upgrade;
        /// <summary>
        /// The view from the last Bind, kept so an upgrade click can check ownership and target the
        /// current Id.
        /// </summary>
        private InspectorView view;

        // The status line's current text.
        public string StatusText => status.text;
        /// <summary>
        /// True only when the last Bind read the state and it reported Present; false hides the
        /// whole root.
        /// </summary>
        public bool Shown { get; private set; }

        public override void Mount()
        {
            LogisticsBodies.AttachStyle(Frame);

            root = InspectorUi.Box("inspector-side", "substrate-panel");
            title = Line(root, "substrate-title");
            status = Line(root, "substrate-status");
            mainBar = new Bar(root);

            collector = InspectorUi.Box("substrate-block");
            deposits = Line(collector);
            excavating = Line(collector);
            excavationBar = new Bar(collector);
            substations = Line(collector);
            VisualElement table = InspectorUi.Box("substrate-output");
            collectorIncome = Row(table, "Collector", false);
            substationIncome = Row(table, "Substations", false);
            totalIncome = Row(table, "Total output", true);
            collector.Add(table);
            cableBar = new Bar(collector);
            pending = Line(collector);
            unconnected = Line(collector);
            // Fixed texts are written once here; Bind only toggles their display.
            unconnected.text = "Unconnected substations produce 0 Mass/s.";
            root.Add(collector);

            substation = InspectorUi.Box("substrate-block");
            subIncome = Line(substation);
            noProduction = Line(substation);
            noProduction.text = "No production until connected.";
            root.Add(substation);

            power = Line(root);
            needsCollector = Line(root);
            needsCollector.text = "Needs your Collector";

            // The handler stays attached for the panel's lifetime; Upgrade re-checks the current
            // view on each click.
            upgrade = LogisticsBodies.Btn(Upgrade, null, "substrate-upgrade");
            root.Add(upgrade);
            Frame.SideZone.Add(root);
        }

        /// <summary>
        /// Adds a substrate-line label, plus an optional extra class, to the parent, so the order
        /// of creation is the display order.
        /// </summary>
        private static Label Line(VisualElement parent, string extra = null)
        {
            Label l = InspectorUi.Text("substrate-line");
            if (extra != null) l.AddToClassList(extra);
            parent.Add(l);
            return l;
        }

        /// <summary>
        /// Returns only the value label, because the name is set here and never changes; the total
        /// flag adds the total class to the row.
        /// </summary>
        private static Label Row(VisualElement table, string name, bool total)
        {
            VisualElement r = InspectorUi.Box("substrate-output-row");
            HudText.SetClass(r, "total", total);
            Label n = InspectorUi.Text("substrate-output-name");
            n.text = name;
            r.Add(n);
            Label v = InspectorUi.Text("substrate-output-value");
            r.Add(v);
            table.Add(r);
            return v;
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            SelectionSlice s = v.Selection;
            // If either check fails, everything except the root is left untouched, so the old text
            // stays until the next shown Bind.
            Shown = state.Read(s.SubstrateState) && state.Present;
            HudText.SetDisplay(root, Shown);
            if (!Shown) return;

            int tier = (int)state.Level;
            int upg = (int)state.Upgrade;
            // A negative Branch marks the collector, and any Branch of 0 or more marks a
            // substation; this chooses which block is shown.
            bool isCollector = state.Branch < 0;

            HudText.Set(title, Copy.SubstrateTitle(tier));
            bool paused = state.Status == "paused";
            HudText.Set(status, StatusLine(paused, upg));
            HudText.SetClass(status, "warn", paused);
            // The main bar shows while an upgrade target is above 0, and for every substation.
            mainBar.Bind(upg > 0 || state.Branch >= 0, LogisticsRules.SubstrateProgress(state));

            HudText.SetDisplay(collector, isCollector);
            HudText.SetDisplay(substation, !isCollector);

            if (isCollector)
            {
                HudText.SetDisplay(deposits, state.HasExcavation);
                if (state.HasExcavation)
                    HudText.Set(deposits, Copy.SubstrateDeposits(
                        LogisticsRules.DepositsFound(state), state.Excavation.Count));

                bool working = state.HasExcavatingBranch;
                HudText.SetDisplay(excavating, working);
                int b = (int)state.ExcavatingBranch;
                // The list is read only when the branch index is inside Excavation; with 3 entries
                // and branch 5, the bar still shows, at 0.
                double f = working && b >= 0 && b < state.Excavation.Count ? state.Excavation[b] : 0;
                if (working)
                    HudText.Set(excavating, Copy.SubstrateExcavating(
                        b, state.HasExcavationRemaining ? state.ExcavationRemaining : 0));
                excavationBar.Bind(working, f);

                HudText.Set(substations, Copy.SubstrateSubstations((int)state.Connected, (int)state.Capacity));
                HudText.Set(collectorIncome, Copy.SubstrateMass(state.Income));
                HudText.Set(substationIncome, Copy.SubstrateMass(
                    state.HasSubstationIncome ? state.SubstationIncome : 0));
                // With no separate total, the total row repeats the collector's own income.
                HudText.Set(totalIncome, Copy.SubstrateMass(
                    state.HasTotalIncome ? state.TotalIncome : state.Income));
                cableBar.Bind(state.HasConnectionProgress, state.ConnectionProgress);

                // The pending line and the fixed unconnected warning appear together, and only
                // when at least one is waiting.
                int wait = state.HasWaiting ? (int)state.Waiting : 0;
                HudText.SetDisplay(pending, wait > 0);
                HudText.SetDisplay(unconnected, wait > 0);
                if (wait > 0)
                    HudText.Set(pending, Copy.SubstratePending(state.HasConnectionProgress, wait));
            }
            else
            {
                // If no tier row is found, the substation income figure falls back to 0.
                var self = LogisticsRules.SubstrateTier(tier);
                HudText.Set(subIncome, Copy.SubstrateSubstationIncome(state.Income,
                    self != null ? self.subIncome : 0));
                HudText.SetDisplay(noProduction,
                    state.Status == "connecting" || state.Status == "waiting");
            }

            var t = LogisticsRules.SubstrateTier(tier);
            HudText.SetDisplay(power, isCollector && t != null);
            if (isCollector && t != null) HudText.Set(power, Copy.SubstratePower(t.power));

            HudText.SetDisplay(needsCollector, !isCollector && state.Parent == 0);

            var next = LogisticsRules.SubstrateTier(tier + 1);
            // Needs a collector type, a tier + 1 row (3 for a tier-2 collector) and no upgrade
            // running; unowned selections see it disabled.
            bool showUpgrade = TypeTables.IsSubstrateCollector(s.Type) && next != null && upg == 0;
            HudText.SetDisplay(upgrade, showUpgrade);
            if (showUpgrade)
            {
                HudText.Set(upgrade, Copy.SubstrateUpgrade(tier + 1, next.mass, next.energy, next.seconds));
                upgrade.SetEnabled(s.Own);
            }
        }

        /// <summary>
        /// Unknown statuses reach the default, which reads Active unless paused; a pause names the
        /// upgrade only when the reason is present and equals upgrade.
        /// </summary>
        private string StatusLine(bool paused, int upgradeTo)
        {
            switch (state.Status)
            {
                case "waiting": return "Waiting for connection";
                case "connecting": return "Connecting";
                case "upgrading": return Copy.SubstrateUpgrading(upgradeTo);
                default:
                    if (!paused) return "Active";
                    return state.HasPauseReason && state.PauseReason == "upgrade"
                        ? "Collector upgrading · production paused"
                        : "No power · production paused";
            }
        }

        /// <summary>
        /// Sends nothing without a bound view, a nonzero Id and ownership; a null Commands also
        /// makes the click do nothing.
        /// </summary>
        private void Upgrade()
        {
            if (view == null || view.Id == 0 || !view.Own) return;
            view.Commands?.UpgradeStructure(view.Id);
        }

        // One horizontal progress strip. Float equality guards the writes,
        // so a settled strip touches nothing per sample.
        private sealed class Bar
        {
            private readonly VisualElement root;
            private readonly VisualElement fill;
            private readonly Label percent;
            /// <summary>
            /// Starts as NaN, so the first finite sample differs from it and gets written.
            /// </summary>
            private float last = float.NaN;

            public Bar(VisualElement parent)
            {
                root = InspectorUi.Box("substrate-progress");
                VisualElement track = InspectorUi.Box("substrate-track");
                fill = InspectorUi.Box("substrate-fill");
                track.Add(fill);
                root.Add(track);
                percent = InspectorUi.Text("substrate-percent");
                root.Add(percent);
                parent.Add(root);
            }

            public void Bind(bool shown, double fraction)
            {
                // A hidden bar returns before the cache check, so showing it again at the same
                // percent writes nothing.
                HudText.SetDisplay(root, shown);
                if (!shown) return;
                // Clamps to 0..1 and rounds to a tenth of a percent: 0.12345 becomes 123.45,
                // rounds to 123, then 12.3.
                float p = (float)Math.Round(Math.Max(0, Math.Min(1, fraction)) * 1000) / 10f;
                if (p.Equals(last)) return;
                last = p;
                fill.style.width = Length.Percent(p);
                // The formatter receives the raw, unclamped fraction.
                percent.text = Copy.SubstratePercent(fraction);
            }
        }
    }
}
