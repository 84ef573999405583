/*
 * Builds UI Toolkit inspector pieces for logistics machines: an item-picker popover, a dock-style
 * choice cell, a fill meter, and the Refinery and Splitter inspector bodies, along with static
 * rules the panels share. Each body builds its elements once in Mount and refreshes them in Bind
 * from an InspectorView selection, so Mount must run first. Most widgets remember the last value
 * they drew and skip rewriting text or styles when that value has not changed. The Splitter body
 * gives each output face a choice cell and opens its own picker under the clicked cell through a
 * popover layer. It then sends the picked filter as a command and rebinds. Item choices travel as
 * ints: positive values are item types, and 0 and -1 are the two non-item picks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Perimeter.Client.Game;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>The item palette popover: a clear and an off button over a
    /// grid of item cells. The callbacks decide what a pick means (`-1` is
    /// off, `0` is Any).</summary>
    public sealed class LogisticsItemPicker
    {
        /// <summary>
        /// Cells per grid row. With the row loop below, item index 6 opens the second row and is
        /// marked row-start, and index 7 sits beside it.
        /// </summary>
        public const int Columns = 6;

        /// <summary>
        /// The popover card a layer shows and hides. It is built once in the constructor and reused
        /// across every Bind.
        /// </summary>
        public readonly VisualElement Root;
        private readonly Button clear;
        /// <summary>A pick-one picker has no "any" mode. Its off button hands
        /// the -1 sentinel instead and the caller decides what that means;
        /// hidden on an any-mode picker.</summary>
        private readonly Button off;
        /// <summary>
        /// One button per entry of LogisticsRules.PickerItems, in the same order, so a cell's index
        /// equals its item's index there.
        /// </summary>
        private readonly Button[] cells;
        /// <summary>
        /// Item counts refilled on each Bind. Cell tooltips read this list when they are shown, so
        /// they reflect the counts from the latest Bind.
        /// </summary>
        private readonly List<PackedPair> stock = new();
        /// <summary>
        /// Replaced on every Bind. The button lambdas call through these fields, so the one set of
        /// buttons serves whichever caller bound last.
        /// </summary>
        private Action<int> onPick;
        private Action onClear;
        private Action onOff;
        private string clearSource, offSource;

        /// <summary>
        /// Looks the item up in PickerItems. Returns null for 0, -1 or any value not in that list.
        /// </summary>
        public VisualElement CellFor(int item) =>
            Array.IndexOf(LogisticsRules.PickerItems, item) is int i && i >= 0 ? cells[i] : null;

        public LogisticsItemPicker()
        {
            Root = LogisticsBodies.Hit("inspector-picker");
            LogisticsBodies.Swallow(Root);
            var head = InspectorUi.Box("inspector-picker-head");
            clear = LogisticsBodies.Btn(() => onClear?.Invoke(), null, "inspector-picker-clear");
            head.Add(clear);
            // Shares the clear button's class and adds next. Bind shows it only when an off
            // callback is supplied.
            off = LogisticsBodies.Btn(() => onOff?.Invoke(), null, "inspector-picker-clear", "next");
            head.Add(off);
            Root.Add(head);

            var grid = InspectorUi.Box("inspector-picker-grid");
            var items = LogisticsRules.PickerItems;
            cells = new Button[items.Length];
            VisualElement row = null;
            for (var i = 0; i < items.Length; i++)
            {
                // Each multiple of Columns opens a new row. Every row except the first gets
                // next-row, so with 14 items there are three rows of 6, 6 and 2 cells.
                if (i % Columns == 0)
                {
                    row = InspectorUi.Box("inspector-picker-row");
                    HudText.SetClass(row, "next-row", i > 0);
                    grid.Add(row);
                }

                var item = items[i];
                // A cell reports its own item value; the caller's pick callback decides what
                // happens.
                var cell = LogisticsBodies.Btn(() => onPick?.Invoke(item), null, "inspector-picker-cell");
                HudText.SetClass(cell, "row-start", i % Columns == 0);
                var swatch = InspectorUi.Box("inspector-picker-icon");
                Icons.ApplyItemSwatch(swatch, item);
                cell.Add(swatch);
                // A for loop has a single i for the whole loop. Without this copy, every tooltip
                // would read items[items.Length] after the loop ends.
                var index = i;
                TooltipTarget.On(cell, () => Copy.PickerCellTip(items[index], PackedItems.Get(stock, items[index])));
                cells[i] = cell;
                row.Add(cell);
            }
            Root.Add(grid);
        }

        public void Bind(string stockPacked, int picked, Action<int> pick, Action clearAction, Action pickOff = null)
        {
            onPick = pick;
            onClear = clearAction;
            onOff = pickOff;
            // A null stock string is parsed as empty, which leaves every count at zero and no cell
            // stocked.
            PackedItems.ParseItemCounts(stockPacked ?? "", stock);
            // A pick-one picker relabels its clear button: Anything means "clear".
            HudText.SetUpper(clear, pickOff == null ? "Clear" : "Anything", ref clearSource);
            // The off button is shown only when pickOff is given. Its label is still set either
            // way, so it reads Off once shown.
            HudText.SetDisplay(off, pickOff != null);
            HudText.SetUpper(off, "Off", ref offSource);
            var items = LogisticsRules.PickerItems;
            for (var i = 0; i < cells.Length; i++)
            {
                // A picked value of 0 or -1 matches no cell, so no cell is on. The on cell never
                // also gets stocked, even when its count is above zero.
                var on = items[i] == picked;
                HudText.SetClass(cells[i], "on", on);
                HudText.SetClass(cells[i], "stocked", !on && PackedItems.Get(stock, items[i]) > 0);
            }
        }
    }

    /// <summary>One choice row rendered as a dock output: swatch or a +/−,
    /// count line, colour strip.</summary>
    public sealed class LogisticsChoiceCell
    {
        public readonly Button Root;
        private readonly VisualElement swatch, strip, line;
        private readonly Label mark, letter;
        /// <summary>
        /// The last choice drawn. It starts at int.MinValue, which is none of -1, 0 or an item
        /// type, so the first Bind always writes the swatch or the mark.
        /// </summary>
        private int item = int.MinValue;
        private string lastLetter;
        /// <summary>
        /// Starts with negative channels, which no ordinary 0..1 colour has, so the first Bind with
        /// a colour always writes the strip background.
        /// </summary>
        private Color lastStrip = new Color(-1, -1, -1, -1);

        /// <summary>
        /// The tooltip is a function, so its text is computed each time it is shown rather than
        /// once at construction.
        /// </summary>
        public LogisticsChoiceCell(Action onClick, Action onRightClick, Func<string> tip)
        {
            Root = LogisticsBodies.Btn(onClick, onRightClick, "inspector-slot", "logistics-choice");
            var icon = InspectorUi.Box("inspector-slot-icon");
            swatch = InspectorUi.Box("inspector-slot-swatch");
            icon.Add(swatch);
            mark = InspectorUi.Text("inspector-dock-plus");
            icon.Add(mark);
            Root.Add(icon);
            strip = InspectorUi.Box("inspector-dock-mark");
            Root.Add(strip);
            line = InspectorUi.Box("inspector-slot-count");
            letter = InspectorUi.Text("inspector-slot-count-text");
            line.Add(letter);
            Root.Add(line);
            TooltipTarget.On(Root, tip);
        }

        /// <summary>`countLetter` null hides the count line; `markColor` null
        /// hides the colour strip.</summary>
        public void Bind(int choice, string countLetter, Color? markColor, bool open)
        {
            // -1 draws a minus and adds the warn class, 0 draws a plus, and a positive choice
            // hides the mark and shows the item swatch instead.
            var any = choice == -1;
            var item = choice > 0;
            HudText.SetDisplay(swatch, item);
            HudText.SetDisplay(mark, !item);
            // The display toggles above run on every call. Only a changed choice re-applies the
            // swatch or the mark text.
            if (choice != this.item)
            {
                this.item = choice;
                if (item) Icons.ApplyItemSwatch(swatch, choice);
                else mark.text = any ? "−" : "+";
            }
            HudText.SetDisplay(line, countLetter != null);
            // A null letter only hides the line; lastLetter is kept, so showing the same letter
            // again later does not rewrite the label.
            if (countLetter != null && countLetter != lastLetter)
            {
                lastLetter = countLetter;
                letter.text = countLetter;
            }
            HudText.SetDisplay(strip, markColor != null);
            // Compares the colour value itself, so rebinding the same colour leaves the style
            // untouched.
            if (markColor != null && markColor.Value != lastStrip)
            {
                lastStrip = markColor.Value;
                strip.style.backgroundColor = markColor.Value;
            }
            HudText.SetClass(Root, "open", open);
            HudText.SetClass(Root, "warn", any);
        }

        /// <summary>Marks a held or a blocked export; running is neither.</summary>
        public void SetState(ExportState state)
        {
            // Off and Running clear both classes, because each class is set only on an exact
            // match.
            HudText.SetClass(Root, "held", state == ExportState.Held);
            HudText.SetClass(Root, "blocked", state == ExportState.Blocked);
        }
    }

    /// <summary>One status meter: a label, the reading and a fill track.</summary>
    public sealed class LogisticsMeter
    {
        public readonly VisualElement Root;
        private readonly Label label, value;
        private readonly VisualElement fill;
        /// <summary>
        /// NaN starting values mean the first Bind with ordinary numbers never matches and always
        /// draws.
        /// </summary>
        private double lastValue = double.NaN, lastMax = double.NaN;

        public LogisticsMeter(string labelText, bool good = false)
        {
            Root = InspectorUi.Box("logistics-meter");
            var row = InspectorUi.Box("logistics-stat");
            label = InspectorUi.Text("logistics-stat-label");
            label.text = labelText;
            row.Add(label);
            value = InspectorUi.Text("logistics-stat-value");
            row.Add(value);
            Root.Add(row);
            var track = InspectorUi.Box("logistics-meter-track");
            fill = InspectorUi.Box("logistics-meter-fill");
            HudText.SetClass(fill, "good", good);
            track.Add(fill);
            Root.Add(track);
        }

        public string ValueText => value.text;

        public void Bind(double v, double max)
        {
            // Both the reading and the max must match the last call to skip the update. A change
            // in max alone redraws the text and the fill.
            if (v.Equals(lastValue) && max.Equals(lastMax)) return;
            lastValue = v;
            lastMax = max;
            value.text = Copy.MeterValue(v, max);
            // Fill is v/max as a percent, clamped to 0..100. For example, 7 of 10 gives 70%, 15 of
            // 10 gives 100%, and a max of 0 or less gives 0%.
            var pct = max <= 0 ? 0f : (float)Math.Max(0, Math.Min(100, v / max * 100));
            fill.style.width = Length.Percent(pct);
        }
    }

    /// <summary>The Refinery body: status, output buffer, unloading speed.</summary>
    public sealed class LogisticsRefineryBody : InspectorBody
    {
        /// <summary>
        /// Recomputed on every Bind, even when the labels are left unchanged.
        /// </summary>
        public RefineryStatus Status { get; private set; }

        private Label status, notice;
        private LogisticsMeter output;

        public string StatusText => status.text;

        /// <summary>
        /// Creates status, notice and output. Bind dereferences all three, so Bind before Mount
        /// would fail.
        /// </summary>
        public override void Mount()
        {
            LogisticsBodies.AttachStyle(Frame);
            var body = InspectorUi.Box("logistics-panel", "refinery-panel");
            // The overview row: a label and the live status reading.
            VisualElement Attribution(string label)
            {
                var row = InspectorUi.Box("logistics-stat", "logistics-overview");
                row.Add(Text("logistics-stat-label", label));
                // Assigns the status field as a side effect, so Attribution must run inside Mount
                // before Bind reads status.
                status = InspectorUi.Text("logistics-stat-value");
                row.Add(status);
                return row;
            }
            body.Add(Attribution("Harvester unloading"));
            var out_ = InspectorUi.Box("logistics-output");
            var swatch = InspectorUi.Box("logistics-item-icon");
            // The output swatch always shows TitaniteOre, whatever the selection holds.
            Icons.ApplyItemSwatch(swatch, (int)ItemType.TitaniteOre);
            out_.Add(swatch);
            output = new LogisticsMeter(Copy.RefineryOutputLabel);
            out_.Add(output.Root);
            body.Add(out_);
            // The speed is read from the balance table once at Mount; later binds do not refresh
            // it.
            body.Add(Stat("Unloading speed", Copy.RefinerySpeed(SimTables.HARVESTER_BALANCE.unloadPerSecond)));
            body.Add(Stat("Dock capacity", "1 Harvester"));
            notice = InspectorUi.Text("logistics-notice");
            body.Add(notice);
            Frame.BodyZone.Add(body);
        }

        private static Label Text(string cls, string text)
        {
            var label = InspectorUi.Text(cls);
            label.text = text;
            return label;
        }

        private static VisualElement Stat(string label, string value)
        {
            var row = InspectorUi.Box("logistics-stat", "next");
            row.Add(Text("logistics-stat-label", label));
            row.Add(Text("logistics-stat-value", value));
            return row;
        }

        public override void Bind(InspectorView v)
        {
            var sel = v.Selection;
            Status = LogisticsRules.RefineryStatusOf(sel.MachineEnabled, sel.Powered, sel.Output);
            // A max of 10 matches the cutoff in RefineryStatusOf: at 10 the track is full and the
            // status reads Blocked.
            output.Bind(sel.Output, 10);
            // The meter above updates on every call. Texts and warn classes are rewritten only
            // when the status differs from the one last written.
            if (Status == last) return;
            last = Status;
            // Any status other than Ready marks both the status reading and the notice with warn.
            var warn = Status != RefineryStatus.Ready;
            switch (Status)
            {
                case RefineryStatus.Paused:
                    status.text = "Unloading paused"; notice.text = "Switch the Refinery on to resume unloading."; break;
                case RefineryStatus.NoPower:
                    status.text = "No power"; notice.text = "Connect power to unload Harvesters."; break;
                case RefineryStatus.Blocked:
                    status.text = "Output blocked"; notice.text = "Clear the output belt. Remaining ore stays in the Harvester."; break;
                default:
                    status.text = "Ready to unload"; notice.text = "Connect a belt to the output. Harvesters unload one at a time."; break;
            }
            HudText.SetClass(status, "warn", warn);
            HudText.SetClass(notice, "warn", warn);
        }

        /// <summary>
        /// The status last written to the labels. It starts at a cast -1 so that the first Bind
        /// writes the texts.
        /// </summary>
        private RefineryStatus last = (RefineryStatus)(-1);
    }

    /// <summary>Shared rules for the logistics panels.</summary>
    public static class LogisticsRules
    {
        public static readonly int[] LimitSteps = new[] { 5, 10, 15, 20, 25, 50 };

        /// <summary>
        /// Indexed only through DockColor, which wraps any int into these four entries. For
        /// example, -1 maps to entry 3 and 5 maps to entry 1.
        /// </summary>
        private static readonly Color32[] DockColors = new Color32[]
        {
            new Color32(243, 139, 170, 255), new Color32(128, 199, 31, 255),
            new Color32(58, 179, 218, 255), new Color32(199, 78, 189, 255),
        };

        /// <summary>The dock colour for an index, wrapping in both
        /// directions.</summary>
        public static Color DockColor(int index) => DockColors[((index % DockColors.Length) + DockColors.Length) % DockColors.Length];

        /// <summary>
        /// Every ItemType value above 0, in ascending order. The picker's cell order and CellFor
        /// both rely on this exact array.
        /// </summary>
        public static readonly int[] PickerItems = BuildPickerItems();

        private static int[] BuildPickerItems()
        {
            var all = (ItemType[])Enum.GetValues(typeof(ItemType));
            var items = new List<int>(all.Length);
            // Values of 0 and below are left out, so the 0 and -1 picks never have a cell.
            foreach (var t in all) if ((int)t > 0) items.Add((int)t);
            items.Sort();
            return items.ToArray();
        }

        /// <summary>A whole slot held back for each reservation of the
        /// item.</summary>
        public static int ExportFloor(List<PackedPair> reservations, int item, int slotSize)
        {
            // Counts whole reservations, not amounts. Two reservations for item 3 with a slotSize
            // of 20 give a floor of 40.
            var held = 0;
            for (var i = 0; i < reservations.Count; i++) if (reservations[i].Value == item) held += 1;
            return held * slotSize;
        }

        /// <summary>An export's state: off without an item, and a missing
        /// outlet outranks an empty stock.</summary>
        public static ExportState ExportStateFor(int item, int available, bool hasOutlet)
        {
            // Only item 0 counts as off; any other item value goes on to the outlet and stock
            // checks.
            if (item == 0) return ExportState.Off;
            // With no outlet the state is Blocked even if stock is available.
            if (!hasOutlet) return ExportState.Blocked;
            if (available <= 0) return ExportState.Held;
            return ExportState.Running;
        }

        /// <summary>
        /// The intake face of a splitter: the face opposite its rotation.
        /// </summary>
        public static int SplitterIntakeFace(int rot)
        {
            // Normalises any rotation, negative included, into 0..3. Rotation -1 becomes 3, so the
            // intake face is 1; rotation 1 gives an intake face of 3.
            var r = ((rot % 4) + 4) % 4;
            return (r + 2) % 4;
        }

        /// <summary>The output side index an outward <paramref name="face"/>
        /// carries, or -1 when no side faces that way.</summary>
        public static int SplitterSideAtFace(int type, int rot, int face)
        {
            var sides = SplitterSides(type);
            // Returns the first side whose outward face matches. The intake face r+2 never
            // matches, because the outward faces are r+3, r+1 and r.
            for (var side = 0; side < sides; side++) if (SplitterOutwardFace(rot, side) == face) return side;
            return -1;
        }

        public static int SplitterOutwardFace(int rot, int side)
        {
            var r = ((rot % 4) + 4) % 4;
            // At rotation 0, side 0 faces 3, side 1 faces 1, and any other side faces 0. Together
            // with intake face 2, three sides cover all four faces.
            if (side == 0) return (r + 3) % 4;
            if (side == 1) return (r + 1) % 4;
            return r;
        }

        public static int SplitterSides(int type) => (int)TypeTables.SplitterOutputSides(type);

        /// <summary>
        /// How far `stop` lies from `pad` on the straight, rounded, and the
        /// compass word for its direction; a zero distance leaves the word
        /// empty.
        /// </summary>
        public static int StopDistance(double padX, double padY, double stopX, double stopY, out string compass)
        {
            // For example, a pad at 0,0 and a stop at 3,4 give a distance of 5. The angle is 0.93
            // rad, or 1.18 sectors, which rounds to 1, so the word is NE.
            var dx = stopX - padX;
            var dy = stopY - padY;
            // A stop less than half a cell away rounds to 0, which returns before any compass word
            // is set.
            var distance = (int)JsRound(Math.Sqrt(dx * dx + dy * dy));
            compass = "";
            if (distance == 0) return 0;
            // Eight 45° sectors, starting at east.
            var sector = (int)JsRound(Math.Atan2(dy, dx) / (Math.PI / 4));
            // Wraps negative sectors. A direction just below west gives sector -4, which maps back
            // to 4, W.
            compass = CompassWords[((sector % 8) + 8) % 8];
            return distance;
        }

        /// <summary>
        /// Rounds halves toward positive infinity, so 2.5 becomes 3 and -2.5 becomes -2. This
        /// differs from Math.Round's default of rounding halves to even.
        /// </summary>
        private static double JsRound(double v) => Math.Floor(v + 0.5);

        /// <summary>The route draft a Harvester's replicated route starts from;
        /// a Refinery cell that is not known yet is int.MinValue.</summary>
        public static HarvesterRouteDraft DraftFromHarvester(HarvesterView view)
        {
            var draft = default(HarvesterRouteDraft);
            // A null view or a view with no route gives the default draft, with both HasPrimary
            // and HasRefinery false.
            if (view == null || !view.HasRoute) return draft;
            draft.HasPrimary = true;
            // Route coordinates are truncated to int by the cast, not rounded.
            draft.PrimaryX = (int)view.Route.X;
            draft.PrimaryY = (int)view.Route.Y;
            draft.HasRefinery = true;
            draft.RefineryId = (int)view.Route.Refinery;
            if (view.HasRefineryPosition)
            {
                draft.RefineryX = (int)view.RefineryX;
                draft.RefineryY = (int)view.RefineryY;
            }
            else
            {
                // Both axes get the sentinel, although RefineryCellKnown checks only RefineryX.
                draft.RefineryX = int.MinValue;
                draft.RefineryY = int.MinValue;
            }
            return draft;
        }

        /// <summary>Whether the draft's Refinery cell is known.</summary>
        public static bool RefineryCellKnown(in HarvesterRouteDraft draft) =>
            draft.HasRefinery && draft.RefineryX != int.MinValue;

        /// <summary>
        /// The pattern binds tighter than &amp;&amp;, so editing requires a non-null, activated
        /// view whose Phase is either parked or toGarage.
        /// </summary>
        public static bool CanEditRoute(HarvesterView view) => view != null && view.Activated
                                                        && view.Phase is "parked" or "toGarage";

        public static bool RouteChanged(in HarvesterRouteDraft draft, HarvesterView view)
        {
            var has = view != null && view.HasRoute;
            // && binds tighter than ||, so without a route the draft is unchanged only when both
            // flags are false. With a route, the primary cell and the Refinery id are compared,
            // but the Refinery coordinates are not.
            return draft.HasPrimary != has || draft.HasRefinery != has
                   || has && (draft.PrimaryX != (int)view.Route.X
                              || draft.PrimaryY != (int)view.Route.Y
                              || draft.RefineryId != (int)view.Route.Refinery);
        }

        /// <summary>Whether the draft names both a primary cell and a
        /// Refinery.</summary>
        public static bool HasIntent(in HarvesterRouteDraft draft) => draft.HasPrimary && draft.HasRefinery;

        /// <summary>Which Refinery state applies: the switch and the power
        /// come before the output buffer.</summary>
        public static RefineryStatus RefineryStatusOf(bool machineEnabled, bool powered, int output)
        {
            // The checks run in order, so a switched-off Refinery without power still reads
            // Paused.
            if (!machineEnabled) return RefineryStatus.Paused;
            if (!powered) return RefineryStatus.NoPower;
            // A buffer of 10 or more reads as Blocked; anything below 10 is Ready.
            if (output < 10) return RefineryStatus.Ready;
            return RefineryStatus.Blocked;
        }

        /// <summary>0..1 through the current step: an upgrade's work against
        /// its tier time, otherwise the progress along the length.</summary>
        public static double SubstrateProgress(SubstrateStateView s)
        {
            var tiers = SimTables.SUBSTRATE_BALANCE.tiers;
            var upgrade = (int)s.Upgrade;
            // Upgrade levels are 1-based into tiers. For example, upgrade 2 with 30 tier seconds
            // and 15 work gives 0.5. A level outside 1..tiers.Length falls back to length
            // progress.
            if (upgrade != 0 && upgrade - 1 >= 0 && upgrade - 1 < tiers.Length) return s.UpgradeWork / tiers[upgrade - 1].seconds;
            // A length of zero or less counts as complete and returns 1. Neither branch clamps its
            // result.
            return s.Length > 0 ? s.Progress / s.Length : 1;
        }

        public static SimTables.SubstrateBalance.TiersItem SubstrateTier(int level)
        {
            var tiers = SimTables.SUBSTRATE_BALANCE.tiers;
            // Level 1 is tiers[0]; 0, negative levels and levels past the end give null.
            return level < 1 || level > tiers.Length ? null : tiers[level - 1];
        }

        /// <summary>The excavation entries that have reached 1.</summary>
        public static int DepositsFound(SubstrateStateView s)
        {
            var found = 0;
            // An entry counts once it reaches 1 or more; partial values are ignored.
            for (var i = 0; i < s.Excavation.Count; i++) if (s.Excavation[i] >= 1) found++;
            return found;
        }

        /// <summary>
        /// Ordered by angle counter-clockwise from east to match the atan2 sectors, so sector 2
        /// (90°) is N.
        /// </summary>
        private static readonly string[] CompassWords = { "E", "NE", "N", "NW", "W", "SW", "S", "SE" };
        /// <summary>
        /// The face order Mount walks when adding each face's glyph and cell to the Splitter row.
        /// </summary>
        public static readonly int[] CompassOrder = { 1, 0, 3, 2 };
    }

    /// <summary>A Splitter's four faces: the intake glyph on one, and on the
    /// others an output cell whose popover sets that side's filter.</summary>
    public sealed class LogisticsSplitterBody : InspectorBody
    {
        /// <summary>A face's output cell.</summary>
        public VisualElement OutputAt(int face) => outputs[face].Root;

        /// <summary>A face's intake glyph.</summary>
        public VisualElement IntakeAt(int face) => intake[face].Root;

        /// <summary>The output side a face carries for the bound rotation, or
        /// -1 when that quarter is the intake (or nothing is bound).</summary>
        public int SideAtFace(int face) => sideAtFace[face];

        /// <summary>The open picker card, if any.</summary>
        public VisualElement OpenPicker => layer.Open;

        /// <summary>
        /// Built in Mount and rebound for whichever side is being edited, so one picker serves all
        /// four faces.
        /// </summary>
        private LogisticsItemPicker picker;
        private LogisticsPopoverLayer layer;
        /// <summary>
        /// The last selection bound. Toggle and Route rebind from it, and Route reads its id and
        /// command sink.
        /// </summary>
        private InspectorView view;

        public LogisticsSplitterBody()
        {
        }

        public override void Mount()
        {
            LogisticsBodies.AttachStyle(Frame);
            var row = InspectorUi.BodyRow("splitter");
            // Each face gets both an intake glyph and an output cell; Bind shows at most one of
            // them per face.
            foreach (var face in LogisticsRules.CompassOrder)
            {
                // Copies the face for the lambdas below so each cell toggles and describes its own
                // face.
                var f = face;
                intake[f] = new GlyphSlot("glyph-intake");
                intake[f].SetIntake(true);
                // Keeps the glyph's count label so Bind can write the face letter without
                // searching again.
                intakeLetters[f] = intake[f].Root.Q<Label>(className: "inspector-slot-count-text");
                row.Add(intake[f].Root);
                var cell = new LogisticsChoiceCell(() => Toggle(f), null, () => Tip(f));
                outputs[f] = cell;
                row.Add(cell.Root);
            }
            Frame.BodyZone.Add(row);
            picker = new LogisticsItemPicker();
            layer = new LogisticsPopoverLayer(Frame.BodyZone);
            // Repositions the popover on every frame leaf so the card stays with its anchor cell.
            Frame.AddLeaf((tick, dt, now) => layer.Place());
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            var sel = v.Selection;
            // The rotation is rounded to a whole quarter before the face arithmetic; Math.Round
            // sends halves to even.
            var rot = (int)Math.Round(sel.Rot);
            var intakeFace = LogisticsRules.SplitterIntakeFace(rot);
            // Refills filters from the selection's packed exports on every Bind, keyed by output
            // side.
            PackedItems.ParseSplitterFilters(sel.Exports, sel.Type, filters);
            for (var face = 0; face < 4; face++)
            {
                var letter = Copy.SplitterFace(face);
                var isIntake = face == intakeFace;
                // A face that neither takes intake nor carries any side, such as with a type that
                // has fewer sides, gets -1, and both its glyph and its cell are hidden.
                var side = isIntake ? -1 : LogisticsRules.SplitterSideAtFace(sel.Type, rot, face);
                sideAtFace[face] = side;
                HudText.SetDisplay(intake[face].Root, isIntake);
                if (isIntake)
                {
                    intake[face].SetLabel(Copy.SplitterIntakeTip(letter));
                    HudText.Set(intakeLetters[face], letter);
                }

                HudText.SetDisplay(outputs[face].Root, side >= 0);
                // The cell shows as open only when its side is the one being edited; no colour
                // strip is passed.
                if (side >= 0) outputs[face].Bind(PackedItems.Get(filters, side), letter, null, editing == side);
            }

            // Rebinding the picker keeps its highlight in step with the freshly parsed filters
            // while it stays open.
            if (editing >= 0) BindPicker();
        }

        private string Tip(int face)
        {
            var side = sideAtFace[face];
            var letter = Copy.SplitterFace(face);
            // A face with no side reads as choice 0 and gets the any tip.
            var choice = side < 0 ? 0 : PackedItems.Get(filters, side);
            if (choice == -1) return Copy.SplitterOffTip(letter);
            return choice != 0 ? Copy.SplitterItemTip(letter, choice) : Copy.SplitterAnyTip(letter);
        }

        public void Toggle(int face)
        {
            var side = sideAtFace[face];
            // Clicking the intake, an unused face or the side already open closes the picker.
            if (side < 0 || editing == side)
            {
                editing = -1;
                layer.Hide();
            }
            else
            {
                editing = side;
                BindPicker();
                // The picker is bound before it is shown, so the card opens with the right
                // highlight and callbacks.
                layer.Show(picker.Root, outputs[face].Root);
            }
            // Rebind so the open-side chrome follows the toggle just made.
            if (view != null) Bind(view);
        }

        private void BindPicker()
        {
            // The side is captured now, so the callbacks target the side open at bind time even
            // after Route resets editing.
            var side = editing;
            // No stock string is passed, so no cell is marked stocked. Clear routes 0 and off
            // routes -1.
            picker.Bind("", PackedItems.Get(filters, side), item => Route(side, item), () => Route(side, 0),
                () => Route(side, -1));
        }

        private void Route(int side, int item)
        {
            // Closes first, so the rebind below draws every cell as closed.
            editing = -1;
            layer.Hide();
            // Sends nothing when there is no view or its id is 0; the picker still closes.
            if (view != null && view.Id != 0) view.Commands?.SetSplitterFilter(view.Id, side, item);
            // Rebind now rather than wait for the next server frame.
            if (view != null) Bind(view);
        }

        /// <summary>
        /// Null-conditional because Unmount can run on a body whose Mount never created the layer.
        /// </summary>
        public override void Unmount() => layer?.Hide();

        /// <summary>
        /// Reused list that ParseSplitterFilters fills on each Bind; Tip and BindPicker read it
        /// between binds.
        /// </summary>
        private readonly List<PackedPair> filters = new();
        private readonly GlyphSlot[] intake = new GlyphSlot[4];
        private readonly LogisticsChoiceCell[] outputs = new LogisticsChoiceCell[4];
        /// <summary>The output side each face carries for the last bind, or -1
        /// on the intake face; every per-face handler reads it live.</summary>
        private readonly int[] sideAtFace = new int[4];
        /// <summary>
        /// The count labels found inside each intake glyph in Mount, indexed by face.
        /// </summary>
        private readonly Label[] intakeLetters = new Label[4];
        /// <summary>The output SIDE being edited, not its face: the chosen item
        /// lands on the side the player touched.</summary>
        private int editing = -1;
    }
}
