/*
 * Renders the inspector for either a lone harvester or a Garage's bays. Each bay gets a card plus
 * an "Empty" placeholder, and a card can expand into a route editor. Bind reads the selection into
 * a HarvestersView, grows the card lists as needed and binds each card. OnFrame calls Bind again
 * whenever the mode stamp or the draft store version moves. Card buttons call back into owner
 * methods, which either rewrite the shared draft store or send commands. Open/closed choices live
 * in a dictionary keyed by unit id, so they survive rebinds and changes of selection.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>Harvester, one assigned-slot disclosure, and the Garage fleet. The route currently
    /// wired is independent; while its row is being changed a copied draft supplies both choices.</summary>
    public sealed class LogisticsHarvesterBody : InspectorBody
    {
        /// <summary>
        /// Builds the elements that last for the life of the body. The garage hint is only created
        /// here, not attached; Bind adds or removes it depending on the selection. OnFrame is
        /// handed to the frame through AddLeaf.
        /// </summary>
        public override void Mount()
        {
            LogisticsBodies.AttachStyle(Frame);
            list = InspectorUi.Box("inspector-drones", "logistics-panel");
            overview = InspectorUi.Box("logistics-stat", "logistics-overview");
            overviewText = InspectorUi.Text("logistics-stat-label");
            overview.Add(overviewText);
            overviewState = InspectorUi.Text("logistics-stat-value");
            overview.Add(overviewState);
            list.Add(overview);
            garageHint = InspectorUi.Text("logistics-notice");
            garageHint.text = "Select a Harvester and right-click this Garage to assign it. Vehicles on routes keep their bay.";
            Frame.BodyZone.Add(list);
            Frame.AddLeaf(OnFrame);
        }

        /// <summary>
        /// Polls cheaply by comparing two stamps and rebinds only when one has changed. A missing
        /// draft store counts as version 0. Before the first Bind, view is null and nothing
        /// happens.
        /// </summary>
        void OnFrame(double tick, float dt, double now)
        {
            if (view == null) return;
            var drafts = LogisticsBodies.Drafts;
            var version = drafts == null ? 0 : drafts.Version;
            if (LogisticsBodies.ModeStamp(view) != modeStamp || version != draftsVersion) Bind(view);
        }

        /// <summary>
        /// The mode stamp and draft version are recorded before any other work, so the next OnFrame
        /// sees them as current and does not rebind again.
        /// </summary>
        public override void Bind(InspectorView v)
        {
            view = v;
            modeStamp = LogisticsBodies.ModeStamp(v);
            var drafts = LogisticsBodies.Drafts;
            draftsVersion = drafts == null ? 0 : drafts.Version;
            var s = v.Selection;
            data.Read(s.Harvesters);
            var garage = s.Type == (int)StructureType.HarvesterGarage;
            // A Garage with three slots gives 3, whether the slots are filled or empty. A single
            // harvester gives 1, and an empty selection gives 0.
            var count = data.HasSlots ? data.Slots.Count : (data.HasUnit ? 1 : 0);
            CardCount = count;
            HudText.SetDisplay(overview, garage);
            if (garage)
            {
                var assigned = 0;
                // Counts only the filled slots. For example, two filled slots out of three show as
                // GarageBays(2, garageSlots).
                for (var i = 0; i < data.Slots.Count; i++) if (!data.Slots[i].IsNull) ++assigned;
                HudText.Set(overviewText, Copy.GarageBays(assigned, (int)SimTables.HARVESTER_BALANCE.garageSlots));
                HudText.Set(overviewState, s.Powered ? "Charging" : "Charging paused: no power");
                // The warn class is on only while the Garage is unpowered, which matches the
                // paused text set just above.
                HudText.SetClass(overviewState, "warn", !s.Powered);
            }

            var mode = LogisticsBodies.Mode(v);
            var role = v.Local.Role;
            // Sandbox is true only when the context, its store and the debug state are all present
            // and active.
            var sandbox = v.Context != null && v.Context.Store != null && v.Context.Store.Debug.Value.Active;
            for (var i = 0; i < count; i++)
            {
                // Without slots, count is at most 1, so only index 0 reaches this line and it
                // takes the single unit.
                var unit = data.HasSlots ? data.Slots[i] : data.Unit;
                // Grows cards and empties in lockstep, appending each card right before its
                // placeholder. cards[i] and empties[i] therefore always describe bay i, and
                // EmptyBay receives the new card's index.
                while (cards.Count <= i)
                {
                    var card = new Card(this);
                    cards.Add(card);
                    list.Add(card.Root);
                    var empty = EmptyBay(cards.Count - 1);
                    empties.Add(empty);
                    list.Add(empty);
                }
                // Exactly one element of each pair is visible: the card for a filled bay, the
                // placeholder for an empty one.
                HudText.SetDisplay(cards[i].Root, !unit.IsNull);
                HudText.SetDisplay(empties[i], unit.IsNull);
                // Standalone means a harvester was selected directly rather than through a Garage.
                if (!unit.IsNull) cards[i].Bind(unit, i, !garage, mode, role, sandbox, drafts);
            }
            // Cards left over from an earlier, larger selection are hidden rather than removed, so
            // later binds can reuse them.
            for (var i = count; i < cards.Count; i++)
            {
                HudText.SetDisplay(cards[i].Root, false);
                HudText.SetDisplay(empties[i], false);
            }
            if (garage)
            {
                // New cards are appended after the hint and would push it up. Add on an existing
                // child moves it back to the end, so the hint stays last.
                if (garageHint.parent != list || list.IndexOf(garageHint) != list.childCount - 1) list.Add(garageHint);
            }
            else garageHint.RemoveFromHierarchy();
        }

        /// <summary>
        /// Builds the placeholder for an empty bay: a mark in the bay's dock colour, the bay name,
        /// and the word "Empty".
        /// </summary>
        static VisualElement EmptyBay(int bay)
        {
            var card = InspectorUi.Box("inspector-drone-card", "logistics-empty");
            var mark = InspectorUi.Box("logistics-bay-mark");
            mark.style.backgroundColor = LogisticsRules.DockColor(bay);
            card.Add(mark);
            var name = InspectorUi.Text("logistics-empty-name");
            name.text = Copy.HarvesterBay(bay);
            card.Add(name);
            var state = InspectorUi.Text("logistics-empty-state");
            state.text = "Empty";
            card.Add(state);
            return card;
        }

        /// <summary>
        /// Returns the user's stored choice for this unit if there is one. Otherwise it returns the
        /// default that Card.Bind computes.
        /// </summary>
        bool Expanded(int id, bool fallback)
        {
            bool open;
            return expanded.TryGetValue(id, out open) ? open : fallback;
        }

        /// <summary>
        /// Stores the opposite of what was shown at the last Bind, then rebinds right away so the
        /// card redraws.
        /// </summary>
        void Toggle(int id, bool open)
        {
            expanded[id] = !open;
            if (view != null) Bind(view);
        }

        /// <summary>
        /// Unlike Toggle, this stores the given value as it is rather than inverting it.
        /// </summary>
        public void SetExpanded(int id, bool open)
        {
            expanded[id] = open;
            if (view != null) Bind(view);
        }

        /// <summary>
        /// Writes the card's current draft into the store first, so that choice is kept when the
        /// controller starts the map pick for the other stop.
        /// </summary>
        void Pick(int unitId, HarvesterRouteDraft draft, HarvesterStop stop)
        {
            var drafts = LogisticsBodies.Drafts;
            if (drafts != null) drafts.Set(unitId, ref draft);
            if (view != null && view.Controller != null) view.Controller.BeginHarvesterRoute(unitId, stop);
        }

        void ApplyRoute(int unitId, HarvesterRouteDraft draft)
        {
            // Nothing is sent unless the draft passes HasIntent. Only the refinery id and the
            // primary cell go into the command.
            if (!LogisticsRules.HasIntent(draft) || view == null || view.Commands == null) return;
            view.Commands.HarvesterRoute(unitId, draft.RefineryId, draft.PrimaryX, draft.PrimaryY);
        }

        void Discard(int unitId, HarvesterView h)
        {
            var drafts = LogisticsBodies.Drafts;
            if (drafts == null) return;
            // Rebuilds the draft from the harvester's live state. This is the same fallback
            // Card.Bind uses when the store has no draft for the unit.
            var draft = LogisticsRules.DraftFromHarvester(h);
            drafts.Set(unitId, ref draft);
        }

        void CancelRoute(int unitId)
        {
            var drafts = LogisticsBodies.Drafts;
            if (drafts != null)
            {
                // The draft is reset to a default value even when no command sink exists. The
                // cancel command is sent only when Commands is present.
                var draft = new HarvesterRouteDraft();
                drafts.Set(unitId, ref draft);
            }
            if (view != null && view.Commands != null) view.Commands.HarvesterCancel(unitId);
        }

        void Release(int unitId)
        {
            if (view != null && view.Commands != null) view.Commands.HarvesterUnassign(unitId);
        }

        /// <summary>
        /// Holds one bay's elements. It also holds the id, open flag, draft and HarvesterView from
        /// its last Bind. The button lambdas read these fields when clicked, so every action uses
        /// the values that were last bound.
        /// </summary>
        sealed class Card
        {
            public Card(LogisticsHarvesterBody owner)
            {
                this.owner = owner;
                Root = InspectorUi.Box("inspector-drone-card", "logistics-card");
                // Toggle receives the open flag as it was at the last Bind, which is the state
                // currently shown on screen.
                row = LogisticsBodies.Btn(() => owner.Toggle(id, open), null, "inspector-drone-row");
                mark = InspectorUi.Box("logistics-bay-mark");
                row.Add(mark);
                summary = InspectorUi.Text("inspector-drone-summary");
                row.Add(summary);
                status = InspectorUi.Text("inspector-drone-status");
                row.Add(status);
                toggle = InspectorUi.Text("logistics-toggle");
                row.Add(toggle);
                Root.Add(row);

                var meters = InspectorUi.Box("logistics-meters");
                energy = new LogisticsMeter("Energy", false);
                meters.Add(energy.Root);
                cargo = new LogisticsMeter(Copy.ItemLabel((int)ItemType.TitaniteOre), true);
                HudText.SetClass(cargo.Root, "next", true);
                meters.Add(cargo.Root);
                Root.Add(meters);
                rangeWarning = InspectorUi.Text("logistics-notice", "warn");
                rangeWarning.text = "Route exceeds battery range. Move the Garage or Refinery closer.";
                Root.Add(rangeWarning);

                editor = InspectorUi.Box("inspector-drone-editor");
                var state = InspectorUi.Box("logistics-stat");
                var stateLabel = InspectorUi.Text("logistics-stat-label");
                stateLabel.text = "Mining route";
                state.Add(stateLabel);
                routeState = InspectorUi.Text("logistics-stat-value");
                state.Add(routeState);
                editor.Add(state);

                // Both stop buttons pass the whole current draft, so picking one stop keeps
                // whatever the draft already holds for the other.
                primary = Stop(() => owner.Pick(id, draft, HarvesterStop.Primary), "Titanium", out primaryValue);
                editor.Add(primary);
                refinery = Stop(() => owner.Pick(id, draft, HarvesterStop.Refinery), "Deliver to", out refineryValue);
                editor.Add(refinery);
                picking = InspectorUi.Text("logistics-notice", "picking");
                editor.Add(picking);
                notice = InspectorUi.Text("logistics-notice");
                editor.Add(notice);

                actions = InspectorUi.Box("logistics-actions");
                Apply = LogisticsBodies.Btn(() => owner.ApplyRoute(id, draft), null, "inspector-drone-stop", "logistics-apply");
                Apply.text = "Apply route";
                actions.Add(Apply);
                // state_ is the HarvesterView from the last Bind; Discard rebuilds the draft from
                // it.
                discard = LogisticsBodies.Btn(() => owner.Discard(id, state_), null, "inspector-drone-stop", "next");
                discard.text = "Discard draft";
                actions.Add(discard);
                editor.Add(actions);
                footer = InspectorUi.Box("inspector-drone-footer", "logistics-actions");
                cancel = LogisticsBodies.Btn(() => owner.CancelRoute(id), null, "inspector-drone-stop", "logistics-danger");
                cancel.text = "Cancel route";
                footer.Add(cancel);
                release = LogisticsBodies.Btn(() => owner.Release(id), null, "inspector-drone-stop", "logistics-danger", "next");
                release.text = "Release Harvester";
                footer.Add(release);
                editor.Add(footer);
                Root.Add(editor);
            }

            /// <summary>
            /// Builds a wide stop button with a fixed lead label. The value label goes back through
            /// the out parameter so Bind can update it later.
            /// </summary>
            static Button Stop(Action onClick, string lead, out Label value)
            {
                var button = LogisticsBodies.Btn(onClick, null, "inspector-drone-stop", "wide");
                var l = InspectorUi.Text("lead");
                l.text = lead;
                button.Add(l);
                value = InspectorUi.Text("val");
                button.Add(value);
                return button;
            }

            public void Bind(HarvesterView h, int index, bool standalone, in Perimeter.Client.Game.GameMode mode, int role, bool sandbox,
                HarvesterRouteDrafts drafts)
            {
                state_ = h;
                id = (int)h.Id;
                // bay starts at -1, so the first Bind always sets the dock colour. After that the
                // colour is rewritten only when the card moves to a different index.
                if (index != bay)
                {
                    bay = index;
                    mark.style.backgroundColor = LogisticsRules.DockColor(index);
                }
                // The editor is forced open while a map pick for this unit is in progress.
                // Otherwise it uses the user's stored choice, falling back to a default. That
                // default opens a standalone harvester, and bay 0 when it has no route. For
                // example, Garage bay 1 starts closed.
                var picking = mode.Kind == ModeKind.PickHarvesterRoute && mode.EntityId == id;
                open = owner.Expanded(id, standalone || (index == 0 && !h.HasRoute)) || picking;
                HudText.SetClass(Root, "open", open);
                HudText.Set(summary, standalone ? "Harvester" : Copy.HarvesterBay(index));
                HudText.Set(status, Copy.HarvesterPhase(h.Phase));
                HudText.Set(toggle, open ? "−" : "+");
                var b = SimTables.HARVESTER_BALANCE;
                energy.Bind(h.Charge, b.charge);
                cargo.Bind(h.Cargo, b.capacity);
                HudText.SetDisplay(rangeWarning, h.EnergyBlocked);
                HudText.SetDisplay(editor, open);
                // Closed cards skip all editor work. Their draft field keeps whatever value it had
                // from an earlier Bind.
                if (!open) return;

                // Uses the stored draft when one exists, otherwise one derived from the harvester.
                // The Draft label appears only when RouteChanged reports a difference.
                if (drafts == null || !drafts.TryGet(id, out draft)) draft = LogisticsRules.DraftFromHarvester(h);
                var dirty = LogisticsRules.RouteChanged(draft, h);
                var builder = role == (int)Role.Builder;
                var editable = builder && LogisticsRules.CanEditRoute(h);
                var complete = LogisticsRules.HasIntent(draft);
                HudText.Set(routeState, dirty ? "Draft" : (h.HasRoute ? "Active" : "Not set"));
                HudText.SetClass(routeState, "draft", dirty);
                // A button counts as armed only while this unit is picking and the mode names that
                // stop. At most one of the two can be armed.
                var armedPrimary = picking && mode.HarvesterStop == HarvesterStop.Primary;
                var armedRefinery = picking && mode.HarvesterStop == HarvesterStop.Refinery;
                HudText.Set(primaryValue, armedPrimary ? "Selecting on map…"
                    : (draft.HasPrimary ? Copy.HarvesterPrimary(draft.PrimaryX, draft.PrimaryY) : "Pick Titanium field"));
                // Shows the refinery's coordinates when its cell is known, "Assigned Refinery"
                // when the draft names a refinery but not its cell, and a prompt when it names
                // none.
                HudText.Set(refineryValue, armedRefinery ? "Selecting on map…"
                    : (!draft.HasRefinery ? "Pick Refinery"
                    : (LogisticsRules.RefineryCellKnown(draft) ? Copy.HarvesterRefinery(draft.RefineryX, draft.RefineryY)
                    : "Assigned Refinery")));
                HudText.SetClass(primary, "picking", armedPrimary);
                HudText.SetClass(refinery, "picking", armedRefinery);
                primary.SetEnabled(editable);
                refinery.SetEnabled(editable);
                HudText.SetDisplay(this.picking, picking);
                if (picking) HudText.Set(this.picking, armedPrimary
                    ? "Click anywhere in the Titanium field. Esc cancels."
                    : "Click a completed Titanium Refinery. Esc cancels.");

                // Picks the first unmet condition, checked in this order: activation, Builder
                // role, route editability, then a complete draft. A nonzero Home gives the parking
                // hint instead of the assignment hint.
                string missing =
                    !h.Activated ? (h.Home != 0UL ? "Park at the Garage to enable routing."
                        : "Select this Harvester and right-click a Garage to assign it.")
                    : !builder ? "The Builder sets the mining route."
                    : !editable ? "Cancel the active route to recall this Harvester before editing."
                    : !complete ? "Choose a Titanium field and a Refinery, then apply the route." : null;
                HudText.SetDisplay(notice, missing != null);
                if (missing != null) HudText.Set(notice, missing);
                HudText.SetDisplay(actions, builder);
                // Apply needs the route to be editable, the draft to be complete and changed, and
                // no pick to be in progress.
                Apply.SetEnabled(editable && complete && dirty && !picking);
                HudText.SetDisplay(discard, dirty);
                discard.SetEnabled(!picking);
                HudText.SetDisplay(cancel, builder);
                cancel.SetEnabled(h.HasRoute && !picking);
                // Release is offered to the Commander, or in sandbox to anyone when the harvester
                // has a Home.
                var ownerActions = role == (int)Role.Commander || (sandbox && h.Home != 0UL);
                HudText.SetDisplay(release, ownerActions);
                // For a Builder, Release shares the footer with Cancel, and the next class is set
                // on it.
                HudText.SetClass(release, "next", builder);
                // Release is enabled only for a parked harvester with no route, no cargo, and no
                // pick in progress.
                release.SetEnabled(h.Phase == "parked" && !h.HasRoute && h.Cargo <= 0d && !picking);
                HudText.SetDisplay(footer, builder || ownerActions);
            }

            public readonly VisualElement Root;
            public readonly Button Apply;
            readonly LogisticsHarvesterBody owner;
            readonly Button row;
            readonly VisualElement mark;
            readonly Label summary;
            readonly Label status;
            readonly Label toggle;
            readonly LogisticsMeter energy;
            readonly LogisticsMeter cargo;
            readonly Label rangeWarning;
            readonly VisualElement editor;
            readonly Label routeState;
            readonly Button primary;
            readonly Label primaryValue;
            readonly Button refinery;
            readonly Label refineryValue;
            readonly Label picking;
            readonly Label notice;
            readonly VisualElement actions;
            readonly Button discard;
            readonly VisualElement footer;
            readonly Button cancel;
            readonly Button release;
            int id;
            bool open;
            int bay = -1;
            HarvesterRouteDraft draft;
            HarvesterView state_;
        }

        readonly HarvestersView data = new HarvestersView();
        readonly List<Card> cards = new List<Card>();
        readonly List<VisualElement> empties = new List<VisualElement>();
        /// <summary>
        /// Keyed by unit id, not by bay, so a unit's open state follows it between Garages and
        /// across rebinds.
        /// </summary>
        readonly Dictionary<int, bool> expanded = new Dictionary<int, bool>();
        VisualElement list;
        VisualElement overview;
        Label overviewText;
        Label overviewState;
        Label garageHint;
        InspectorView view;
        /// <summary>
        /// Both stamps start at int.MinValue but are overwritten in Bind before OnFrame ever
        /// compares them.
        /// </summary>
        int modeStamp = int.MinValue;
        int draftsVersion = int.MinValue;

        /// <summary>
        /// Indexes every card ever built, including hidden surplus ones beyond CardCount.
        /// </summary>
        public VisualElement CardAt(int index) { return cards[index].Root; }
        /// <summary>
        /// Holds the bay count from the last Bind, not the number of card objects that exist.
        /// </summary>
        public int CardCount { get; private set; }
        public Button ApplyAt(int index) { return cards[index].Apply; }
    }
}
