using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// The floating detail card behind a build menu hover. It sits on its own layer on the
    /// HUD root, so it paints over the menu, and it is pinned vertically to the hovered tile.
    public sealed class BuildTooltip
    {
        // Clear of the HUD's outer band, so the card never rides a readout's back.
        public const float EdgeMargin = 12f;

        private readonly HudContext context;
        // The hover card's own layer, absolutely positioned in full-root coordinates.
        private readonly VisualElement layer;
        // The menu tile the card is pinned to, kept so the card can re-pin whenever the
        // layout settles.
        private VisualElement anchor;
        private bool commander;
        // The structure shown (-1 for none) and the lock mask the card was dressed with.
        private int type = -1;
        private int shownMask = -1;

        public BuildTooltip(HudContext context)
        {
            this.context = context;
            // Ignoring the pointer keeps the card from taking hover away from the tiles it covers.
            // Every child Box does the same.
            layer = new VisualElement { name = "build-tooltip", pickingMode = PickingMode.Ignore };
            layer.AddToClassList("build-tooltip");
            var sheet = Resources.Load<StyleSheet>("BuildTooltip");
            if (sheet != null)
            {
                layer.styleSheets.Add(sheet);
            }
            HudMarks.Use(layer);
            layer.style.left = 601f;
            // Each layout pass re-runs Place, so the card re-pins after its own content or the
            // root resizes.
            layer.RegisterCallback<GeometryChangedEvent>(_ => Place());
            HudText.SetDisplay(layer, false);
            context.Root.Add(layer);
        }

        /// The structure the card describes, -1 when none is showing.
        public int Type => type;

        /// The card's own layer.
        public VisualElement Layer => layer;

        /// Open the card for one structure, pinned to the tile it describes.
        public void Show(int structureType, VisualElement tile)
        {
            anchor = tile;
            // The role is read on every Show, but it only reaches the card when Rebuild actually
            // redresses it.
            commander = context.Store.Local.Value.Role == (int)Perimeter.Sim.Role.Commander;
            // Rebuild skips when the mask is unchanged, so a new structure must reset shownMask to
            // -1. Without the reset, hovering a different tile under the same unlocks would keep
            // the old card.
            if (type != structureType)
            {
                type = structureType;
                shownMask = -1;
            }
            Rebuild();
            HudText.SetDisplay(layer, true);
            // Painted above the tiles it describes, never behind them.
            layer.BringToFront();
            // The HUD's general tooltip stays above the card.
            context.Tooltip?.BringToFront();
            Place();
        }

        public void Hide()
        {
            // A type below zero means the card is already hidden, so repeated calls do nothing.
            if (type < 0)
            {
                return;
            }
            type = -1;
            anchor = null;
            HudText.SetDisplay(layer, false);
        }

        /// Per-frame upkeep: close when the sidebar goes away or the hovered tile leaves
        /// the panel.
        public void Frame(bool panelOpen)
        {
            if (type < 0)
            {
                return;
            }
            // A tile with no panel has left the tree, so its bounds no longer mean anything.
            if (!panelOpen || anchor == null || anchor.panel == null)
            {
                Hide();
            }
        }

        /// Rebuild an open card against the current team unlocks.
        public void Refresh()
        {
            if (type >= 0)
            {
                Rebuild();
            }
        }

        /// The card measures itself, so it can only be pinned once it holds its real size;
        /// the geometry callback brings it back here when it does.
        private void Place()
        {
            if (type < 0 || anchor == null || anchor.panel == null)
            {
                return;
            }
            var cardHeight = layer.layout.height;
            // The HUD root's own height bounds the card.
            var shellHeight = context.Root.layout.height;
            // Before the first layout pass both heights read NaN, and the geometry callback
            // returns here once they resolve.
            if (float.IsNaN(cardHeight) || float.IsNaN(shellHeight))
            {
                return;
            }
            // The card's bottom lines up with the tile's bottom, clamped into view either way.
            var anchorTop = context.Root.WorldToLocal(anchor.worldBound).yMax;
            // free is the lowest top that still leaves EdgeMargin below the card.
            var free = shellHeight - EdgeMargin - cardHeight;
            // Example with a 12 margin, a root 800 high and a card 300 high: free is 488. A tile
            // bottom at 500 gives top 200, at 900 it gives 488, and at 250 it gives 12. A card
            // taller than 776 leaves free under 12, so it pins to the top margin and runs off the
            // bottom.
            var top = free < EdgeMargin ? EdgeMargin : Mathf.Min(free, Mathf.Max(EdgeMargin, anchorTop - cardHeight));
            // Writing top raises another geometry change that calls back here. The quarter-pixel
            // tolerance means that second pass writes nothing, so the loop ends.
            if (Mathf.Abs(layer.resolvedStyle.top - top) > 0.25f)
            {
                layer.style.top = top;
            }
        }

        /// Redress the card only when the lock mask changed or the layer is still empty.
        private void Rebuild()
        {
            var unlocked = BuildMenu.UnlockMask(context.Store.Resources.Value.TeamUnlocks);
            // The child count check forces the first build even if the mask happens to match the
            // initial -1.
            if (unlocked == shownMask && layer.childCount > 0)
            {
                return;
            }
            shownMask = unlocked;
            // Cleared first, so the layer only ever holds one card.
            layer.Clear();
            layer.Add(Card(type, unlocked, commander));
        }

        /// The card the hover shows: a head with the structure's name, meta line and cost,
        /// a body with its blurb and its recipes or effects, and a power footer.
        public static VisualElement Card(int type, int unlockMask, bool commander)
        {
            // ---- Shell: one card, head over body ----

            var shell = Box("build-tip");

            // ---- Head: name over its meta line, the cost block beside it ----
            var head = Box("build-tip-head");
            var glow = new HudGradient();
            glow.AddToClassList("build-tip-head-fill");
            head.Add(glow);

            var headLeft = Box("build-tip-head-left");
            Text(headLeft, "build-tip-name", HudTone.Hi).SetUpper(Copy.StructureLabel(type));
            // A type outside every menu category gives -1 and an empty category label.
            var categoryIdx = BuildMenu.CategoryOf(type);
            Perimeter.Sim.TypeTables.StructureFootprint(type, 0, out var fw, out var fh);
            Text(headLeft, "build-tip-meta", HudTone.Muted)
                .SetUpper(Copy.TipMeta(
                    (int)Perimeter.Sim.TypeTables.TechTierForStructure(type),
                    categoryIdx < 0 ? "" : Copy.CategoryLabels[categoryIdx],
                    fw,
                    fh));
            head.Add(headLeft);

            head.Add(CostBlock(type, commander));
            shell.Add(head);

            // ---- Body: blurb, then the entries that back it ----
            var body = Box("build-tip-body");
            body.Add(Blurb(type));

            // Crafters list their recipes; everything else lists its effect facts.
            var recipes = BuildCatalog.Recipes(type);
            // Recipes win: a crafter never shows effect facts, so unlockMask only affects
            // non-crafters.
            if (recipes.Length > 0)
            {
                Text(body, "build-tip-cap", HudTone.Muted)
                    .SetUpper(recipes.Length > 1 ? "Recipes" : "Recipe");
                var list = Box("build-tip-recipes");
                for (int i = 0; i < recipes.Length; i++)
                {
                    // Every row after the first carries "alt".
                    var row = RecipeRow(recipes[i], alt: i > 0);
                    HudText.SetClass(row, "first", i == 0);
                    list.Add(row);
                }
                body.Add(list);
            }
            else
            {
                var facts = Copy.BuildFacts(type, unlockMask);
                if (facts.Length > 0)
                {
                    Text(body, "build-tip-cap", HudTone.Muted).SetUpper("Effect");
                    var list = Box("build-tip-facts");
                    for (int i = 0; i < facts.Length; i++)
                    {
                        var row = FactRow(facts[i]);
                        HudText.SetClass(row, "first", i == 0);
                        list.Add(row);
                    }
                    body.Add(list);
                }
            }

            shell.Add(body);

            // ---- Power footer ----
            shell.Add(PowerFooter(type));
            return shell;
        }

        /// The build cost beside the name: one chip per item pair, plus mass when the
        /// structure costs any.
        private static VisualElement CostBlock(int type, bool commander)
        {
            var cost = Box("build-tip-cost");
            Text(cost, "build-tip-cost-cap", HudTone.Muted).SetUpper("Build cost");

            var chips = Box("build-tip-cost-chips");
            bool any = false;
            int[] costs = BuildCatalog.ItemCost(type);
            // Costs are flat (item, count) pairs: {4, 10, 7, 3} gives two chips, item 4 ×10 and
            // item 7 ×3. The p + 1 bound drops a trailing odd entry.
            for (int p = 0; p + 1 < costs.Length; p += 2)
            {
                var chip = Box("build-tip-cost-chip");
                var swatch = new ItemSwatch(costs[p]);
                swatch.AddToClassList("build-tip-cost-icon");
                chip.Add(swatch);
                Text(chip, "build-tip-cost-qty", HudTone.Body).SetNumber(costs[p + 1], HudFormat.IntFn);
                chips.Add(chip);
                any = true;
            }
            {
                // Mass gets its own chip, so a structure with no item pair does not read as free.
                double mass = Perimeter.Sim.TypeTables.StructureMassCost(type);
                if (mass > 0)
                {
                    var chip = Box("build-tip-cost-chip");
                    chip.Add(HudMarks.Mass("build-tip-cost-icon"));
                    Text(chip, "build-tip-cost-qty", HudTone.Body).SetNumber(mass, HudFormat.IntFn);
                    chips.Add(chip);
                    any = true;
                }
            }
            // "free" shows only when there is no item pair and the mass cost is zero or below.
            if (!any)
            {
                Text(chips, "build-tip-cost-qty", HudTone.Body).Set("free");
            }
            // The "first" mark lands on whichever chip leads: an item, the mass, or the "free"
            // label.
            if (chips.childCount > 0)
            {
                chips[0].AddToClassList("first");
            }
            cost.Add(chips);
            return cost;
        }

        private static VisualElement Blurb(int type)
        {
            var stack = Box("build-tip-blurb");
            // The blurb flows as one label per word, with item references inlined as
            // icon-and-name tiles.
            var segments = Copy.BuildBlurb(type);
            for (int s = 0; s < segments.Length; s++)
            {
                var seg = segments[s];
                // Segments with Item above zero are item references, and all others are prose.
                if (seg.Item > 0)
                {
                    // One unbreakable tile, so the icon and the item's name never part.
                    var icon = Box("build-tip-item");
                    var swatch = new ItemSwatch(seg.Item);
                    swatch.AddToClassList("build-tip-item-icon");
                    icon.Add(swatch);
                    Text(icon, "build-tip-item-name", HudTone.Hi)
                        .Set(Copy.ItemLabel(seg.Item));
                    // The tile keeps a gap only when the following prose opens with a space,
                    // so punctuation right after the reference closes up to it.
                    var beforeSpace = s + 1 < segments.Length
                        && segments[s + 1].Item <= 0
                        && (segments[s + 1].Text ?? "").StartsWith(" ", System.StringComparison.Ordinal);
                    HudText.SetClass(icon, "gap", beforeSpace);
                    stack.Add(icon);
                    continue;
                }
                // Split at the spaces, one label per word.
                var words = seg.Text ?? "";
                // Runs of spaces collapse: " ab  cd" yields "ab" with a gap and "cd" without one.
                // A trailing space still gives the last word its gap.
                for (int i = 0; i < words.Length;)
                {
                    if (words[i] == ' ')
                    {
                        i++;
                        continue;
                    }
                    var end = words.IndexOf(' ', i);
                    if (end < 0)
                    {
                        end = words.Length;
                    }
                    // A word followed by a space keeps a gap after it.
                    var part = Text(stack, "build-tip-word", HudTone.Body);
                    part.Set(words.Substring(i, end - i));
                    HudText.SetClass(part, "gap", end < words.Length);
                    i = end;
                }
            }
            return stack;
        }

        /// One recipe row of a crafter card: inputs, an arrow, the output, and the craft
        /// time with its per-minute rate.
        private static VisualElement RecipeRow(in CatalogRecipe recipe, bool alt)
        {
            var row = Box("build-tip-recipe");
            HudText.SetClass(row, "alt", alt);
            var inputs = Box("build-tip-side");
            inputs.Add(Slot(recipe.Input, recipe.InputCount));
            // An Input2 of zero or below means a single-input recipe, so no plus sign is drawn.
            if (recipe.Input2 > 0)
            {
                Text(inputs, "build-tip-plus", HudTone.Muted).Set("+");
                inputs.Add(Slot(recipe.Input2, recipe.Input2Count));
            }
            row.Add(inputs);
            Text(row, "build-tip-arrow", HudTone.Accent).Set("▶");
            var output = Box("build-tip-side");
            output.Add(Slot(recipe.Output, recipe.OutputCount));
            row.Add(output);
            var rate = Box("build-tip-rate");
            Text(rate, "build-tip-rate-time", HudTone.Muted).Set(Copy.TipCraftTime(recipe.CraftTimeS));
            Text(rate, "build-tip-rate-per", HudTone.Muted)
                .Set(Copy.TipPerMinute(recipe.OutputCount, recipe.CraftTimeS));
            row.Add(rate);
            return row;
        }

        /// One item slot: swatch over the count badge, name stamped beneath.
        private static VisualElement Slot(int item, int count)
        {
            var layout = Box("build-tip-slot");
            var well = Box("build-tip-slot-well");
            var swatch = new ItemSwatch(item);
            swatch.AddToClassList("build-tip-slot-icon");
            well.Add(swatch);
            // No badge at one, like a one-item stack.
            if (count > 1)
            {
                Text(well, "build-tip-slot-qty", HudTone.Hi).Set(Copy.TipCount(count));
            }
            layout.Add(well);
            Text(layout, "build-tip-slot-name", HudTone.Muted).SetUpper(Copy.ItemLabel(item));
            return layout;
        }

        /// One plain utility fact: generator, sink, or store.
        private static VisualElement FactRow(in BuildFact fact)
        {
            var row = Box("build-tip-fact");
            var label = Box("build-tip-fact-label");
            // An item takes precedence over a purse. A fact with neither shows its label with no
            // mark.
            if (fact.Item > 0)
            {
                // The item's mark.
                var mark = new ItemSwatch(fact.Item);
                mark.AddToClassList("build-tip-fact-mark");
                label.Add(mark);
            }
            else if (fact.Purse == FactPurse.Mass)
            {
                // Mass is not an item, so it wears its own mark.
                label.Add(HudMarks.Mass("build-tip-fact-mark"));
            }
            else if (fact.Purse == FactPurse.Energy)
            {
                // The bolt names the energy purse the fact draws on.
                label.Add(HudMarks.Energy("build-tip-fact-mark"));
            }
            Text(label, "build-tip-fact-text", HudTone.Muted).SetUpper(fact.Label);
            row.Add(label);
            Text(row, "build-tip-fact-value", HudTone.Body).Set(fact.Value);
            return row;
        }

        /// The Power footer: what the structure supplies or draws, or that it needs no wire.
        private static VisualElement PowerFooter(int type)
        {
            double draw = Perimeter.Sim.TypeTables.StructurePowerDraw(type);
            double supply = Perimeter.Sim.TypeTables.StructurePowerSupply(type);
            var footer = Box("build-tip-power");
            Text(footer, "build-tip-power-cap", HudTone.Muted).SetUpper("Power");
            // One tone for production, another for a draw, muted for neither.
            var verdictTone = supply > 0 ? HudTone.Good : (draw > 0 ? HudTone.Caution : HudTone.Muted);
            // Supply is checked first, so a structure that both supplies and draws shows only its
            // supply.
            Text(footer, "build-tip-power-val", verdictTone)
                .Set(supply > 0 ? Copy.TipSupply(supply) : draw > 0 ? Copy.TipDraw(draw) : "None");
            Text(footer, "build-tip-power-note", HudTone.Muted)
                .Set(supply > 0 ? "supplied to its grid" : draw > 0 ? "while running, needs coverage" : "needs no wire");
            return footer;
        }

        // ---- The card's vocabulary, one helper per move ----

        private static VisualElement Box(string className)
        {
            // Ignore picking, so the card never swallows the pointer.
            var node = new VisualElement { pickingMode = PickingMode.Ignore };
            node.AddToClassList(className);
            return node;
        }

        private static HudLabel Text(VisualElement parent, string className, HudTone tone)
        {
            var label = new HudLabel(tone);
            label.AddToClassList(className);
            parent.Add(label);
            return label;
        }
    }
}
