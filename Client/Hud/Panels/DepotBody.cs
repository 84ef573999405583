/*
 * Shows a depot's storage in the inspector as a fill gauge, a capacity text line and a grid of
 * slot cells. Mount builds these elements once, and Bind must come after it because Bind writes
 * into the gauge, label and grid that Mount creates. Each Bind asks BodiesARules for slot count,
 * slot size and capacity from the selection type and team unlocks. It then fills the reused slot,
 * stock and reserved lists and parses the exports. UI writes happen only when a cached last value
 * differs. Cells are created on demand and hidden, never removed, when the slot count drops, and
 * each cell caches its own item, count, meter and opacity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    public class DepotBody : InspectorBody
    {
        /// <summary>
        /// Grid width used only to tag cells for styling. With 12 slots, indexes 0, 5 and 10 get
        /// "row-start", and indexes 5 to 11 get "next-row".
        /// </summary>
        public const int Columns = 5;

        /// <summary>
        /// Reused across Bind calls: DepotInventory fills slots, stock and reserved, and
        /// ParseExports fills exports, so no new lists are allocated per refresh.
        /// </summary>
        readonly List<DepotSlot> slots = new List<DepotSlot>();
        readonly List<PackedPair> stock = new List<PackedPair>();
        readonly List<PackedPair> reserved = new List<PackedPair>();
        readonly List<PackedPair> exports = new List<PackedPair>();
        readonly List<Cell> cells = new List<Cell>();
        VisualElement grid;
        HudGradient gaugeFill;
        Label capacityLine;
        /// <summary>
        /// NaN and int.MinValue start values differ from any ordinary reading, so the first Bind
        /// always writes the gauge width and the capacity text.
        /// </summary>
        float lastGauge = float.NaN;
        double lastAmount = double.NaN;
        int lastCapacity = int.MinValue;
        int lastSlots = int.MinValue;
        int lastSize = int.MinValue;
        int lastOverflow = int.MinValue;

        protected VisualElement OutputsHost { get; private set; }
        protected InspectorView View { get; private set; }
        public override bool ReadsResources => true;
        public IReadOnlyList<DepotSlot> Slots => slots;
        public int SlotCount { get; private set; }
        public int SlotSize { get; private set; }
        public int Capacity { get; private set; }
        public int Overflow { get; private set; }

        /// <summary>
        /// Valid only for indexes below the number of cells created so far. That number only grows,
        /// up to the largest SlotCount seen, and a higher index throws from the list indexer.
        /// </summary>
        public VisualElement CellAt(int index) => cells[index].Root;

        public string CapacityText => capacityLine.text;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            OutputsHost = InspectorUi.Box("inspector-outputs-host");
            Frame.BodyZone.Add(OutputsHost);

            VisualElement line = InspectorUi.Box("inspector-capacity");
            VisualElement gauge = InspectorUi.Box("inspector-gauge");
            gaugeFill = new HudGradient { pickingMode = PickingMode.Ignore };
            gaugeFill.AddToClassList("inspector-gauge-fill");
            gauge.Add(gaugeFill);
            line.Add(gauge);
            capacityLine = InspectorUi.Text("inspector-rate", "inspector-capacity-line");
            line.Add(capacityLine);
            Frame.BodyZone.Add(line);

            grid = InspectorUi.Box("inspector-grid");
            Frame.BodyZone.Add(grid);
        }

        /// <summary>
        /// Derives slot layout and capacity from the selected type plus team unlocks, then
        /// refreshes the gauge, text and cells. Each part is written only when its inputs changed
        /// since the previous call.
        /// </summary>
        public override void Bind(InspectorView v)
        {
            View = v;
            SelectionSlice s = v.Selection;
            string unlocks = v.Resources.TeamUnlocks;
            SlotCount = BodiesARules.DepotSlotsFor(s.Type, unlocks);
            SlotSize = BodiesARules.SlotSizeFor(s.Type, unlocks);
            Capacity = BodiesARules.DepotCapacityFor(s.Type, unlocks);
            // DepotInventory spreads contents and reservations over SlotCount slots of SlotSize
            // each and returns the amount that did not fit, which drives the warning style below.
            Overflow = BodiesARules.DepotInventory(s.Contents, s.Reservations,
                SlotCount, SlotSize, slots, stock, reserved);
            PackedItems.ParseExports(s.Exports, BodiesARules.ExportDockCount(s.Type), exports);

            // A zero capacity yields 0 instead of dividing by zero, and the result is capped at
            // 100. Amount 150 of 200 gives 75 percent, and amount 300 of 200 gives 150, capped to
            // 100.
            float pct = Capacity == 0 ? 0f : (float)Math.Min(100d, (s.Amount / Capacity) * 100d);
            if (!pct.Equals(lastGauge))
            {
                lastGauge = pct;
                gaugeFill.style.width = Length.Percent(pct);
            }

            // The text depends on five inputs, so any one changing rebuilds it. The "warn" class
            // is on exactly while Overflow is positive.
            if (!s.Amount.Equals(lastAmount) || Capacity != lastCapacity
                || SlotCount != lastSlots || SlotSize != lastSize || Overflow != lastOverflow)
            {
                lastAmount = s.Amount;
                lastCapacity = Capacity;
                lastSlots = SlotCount;
                lastSize = SlotSize;
                lastOverflow = Overflow;
                capacityLine.text = Copy.DepotCapacityLine(s.Amount, Capacity,
                    SlotCount, SlotSize, Overflow);
                HudText.SetClass(capacityLine, "warn", Overflow > 0);
            }

            // New cells take the current count as their index, and their click and tooltip
            // closures keep that index for the cell's whole life.
            while (cells.Count < SlotCount)
            {
                Cell cell = new Cell(this, cells.Count);
                cells.Add(cell);
                grid.Add(cell.Root);
            }

            for (int i = 0; i < cells.Count; i++)
            {
                // Cells left over from a larger earlier layout stay in the grid but are hidden.
                bool shown = i < SlotCount;
                HudText.SetDisplay(cells[i].Root, shown);
                if (!shown)
                {
                    continue;
                }
                // slots must hold at least SlotCount entries after DepotInventory, or this indexer
                // throws.
                DepotSlot slot = slots[i];
                // Item 0 marks an empty slot. A stored item counts as draining when any export
                // entry has that item as its value, which shows the cell's corner marker.
                bool draining = slot.Item != 0 && Exported(slot.Item);
                cells[i].Bind(slot, SlotSize, draining, i % Columns == 0, i >= Columns);
            }
        }

        /// <summary>
        /// Hook for subclasses. The base depot ignores clicks.
        /// </summary>
        protected virtual void OnCellClicked(int index)
        {
        }

        /// <summary>
        /// Returns an empty string for an index outside the current slot list, fixed text for a
        /// slot with no item, and otherwise Copy's tip with count, slot size, reservation and
        /// export state.
        /// </summary>
        protected virtual string CellTip(int index)
        {
            if (index < 0 || index >= slots.Count)
            {
                return "";
            }
            DepotSlot slot = slots[index];
            return slot.Item == 0 ? "Empty slot" :
                Copy.DepotSlotTip(slot.Item, slot.Count, SlotSize, slot.Reserved, Exported(slot.Item));
        }

        /// <summary>
        /// Linear scan of the parsed exports. The list holds at most as many entries as
        /// ExportDockCount allowed ParseExports to read.
        /// </summary>
        protected bool Exported(int item)
        {
            for (int i = 0; i < exports.Count; i++)
            {
                if (exports[i].Value == item)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// One grid cell. It keeps child elements for the empty look, the item swatch, the fill
        /// meter, the count and the export corner, and toggles their display instead of rebuilding
        /// them.
        /// </summary>
        sealed class Cell
        {
            public readonly VisualElement Root;
            readonly VisualElement empty;
            readonly VisualElement swatch;
            readonly Label count;
            readonly VisualElement meter;
            readonly VisualElement meterFill;
            readonly VisualElement corner;
            /// <summary>
            /// Cached item id. It is not reset when the slot empties, so a slot that empties and
            /// refills with the same item keeps the swatch already applied.
            /// </summary>
            int item = int.MinValue;
            int lastCount = int.MinValue;
            float lastMeter = float.NaN;
            float lastOpacity = float.NaN;

            public Cell(DepotBody owner, int index)
            {
                Root = new VisualElement();
                Root.AddToClassList("hud-well");
                Root.AddToClassList("inspector-cell");
                Root.AddManipulator(new Clickable(() => owner.OnCellClicked(index)));
                TooltipTarget.On(Root, () => owner.CellTip(index));

                empty = InspectorUi.Box("inspector-cell-empty");
                Root.Add(empty);
                swatch = InspectorUi.Box("inspector-cell-swatch");
                Root.Add(swatch);
                meter = InspectorUi.Box("inspector-cell-meter");
                meterFill = InspectorUi.Box("inspector-cell-meter-fill");
                meter.Add(meterFill);
                Root.Add(meter);
                count = InspectorUi.Text("inspector-cell-count");
                Root.Add(count);
                corner = InspectorUi.Box("inspector-cell-corner");
                Root.Add(corner);
            }

            public void Bind(DepotSlot slot, int slotSize, bool draining, bool rowStart, bool laterRow)
            {
                HudText.SetClass(Root, "row-start", rowStart);
                HudText.SetClass(Root, "next-row", laterRow);
                HudText.SetClass(Root, "reserved", slot.Reserved);
                HudText.SetDisplay(corner, draining);
                bool has = slot.Item != 0;
                HudText.SetDisplay(empty, !has);
                HudText.SetDisplay(swatch, has);
                if (has && slot.Item != item)
                {
                    item = slot.Item;
                    Icons.ApplyItemSwatch(swatch, slot.Item);
                }
                // A slot with an item but zero count is drawn at quarter opacity.
                float opacity = slot.Count == 0 ? 0.25f : 1f;
                if (has && !opacity.Equals(lastOpacity))
                {
                    lastOpacity = opacity;
                    swatch.style.opacity = opacity;
                }
                // Count and meter appear only for a stored item with a positive count. The early
                // return leaves the count and meter caches as they were, so they are rewritten
                // only if the value differs when the cell shows again.
                bool counted = has && slot.Count > 0;
                HudText.SetDisplay(count, counted);
                HudText.SetDisplay(meter, counted);
                if (!counted)
                {
                    return;
                }
                if (slot.Count != lastCount)
                {
                    lastCount = slot.Count;
                    count.text = slot.Count
                        .ToString(CultureInfo.InvariantCulture);
                }
                // Meter width as a percent of slot size, 0 when size is not positive, capped at
                // 100. Count 30 in a 50 slot gives 60, and 80 in a 50 slot gives 100.
                float pct = slotSize <= 0 ? 0f :
                    (float)Math.Min(100d, (slot.Count * 100d) / slotSize);
                if (!pct.Equals(lastMeter))
                {
                    lastMeter = pct;
                    meterFill.style.width = Length.Percent(pct);
                }
            }
        }
    }
}
