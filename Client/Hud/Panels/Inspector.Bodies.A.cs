/*
 * Registers the first group of inspector bodies and defines three of them: construction, crafter
 * and extractor. Register hands InspectorBodies a key, a number, a selection test and a factory
 * for each body, and OnLoad calls it during Unity's subsystem registration. AttachStyle loads one
 * shared stylesheet and adds it to a frame's dock at most once. Each body builds its elements into
 * the frame's mode, body and control zones in Mount. Bind copies selection data into them and
 * skips work when cached values are unchanged, and user actions reach view.Commands only when the
 * view has a non-zero Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    public static class InspectorBodiesA
    {
        public const string Construction = "construction";
        public const string Crafter = "crafter";
        public const string Extractor = "extractor";
        public const string Depot = "depot";
        public const string FactoryQueue = "factory-queue";
        public const string ResearchLab = "research-lab";
        public const string Fusion = "fusion";
        public const string StylePath = "PerimeterHud/InspectorBodiesA";
        /// <summary>
        /// Cached stylesheet. If loading returns null it stays null, and the load is tried again on
        /// the next AttachStyle.
        /// </summary>
        static StyleSheet sheet;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the bodies are registered
        /// before any inspector asks for them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void OnLoad()
        {
            Register();
        }

        public static void Register()
        {
            // Construction matches any unbuilt entity regardless of its shape. Construction is
            // registered with 0 and the others with 200.
            InspectorBodies.Register(Construction, 0,
                (InspectorView v) => v.Kind == SelectionKind.Entity && v.Unbuilt,
                () => new ConstructionBody());
            InspectorBodies.Register(Crafter, 200,
                (InspectorView v) => v.Kind == SelectionKind.Entity && v.Shape == InspectorShape.Crafter,
                () => new CrafterBody());
            InspectorBodies.Register(Extractor, 200,
                (InspectorView v) => v.Kind == SelectionKind.Entity && v.Shape == InspectorShape.Extractor,
                () => new ExtractorBody());
            InspectorBodies.Register(Depot, 200,
                (InspectorView v) => v.Kind == SelectionKind.Entity && v.Shape == InspectorShape.Depot,
                () => new DepotBody());
            // The factory queue and fusion bodies match only built entities of the types
            // TypeTables accepts.
            InspectorBodies.Register(FactoryQueue, 200,
                (InspectorView v) => v.Kind == SelectionKind.Entity && !v.Unbuilt && TypeTables.IsFactoryType(v.Type),
                () => new FactoryQueueBody());
            // The research lab uses an overload keyed on selection kind and structure type instead
            // of a test delegate.
            InspectorBodies.Register(ResearchLab, SelectionKind.Entity, (int)StructureType.ResearchLab,
                () => new ResearchLabBody());
            InspectorBodies.Register(Fusion, 200,
                (InspectorView v) => v.Kind == SelectionKind.Entity
                    && !v.Unbuilt && TypeTables.IsFusionReactorType(v.Type),
                () => new FusionBody());
        }

        public static void AttachStyle(InspectorFrame frame)
        {
            if (sheet == null)
            {
                sheet = Resources.Load<StyleSheet>(StylePath);
            }
            // Several bodies on one frame all call this, and the Contains check keeps the sheet on
            // the dock only once.
            if (sheet != null && !frame.Dock.styleSheets.Contains(sheet))
            {
                frame.Dock.styleSheets.Add(sheet);
            }
        }
    }

    /// <summary>
    /// Inspector body for an unbuilt structure. It shows the item bill scaled by the site's cost
    /// factor, a progress column with its rate text, and a cancel button.
    /// </summary>
    public sealed class ConstructionBody : InspectorBody
    {
        readonly List<VisualElement> billSwatches = new List<VisualElement>();
        readonly List<Label> billCounts = new List<Label>();
        FixedChip bill;
        WorkColumn column;
        ActionButton cancel;
        InspectorView view;
        int billType = int.MinValue;
        double billScale = double.NaN;
        double lastAmount = double.NaN;
        double lastRate = double.NaN;
        bool lastPlanned;

        public WorkColumn Column => column;
        public ActionButton Cancel => cancel;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            bill = new FixedChip("glyph-build");
            bill.Root.AddToClassList("bodies-bill");
            Frame.ModeZone.Add(bill.Root);

            VisualElement row = InspectorUi.BodyRow(null);
            column = new WorkColumn();
            row.Add(column.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);

            cancel = new ActionButton(OnCancel, null);
            cancel.Bind("Cancel", true, false);
            Frame.ControlsZone.Add(cancel.Root);
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            SelectionSlice s = v.Selection;
            BindBill(s.Type, s.CostScale);
            column.SetLook(v.Look, v.Halt);
            // Amount is read as percent complete, so 40 fills the column to 0.4.
            column.SetFill(s.Amount / 100.0);
            // A ghost has not started building, so its rate text is fixed at "0%" instead of the
            // progress line.
            bool planned = s.State == (byte)StructureState.Ghost;
            if (planned != lastPlanned || !s.Amount.Equals(lastAmount) || !s.BuildRatePerS.Equals(lastRate))
            {
                lastPlanned = planned;
                lastAmount = s.Amount;
                lastRate = s.BuildRatePerS;
                column.SetRate(planned ? "0%" : Copy.SiteProgress(s.Amount, HudFormat.Trim(s.BuildRatePerS)));
            }
        }

        /// <summary>
        /// Skipped unless the type or cost scale changed. ItemCost is read as flat item and count
        /// pairs, so [a, 5, b, 3] gives two bill entries. Swatch and label pairs are only ever
        /// added, and extras beyond the current count are hidden.
        /// </summary>
        void BindBill(int type, double costScale)
        {
            if (type == billType && costScale.Equals(billScale))
            {
                return;
            }
            billType = type;
            billScale = costScale;
            int[] pairs = BuildCatalog.ItemCost(type);
            int count = pairs.Length / 2;
            while (billSwatches.Count < count)
            {
                billSwatches.Add(bill.AddSwatch());
                Label label = bill.AddText();
                label.AddToClassList("bodies-bill-count");
                billCounts.Add(label);
            }
            for (int i = 0; i < billSwatches.Count; i++)
            {
                bool shown = i < count;
                HudText.SetDisplay(billSwatches[i], shown);
                HudText.SetDisplay(billCounts[i], shown);
                if (shown)
                {
                    Icons.ApplyItemSwatch(billSwatches[i], pairs[i * 2]);
                    billCounts[i].text = BodiesARules
                        .ScaledItemCost(pairs[i * 2 + 1], costScale)
                        .ToString(CultureInfo.InvariantCulture);
                }
            }
            // A type with no item cost hides the whole bill chip.
            HudText.SetDisplay(bill.Root, count > 0);
        }

        void OnCancel()
        {
            if (view != null && view.Id != 0)
            {
                view.Commands?.CancelConstruction(view.Id);
            }
        }
    }

    /// <summary>
    /// Inspector body for a crafting machine. It shows either a recipe dropdown or a fixed recipe
    /// chip, up to two input slots, a work column and the output slot.
    /// </summary>
    public sealed class CrafterBody : InspectorBody
    {
        SettingSelect select;
        FixedChip chip;
        VisualElement chipSwatch;
        Label chipText;
        string chipSource;
        ItemSlot input;
        ItemSlot input2;
        WorkColumn column;
        ItemSlot output;
        InspectorView view;
        /// <summary>
        /// Rebuilt only when the selected type changes. Positions follow BuildCatalog.Recipes, so
        /// the recipe index selects both label and choice.
        /// </summary>
        SettingChoice[] choices = Array.Empty<SettingChoice>();
        string[] labels = Array.Empty<string>();
        int type = int.MinValue;
        double lastPerS = double.NaN;

        public SettingSelect Select => select;
        public WorkColumn Column => column;
        public ItemSlot Input => input;
        public ItemSlot Input2 => input2;
        public ItemSlot Output => output;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            select = new SettingSelect("Recipe", "glyph-recipe", true);
            select.Picked += OnPick;
            Frame.ModeZone.Add(select.Anchor);
            chip = new FixedChip("glyph-recipe");
            chipSwatch = chip.AddSwatch();
            chipText = chip.AddText();
            Frame.ModeZone.Add(chip.Root);

            VisualElement row = InspectorUi.BodyRow(null);
            input = new ItemSlot();
            input2 = new ItemSlot();
            column = new WorkColumn();
            output = new ItemSlot();
            row.Add(input.Root);
            row.Add(input2.Root);
            row.Add(column.Root);
            row.Add(output.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            SelectionSlice s = v.Selection;
            if (s.Type != type)
            {
                type = s.Type;
                CatalogRecipe[] recipes = BuildCatalog.Recipes(type);
                choices = new SettingChoice[recipes.Length];
                labels = new string[recipes.Length];
                for (int i = 0; i < recipes.Length; i++)
                {
                    labels[i] = Copy.ItemLabel(recipes[i].Output).ToUpperInvariant();
                    choices[i] = new SettingChoice
                    {
                        Label = labels[i],
                        Swatch = Icons.ItemColor(recipes[i].Output),
                        Hint = Copy.RecipeRatio(recipes[i].InputCount, recipes[i].OutputCount),
                    };
                }
            }
            // Falls back to recipe 0 when the stored recipe is not valid for this type. With no
            // recipe at all, the picker, chip and body row are hidden and Bind stops.
            int mark = s.MachineRecipe;
            CatalogRecipe recipe;
            if (!BodiesARules.TryRecipe(type, mark, out recipe))
            {
                mark = 0;
                if (!BodiesARules.TryRecipe(type, 0, out recipe))
                {
                    HudText.SetDisplay(select.Anchor, false);
                    HudText.SetDisplay(chip.Root, false);
                    // The parent of input.Root is the body row that Mount placed the slots in.
                    HudText.SetDisplay(input.Root.parent, false);
                    return;
                }
            }
            HudText.SetDisplay(input.Root.parent, true);
            // The dropdown shows only with more than one recipe and a real entity Id. Otherwise
            // any open dropdown is closed and the fixed chip shows the current recipe.
            bool switchable = choices.Length > 1 && v.Id != 0;
            HudText.SetDisplay(select.Anchor, switchable);
            HudText.SetDisplay(chip.Root, !switchable);
            if (switchable)
            {
                bool hasOutput = s.Output > 0;
                for (int i = 0; i < choices.Length; i++)
                {
                    // While the output buffer holds items, every recipe except the current one
                    // carries a reason text. A null reason means the choice has no such reason
                    // attached.
                    choices[i].Reason = hasOutput && i != mark ? "CLEAR THE OUTPUT BUFFER FIRST" : null;
                }
                select.SetValue(labels[mark], Icons.ItemColor(recipe.Output));
                select.SetChoices(choices, choices.Length, mark);
            }
            else
            {
                select.Close();
                Icons.ApplyItemSwatch(chipSwatch, recipe.Output);
                HudText.SetUpper(chipText, labels[mark], ref chipSource);
            }
            bool badge = InspectorRules.InputBadged(s);
            input.Bind(recipe.Input, s.Input, 10d, recipe.InputCount, badge, false);
            // The second input slot shows only for recipes whose Input2 is positive.
            bool two = recipe.Input2 > 0;
            HudText.SetDisplay(input2.Root, two);
            if (two)
            {
                input2.Bind(recipe.Input2, s.Input2, 10d,
                    recipe.Input2Count, badge, false);
            }
            output.Bind(recipe.Output, s.Output, 10d,
                recipe.OutputCount, InspectorRules.OutputBadged(s), false);

            column.SetLook(v.Look, v.Halt);
            column.SetCraft(s.CraftEndTick,
                BodiesARules.CraftDurationTicks(type, mark), (uint)v.Halt != 0);
            // A halted machine reports a rate of 0 instead of the computed machine rate.
            double perSecond = (uint)v.Halt == 0 ? BodiesARules.MachineRatePerS(s) : 0d;
            if (!perSecond.Equals(lastPerS))
            {
                lastPerS = perSecond;
                column.SetRate(Copy.PerSecond(HudFormat.Trim(perSecond)));
            }
        }

        /// <summary>
        /// Closes an open dropdown when the body leaves the frame. select is null if Mount never
        /// ran.
        /// </summary>
        public override void Unmount()
        {
            if (select != null)
            {
                select.Close();
            }
        }

        /// <summary>
        /// The picked index is sent as the recipe, matching the choice order built in Bind.
        /// </summary>
        void OnPick(int index)
        {
            if (view != null && view.Id != 0)
            {
                view.Commands?.SetMachineRecipe(view.Id, index);
            }
        }
    }

    /// <summary>
    /// Inspector body for an extractor. It shows its output item, the remaining reserve against
    /// capacity, the current rate and a retrofit ladder.
    /// </summary>
    public sealed class ExtractorBody : InspectorBody
    {
        FixedChip chip;
        VisualElement chipSwatch;
        Label chipText;
        GlyphSlot node;
        WorkColumn column;
        ItemSlot output;
        RetrofitLadder ladder;
        int lastItem = int.MinValue;
        double lastPerS = double.NaN;
        bool lastRich;
        bool lastSpent;

        public override bool ReadsResources => true;
        public RetrofitLadder Ladder => ladder;
        public WorkColumn Column => column;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            chip = new FixedChip("glyph-node");
            chipSwatch = chip.AddSwatch();
            chipText = chip.AddText();
            Frame.ModeZone.Add(chip.Root);

            VisualElement row = InspectorUi.BodyRow(null);
            node = new GlyphSlot("glyph-node");
            column = new WorkColumn();
            output = new ItemSlot();
            row.Add(node.Root);
            row.Add(column.Root);
            row.Add(output.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);

            ladder = new RetrofitLadder();
            ladder.Mount(Frame);
        }

        public override void Bind(InspectorView v)
        {
            SelectionSlice s = v.Selection;
            // A non-positive output item hides the chip and body row. The ladder is still bound
            // below either way.
            int item = BodiesARules.ExtractorOutputItem(s.Type);
            bool extractor = item > 0;
            HudText.SetDisplay(chip.Root, extractor);
            HudText.SetDisplay(node.Root.parent, extractor);
            if (extractor)
            {
                // Mode text and node label are rebuilt only when the item or node richness
                // changes. Field types use field wording, and other types use node wording that
                // depends on richness.
                if (item != lastItem || s.NodeRich != lastRich)
                {
                    lastItem = item;
                    lastRich = s.NodeRich;
                    Icons.ApplyItemSwatch(chipSwatch, item);
                    bool field = BodiesARules.WorksField(s.Type);
                    chipText.text = field ? Copy.FieldMode(item) : Copy.ExtractorMode(item, s.NodeRich);
                    node.SetLabel(field ? Copy.FieldReserveTip(item) : Copy.NodeReserveTip(item));
                }
                double capacity = BodiesARules.ReserveCapacityFor(s, item);
                node.SetCount(s.Amount);
                column.SetLook(v.Look, v.Halt);
                // Fill is reserve over capacity, 0 when capacity is not positive. Reserve 300 of
                // 1200 gives 0.25.
                column.SetFill(capacity > 0
                    ? s.Amount / capacity
                    : 0d);
                // An empty reserve shows "TRICKLE" with the warning style instead of a per-second
                // rate.
                bool spent = s.Amount <= 0;
                double perSecond = BodiesARules.MachineRatePerS(s);
                if (spent != lastSpent || !perSecond.Equals(lastPerS))
                {
                    lastSpent = spent;
                    lastPerS = perSecond;
                    column.SetRate(spent ? "TRICKLE" : Copy.PerSecond(HudFormat.Trim(perSecond)));
                }
                column.SetRateWarn(spent);
                output.Bind(item, s.Output, 10d, 0,
                    InspectorRules.OutputBadged(s), false);
            }
            ladder.Bind(v);
        }
    }
}
