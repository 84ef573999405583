/*
 * Inspector bodies for shields, module fittings, underground mouths, wrecks and ground resource
 * sites. Each body builds its elements once in Mount and attaches the shared style to Frame. Bind
 * then writes per-selection state into those elements, and CollectFacts adds glyph or icon facts.
 * Most bodies cache their last inputs and rebuild sentences and tooltips only when an input moves,
 * so binding every frame reuses the same strings. The ground bodies share BodiesBGroundBody, which
 * adds an optional reserve row and a worked-by line; subclasses choose the row through HasReserve
 * and name the worker through SetWorker. Mount must run before Bind or CollectFacts, since the
 * fields those read are created there.
 */
using System;
using Perimeter.Client.Input;
using Perimeter.Client.Packed;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// Shield pool over radius, with the retrofit ladder. An Aegis reads its own pool and radius and
    /// shows no shield cell.
    /// </summary>
    public sealed class ShieldBody : InspectorBody
    {
        private VisualElement row;
        private ItemSlot cells;
        private WorkColumn column;
        private Label radius;
        private VisualElement radiusGlyph;
        private TooltipTarget radiusTip;
        private RetrofitLadder ladder;
        /// <summary>
        /// No finite reading equals NaN, so the first Bind always builds the rate sentence and the
        /// radius text.
        /// </summary>
        private double lastPool = double.NaN;
        private double lastMax = double.NaN;
        private double lastRadius = double.NaN;
        private bool lastAegis;

        public ItemSlot Cells => cells;
        public WorkColumn Column => column;
        public RetrofitLadder Ladder => ladder;
        /// <summary>The radius readout's own text.</summary>
        public string RadiusText => radius.text;
        public override bool ReadsResources => true;

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);

            row = InspectorUi.BodyRow("shield");
            cells = new ItemSlot();
            row.Add(cells.Root);
            column = new WorkColumn();
            row.Add(column.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);

            // the pool sentence on the rate's own line; the radius is a second readout on the same line.
            Label rate = column.Root.Q<Label>(null, "inspector-rate");
            VisualElement rateLine = InspectorUi.Box("bodies-b-rate-line");
            column.Root.Add(rateLine);
            if (rate != null) rateLine.Add(rate);
            VisualElement radiusBox = InspectorUi.Box("bodies-b-radius");
            // Makes the radius box a pointer target for the tooltip attached to it below.
            radiusBox.pickingMode = PickingMode.Position;
            radiusGlyph = InspectorUi.Glyph("glyph-range", "bodies-b-radius-glyph");
            radiusBox.Add(radiusGlyph);
            radius = InspectorUi.Text("inspector-rate", "bodies-b-radius-text");
            radiusBox.Add(radius);
            rateLine.Add(radiusBox);
            radiusTip = TooltipTarget.On(radiusBox);
        }

        public override void Bind(InspectorView v)
        {
            SelectionSlice s = v.Selection;
            // An Aegis takes its fixed pool and radius and has no cell slot; any other shield
            // reads pool and radius by its type and machine level.
            bool aegis = s.Type == (int)UnitType.Aegis;

            // Aegis's own compose, not pool's.
            double maxPool;
            double radiusBase;
            if (aegis)
            {
                maxPool = BodiesBRules.AegisPool();
                radiusBase = BodiesBRules.AegisRadius();
            }
            else
            {
                maxPool = BodiesARules.ShieldMaxPool(s.Type, s.MachineLevel);
                radiusBase = BodiesARules.ShieldRadius(s.Type, s.MachineLevel);
                // The cell slot shows the stored amount against this type's cell capacity and is
                // flagged empty when the amount is zero or below.
                cells.Bind(10, s.Amount, BodiesBRules.ShieldCellCapacity(s.Type), 0, s.Amount <= 0, false);
            }
            // For an Aegis the slot is only hidden, not cleared, so it keeps whatever it was last
            // bound to.
            HudText.SetDisplay(cells.Root, !aegis);

            // Rounding away from zero keeps the displayed and tested pool equal: 12.5 becomes 13,
            // and 0.4 becomes 0, which counts as empty, stops the bar and greys the radius.
            double pool = Math.Round(s.ShieldPool, MidpointRounding.AwayFromZero);
            bool empty = pool <= 0;
            column.SetLook(BarLook.Run, empty ? BarHalt.Stop : BarHalt.None);
            // A zero max pool gives an empty bar instead of dividing by zero; pool 13 over max 52
            // fills 0.25.
            column.SetFill(maxPool > 0 ? pool / maxPool : 0);
            HudText.SetClass(radius, "off", empty);
            HudText.SetClass(radiusGlyph, "off", empty);

            // One rate sentence, rebuilt only when its inputs move.
            if (!pool.Equals(lastPool) || !maxPool.Equals(lastMax) || aegis != lastAegis)
            {
                lastPool = pool;
                lastMax = maxPool;
                lastAegis = aegis;
                column.SetRate(aegis ? Copy.AegisPoolLine(pool, maxPool) : Copy.ShieldPoolLine(pool, maxPool));
            }

            // The shield's own effect distance.
            if (!radiusBase.Equals(lastRadius))
            {
                lastRadius = radiusBase;
                string rt = HudFormat.Trim(radiusBase);
                radius.text = rt;
                radiusTip.Text = Copy.ShieldRadiusTip(rt);
            }

            // The ladder is created the first time a retrofittable type is selected and kept from
            // then on; once it exists it is bound on every later Bind, whatever the selected type.
            if (ladder == null && TypeTables.IsRetrofittableType(s.Type))
            {
                ladder = new RetrofitLadder();
                ladder.Mount(Frame);
                ladder.Root.AddToClassList("bodies-b-shield-ladder");
            }
            ladder?.Bind(v);
        }
    }

    /// <summary>
    /// Module installation progress.
    /// </summary>
    public sealed class AcuFittingBody : InspectorBody
    {
        private WorkColumn column;
        private double lastAmount = double.NaN;
        private string lastExports;

        public WorkColumn Column => column;

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
            VisualElement row = InspectorUi.BodyRow("fitting");
            column = new WorkColumn();
            row.Add(column.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);
        }

        public override void Bind(InspectorView v)
        {
            SelectionSlice s = v.Selection;
            column.SetLook(BarLook.Build, BarHalt.None);
            // Amount is read as a percentage: 50 fills the bar to 0.5.
            column.SetFill(s.Amount / 100);
            // Exports is compared ordinally, and lastExports starts null, so the fitting sentence
            // is rebuilt whenever the amount or the module text changes.
            if (!s.Amount.Equals(lastAmount) || !string.Equals(s.Exports, lastExports, StringComparison.Ordinal))
            {
                lastAmount = s.Amount;
                lastExports = s.Exports;
                column.SetRate(Copy.FittingLine(s.Amount, BodiesBRules.FittingModuleName(s.Exports)));
            }
        }
    }

    /// <summary>
    /// An unpaired underground mouth's max length and its place-exit button. A paired one shows neither.
    /// </summary>
    public sealed class UndergroundMouthBody : InspectorBody
    {
        private ActionButton place;
        private InspectorView view;
        private string maxText;
        private string maxTip;

        public ActionButton PlaceExit => place;

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
            place = new ActionButton(OnPlace, "glyph-build");
            place.Bind("Place exit", false, true);
            Frame.ControlsZone.Add(place.Root);
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            // The button shows only for an unpaired mouth with a real entity id; OnPlace repeats
            // the id check before requesting the exit.
            HudText.SetDisplay(place.Root, v.Selection.TunnelUnpaired && v.Id != 0);
        }

        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            if (!v.Selection.TunnelUnpaired) return;
            // The max-length text and tip depend on no selection input, so they are built once on
            // the first unpaired mouth and reused.
            if (maxText == null)
            {
                maxText = Copy.TunnelMaxText(10);
                maxTip = Copy.TunnelMaxTip(10);
            }
            facts.AddGlyph("glyph-range", maxText, maxTip);
        }

        private void OnPlace()
        {
            // view is the last bound view; a press before any Bind does nothing.
            if (view != null && view.Id != 0) view.Controller?.RequestUndergroundExit(view.Id);
        }
    }

    /// <summary>
    /// A wreck marker's body: only what is left to reclaim.
    /// </summary>
    public sealed class WreckBody : InspectorBody
    {
        private double last = double.NaN;
        private string text;
        private string tip;

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
        }

        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            double left = v.Selection.Amount;
            // Text and tip are rebuilt only when the remaining amount changes; the NaN start makes
            // the first call build them.
            if (!left.Equals(last))
            {
                last = left;
                text = Copy.WreckLeftText(left);
                tip = Copy.WreckLeftTip(left);
            }
            facts.AddHudIcon("mass", text, tip);
        }
    }

    /// <summary>
    /// The shared frame of the ground bodies: an optional reserve row and the line naming the structure
    /// that works the site.
    /// </summary>
    public abstract class BodiesBGroundBody : InspectorBody
    {
        private Label workedText;
        private string workedSource;

        /// <summary>
        /// The site's left-reserve icon; only present when <see cref="HasReserve"/> is set.
        /// </summary>
        protected GlyphSlot Reserve { get; private set; }
        /// <summary>The worked line's own text.</summary>
        public string WorkedText => workedText.text;
        protected abstract bool HasReserve { get; }

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
            // HasReserve is read only here, at mount, so a subclass must return a fixed value;
            // without a reserve, Reserve stays null and the subclass must not touch it.
            if (HasReserve)
            {
                VisualElement row = InspectorUi.BodyRow("ground");
                Reserve = new GlyphSlot("glyph-node");
                row.Add(Reserve.Root);
                Frame.BodyZone.Add(row);
            }
            // Who works here.
            VisualElement line = InspectorUi.Box("bodies-b-worked");
            FixedChip worked = new FixedChip("glyph-build");
            workedText = worked.AddText();
            line.Add(worked.Root);
            Frame.BodyZone.Add(line);
        }

        /// <summary>
        /// Called from Mount when the worker is fixed, or from a refresh when the resource decides
        /// which structure works the site.
        /// </summary>
        protected void SetWorker(int structureType)
        {
            HudText.SetUpper(workedText, Copy.StructureLabel(structureType), ref workedSource);
        }
    }

    /// <summary>
    /// An ore patch's body: per-second yield, what is left, and whether the deposit is rich or standard.
    /// </summary>
    public sealed class ResourceNodeBody : BodiesBGroundBody
    {
        private string lastResource;
        private bool lastRich;
        private bool bound;
        private string yieldText;
        private string yieldTip;

        /// <summary>The node body's own left icon.</summary>
        public GlyphSlot Slot => Reserve;
        protected override bool HasReserve => true;

        public override void Bind(InspectorView v)
        {
            SelectionSlice s = v.Selection;
            Refresh(s);
            // The remaining count is written on every Bind, while labels change only when the
            // resource or richness changes.
            Reserve.SetCount(s.NodeRemaining);
        }

        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            SelectionSlice s = v.Selection;
            Refresh(s);
            facts.AddGlyph("glyph-node", s.NodeRichDeposit ? "RICH" : "STANDARD",
                s.NodeRichDeposit ? "Rich node: yields more per second" : "Standard yield");
            facts.AddGlyph("glyph-gauge", yieldText, yieldTip);
        }

        /// <summary>
        /// Both Bind and CollectFacts call this, so whichever runs first builds the yield text,
        /// tip, reserve label and worker.
        /// </summary>
        private void Refresh(SelectionSlice s)
        {
            // A null resource is treated as the empty string so the comparison and the lookups
            // below always get a string.
            string r = s.NodeResource ?? "";
            // The bound flag forces the first call through; later calls return early when resource
            // and richness match the last rebuild.
            if (bound && r == lastResource && s.NodeRichDeposit == lastRich) return;
            bound = true;
            lastResource = r;
            lastRich = s.NodeRichDeposit;

            string yp = HudFormat.Trim(BodiesBRules.NodeYieldPerS(r, s.NodeRichDeposit));
            yieldText = Copy.PerSecond(yp);
            yieldTip = Copy.NodeYieldTip(yp);
            Reserve.SetLabel(Copy.NodeLeftTip(r));
            SetWorker(BodiesBRules.NodeWorker(r));
        }
    }

    /// <summary>
    /// An isotope pool's body: the left icon names the pool's remainder, and the only fact is whether a
    /// Field Tap is drawing.
    /// </summary>
    public sealed class IsotopePoolBody : BodiesBGroundBody
    {
        protected override bool HasReserve => true;

        /// <summary>The isotope body's own left icon.</summary>
        public GlyphSlot Slot => Reserve;

        public override void Mount()
        {
            base.Mount();
            Reserve.SetLabel("Isotope left in this pool");
            // The worker is a fixed structure type, set once at mount because it never depends on
            // the selected pool.
            SetWorker(31);
        }

        public override void Bind(InspectorView v)
        {
            // Only the reserve count follows the selection; label and worker were set at mount.
            Reserve.SetCount(v.Selection.FieldReserve);
        }

        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            bool tapped = v.Selection.FieldTapped;
            facts.AddGlyph("glyph-node",
                tapped ? "TAPPED" : "NO TAP",
                tapped ? "A Field Tap is drawing from this pool" : "No Field Tap on this pool");
        }
    }

    /// <summary>
    /// A coal burn site's body: no reserve line (the site never runs out), size and supply facts, and
    /// the worked line naming the plant that burns it.
    /// </summary>
    public sealed class CoalSpotBody : BodiesBGroundBody
    {
        private string sizeText;
        private string sizeTip;

        protected override bool HasReserve => false;

        public override void Mount()
        {
            base.Mount();
            // Worker and size facts are fixed for every coal site, so they are set once at mount
            // and reused by each CollectFacts.
            SetWorker(62);
            sizeText = Copy.CoalSizeText(2);
            sizeTip = Copy.CoalSizeTip(2);
        }

        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            facts.AddGlyph("glyph-range", sizeText, sizeTip);
            facts.AddGlyph("glyph-node", "NEVER SPENT", "Never runs out");
        }
    }
}
