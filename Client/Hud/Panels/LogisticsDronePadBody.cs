/*
 * Shows a drone pad's four berths as cards and turns clicks on them into pad commands. Mount must
 * run before Bind, because Bind, OnFrame and the popover code use the cards, picker, limit menu
 * and layer that Mount creates. Bind copies the packed drone data into reused buffers, updates
 * every card, then shows or hides the one popover. Every user action follows the same steps: reset
 * the popover state, send a command through the bound view, then rebind. LogisticsLimitMenu
 * reports a (limit, mode) pair through a callback that each Bind replaces.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels {
    /// <summary>
    /// Drone pad: a rank of four berths, each a card — compact when the berth is empty, with
    /// its route, limit and state once a drone holds it. The item picker and the stock-limit
    /// menu are shown through a <see cref="LogisticsPopoverLayer"/>.
    /// </summary>
    public sealed class LogisticsDronePadBody : InspectorBody {
        /// <summary>
        /// These buffers are reused and refilled in place on every Bind. Bind indexes them by card
        /// index, so they must hold at least as many entries as there are cards.
        /// </summary>
        readonly Packed.DroneSlotView[] slots = Packed.PackedDrones.NewSlots();
        readonly Packed.DroneStopPair[] stops = Packed.PackedDrones.NewStops();
        readonly Card[] cards = new Card[4];

        /// <summary>Which berth's editor is open; -1 when none is.</summary>
        int editing = -1;

        LogisticsItemPicker picker;
        LogisticsLimitMenu limitMenu;
        LogisticsPopoverLayer layer;
        InspectorView view;
        /// <summary>
        /// popover is 0 when none is open, 1 for the item picker and 2 for the limit menu, as
        /// TogglePopover's callers pass them. modeStamp is overwritten by the first Bind, and
        /// OnFrame checks it only once a view is bound.
        /// </summary>
        int modeStamp = int.MinValue, popover;

        public int Editing => editing;
        public VisualElement CardAt(int index) => cards[index].Root;
        public VisualElement OpenPopover => layer.Open;
        public LogisticsLimitMenu LimitMenu => limitMenu;

        public override void Mount() {
            LogisticsBodies.AttachStyle(Frame);
            var list = InspectorUi.Box("inspector-drones");
            for (int i = 0; i < cards.Length; i++) {
                cards[i] = new Card(this, i);
                // Every card after the first gets the "next" class; the limit menu's step chips
                // follow the same pattern.
                HudText.SetClass(cards[i].Root, "next", i > 0);
                list.Add(cards[i].Root);
            }
            Frame.BodyZone.Add(list);

            picker = new LogisticsItemPicker();
            limitMenu = new LogisticsLimitMenu();
            layer = new LogisticsPopoverLayer(Frame.BodyZone);
            // OnFrame is handed to the frame through AddLeaf.
            Frame.AddLeaf(OnFrame);
        }

        void OnFrame(double tick, float dt, double now) {
            // Rebinds when the mode stamp differs from the one recorded at the last Bind. This way
            // a stop pick that starts or ends updates the armed stop buttons even when nothing
            // else calls Bind.
            if (view != null && LogisticsBodies.ModeStamp(view) != modeStamp) Bind(view);
            // Place is called on every frame, whether or not anything was rebound.
            layer.Place();
        }

        public override void Bind(InspectorView v) {
            view = v;
            // Recording the stamp here stops OnFrame from rebinding again for the same mode.
            modeStamp = LogisticsBodies.ModeStamp(v);
            var sel = v.Selection;
            Packed.PackedDrones.ParseSlots(sel.Drones, slots);
            Packed.PackedDrones.ParseStops(sel.DroneStops, stops);
            // The berth that was open may have been recalled out from under the editor.
            if (editing >= 0 && !slots[editing].Present) { editing = -1; popover = 0; }
            var mode = LogisticsBodies.Mode(v);
            // A stop pick arms this body only when it targets this same pad entity.
            bool armed = mode.Kind == Game.ModeKind.PickDroneStop && mode.EntityId == v.Id;
            for (int i = 0; i < cards.Length; i++) {
                // Only the berth named by the pick receives its stop role; the others get -1,
                // meaning no stop button is armed. For example, Slot 2 with StopRole 1 arms the
                // source button on card 2 only.
                int role = armed && mode.Slot == i ? mode.StopRole : -1;
                cards[i].Bind(in slots[i], in stops[i], sel.X, sel.Y, editing == i, role);
            }
            // This runs after the buffers are refreshed, so the popover binds to the current item
            // and limit.
            BindPopover();
        }

        /// <summary>Opens one berth's editor; toggling the open one closes it.</summary>
        public void ToggleEditor(int index) {
            popover = 0;
            // Editing 1 and toggling 1 gives -1; toggling 3 from any state other than 3 gives 3.
            // The popover is closed first, so it never stays anchored to another card.
            editing = editing == index ? -1 : index;
            Rebind();
        }

        public void TogglePopover(int which) {
            // Passing the open popover's number closes it; passing the other number switches to
            // it. For example, with 1 open, TogglePopover(2) gives 2.
            popover = popover == which ? 0 : which;
            Rebind();
        }

        /// <summary>
        /// Before the first Bind there is no view, so this does nothing.
        /// </summary>
        void Rebind() { if (view != null) Bind(view); }

        void BindPopover() {
            // The layer is hidden when no editor is open, no popover is chosen, or the edited
            // berth has become empty.
            if (editing < 0 || popover == 0 || !slots[editing].Present) {
                layer.Hide();
                return;
            }
            // The berth is copied into a local, so the callbacks below keep this berth even if
            // editing changes later.
            int berth = editing;
            var slot = slots[berth];
            if (popover == 1) {
                // The first callback sets the chosen item. The second sends item 0, which the
                // cards treat as no item.
                picker.Bind("", (int)slot.Item, item => SetItem(berth, item), () => SetItem(berth, 0), null);
                layer.Show(picker.Root, cards[berth].ItemButton, false);
            } else {
                limitMenu.Bind((int)slot.Limit, slot.LimitMode, (limit, mode) => SetLimit(berth, limit, mode));
                layer.Show(limitMenu.Root, cards[berth].LimitButton, true);
            }
        }

        void PickStop(int berth, int role) {
            popover = 0;
            // The pick starts only when the view has a nonzero pad id. In every case the popover
            // closes and the body rebinds.
            if (view != null && view.Id != 0) view.Controller?.BeginDroneStopPick(view.Id, berth, role);
            Rebind();
        }

        void SetItem(int berth, int item) {
            popover = 0;
            // Like SetLimit below, this sends nothing without a bound view and a nonzero pad id.
            if (view != null && view.Id != 0) view.Commands?.SetDroneRouteItem(view.Id, berth, item);
            Rebind();
        }

        void SetLimit(int berth, int limit, int limitMode) {
            popover = 0;
            if (view != null && view.Id != 0) view.Commands?.SetDroneRouteLimit(view.Id, berth, limit, limitMode);
            Rebind();
        }

        void ClearRoute(int berth) {
            popover = 0;
            // This is the row's second action in Card. Unlike the other actions, it also requires
            // the berth to hold a drone.
            if (view != null && view.Id != 0 && slots[berth].Present) view.Commands?.ClearDroneRoute(view.Id, berth);
            Rebind();
        }

        void Unassign(int berth) {
            if (slots[berth].Phase != 0) return; // a drone mid-trip can't be recalled
            // The editor is closed before the command is sent, since the berth is expected to
            // empty.
            editing = -1;
            popover = 0;
            if (view != null && view.Id != 0) view.Commands?.UnassignCargoDrone(view.Id, berth);
            Rebind();
        }

        /// <summary>
        /// The null check covers Unmount running before Mount has created the layer.
        /// </summary>
        public override void Unmount() { layer?.Hide(); }

        sealed class Card {
            /// <summary>
            /// Role codes passed to BeginDroneStopPick and compared with the armed role in Bind: 1
            /// for the source stop, 0 for the target.
            /// </summary>
            const int SourceRole = 1, TargetRole = 0;

            public readonly VisualElement Root;
            public readonly Button ItemButton;
            public readonly Button LimitButton;
            readonly LogisticsDronePadBody owner;
            readonly int index;

            readonly VisualElement emptyRow, emptyMark;
            readonly Label emptyText;
            readonly Button row;
            readonly VisualElement icon, swatch;
            readonly Label plus, summary, status;
            readonly VisualElement editor;
            readonly StopButton source, target;
            readonly Label itemValue, limitValue;
            readonly Button unassign;
            string summarySource, statusSource, emptySource, unassignSource;
            /// <summary>
            /// Set from the slot's Phase in Bind and read by the unassign tooltip at hover time.
            /// </summary>
            bool flying;
            /// <summary>
            /// Starts at int.MinValue, so the first nonzero item always applies its swatch. After
            /// that, the swatch is reapplied only when the item changes.
            /// </summary>
            int swatchItem = int.MinValue;
            /// <summary>
            /// The row tooltip reads this lazily, so it always shows the text from the last
            /// occupied Bind.
            /// </summary>
            string rowTip = "";

            public Card(LogisticsDronePadBody owner, int index) {
                this.owner = owner;
                this.index = index;
                // Root is the card frame; `empty`/`open` on it carry the per-berth and
                // per-editor decoration the USS keys on. It is never hidden.
                Root = InspectorUi.Box("inspector-drone-card");
                // The faded marker and the row marker share one dock colour per berth index.
                var dock = LogisticsRules.DockColor(index);

                // The empty berth: a faded marker and one line of text.
                emptyRow = InspectorUi.Box("inspector-drone-empty");
                emptyMark = InspectorUi.Box("inspector-drone-mark", "faded");
                emptyMark.style.backgroundColor = dock;
                emptyRow.Add(emptyMark);
                emptyText = InspectorUi.Text("inspector-drone-status");
                emptyRow.Add(emptyText);
                Root.Add(emptyRow);

                // The row's first action toggles this berth's editor; its second clears the route.
                row = LogisticsBodies.Btn(() => owner.ToggleEditor(index), () => owner.ClearRoute(index),
                    "inspector-drone-row");
                var mark = InspectorUi.Box("inspector-drone-mark");
                mark.style.backgroundColor = dock;
                row.Add(mark);
                icon = InspectorUi.Box("inspector-drone-icon");
                swatch = InspectorUi.Box("inspector-drone-swatch");
                icon.Add(swatch);
                plus = InspectorUi.Text("inspector-dock-plus", "small");
                plus.text = "+";
                icon.Add(plus);
                row.Add(icon);
                summary = InspectorUi.Text("inspector-drone-summary");
                row.Add(summary);
                status = InspectorUi.Text("inspector-drone-status");
                row.Add(status);
                TooltipTarget.On(row, () => rowTip);
                Root.Add(row);

                editor = InspectorUi.Box("inspector-drone-editor");
                source = new StopButton(() => owner.PickStop(index, SourceRole), "SOURCE");
                editor.Add(source.Root);
                target = new StopButton(() => owner.PickStop(index, TargetRole), "TARGET");
                HudText.SetClass(target.Root, "next", true);
                editor.Add(target.Root);
                var editorRow = InspectorUi.Box("inspector-drone-editor-row");
                // The item and limit buttons open popovers 1 and 2. They are public so BindPopover
                // can anchor each popover to its button.
                ItemButton = LogisticsBodies.Btn(() => owner.TogglePopover(1), null,
                    "inspector-drone-stop", "half");
                ItemButton.Add(Lead("ITEM"));
                itemValue = InspectorUi.Text("val");
                ItemButton.Add(itemValue);
                TooltipTarget.On(ItemButton, "Item the drone ferries");
                editorRow.Add(ItemButton);
                LimitButton = LogisticsBodies.Btn(() => owner.TogglePopover(2), null,
                    "inspector-drone-stop", "half", "next");
                LimitButton.Add(Lead("LIMIT"));
                limitValue = InspectorUi.Text("val");
                LimitButton.Add(limitValue);
                TooltipTarget.On(LimitButton, "The drone stops when the target reaches this stock or the source drops to it");
                editorRow.Add(LimitButton);
                editor.Add(editorRow);

                var footer = InspectorUi.Box("inspector-drone-footer");
                unassign = LogisticsBodies.Btn(() => owner.Unassign(index), null,
                    "inspector-drone-stop", "inspector-drone-unassign");
                // The lambda reads flying each time, so the tooltip follows the latest bound
                // phase.
                TooltipTarget.On(unassign, () => flying
                    ? "A flying drone finishes its trip before it can be recalled"
                    : "Release this drone back beside the pad");
                footer.Add(unassign);
                editor.Add(footer);
                Root.Add(editor);
            }

            static Label Lead(string text) {
                var lead = InspectorUi.Text("lead");
                lead.text = text;
                return lead;
            }

            public void Bind(in Packed.DroneSlotView slot, in Packed.DroneStopPair stop, int padX, int padY,
                             bool open, int armedRole) {
                bool occupied = slot.Present;
                HudText.SetClass(Root, "empty", !occupied);
                // "open" also requires a drone, so an empty berth is never styled as open.
                HudText.SetClass(Root, "open", occupied && open);
                HudText.SetDisplay(emptyRow, !occupied);
                HudText.SetDisplay(row, occupied);
                HudText.SetDisplay(editor, occupied && open);
                // An empty berth returns early. The summary and editor keep their last values but
                // stay hidden.
                if (!occupied) {
                    HudText.SetUpper(emptyText, "No drone", ref emptySource);
                    return;
                }
                int itemId = (int)slot.Item;
                // Exactly one of swatch and plus is visible: the swatch when an item is set, the
                // plus otherwise.
                HudText.SetDisplay(swatch, itemId != 0);
                HudText.SetDisplay(plus, itemId == 0);
                if (itemId != 0 && itemId != swatchItem) {
                    swatchItem = itemId;
                    Icons.ApplyItemSwatch(swatch, itemId);
                }
                int limit = (int)slot.Limit;
                // "Set route" appears only when item, target and source are all 0. With a source
                // set but no item, DroneSummary is called with item 0.
                string route = itemId == 0 && slot.TargetId == 0 && slot.SourceId == 0
                    ? "Set route" : Copy.DroneSummary(itemId, limit, slot.LimitMode);
                string state = Copy.DroneStatus((int)slot.Status, (int)slot.Phase);
                HudText.SetUpper(summary, route, ref summarySource);
                HudText.SetUpper(status, state, ref statusSource);
                rowTip = Copy.DroneRowTip(index, route, state);
                // Editor fields, including flying, are refreshed only while the editor is open.
                // Opening it rebinds the body, so it never shows stale values.
                if (!open) return;
                // The button is unset when SourceId is 0. Its text comes from the parsed stop when
                // present, and otherwise is a prompt.
                source.Bind(slot.SourceId == 0, armedRole == SourceRole,
                    stop.Source.Present ? StopLabel(padX, padY, in stop.Source) : "Pick source Depot",
                    Copy.DroneSourceTip);
                target.Bind(slot.TargetId == 0, armedRole == TargetRole,
                    stop.Target.Present ? StopLabel(padX, padY, in stop.Target) : "Pick target Depot",
                    "Target Depot: the drone unloads here");
                HudText.Set(itemValue, itemId == 0 ? "Pick item" : Copy.ItemLabel(itemId));
                HudText.SetClass(ItemButton, "unset", itemId == 0);
                HudText.Set(limitValue, Copy.DroneLimitValue(limit, slot.LimitMode));
                // A limit of 0 or below marks the limit button as unset.
                HudText.SetClass(LimitButton, "unset", limit <= 0);
                flying = slot.Phase != 0;
                // Disabling the button matches Unassign's own Phase check, which ignores recalls
                // while a drone is mid-trip.
                unassign.SetEnabled(!flying);
                HudText.SetUpper(unassign, "UNASSIGN", ref unassignSource);
            }

            /// <summary>
            /// StopDistance writes next before the following argument reads it, because C#
            /// evaluates arguments left to right.
            /// </summary>
            static string StopLabel(int padX, int padY, in Packed.DroneStopView stop)
                => Copy.DroneStopLabel((int)stop.Type, LogisticsRules.StopDistance(padX, padY, stop.X, stop.Y,
                    out string next), next);
        }

        /// <summary>
        /// A stop button whose armed state replaces both its text and its tooltip while a map pick
        /// is in progress.
        /// </summary>
        sealed class StopButton {
            public readonly Button Root;
            readonly Label value;
            bool armed;
            string tip = "";
            public StopButton(Action onClick, string lead) {
                Root = LogisticsBodies.Btn(onClick, null, "inspector-drone-stop", "wide");
                var leadLabel = InspectorUi.Text("lead");
                leadLabel.text = lead;
                Root.Add(leadLabel);
                value = InspectorUi.Text("val");
                Root.Add(value);
                TooltipTarget.On(Root, () => armed ? "Click a Depot on the map. Esc cancels." : tip);
            }

            public void Bind(bool unset, bool isArmed, string text, string idleTip) {
                armed = isArmed;
                tip = idleTip;
                // The unset style is suppressed while armed, so only the picking style shows.
                HudText.SetClass(Root, "unset", unset && !isArmed);
                HudText.SetClass(Root, "picking", isArmed);
                HudText.Set(value, isArmed ? "SELECTING…" : text);
            }
        }
    }

    /// <summary>
    /// The two ways a pad limits one berth's drone, plus the stock levels they are checked
    /// against: one click chooses the mode, another chooses how many.
    /// </summary>
    public sealed class LogisticsLimitMenu {
        public readonly VisualElement Root;
        readonly Button atTarget, atSource;
        readonly Button[] steps;
        /// <summary>
        /// Replaced on every Bind. Both the mode buttons and the step chips call it with (limit,
        /// mode).
        /// </summary>
        Action<int, int> onPick;
        /// <summary>
        /// A snapshot from the last Bind. Each chip sends this mode, and each mode button sends
        /// this limit.
        /// </summary>
        int limit, limitMode;

        public LogisticsLimitMenu() {
            Root = LogisticsBodies.Hit("inspector-limit-menu");
            LogisticsBodies.Swallow(Root);
            var head = InspectorUi.Text("inspector-limit-head");
            head.text = "STOCK LIMIT";
            Root.Add(head);
            // Mode codes are 0 for stock at target and 1 for stock at source, matching Bind's
            // "sel" checks.
            atTarget = Mode("STOCK AT TARGET", "Keeps the target filled to the limit", 0);
            Root.Add(atTarget);
            atSource = Mode("STOCK AT SOURCE", "Never drains the source below the limit", 1);
            Root.Add(atSource);
            var row = InspectorUi.Box("inspector-limit-steps");
            int[] stepValues = LogisticsRules.LimitSteps;
            steps = new Button[stepValues.Length];
            for (int i = 0; i < stepValues.Length; i++) {
                int step = stepValues[i];
                // step is a fresh local in each iteration, so each chip sends its own value
                // together with the current mode.
                var chip = LogisticsBodies.Btn(() => onPick?.Invoke(step, limitMode), null,
                    "inspector-limit-step");
                chip.text = step.ToString(CultureInfo.InvariantCulture);
                HudText.SetClass(chip, "next", i > 0);
                steps[i] = chip;
                row.Add(chip);
            }
            Root.Add(row);
        }

        Button Mode(string name, string hint, int mode) {
            // A positive current limit is kept when the mode changes. A limit of 0 or below is
            // replaced by LimitSteps[0]; for example, 50 stays 50.
            var button = LogisticsBodies.Btn(() => onPick?.Invoke(limit > 0 ? limit
                    : LogisticsRules.LimitSteps[0], mode), null, "inspector-limit-mode");
            var label = InspectorUi.Text("inspector-limit-mode-name");
            label.text = name;
            button.Add(label);
            var text = InspectorUi.Text("inspector-limit-mode-hint");
            text.text = hint;
            button.Add(text);
            return button;
        }

        public void Bind(int currentLimit, int currentMode, Action<int, int> pick) {
            limit = currentLimit;
            limitMode = currentMode;
            onPick = pick;
            HudText.SetClass(atTarget, "sel", currentMode == 0);
            HudText.SetClass(atSource, "sel", currentMode == 1);
            int[] values = LogisticsRules.LimitSteps;
            // Values are matched by index with the chips built from LimitSteps at construction. A
            // limit that is not one of the steps highlights no chip.
            for (int i = 0; i < steps.Length; i++) HudText.SetClass(steps[i], "sel", values[i] == currentLimit);
        }
    }
}
