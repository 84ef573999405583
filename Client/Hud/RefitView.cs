/*
 * Draws the commander's module list inside the refit modal and keeps it current from the HUD
 * store, using three levels of change detection. Bind returns at once unless one of four versions
 * has moved. It rebuilds every row only when the packed module, fitting or card strings, the tech
 * tier or the show-all toggle has changed. Otherwise it updates only the width and label of the
 * fitting row's progress bar. Rows are grouped by bay. Their wording comes from RefitRules, and
 * clicks go to ProgressionHooks.FitModule.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.UIElements;
using Perimeter.Client.Packed;
using CM  = Perimeter.Sim.SimTables.CommanderModules;

namespace Perimeter.Client.Hud
{
    // Build and switch commander modules, grouped by bay.
    public sealed class RefitView
    {
        public readonly VisualElement Root;
        public readonly HudButton Toggle;

        readonly HudLabel count;
        readonly VisualElement body;
        readonly HudLabel toggleText;
        readonly HudLabel badge;
        readonly HudLabel note;
        readonly ProgressionHooks hooks;
        readonly UiStore ui;

        /// <summary>
        /// Parsed from the packed module string on each rebuild and shared with RefitRules, so the
        /// rows agree with the count label.
        /// </summary>
        readonly CommanderLoadout loadout = new CommanderLoadout();
        readonly List<int> options = new List<int>();
        /// <summary>
        /// Allowed modules that are not active, including owned ones that are switched off. These
        /// are the extra rows shown when expanded, and their number is shown on the badge.
        /// </summary>
        readonly List<int> buildable = new List<int>();

        int drawnTier = -1;
        /// <summary>
        /// NaN compares unequal to every value, so the next progress check always writes the bar.
        /// </summary>
        double drawnProgress = double.NaN;
        int drawnLocal = -1, drawnSelection = -1, drawnUi = -1, drawnResources = -1;
        /// <summary>
        /// Tier used for lock checks; it is forced to 3 while the debug slice is active.
        /// </summary>
        int techTier = 1;

        /// <summary>
        /// Point into the fitting row when one was drawn and are null otherwise, which skips
        /// progress updates.
        /// </summary>
        VisualElement fitFill;
        HudLabel fitPaid;

        string drawnModules, drawnFitting, drawnCards;
        bool drawnShowAll, drawnOnce;

        public RefitView(ProgressionHooks hooks, UiStore ui)
        {
            this.hooks = hooks;
            this.ui = ui;

            Root = new VisualElement { name = "refit-content", pickingMode = PickingMode.Position };
            Root.AddToClassList("refit-modal-content");
            HudPanelStyles.Apply(Root, "Progression");

            VisualElement summary = PgTree.Box(Root, "refit-modal-summary");
            count = PgTree.Label(summary, HudTone.Muted, "refit-count.font-mono");

            body = PgTree.Box(Root, "refit-body");
            body.name = "refit-body";

            Toggle = new HudButton(() => ui.RefitAllOptions = !ui.RefitAllOptions) { name = "refit-toggle" };
            Toggle.AddToClassList("refit-toggle");
            toggleText = PgTree.Label(Toggle, HudTone.Body, "refit-toggle-text.font-mono");
            badge      = PgTree.Label(Toggle, HudTone.Accent, "refit-badge.font-mono");
            Root.Add(Toggle);

            note = PgTree.Label(Root, HudTone.Muted, "refit-note.font-body");

            HudText.SetDisplay(Root, false);
        }

        public bool Shown => Root.style.display != DisplayStyle.None;

        public void Bind(HudStore store)
        {
            // Nothing relevant changed since the last Bind, so nothing is touched, not even the
            // progress bar.
            if (store.Local.Version == drawnLocal && store.Selection.Version == drawnSelection
                && ui.Version == drawnUi && store.Resources.Version == drawnResources)
                return;
            drawnResources = store.Resources.Version;
            techTier = store.Debug.Value.Active
                ? 3
                : store.Resources.Value.TechTier;

            // Versions are recorded before the role check, so a non-commander is not checked again
            // until something changes.
            drawnLocal = store.Local.Version;
            drawnSelection = store.Selection.Version;
            drawnUi = ui.Version;

            LocalSlice local = store.Local.Value;
            bool commander = local.Role == (int)Perimeter.Sim.Role.Commander;
            HudText.SetDisplay(Root, commander);
            if (!commander) return;

            bool showAll = ui.RefitAllOptions;

            // Strings are compared by value, so an identical packed string from a new store
            // version does not cause a rebuild.
            if (local.RefitModules != drawnModules || local.RefitFitting != drawnFitting
                || local.Cards != drawnCards || techTier != drawnTier
                || showAll != drawnShowAll || !drawnOnce)
            {
                drawnOnce = true;
                drawnModules = local.RefitModules;
                drawnFitting = local.RefitFitting;
                drawnCards = local.Cards;
                drawnTier = techTier;
                drawnShowAll = showAll;
                Rebuild(local, showAll);
            }

            // progress ticks every frame; only the fill and the percentage move
            if (fitFill != null && local.RefitProgress != drawnProgress)
            {
                drawnProgress = local.RefitProgress;
                // The progress value is used directly as a percent width, so 40 fills 40% of the
                // track.
                fitFill.style.width = Length.Percent((float)local.RefitProgress);
                fitPaid.Set(Copy.RefitPaid(local.RefitProgress));
            }
        }

        /// <summary>
        /// Throws away the old rows and draws them again from scratch. It also resets the progress
        /// snapshot, and because Bind runs the progress step right after, a new fitting bar gets
        /// its width in the same call.
        /// </summary>
        void Rebuild(LocalSlice local, bool showAll)
        {
            loadout.Parse(local.RefitModules);
            string fitting = local.RefitFitting ?? "";

            options.Clear();
            buildable.Clear();
            int total = CommanderModuleTable.Count;
            for (int i = 0; i < total; i++)
            {
                // Modules whose research card the loadout does not allow are left out of both
                // lists.
                if (!CardCatalog.Allows(local.Cards, CardCatalog.ResearchCard(CommanderModuleTable.Id(i)))) continue;
                options.Add(i);
                if (!loadout.IsActive(i)) buildable.Add(i);
            }

            count.Set(Copy.RefitCount(loadout.Owned.Count, options.Count));

            body.Clear();
            fitFill = null;
            fitPaid = null;
            drawnProgress = double.NaN;

            bool first = true;
            // A counting pass decides each bay's group first: shown counts active modules, and cut
            // counts the extra rows that appear when expanded.
            for (int bay = 0; bay < CommanderModuleTable.BayCount; bay++)
            {
                int shown = 0, cut = 0;
                for (int m = 0; m < total; m++)
                    if (CommanderModuleTable.BayOf(m) == bay)
                    {
                        if (loadout.IsActive(m)) shown++;
                        else if (showAll && buildable.Contains(m)) cut++;
                    }
                // When expanded, bays with nothing to show are dropped; when collapsed, every bay
                // keeps its heading.
                if (showAll && shown == 0 && cut == 0) continue;

                VisualElement group = PgTree.Box(body, "refit-group" + (first ? ".first" : ""));
                first = false;

                string bayId = CommanderModuleTable.BayId(bay);
                VisualElement heading = PgTree.Box(group, "refit-bay." + bayId);
                PgTree.Box(heading, "refit-bay-mark");
                PgTree.Label(heading, HudTone.Dim, "refit-bay-name.font-mono").SetUpper(Copy.SimName(bayId));

                // Collapsed bays with no active module get a placeholder row instead.
                if (shown == 0 && !showAll)
                {
                    VisualElement row = PgTree.Box(PgTree.Box(group, "refit-row.state-empty"), "refit-row-top");
                    PgTree.Label(row, HudTone.Dim, "refit-row-name.font-display").SetUpper("Empty");
                    PgTree.Label(row, HudTone.Dim, "refit-row-state.font-mono").Set("NOTHING FITTED");
                }

                // Active modules are listed from the whole table, not just the allowed options;
                // the expanded extras follow in table order.
                for (int m = 0; m < total; m++)
                    if (CommanderModuleTable.BayOf(m) == bay && loadout.IsActive(m)) Row(group, m, fitting);
                if (showAll)
                    for (int k = 0; k < buildable.Count; k++)
                        if (CommanderModuleTable.BayOf(buildable[k]) == bay) Row(group, buildable[k], fitting);
            }

            toggleText.SetUpper(showAll ? "Hide options" : "Show all options");
            // The badge counts the hidden extra rows, so it appears only while collapsed and only
            // when there are any.
            HudText.SetDisplay(badge, !showAll && buildable.Count > 0);
            badge.Set(buildable.Count.ToString(CultureInfo.InvariantCulture));

            note.Set(options.Count == 0
                ? "No modules in your card loadout."
                : "Modules from your card loadout. Advanced modules need team tier 2.");
        }

        /// <summary>
        /// Live states become a HudButton whose click requests a fit; anything else becomes a plain
        /// element with a tooltip. Both get the refit-row class and a state-kind class.
        /// </summary>
        void Row(VisualElement group, int module, string fitting)
        {
            RefitRowState state = RefitRules.For(module, loadout, fitting, techTier);
            string id = CommanderModuleTable.Id(module);

            VisualElement row;
            if (state.Live)
            {
                bool abort = state.Kind == "fitting";
                // The abort row sends an empty id instead of its own.
                HudButton button = new HudButton(() => hooks.FitModule(abort ? "" : id)) { name = "refit-" + id };
                button.SetTooltip(state.Title);
                row = button;
                group.Add(row);
            }
            else
            {
                row = PgTree.Box(group, "", PickingMode.Position);
                row.name = "refit-" + id;
                TooltipTarget.On(row, state.Title);
            }
            row.AddToClassList("refit-row");
            row.AddToClassList("state-" + state.Kind);

            VisualElement top = PgTree.Box(row, "refit-row-top");
            bool greyed = state.Kind == "locked" || state.Kind == "unbuilt" || state.Kind == "busy";
            PgTree.Label(top, greyed ? HudTone.Muted : HudTone.Text,
                          "refit-row-name.font-display").SetUpper(Copy.SimName(id));
            PgTree.Label(top, StateTone(state.Kind), "refit-row-state.font-mono").Set(state.State);

            // The fitting row's bar elements are kept in fields so Bind can move the bar without a
            // rebuild.
            if (state.Kind == "fitting")
            {
                VisualElement track = PgTree.Box(row, "refit-row-track");
                fitFill = PgTree.Box(track, "refit-row-fill");
                fitPaid = PgTree.Label(track, HudTone.Body, "refit-row-paid.font-mono");
            }
            else if (state.Kind == "owned")
            {
                PgTree.Label(row, HudTone.Muted, "refit-row-cost.font-mono").Set("BUILT · FREE AND INSTANT SWAP");
            }
            else
            {
                VisualElement cost = PgTree.Box(row, "refit-row-cost");
                CM.CommanderModulesItem rules = Perimeter.Sim.SimTables.COMMANDER_MODULES.items[module];
                CostPart(cost, rules.massCost, "MASS", true);
                CostPart(cost, rules.energyCost, "NRG", false);
            }
        }

        private static void CostPart(VisualElement parent, double value, string unit, bool first)
        {
            // Example: 12.5 prints as 12.5, 100 as 100 and 1.234 as 1.23, always with a dot.
            VisualElement part = PgTree.Box(parent, "refit-cost-part" + (first ? ".first" : ""));
            PgTree.Label(part, HudTone.Text, "refit-cost-value.font-mono-700")
                  .Set(value.ToString("0.##", CultureInfo.InvariantCulture));
            PgTree.Label(part, HudTone.Muted, "refit-cost-unit.font-mono").Set(unit);
        }

        private static HudTone StateTone(string kind)
        {
            switch (kind)
            {
                case "active": return HudTone.Good;
                case "owned":
                case "next": return HudTone.Accent;
                case "fitting": return HudTone.Caution;
                case "unbuilt": return HudTone.Warn;
                default: return HudTone.Dim;
            }
        }
    }
}
