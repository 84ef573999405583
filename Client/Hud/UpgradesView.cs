/*
 * Builds the research modal and refreshes it from the HUD store each frame. The constructor builds
 * a hidden layer with a closing scrim, a dialog head with tier and close controls, a body holding
 * the talent tree plus aside cards (active research, team tier, queue, titanium), and a legend
 * foot. Bind shows or hides the layer and skips all work while the local and resource slice
 * versions are unchanged. Otherwise it parses both slices into the shared TreeContext, then binds
 * the tree, the active card, the rows and the survey from that context. Every change goes through
 * ProgressionHooks.SetResearch(id, position). UpgradesPanel registers the screen, mounts it, wires
 * escape and calls Bind every frame.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The research screen. A dialog over the whole game; a click on the scrim outside it closes it.
    /// </summary>
    public sealed class UpgradesView
    {
        /// <summary>
        /// All changes the screen makes, both research orders and opening or closing, go through
        /// these hooks rather than being applied locally.
        /// </summary>
        private readonly ProgressionHooks hooks;
        private readonly HudLabel tierValue;
        private readonly ScrollView treeScroll;
        private readonly HudLabel noRole;

        private readonly HudLabel activeName;
        private readonly HudLabel activeCore;
        private readonly HudLabel activeValue;
        private readonly HudGradient activeFill;
        private readonly HudLabel activeEmpty;
        private readonly VisualElement activeBody;

        private readonly VisualElement tierRows;
        private readonly VisualElement queueRows;
        private readonly HudLabel queueEmpty;

        private readonly HudLabel surveyState;
        /// <summary>
        /// One value cell per corridor, filled from Copy.Corridors[0..3].
        /// </summary>
        private readonly HudLabel[] surveyCells = new HudLabel[4];

        /// <summary>
        /// Reparsed on every Bind that passes the version check, and shared with the tree view and
        /// the public Context property.
        /// </summary>
        private readonly TreeContext context = new TreeContext();
        private readonly TalentTreeView treeView;
        private bool open;
        /// <summary>
        /// The -1 versions and a null drawnRows force the first open to draw everything.
        /// </summary>
        private int drawnLocal = -1;
        private int drawnResources = -1;
        private string drawnRows;

        public readonly VisualElement Layer;
        public readonly VisualElement Dialog;

        public UpgradesView(VisualElement parent, ProgressionHooks hooks)
        {
            this.hooks = hooks;

            // The layer ignores picking, so only the scrim and the dialog, which use
            // PickingMode.Position, receive pointer events.
            Layer = PgTree.Box(parent, "upgrades-modal", PickingMode.Ignore);
            Layer.name = "upgrades-modal";
            HudPanelStyles.Apply(Layer, "Progression");
            // A click outside the dialog closes the screen.
            VisualElement scrim = PgTree.Box(Layer, "upgrades-scrim", PickingMode.Position);
            scrim.name = "upgrades-scrim";
            // Closing only asks the hooks. The layer is hidden later, when Bind sees ResearchOpen
            // turn false.
            scrim.RegisterCallback<ClickEvent>(_ => hooks.SetResearchOpen(false));
            // Added after the scrim, so it sits above it and a click inside the dialog lands on
            // the dialog, not on the scrim.
            Dialog = PgTree.Box(Layer, "upgrades-dialog", PickingMode.Position);
            Dialog.name = "upgrades-dialog";
            HudTree.Frame(Dialog, "panel");

            // -------- Head --------
            VisualElement head = PgTree.Box(Dialog, "upgrades-head", PickingMode.Ignore);
            VisualElement titleBox = PgTree.Box(head, "upgrades-head-title", PickingMode.Ignore);
            PgTree.Box(titleBox, "upgrades-head-mark", PickingMode.Ignore);
            VisualElement titleText = PgTree.Box(titleBox, "upgrades-head-text", PickingMode.Ignore);
            PgTree.Label(titleText, HudTone.Hi, "upgrades-title.font-display").SetUpper("Research");
            PgTree.Label(titleText, HudTone.Dim, "upgrades-sub.font-body").Set("The team researches one item at a time. Belt Research Cores into a Research Lab.");

            VisualElement controls = PgTree.Box(head, "upgrades-head-controls", PickingMode.Ignore);
            VisualElement tier = PgTree.Box(controls, "upgrades-tier", PickingMode.Ignore);
            PgTree.Label(tier, HudTone.Dim, "upgrades-tier-mark.font-mono").Set("TEAM TIER");
            tierValue = PgTree.Label(tier, HudTone.Hi, "upgrades-tier-value.font-mono-700");

            // Closes through the same hook as the scrim and escape.
            HudButton close = new HudButton(() => hooks.SetResearchOpen(false)) { name = "upgrades-close" };
            close.AddToClassList("upgrades-close");
            PgTree.Label(close, HudTone.Muted, "upgrades-close-name.font-display").SetUpper("Close");
            // Only a label; escape itself is handled by the handler that UpgradesPanel.Mount
            // registers.
            PgTree.Label(close, HudTone.Dim, "upgrades-close-key.font-mono").Set("ESC");
            controls.Add(close);

            // -------- Body --------
            VisualElement body = PgTree.Box(Dialog, "upgrades-body", PickingMode.Ignore);

            treeScroll = new ScrollView(ScrollViewMode.Vertical) { name = "tree-scroll" };
            treeScroll.AddToClassList("tree-scroll");
            body.Add(treeScroll);
            // The tree shown is always the Builder tree, and OnNode receives its clicks.
            treeView = new TalentTreeView(treeScroll, TalentTrees.Builder, OnNode);
            // Shown in place of the tree scroll when the local role cannot research.
            noRole = PgTree.Label(body, HudTone.Muted, "upgrades-empty.font-body");
            noRole.Set("Pick a role to steer research.");

            VisualElement aside = PgTree.Box(body, "upgrades-aside", PickingMode.Ignore);
            HudTree.Fill(aside, "hud-surface-alt");

            // Active research.
            VisualElement active = Card(aside, "Active research", true);
            activeBody = PgTree.Box(active, "upgrades-active", PickingMode.Ignore);
            activeName = PgTree.Label(activeBody, HudTone.Hi, "upgrades-active-name.font-display");
            VisualElement tierline = PgTree.Box(activeBody, "upgrades-quota-tier", PickingMode.Ignore);
            activeCore = PgTree.Label(tierline, HudTone.Accent, "font-mono");
            activeValue = PgTree.Label(tierline, HudTone.Dim, "font-mono");
            VisualElement track = PgTree.Box(activeBody, "hud-meter-track.upgrades-quota-track", PickingMode.Ignore);
            activeFill = new HudGradient { pickingMode = PickingMode.Ignore };
            activeFill.AddToClassList("hud-meter-fill");
            activeFill.AddToClassList("upgrades-quota-fill");
            track.Add(activeFill);
            Note(activeBody).Set("Every Research Lab feeds this research.");
            // Shown instead of activeBody while nothing is active.
            activeEmpty = Note(active);
            activeEmpty.Set("Nothing is being researched. Queue an upgrade or a tier.");

            // Team tier.
            VisualElement tiers = Card(aside, "Team tier", false);
            Note(tiers).Set("Opens the next structure tier and the advanced ACU modules for the whole team.");
            tierRows = PgTree.Box(tiers, "upgrades-queue-rows", PickingMode.Ignore);

            // Queue.
            VisualElement queue = Card(aside, "Queue", false);
            queueRows = PgTree.Box(queue, "upgrades-queue-rows", PickingMode.Ignore);
            queueEmpty = Note(queue);
            queueEmpty.Set("The queue is empty.");

            // Titanium.
            VisualElement scan = Card(aside, "Titanium", false);
            surveyState = PgTree.Label(scan, HudTone.Dim, "upgrades-survey-state.font-mono");
            VisualElement grid = PgTree.Box(scan, "upgrades-survey-grid", PickingMode.Ignore);
            for (int i = 0; i < 4; i++)
            {
                VisualElement cell = PgTree.Box(grid, "upgrades-survey-cell" + (i == 0 ? ".first" : ""), PickingMode.Ignore);
                PgTree.Label(cell, HudTone.Dim, "upgrades-survey-corridor.font-mono").Set(Copy.Corridors[i]);
                surveyCells[i] = PgTree.Label(cell, HudTone.Hi, "upgrades-survey-value.font-mono");
            }

            // -------- Foot --------
            VisualElement foot = PgTree.Box(Dialog, "upgrades-foot", PickingMode.Ignore);
            HudTree.Fill(foot, "hud-surface-alt");
            VisualElement legend = PgTree.Box(foot, "upgrades-legend", PickingMode.Ignore);
            // These six entries pair by index with dotLabels. "dead" marks nodes with no effect
            // yet, and there is no entry for role-locked.
            string[] dots = { "owned", "active", "queued", "available", "locked", "dead" };
            string[] dotLabels = { "Researched", "Active", "Queued", "Available", "Locked", "No effect yet" };
            for (int i = 0; i < dots.Length; i++)
            {
                VisualElement item = PgTree.Box(legend, "upgrades-legend-item." + dots[i] + (i == 0 ? ".first" : ""), PickingMode.Ignore);
                PgTree.Box(item, "upgrades-dot", PickingMode.Ignore);
                PgTree.Label(item, HudTone.Muted, "upgrades-legend-label.font-mono").SetUpper(dotLabels[i]);
            }
            PgTree.Label(foot, HudTone.Dim, "upgrades-gates.font-mono").Set(Copy.ResearchGates(60, 60, 10));

            // Starts hidden, matching open = false, so the first Bind with isOpen true shows it.
            HudText.SetDisplay(Layer, false);
        }

        /// <summary>
        /// Only the first card gets the ".first" class.
        /// </summary>
        private static VisualElement Card(VisualElement parent, string titleText, bool first)
        {
            VisualElement box = PgTree.Box(parent, "upgrades-card" + (first ? ".first" : ""), PickingMode.Ignore);
            PgTree.Label(box, HudTone.Body, "upgrades-card-title.font-display").SetUpper(titleText);
            return box;
        }

        private static HudLabel Note(VisualElement card)
        {
            return PgTree.Label(card, HudTone.Muted, "upgrades-card-note.font-body");
        }

        public bool Open { get { return open; } }
        public TalentTreeView Tree { get { return treeView; } }

        public TreeContext Context { get { return context; } }

        private void OnNode(TreeNode node, TreeNodeKind kind)
        {
            // A queued node that is clicked goes to the front (position 0). Any other buyable node
            // is appended, so with three items queued the call is SetResearch(id, 3).
            hooks.SetResearch(node.Id, kind == TreeNodeKind.Queued ? 0 : context.Queue.Count);
        }

        public void Bind(HudStore store, bool isOpen)
        {
            // When the screen opens or closes, drawnLocal is reset so the next open redraws even
            // if no version moved while it was hidden.
            if (isOpen != open) { open = isOpen; HudText.SetDisplay(Layer, open); drawnLocal = -1; }
            if (!open) return;

            // Both versions must be unchanged to skip, so a change in either slice causes a full
            // rebind.
            if (store.Local.Version == drawnLocal && store.Resources.Version == drawnResources) return;
            drawnLocal = store.Local.Version;
            drawnResources = store.Resources.Version;

            LocalSlice local = store.Local.Value;
            ResourceSlice resources = store.Resources.Value;
            // Must run before any Bind below, since every one of them reads this context.
            context.Parse(local.Role, resources);
            // Only Builder and Commander can research. Other roles see the noRole note and get
            // rows without buttons.
            bool canResearch = local.Role == (int)Perimeter.Sim.Role.Builder || local.Role == (int)Perimeter.Sim.Role.Commander;

            HudText.SetDisplay(treeScroll, canResearch);
            HudText.SetDisplay(noRole, !canResearch);
            tierValue.Set(context.TechTier.ToString(CultureInfo.InvariantCulture));
            treeView.Bind(context);
            BindActive();
            BindRows(canResearch);
            // The survey shows exact numbers only once the "titanium-surveying" unlock is in the
            // context.
            BindSurvey(resources, context.Unlocks.Contains("titanium-surveying"));
        }

        private void BindActive()
        {
            // An empty Active id means nothing is being researched.
            bool has = context.Active != "";
            HudText.SetDisplay(activeBody, has);
            HudText.SetDisplay(activeEmpty, !has);
            if (!has) return;

            int cost = context.CostOf(context.Active);
            int progress = context.ProgressOf(context.Active);
            // With cost 40 and progress 10 the bar is 25%. Progress past the cost is clamped to
            // full, and a cost of 0 also shows a full bar.
            double fraction = cost > 0 ? Math.Min(1, (double)progress / cost) : 1;
            activeName.SetUpper(ResearchMath.Name(context.Active));
            activeCore.Set(Copy.ItemLabel(ResearchMath.CoreItem(ResearchMath.CoreTier(context.Active))));
            activeValue.Set(Copy.QuotaValue(progress, cost));
            activeFill.style.width = Length.Percent((float)(fraction * 100));
        }

        private void BindRows(bool canResearch)
        {
            string key = RowsKey(canResearch);
            // The row lists are destroyed and rebuilt, so this is done only when something the
            // rows show has changed.
            if (key == drawnRows) return;
            drawnRows = key;

            tierRows.Clear();
            int drawn = 0;
            // drawn counts both rows and reached-tier labels, so ".first" goes to a row only when
            // it is the first entry. With tech tier 2, tier-2 shows a reached label and tier-3 is
            // a row with first = false.
            foreach (string id in new[] { "tier-2", "tier-3" })
            {
                int tier = id == "tier-2" ? 2 : 3;
                if (context.TechTier >= tier)
                {
                    PgTree.Label(tierRows, HudTone.Good, "upgrades-queue-state.font-mono").Set(Copy.TierReached(tier));
                    drawn++;
                    continue;
                }
                Row(tierRows, id, drawn == 0, canResearch, true);
                drawn++;
            }

            queueRows.Clear();
            // Queue rows follow queue order, and only the first gets ".first".
            for (int i = 0; i < context.Queue.Count; i++) Row(queueRows, context.Queue[i], i == 0, canResearch, false);
            HudText.SetDisplay(queueEmpty, context.Queue.Count == 0);
        }

        /// <summary>
        /// Joins every value the rows display: role permission, tier, active id, each queued id
        /// with its progress and cost, both tier progresses, and whether tier-3 is available. Any
        /// change in one of them gives a different key, for example
        /// "True|1||tier-2:5:40,|5,0,False".
        /// </summary>
        private string RowsKey(bool canResearch)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(canResearch).Append('|').Append(context.TechTier).Append('|').Append(context.Active).Append('|');
            for (int i = 0; i < context.Queue.Count; i++)
            {
                string id = context.Queue[i];
                sb.Append(id).Append(':').Append(context.ProgressOf(id)).Append(':').Append(context.CostOf(id)).Append(',');
            }
            sb.Append('|').Append(context.ProgressOf("tier-2")).Append(',').Append(context.ProgressOf("tier-3"));
            sb.Append(',').Append(context.Available.ContainsKey("tier-3"));
            return sb.ToString();
        }

        private void Row(VisualElement parent, string id, bool first, bool canResearch, bool tierCard)
        {
            VisualElement row = PgTree.Box(parent, "upgrades-queue-row" + (first ? ".first" : ""), PickingMode.Ignore);
            // Tier rows offer Queue only when this is 0, and queue rows offer First only when it
            // is above 1.
            int position = context.PositionOf(id);
            bool isActive = id == context.Active;

            VisualElement top = PgTree.Box(row, "upgrades-queue-top", PickingMode.Ignore);
            PgTree.Label(top, isActive ? HudTone.Hi : HudTone.Body, "upgrades-queue-name.font-body").Set(ResearchMath.Name(id));
            string core = Copy.ItemLabel(ResearchMath.CoreItem(ResearchMath.CoreTier(id)));
            PgTree.Label(row, HudTone.Dim, "upgrades-queue-value.font-mono").Set(
                Copy.QueueRowValue(context.ProgressOf(id), context.CostOf(id), core, isActive));

            // Without a research role, rows show progress but no buttons.
            if (!canResearch) return;
            bool available = context.Available.ContainsKey(id);

            if (tierCard)
            {
                // Queue appends at the end (position = queue count). An unavailable tier shows a
                // note instead of a button.
                if (available && position == 0) Button(top, "queue-" + id, "Queue", "Adds this to the end of the queue.", () => hooks.SetResearch(id, context.Queue.Count));
                else if (!available) PgTree.Label(top, HudTone.Dim, "upgrades-queue-state.font-mono").Set("AFTER TIER 2");
                return;
            }

            if (position > 1)
                Button(top, "first-" + id, "First", "Moves this to the front of the queue. Its progress is kept.", () => hooks.SetResearch(id, 0));
            // -1 removes the item. The tooltips say its progress is kept.
            Button(top, "remove-" + id, "Remove", "Takes this out of the queue. Its progress is kept.", () => hooks.SetResearch(id, -1));
        }

        /// <summary>
        /// Each button carries a name built from its action and the id, such as "remove-tier-2", so
        /// every button on the rows has its own name.
        /// </summary>
        private static void Button(VisualElement row, string name, string label, string tip, Action click)
        {
            HudButton b = new HudButton(click) { name = name };
            b.AddToClassList("upgrades-queue-button");
            PgTree.Label(b, HudTone.Muted, "upgrades-queue-button-name.font-mono").SetUpper(label);
            b.SetTooltip(tip);
            row.Add(b);
        }

        private void BindSurvey(ResourceSlice r, bool surveying)
        {
            surveyState.Set(surveying
                ? "EXACT RESERVE"
                : "SURVEY LOCKED");
            List<int> remaining = r.TitaniumFieldsRemaining;
            for (int i = 0; i < 4; i++)
                surveyCells[i].Set(surveying ? (i < remaining.Count ? remaining[i] : 0).ToString(CultureInfo.InvariantCulture) : "--");
        }
    }

    /// <summary>
    /// The research app: mounts the screen and closes it on escape.
    /// </summary>
    internal sealed class UpgradesPanel : IHudPanel
    {
        public const int Order = 900;

        private HudContext ctx;
        private ProgressionHooks hooks;
        private Func<bool> escape;

        public UpgradesView View { get; private set; }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the panel is known
        /// before any HUD mounts.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("upgrades", Order, () => new UpgradesPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            hooks = ProgressionHooks.ForGame(context);
            View = new UpgradesView(context.Root, hooks);
            // Returns true only when it actually closed the screen. While the screen is shut it
            // returns false, leaving escape to other handlers.
            escape = () =>
            {
                if (!hooks.ResearchOpen()) return false;
                hooks.SetResearchOpen(false);
                return true;
            };
            HudEscape.Add(escape);
            // Removes the escape handler when the root leaves its panel, so a detached HUD no
            // longer reacts to escape.
            context.Root.RegisterCallback<DetachFromPanelEvent>(_ => HudEscape.Remove(escape));
        }

        public void Frame(float deltaSeconds)
        {
            // Needs Mount to have run first, since it uses ctx, hooks and View.
            View.Bind(ctx.Store, hooks.ResearchOpen());
        }
    }
}
