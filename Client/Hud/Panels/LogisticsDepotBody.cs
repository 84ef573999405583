/*
 * Adds export docks and reservation pins to the depot's slot grid. Bind parses the selection's
 * packed exports, reservations and contents into reusable lists, then grows the dock cells and
 * pins as needed and rebinds them in place. A single picker, shown through the popover layer,
 * edits either one slot's reservation or one dock's export. `editing` and `editingIndex` record
 * which one, and Open/Close rebind the whole body so the open target is highlighted. Each choice
 * closes the picker and is sent as a command for `View.Id`. The parsed lists change only when Bind
 * re-reads the selection.
 */
using System.Collections.Generic;
using Perimeter.Client.Packed;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    //  A depot's own rail and export row
    //
    //  Two different choices, deliberately: `reservations` is what a slot is
    //  KEPT FOR, `exports` is what a dock PUSHES OUT
    public sealed class LogisticsDepotBody : DepotBody
    {
        /// <summary>
        /// Dock cells and pins are only ever added; cells past the current count are hidden, not
        /// removed.
        /// </summary>
        private readonly List<LogisticsChoiceCell> docks = new List<LogisticsChoiceCell>();
        private readonly List<VisualElement> pins = new List<VisualElement>();
        /// <summary>
        /// These are read through PackedItems.Get with 0 as the default: dockExports by dock index
        /// and stock by item id.
        /// </summary>
        private readonly List<PackedPair> dockExports = new List<PackedPair>();
        private readonly List<PackedPair> reservations = new List<PackedPair>();
        private readonly List<PackedPair> stock = new List<PackedPair>();

        private VisualElement outputs;
        private VisualElement dockRow;
        private Label outputsLabel;
        private string outputsSource;
        /// <summary>
        /// -1 while nothing is open; `editing` says whether the index is a slot or a dock.
        /// </summary>
        private int editingIndex = -1;
        private int dockCount;

        private LogisticsItemPicker picker;
        private LogisticsPopoverLayer layer;
        private Editing editing = Editing.None;

        public VisualElement DockAt(int index) { return docks[index].Root; }
        public int DockCount { get { return dockCount; } }
        public VisualElement PinAt(int index) { return pins[index]; }

        public VisualElement OpenPicker { get { return layer.Open; } }
        public LogisticsItemPicker Picker { get { return picker; } }

        public override void Mount()
        {
            base.Mount();
            LogisticsBodies.AttachStyle(Frame);

            outputs = InspectorUi.Box("inspector-outputs");
            outputsLabel = InspectorUi.Text("inspector-outputs-label");
            HudText.SetUpper(outputsLabel, "Outputs", ref outputsSource);
            outputs.Add(outputsLabel);
            dockRow = InspectorUi.Box("inspector-dock-row");
            outputs.Add(dockRow);
            OutputsHost.Add(outputs);

            picker = new LogisticsItemPicker();
            layer = new LogisticsPopoverLayer(Frame.BodyZone);
            // Registers a frame callback that re-places the popover layer each time the frame runs
            // its leaves.
            Frame.AddLeaf((tick, dt, now) => layer.Place());
        }

        public override void Bind(InspectorView v)
        {
            base.Bind(v);
            SelectionSlice s = v.Selection;
            // A type with no export docks gets 0 here, which hides the whole outputs host.
            dockCount = BodiesARules.ExportDockCount(s.Type);
            PackedItems.ParseExports(s.Exports, dockCount, dockExports);
            PackedItems.ParseReservations(s.Reservations, SlotCount, reservations);
            PackedItems.ParseItemCounts(s.Contents, stock);
            HudText.SetDisplay(OutputsHost, dockCount > 0);

            while (docks.Count < dockCount)
            {
                // A copy of the index is captured so each cell's callbacks keep their own dock
                // number.
                int index = docks.Count;
                var cell = new LogisticsChoiceCell(() => ToggleDock(index), () => ClearDock(index),
                    () => DockTip(index));
                cell.Root.name = "inspector-dock-" + index;
                HudText.SetClass(cell.Root, "dock", true);
                // Every dock except the first gets the "next" class.
                HudText.SetClass(cell.Root, "next", index > 0);
                docks.Add(cell);
                dockRow.Add(cell.Root);
            }
            for (int i = 0; i < docks.Count; i++)
            {
                bool on = i < dockCount;
                HudText.SetDisplay(docks[i].Root, on);
                if (!on) continue;
                // Item 0 means the dock exports nothing.
                int item = PackedItems.Get(dockExports, i, 0);
                //  Colour tells the docks apart only when there is more than one
                docks[i].Bind(item, null,
                    dockCount > 1 ? (UnityEngine.Color?)LogisticsRules.DockColor(i) : null,
                    editing == Editing.Dock && editingIndex == i);
                docks[i].SetState(StateOf(i, item, s.ExportOutlets));
            }

            BindPins();
            // While a picker is open it is rebound too, so its current choice follows freshly
            // parsed exports or slots.
            if (editing != Editing.None) BindPicker();
        }

        private ExportState StateOf(int dock, int item, int outlets)
        {
            // Only stock above the amount kept for reservations counts as exportable. For example,
            // holding 30 with a floor of 20 passes a surplus of 10. The dock's outlet is bit
            // `dock` of the mask, so dock 2 tests 4, which is set in outlets 5.
            if (item == 0) return ExportState.Off;
            int held = PackedItems.Get(stock, item, 0);
            int floor = LogisticsRules.ExportFloor(reservations, item, SlotSize);
            return LogisticsRules.ExportStateFor(item, held - floor,
                (outlets & (1 << dock)) != 0);
        }

        //  A reservation is the one thing that exists without any stock at
        //  all, so every slot gets a pin
        private void BindPins()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                // Pins are created lazily for slots beyond those already seen, then reused.
                if (i >= pins.Count)
                {
                    int index = i;
                    VisualElement pin = LogisticsBodies.Hit("logistics-pin");
                    pin.Add(InspectorUi.Box("logistics-pin-mark"));
                    pin.RegisterCallback<PointerDownEvent>(e =>
                    {
                        if (e.button != 0) return;
                        // Stops the press from also reaching the cell the pin sits in, which would
                        // open the slot picker.
                        e.StopPropagation();
                        TogglePin(index);
                    });
                    // Bounds-checked because the slot list can shrink after this pin was built.
                    TooltipTarget.On(pin, () => index < Slots.Count && Slots[index].Reserved
                        ? "Release this slot" : "Reserve this slot for this item");
                    pins.Add(pin);
                    CellAt(i).Add(pin);
                }

                DepotSlot slot = Slots[i];
                bool on = slot.Item != 0 || slot.Reserved;
                // StyleKeyword.Null clears the inline value so the stylesheet decides how a
                // visible pin displays.
                pins[i].style.display = on ? new StyleEnum<DisplayStyle>(StyleKeyword.Null) : DisplayStyle.None;
                HudText.SetClass(pins[i], "on", slot.Reserved);
                HudText.SetClass(CellAt(i), "open", editing == Editing.Slot && editingIndex == i);
            }
        }

        protected override void OnCellClicked(int index)
        {
            // A second click on the cell whose picker is open closes it; any other cell moves the
            // single picker there.
            if (editing == Editing.Slot && editingIndex == index) Close();
            else Open(Editing.Slot, index);
        }

        protected override string CellTip(int index)
        {
            // Empty in-range slots get their own hint; everything else falls back to the base tip.
            if (index >= 0 && index < Slots.Count && Slots[index].Item == 0)
                return "Empty slot · click to assign it an item";
            return base.CellTip(index);
        }

        private string DockTip(int index)
        {
            int item = PackedItems.Get(dockExports, index, 0);
            if (item == 0) return "Dock: click to choose what leaves here";
            // Without a view, outlets count as 0, so no dock is treated as having a live outlet.
            return Copy.DockTip(item, StateOf(index, item, View != null ? View.Selection.ExportOutlets : 0));
        }

        private void ToggleDock(int index)
        {
            if (editing == Editing.Dock && editingIndex == index) Close();
            else Open(Editing.Dock, index);
        }

        //  Called from the test surface too
        public void OpenSlotPicker(int index) { Open(Editing.Slot, index); }
        public void OpenDockPicker(int index) { Open(Editing.Dock, index); }

        private void Open(Editing kind, int index)
        {
            // State is set before BindPicker, which reads it. Refresh then rebinds so the open
            // cell or dock shows as open.
            editing = kind;
            editingIndex = index;
            BindPicker();
            VisualElement parent = kind == Editing.Dock ? docks[index].Root : CellAt(index);
            layer.Show(picker.Root, parent);
            Refresh();
        }

        private void Close()
        {
            editing = Editing.None;
            editingIndex = -1;
            layer.Hide();
            Refresh();
        }

        private void Refresh()
        {
            // Without a bound view nothing is redrawn.
            if (View != null) Bind(View);
        }

        private void BindPicker()
        {
            string contents = View != null ? View.Selection.Contents : "";
            if (editing == Editing.Dock)
            {
                int dock = editingIndex;
                // The dock number is captured so the callbacks act on the dock that was open when
                // the picker was bound.
                picker.Bind(contents, PackedItems.Get(dockExports, dock, 0),
                    item => Route(dock, item), () => Route(dock, 0));
                return;
            }
            int slot = editingIndex;
            // An out-of-range slot presents 0 as the current choice.
            int current = slot >= 0 && slot < Slots.Count ? Slots[slot].Item : 0;
            picker.Bind(contents, current, item => Reserve(slot, item), () => Reserve(slot, 0));
        }

        private void TogglePin(int index)
        {
            if (index >= Slots.Count) return;
            DepotSlot s = Slots[index];
            // A reserved slot is released by sending 0; otherwise the slot is reserved for the
            // item it currently holds.
            Reserve(index, s.Reserved ? 0 : s.Item);
        }

        //  0 releases the slot
        private void Reserve(int slot, int item)
        {
            // Closing comes first, so the picker hides even when no command can be sent because
            // there is no view or the id is 0.
            Close();
            if (View != null && View.Id != 0)
                View.Commands?.SetDepotReservation(View.Id, slot, item);
        }

        //  0 clears the export, so "no export" is a first-class answer rather
        //  than the absence of one
        private void Route(int dock, int item)
        {
            Close();
            if (View != null && View.Id != 0)
                View.Commands?.SetDepotExport(View.Id, dock, item);
        }

        private void ClearDock(int dock)
        {
            // An already empty dock sends no command.
            if (PackedItems.Get(dockExports, dock, 0) == 0) return;
            Route(dock, 0);
        }

        public override void Unmount()
        {
            // The layer is null if Mount never ran.
            layer?.Hide();
            base.Unmount();
        }

        private enum Editing { None, Slot, Dock }
    }
}
