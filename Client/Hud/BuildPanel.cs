/*
 * Builds and keeps current the HUD's build interface: a rail of category buttons, and a panel of
 * structure tiles grouped by tech tier or, for a commander with a factory pending, a grid of units
 * that factory can produce. Frame runs each frame and compares the input snapshot, the store
 * versions, the loaded cards and the root height with cached copies. From that it decides whether
 * to rebuild the rail, rebuild the panel body, or only rebind lock, enable and queue state into
 * the existing views. Mount must run first, since Frame does nothing until the context is set.
 * Tile and produce views share the panel's costs list as scratch and call back into it for clicks
 * and tooltips.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    public sealed class BuildPanel : IHudPanel
    {
        public const int Order = 300;
        public const float TooltipLeft = 601f;
        /// <summary>
        /// Frame calls this every frame; when it is null, BuildInput.None is used instead.
        /// </summary>
        public Func<BuildInput> InputSource = BuildInput.FromGame;
        /// <summary>
        /// When set, BindStates asks it for the queue of input.FactoryId and treats a null result
        /// as empty. When unset, the queue comes from the selection, and only if the selected
        /// entity is that factory.
        /// </summary>
        public Func<int, string> FactoryQueueSource;

        /// <summary>
        /// Category indices found in source, in rail order; rail cell i stands for categories[i],
        /// and BindStates relies on that pairing. ResolveBuildSlot captures this same list
        /// instance, so it sees every later refill.
        /// </summary>
        private readonly List<int> categories = new List<int>(8);
        private readonly List<int> entries = new List<int>(32);
        /// <summary>
        /// The part of entries for one tier, refilled by BuildBody before each call to Tier.
        /// </summary>
        private readonly List<int> tierEntries = new List<int>(16);
        /// <summary>
        /// Scratch list that each TileView and ProduceView constructor refills and reads straight
        /// away; no view keeps a reference to it.
        /// </summary>
        private readonly List<CostPart> costs = new List<CostPart>(6);
        /// <summary>
        /// These view lists are cleared on every body rebuild and refilled only for the elements
        /// that rebuild creates.
        /// </summary>
        private readonly List<TileView> tiles = new List<TileView>(32);
        private readonly List<ProduceView> produce = new List<ProduceView>(8);
        private readonly List<HudButton> railCells = new List<HudButton>(8);
        private readonly List<TierView> tiers = new List<TierView>(3);

        private HudContext context;
        private VisualElement rail;
        private VisualElement panel;
        private ScrollView scroll;
        private BuildTooltip tooltip;
        /// <summary>
        /// The previous input snapshot, so Frame can tell when the input has changed.
        /// </summary>
        private BuildInput input = BuildInput.None;
        /// <summary>
        /// Structure types for the current role, unit type, commander tier and loadout; both the
        /// rail and the body are built from it.
        /// </summary>
        private int[] source = Array.Empty<int>();
        private int commanderTier = 1;
        /// <summary>
        /// Start values that no real key takes (a category below zero is at least -1, and mode keys
        /// are 0 or higher), so the first Frame builds everything.
        /// </summary>
        private int shownCategory = -2;
        private int shownMode = -1;
        private int railKey = int.MinValue;
        // Key bindings can change without the input shape changing.
        private int railKeys = -1;
        /// <summary>
        /// Compared ordinally with the local Cards string; any difference rebuilds the rail.
        /// </summary>
        private string railCards = "*";
        private HudButton demolishCell;
        private HudLabel techTier;
        /// <summary>
        /// The commander tier is recomputed only when this refit string changes.
        /// </summary>
        private string lastRefit;

        /// <summary>
        /// Made once and reused; SetNumber passes a double, which is cast back to an int tier.
        /// </summary>
        private static readonly Func<double, string> TierFn = v => Copy.Tier((int)v);

        /// <summary>
        /// Start at -1 so the first Frame sees every store as changed, unless a store reports -1
        /// itself.
        /// </summary>
        private int resourcesVersion = -1;
        private int debugVersion = -1;
        private int localVersion = -1;
        private int selectionVersion = -1;
        private int uiVersion = -1;
        private int tutorialVersion = -1;
        /// <summary>
        /// Starts true so the first Frame binds states.
        /// </summary>
        private bool dirtyStates = true;
        private float lastRootHeight = -1f;
        private bool shownOpen;

        /// <summary>
        /// Unity runs this at subsystem registration, before the first scene loads; the factory
        /// makes a new panel each time it is called.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("build-panel", Order, () => new BuildPanel());
        }

        public VisualElement Root { get; private set; }

        public BuildTooltip Tooltip => tooltip;

        /// <summary>
        /// The number of structure tiles now built: zero in produce mode, while the panel is
        /// closed, or when the category is empty.
        /// </summary>
        public int TileCount => tiles.Count;

        /// <summary>
        /// Creates the root and an empty rail and attaches them under the HUD root; the rail and
        /// body are filled later by Frame.
        /// </summary>
        public void Mount(HudContext context)
        {
            this.context = context;
            Root = new VisualElement { name = "build-interface" };
            Root.AddToClassList("build-interface");
            // Ignore only stops the root itself taking pointer hits, so empty space passes clicks
            // through while child buttons still receive them.
            Root.pickingMode = PickingMode.Ignore;
            var sheet = Resources.Load<StyleSheet>("BuildPanel");
            // The style sheet is optional; if the resource is missing, the elements are built
            // unstyled.
            if (sheet != null) Root.styleSheets.Add(sheet);
            HudMarks.Use(Root);
            rail = new VisualElement { name = "category-rail" };
            rail.AddToClassList("category-rail");
            Root.Add(rail);
            context.Root.Add(Root);
            tooltip = new BuildTooltip(context);

            // Maps a slot number to a category through the current rail order.
            context.Ui.ResolveBuildSlot = slot => BuildMenu.CategoryForSlot(categories, slot);
        }

        public void Frame(float deltaSeconds)
        {
            if (context == null) return;
            var store = context.Store;
            var input = (InputSource != null ? InputSource() : BuildInput.None);
            // Depends on BuildInput.Equals; any change forces BindStates even when no store has
            // moved.
            bool inputMoved = !input.Equals(this.input);
            this.input = input;

            // Checked before railKey is computed, because the key includes commanderTier. Local
            // values also hold the generator and fabricator caps, so states are marked dirty.
            if (store.Local.Version != localVersion)
            {
                localVersion = store.Local.Version;
                string refit = store.Local.Value.RefitModules;
                if (!string.Equals(refit, lastRefit, StringComparison.Ordinal))
                {
                    lastRefit = refit;
                    commanderTier = BuildMenu.CommanderBuildTier(refit);
                }
                dirtyStates = true;
            }

            // Packs role, unit type and tier into one number. Example: role 2, unit type 5, tier 3
            // gives (2*1000+5)*10+3 = 20053. Keys stay distinct only while BuildUnitType is 0 to
            // 999 and the tier is 0 to 9.
            int railKey = (input.Role * 1000 + input.BuildUnitType) * 10 + commanderTier;
            string railCards = store.Local.Value.Cards;
            // A key-binding change must rebuild as well, because the hotkey labels are read only
            // while the cells are built.
            if (railKey != this.railKey || KeyBindings.Version != railKeys
                || !string.Equals(railCards, this.railCards, StringComparison.Ordinal))
            {
                this.railKey = railKey;
                railKeys = KeyBindings.Version;
                this.railCards = railCards;
                // Clearing shownMode makes the body rebuild below against the new source and
                // categories.
                shownMode = -1;
                source = BuildMenu.InLoadout(BuildMenu.Source(input.Role, input.BuildUnitType, commanderTier), railCards);
                BuildMenu.Categories(source, categories);
                BuildRail();
                shownMode = -1;
            }

            // Produce mode needs a commander with a factory id of zero or more.
            bool pending = input.Role == (int)Role.Commander && input.FactoryId >= 0;
            // Mode 0 (unassigned) hides everything, mode 1 is the build menu, and mode 2 is the
            // produce grid.
            int mode = input.Role == (int)Role.Unassigned ? 0 : (pending ? 2 : 1);
            int category = BuildMenu.Resolve(categories, context.Ui.BuildCategory);
            bool open = context.Ui.BuildPanelOpen;
            // The factory type goes into the key so that switching factories rebuilds the grid.
            // Example: mode 2 with factory type 4 gives 200000 + 4000 + 999 = 204999; mode 1
            // always gives 100000.
            int mkey = mode * 100000 + (pending ? input.FactoryType * 1000 + 999 : 0);
            if (mkey != shownMode || category != shownCategory || open != shownOpen)
            {
                shownMode = mkey;
                shownCategory = category;
                shownOpen = open;
                BuildBody(mode, category, open);
                dirtyStates = true;
            }

            if (context.Ui.Version != uiVersion)
            {
                uiVersion = context.Ui.Version;
                dirtyStates = true;
            }
            // Resources, debug and tutorial all feed the lock inputs used by the tiles.
            if (store.Resources.Version != resourcesVersion
                || store.Debug.Version != debugVersion
                || store.Tutorial.Version != tutorialVersion)
            {
                resourcesVersion = store.Resources.Version;
                debugVersion = store.Debug.Version;
                tutorialVersion = store.Tutorial.Version;
                dirtyStates = true;
            }
            if (store.Selection.Version != selectionVersion)
            {
                selectionVersion = store.Selection.Version;
                // Selection matters only when there are produce views, since the queue can come
                // from the selection.
                dirtyStates |= produce.Count > 0;
            }
            if (inputMoved || dirtyStates)
            {
                dirtyStates = false;
                BindStates();
            }
            // The tooltip is active only while the panel is open in build mode.
            tooltip.Frame(open && mode == 1);

            // A change in the HUD's height resizes the scroll area.
            float rootHeight = context.Root.layout.height;
            if (rootHeight != lastRootHeight)
            {
                lastRootHeight = rootHeight;
                FitHeight();
            }
        }

        /// <summary>
        /// Recreates every rail cell from categories. Only the first nine get hotkey labels (Group1
        /// to Group9); later ones get an empty key. The demolish cell is always added last.
        /// </summary>
        private void BuildRail()
        {
            rail.Clear();
            railCells.Clear();
            // The rail stays visible with no categories as long as a role is assigned, so the
            // demolish cell stays reachable.
            HudText.SetDisplay(rail, categories.Count > 0 || input.Role != (int)Role.Unassigned);
            for (int i = 0; i < categories.Count; i++)
            {
                int category = categories[i];
                string key = i < 9 ? KeyBindings.Label("Hotkeys/Group" + (i + 1), null) : "";
                var cell = RailCell("rail-" + BuildCatalog.CategoryIds[category],
                                    BuildCatalog.CategoryIds[category], Copy.CategoryHotkey(key));
                cell.SetTooltip(Copy.CategoryLabels[category]);
                // category is declared inside the loop, so each handler captures its own value
                // rather than the last one.
                cell.clicked += () => PickCategory(category);
                railCells.Add(cell);
                rail.Add(cell);
            }
            demolishCell = RailCell("rail-demolish", "demolish", KeyBindings.Label("Hotkeys/Demolish", null));
            demolishCell.AddToClassList("rail-demolish");
            demolishCell.SetTooltip("Demolish");
            demolishCell.clicked += () =>
            {
                // The cell becomes the tool glyph; drop its hover panel now.
                context.Tooltip?.Hide(demolishCell);
                context.Controller?.SelectDemolishTool();
            };
            rail.Add(demolishCell);
        }

        /// <summary>
        /// Layers a fill, a glyph and a key label; the glyph and label ignore picking, so the click
        /// reaches the cell.
        /// </summary>
        private static HudButton RailCell(string name, string glyph, string key)
        {
            var cell = new HudButton { name = name };
            cell.AddToClassList("rail-cell");
            var fill = new HudGradient();
            fill.AddToClassList("rail-fill");
            cell.Add(fill);
            var art = new VisualElement { pickingMode = PickingMode.Ignore };
            art.AddToClassList("rail-glyph");
            HudMarks.Apply(art, glyph);
            cell.Add(art);
            var label = new HudLabel(HudTone.Muted);
            label.AddToClassList("rail-key");
            label.Set(key);
            cell.Add(label);
            return cell;
        }

        /// <summary>
        /// Clicking the category that is already open closes the panel; a different category, or
        /// any click while closed, opens it. Example: open on 2, click 2 gives open false; click 3
        /// gives open true on 3.
        /// </summary>
        private void PickCategory(int category)
        {
            var ui = context.Ui;
            bool open = !ui.BuildPanelOpen || ui.BuildCategory != category;
            ui.BuildCategory = category;
            ui.BuildPanelOpen = open;

            for (int i = 0; i < railCells.Count; i++) context.Tooltip?.Hide(railCells[i]);
        }

        /// <summary>
        /// Tears down the old panel and all views, then builds for the mode. Mode 0 hides the root,
        /// mode 2 hides the rail and builds the produce grid, and mode 1 shows the rail and, if the
        /// panel is open, the tier sections.
        /// </summary>
        private void BuildBody(int mode, int category, bool open)
        {
            // Hidden first, because the tile it is anchored to is about to be removed.
            tooltip.Hide();
            panel?.RemoveFromHierarchy();
            panel = null;
            scroll = null;
            tiles.Clear();
            produce.Clear();
            tiers.Clear();
            // Left null when no build panel exists, so BindStates skips it through the null check.
            techTier = null;
            HudText.SetDisplay(Root, mode != 0);
            if (mode == 0) return;
            HudText.SetDisplay(rail, mode == 1);
            if (mode == 2)
            {
                BuildProduce();
                return;
            }
            // The rest of the interface stays regardless.
            if (!open) return;
            panel = Panel(lone: false);
            // A category below zero gets the generic "Build" title.
            var head = Head(panel, category < 0 ? "Build" : Copy.CategoryLabels[category]);

            var tech = new VisualElement { pickingMode = PickingMode.Ignore };
            tech.AddToClassList("build-panel-tech");
            var tl = new HudLabel(HudTone.Muted);
            tl.AddToClassList("build-panel-tech-label");
            tl.Set("TEAM TECH ");
            tech.Add(tl);
            techTier = new HudLabel(HudTone.Accent);
            techTier.AddToClassList("build-panel-tech-tier");
            tech.Add(techTier);
            head.Add(tech);

            // Only tiers 1 to 3 are shown, so an entry whose structure reports any other tier gets
            // no tile.
            BuildMenu.Entries(category, source, entries);
            bool any = false;
            for (int tier = 1; tier <= 3; tier++)
            {
                tierEntries.Clear();
                for (int i = 0; i < entries.Count; i++)
                    if ((int)TypeTables.TechTierForStructure(entries[i]) == tier) tierEntries.Add(entries[i]);
                if (tierEntries.Count == 0) continue;
                any = true;
                // Tier reads tierEntries as it stands at this call.
                Tier(tier);
            }
            if (!any)
            {
                var empty = new HudLabel(HudTone.Muted);
                empty.AddToClassList("build-panel-empty");
                empty.Set("Nothing to build here.");
                scroll.Add(empty);
            }
            FitHeight();
        }

        /// <summary>
        /// Sets the scroll field but does not attach it; Head adds it after the head, so Head must
        /// follow Panel. "lone" marks the produce panel.
        /// </summary>
        private VisualElement Panel(bool lone)
        {
            var p = new HudFrame { name = "build-panel", pickingMode = PickingMode.Ignore };
            p.AddToClassList("build-panel");
            if (lone) p.AddToClassList("lone");
            scroll = new ScrollView(ScrollViewMode.Vertical) { name = "build-panel-scroll" };
            scroll.AddToClassList("build-panel-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            Root.Add(p);
            return p;
        }

        private VisualElement Head(VisualElement p, string title)
        {
            var head = new VisualElement { pickingMode = PickingMode.Ignore }; head.AddToClassList("build-panel-head");
            var fill = HudFrame.Fill(); fill.AddToClassList("build-panel-head-fill"); head.Add(fill);
            var t = new HudLabel(HudTone.Hi); t.AddToClassList("build-panel-title"); t.SetUpper(title);
            head.Add(t);
            p.Add(head);
            p.Add(scroll);
            return head;
        }

        /// <summary>
        /// Builds one section with a pill, a rule and a state label that BindStates fills, then
        /// tiles in rows of three. The commander flag is passed on because it changes the cost
        /// parts.
        /// </summary>
        private void Tier(int tier)
        {
            var sec = new VisualElement { pickingMode = PickingMode.Ignore };
            sec.AddToClassList("build-tier");
            sec.AddToClassList("tier-" + tier);
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("build-tier-head");
            var pill = new HudLabel(HudTone.Muted);
            pill.AddToClassList("build-tier-pill");
            pill.Set(Copy.Tier(tier));
            head.Add(pill);
            var rule = new VisualElement { pickingMode = PickingMode.Ignore };
            rule.AddToClassList("build-tier-rule");
            head.Add(rule);
            var state = new HudLabel(HudTone.Muted);
            state.AddToClassList("build-tier-state");
            head.Add(state);
            sec.Add(head);
            var grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.AddToClassList("build-tiles");
            sec.Add(grid);

            VisualElement row = null;
            for (int i = 0; i < tierEntries.Count; i++)
            {
                // A new row every third entry. Example: 7 entries give rows of 3, 3 and 1.
                if (i % 3 == 0) row = Row(grid);
                var tile = new TileView(this, tierEntries[i], input.Role == (int)Role.Commander);
                tiles.Add(tile);
                row.Add(tile.Button);
            }
            // row is set here, because Tier is called only when tierEntries is not empty.
            Fill(row, tierEntries.Count);

            // Kept so BindStates can toggle the section's locked state without rebuilding it.
            tiers.Add(new TierView { Tier = tier, Section = sec, State = state });
            scroll.Add(sec);
        }

        private static VisualElement Row(VisualElement grid)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("build-row");
            grid.Add(row);
            return row;
        }

        // Pads the last row to three columns so its cells keep the tile width.
        private static void Fill(VisualElement row, int count)
        {
            // Example: 7 tiles give 7 % 3 = 1, so 2 fillers; 6 tiles give 0.
            int filler = (3 - count % 3) % 3;
            for (int i = 0; i < filler; i++)
            {
                var f = new VisualElement { pickingMode = PickingMode.Ignore };
                f.AddToClassList("build-tile-filler");
                row.Add(f);
            }
        }

        /// <summary>
        /// Lists the factory's products filtered by the last seen loadout cards. With no units, row
        /// stays null, Fill is skipped and the section is left empty.
        /// </summary>
        private void BuildProduce()
        {
            panel = Panel(lone: true);
            var head = Head(panel, "Produce");
            var label = new HudLabel(HudTone.Muted);
            label.AddToClassList("build-panel-tech-label");
            label.Set("factory queue");
            head.Add(label);

            var section = new VisualElement { pickingMode = PickingMode.Ignore };
            section.AddToClassList("build-tier");
            section.AddToClassList("no-head");
            var grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.AddToClassList("build-tiles");
            section.Add(grid);

            // railCards is the cached copy from the last rail rebuild.
            int[] units = BuildMenu.UnitsInLoadout(BuildCatalog.FactoryProducts(input.FactoryType), railCards);
            VisualElement row = null;
            for (int i = 0; i < units.Length; i++)
            {
                if (i % 3 == 0) row = Row(grid);
                var view = new ProduceView(this, units[i]);
                produce.Add(view);
                row.Add(view.Button);
            }
            if (row != null) Fill(row, units.Length);
            scroll.Add(section);
            FitHeight();
        }

        private void FitHeight()
        {
            if (scroll == null) return;
            float height = context.Root.layout.height;
            // Before the first layout, the height can be NaN or zero; the old limit is kept until
            // it is real.
            if (float.IsNaN(height) || height <= 0f) return;
            // Leaves 240 units for the rest of the HUD, with a floor of 120. Example: height 600
            // gives 360; height 300 gives 60, which is raised to 120.
            scroll.style.maxHeight = Mathf.Max(120f, height - 192f - 48f);
        }

        /// <summary>
        /// Pushes the current store and input state into the existing elements without rebuilding
        /// any of them.
        /// </summary>
        private void BindStates()
        {
            var store = context.Store;
            var resources = store.Resources.Value;
            var local = store.Local.Value;
            bool sandbox = store.Debug.Value.Active;
            bool open = context.Ui.BuildPanelOpen;
            for (int i = 0; i < railCells.Count; i++)
            {
                // categories[i] matches railCells[i] because BuildRail fills both in the same
                // loop.
                railCells[i].Selected = open && categories[i] == shownCategory;
                railCells[i].SetEnabled(input.Enabled);
            }
            if (demolishCell != null)
            {
                demolishCell.Selected = input.Demolish;
                demolishCell.SetEnabled(input.Enabled);
            }
            techTier?.SetNumber(resources.TechTier, TierFn);
            for (int i = 0; i < tiers.Count; i++)
            {
                // Example: with team tech tier 2, the tier 3 section reads LOCKED and tiers 1 and
                // 2 read UNLOCKED.
                bool locked = resources.TechTier < tiers[i].Tier;
                HudText.SetClass(tiers[i].Section, "locked", locked);
                tiers[i].State.Set(locked ? "LOCKED" : "UNLOCKED");
            }
            // Built once and shared by every tile.
            var inputs = new BuildMenu.LockInputs
            {
                TechTier = resources.TechTier, TeamUnlocks = resources.TeamUnlocks, Sandbox = sandbox,
                GeneratorsBuilt = resources.GeneratorsBuilt, FabricatorsBuilt = resources.FabricatorsBuilt,
                GeneratorCap = local.GeneratorCap, FabricatorCap = local.FabricatorCap,
                Tutorial = store.Tutorial.Value.View,
            };
            // A tile is marked selected when its type is the armed build type.
            for (int i = 0; i < tiles.Count; i++) tiles[i].Bind(in inputs, input.Enabled, input.ArmedType == tiles[i].Type);
            if (produce.Count > 0)
            {
                var selection = store.Selection.Value;
                string queue = FactoryQueueSource != null
                    ? FactoryQueueSource(input.FactoryId) ?? ""
                    : selection.Kind == SelectionKind.Entity && selection.Id == input.FactoryId
                        ? selection.FactoryQueue : "";
                for (int i = 0; i < produce.Count; i++)
                    produce[i].Bind(BuildMenu.QueuedCount(queue, produce[i].Type), input.Enabled);
            }
            // Refreshed last so the tooltip reads the states that were just bound.
            tooltip.Refresh();
        }

        /// <summary>
        /// Lock starts out as a value that is not None, so a tile ignores clicks until its first
        /// Bind.
        /// </summary>
        private void OnTileClick(TileView tile)
        {
            if (!input.Enabled || tile.Lock != TileLock.None) return;
            context.Controller?.SelectBuildTool(tile.Type);
        }

        /// <summary>
        /// Sends a produce command for the unit to the pending factory.
        /// </summary>
        private void OnProduceClick(ProduceView view)
        {
            if (!input.Enabled || input.FactoryId < 0) return;
            context.Commands?.ProduceUnit(input.FactoryId, view.Type);
        }

        private sealed class TierView
        {
            public int Tier;
            public VisualElement Section;
            public HudLabel State;
        }

        // One cost part on a tile: the swatch (mass / the real item / the
        // energy bolt) with its quantity on the plate.
        internal static VisualElement CostChip(in CostPart part)
        {
            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.AddToClassList("build-cost");
            if (part.Mass) chip.Add(HudMarks.Mass("build-cost-swatch"));
            else if (part.Energy) chip.Add(HudMarks.Energy("build-cost-swatch"));
            else
            {
                var swatch = new ItemSwatch(part.Item);
                swatch.AddToClassList("build-cost-swatch");
                chip.Add(swatch);
            }
            var qty = new HudLabel(HudTone.Text); qty.AddToClassList("build-cost-qty"); qty.SetNumber(part.Qty, HudFormat.IntFn);
            chip.Add(qty);
            return chip;
        }

        /// <summary>
        /// A build tile that keeps its last lock state and counts, so Bind only rewrites text when
        /// one of them changes.
        /// </summary>
        internal sealed class TileView
        {
            public readonly int Type;
            public readonly HudButton Button;
            private readonly HudLabel name;
            private readonly VisualElement lockScrim;
            private readonly HudLabel lockText;
            private readonly HudLabel capChip;

            /// <summary>
            /// Starts as a value LockOf is not expected to return, so the first Bind never takes
            /// the early return.
            /// </summary>
            public TileLock Lock = (TileLock)(-1);
            private int lastBuilt = -1;
            private int lastCap = -1;

            public TileView(BuildPanel owner, int type, bool commander)
            {
                Type = type;
                Button = new HudButton { name = "tile-" + type };
                Button.AddToClassList("build-tile");
                var art = new VisualElement { pickingMode = PickingMode.Ignore }; art.AddToClassList("build-tile-art");
                Icons.ApplyIcon(art, Icons.ForType(type));
                Button.Add(art);
                // The tile's name plate: its own scrim at the bottom edge.
                var plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.AddToClassList("build-tile-name-scrim");
                name = new HudLabel(HudTone.Body); name.AddToClassList("build-tile-name"); name.SetUpper(Copy.StructureLabel(type));
                plate.Add(name);
                Button.Add(plate);
                var costs = new VisualElement { pickingMode = PickingMode.Ignore };
                costs.AddToClassList("build-tile-costs");
                // Fills the owner's shared scratch list, which is read straight away below.
                BuildMenu.CostParts(type, commander, owner.costs);
                if (owner.costs.Count == 0)
                {
                    // No cost parts: the tile reads "free".
                    var f = new HudLabel(HudTone.Text); f.AddToClassList("build-tile-free"); f.Set("free");
                    costs.Add(f);
                }
                for (int i = 0; i < owner.costs.Count; i++) costs.Add(BuildPanel.CostChip(owner.costs[i]));
                Button.Add(costs);
                lockScrim = new VisualElement { pickingMode = PickingMode.Ignore };
                lockScrim.AddToClassList("build-tile-lock");
                lockText = new HudLabel(HudTone.Text); lockText.AddToClassList("build-tile-lock-text");
                lockScrim.Add(lockText);
                Button.Add(lockScrim);
                capChip = new HudLabel(HudTone.Muted); capChip.AddToClassList("build-tile-cap");
                Button.Add(capChip);
                // Added last so the hover glow draws above the tile's content.
                var glow = new VisualElement { pickingMode = PickingMode.Ignore };
                glow.AddToClassList("build-tile-glow");
                Button.Add(glow);

                // Hover shows the shared tooltip for this type, anchored to the tile.
                Button.RegisterCallback<PointerEnterEvent>(_ => owner.tooltip.Show(type, Button));
                Button.RegisterCallback<PointerLeaveEvent>(_ => owner.tooltip.Hide());
                Button.clicked += () => owner.OnTileClick(this);
            }

            /// <summary>
            /// Selection and the enabled state are set on every call; the lock scrim, its text and
            /// the cap chip change only when the lock or the have/max counts change. The cap chip
            /// shows only for a capped tile that is otherwise unlocked, for example CapCount(2, 4)
            /// with 2 of 4 built.
            /// </summary>
            public void Bind(in BuildMenu.LockInputs inputs, bool enabled, bool active)
            {
                var lockState = BuildMenu.LockOf(Type, inputs, out bool cap, out int have, out int max);
                Button.Selected = active;
                // Checks enabledSelf first to avoid calling SetEnabled when nothing changed.
                if (Button.enabledSelf != enabled) Button.SetEnabled(enabled);
                bool quantityMoved = have != lastBuilt || max != lastCap;
                lastBuilt = have; lastCap = max;
                if (lockState == Lock && !quantityMoved) return;
                Lock = lockState;
                HudText.SetClass(Button, "locked", lockState != TileLock.None);
                HudText.SetDisplay(lockScrim, lockState != TileLock.None);
                switch (lockState)
                {
                    case TileLock.Tier: lockText.Set("LOCKED"); break;
                    // The research the tile waits on.
                    case TileLock.Research: lockText.Set(Copy.NeedsResearch(TypeTables.StructureResearchRequirement(Type))); break;
                    case TileLock.Cap: lockText.Set(Copy.CapBuilt(have, max)); break;
                    case TileLock.Tutorial: lockText.Set("LATER"); break;
                }
                bool capActive = cap && lockState == TileLock.None;
                HudText.SetDisplay(capChip, capActive);
                if (capActive) capChip.Set(Copy.CapCount(have, max));
            }
        }

        /// <summary>
        /// A unit button that shows how many of that unit are queued at the pending factory.
        /// </summary>
        internal sealed class ProduceView
        {
            public readonly int Type;
            public readonly HudButton Button;
            private readonly HudLabel count;
            /// <summary>
            /// Starts at -1 so the first Bind, even with zero queued, hides the count label.
            /// </summary>
            private int queued = -1;

            public ProduceView(BuildPanel owner, int type)
            {
                Type = type;
                Button = new HudButton { name = "produce-" + type };
                Button.AddToClassList("build-tile");
                var art = new VisualElement { pickingMode = PickingMode.Ignore }; art.AddToClassList("build-tile-art");
                Icons.ApplyIcon(art, Icons.ForType(type));
                Button.Add(art);
                var plate = new VisualElement { pickingMode = PickingMode.Ignore };
                plate.AddToClassList("build-tile-name-scrim");
                var name = new HudLabel(HudTone.Body); name.AddToClassList("build-tile-name"); name.SetUpper(Copy.UnitLabel(type));
                plate.Add(name);
                Button.Add(plate);
                count = new HudLabel(HudTone.Body); count.AddToClassList("build-tile-count");
                Button.Add(count);
                var costs = new VisualElement { pickingMode = PickingMode.Ignore };
                costs.AddToClassList("build-tile-costs");
                // Unlike structure tiles, an empty list shows no "free" label.
                BuildMenu.ProduceCostParts(type, owner.costs);
                for (int i = 0; i < owner.costs.Count; i++) costs.Add(BuildPanel.CostChip(owner.costs[i]));
                Button.Add(costs);
                var glow = new VisualElement { pickingMode = PickingMode.Ignore };
                glow.AddToClassList("build-tile-glow");
                Button.Add(glow);
                // The tip is built when shown, so it reads the current queued count; Math.Max
                // turns the -1 start value into 0.
                Button.SetTooltip(() => Copy.ProduceTip(Type,
                    TypeTables.UnitProduceMassCost(Type), TypeTables.UnitProduceEnergyCost(Type),
                    Math.Max(0, queued)));
                Button.clicked += () => owner.OnProduceClick(this);
            }

            public void Bind(int queuedCount, bool enabled)
            {
                if (Button.enabledSelf != enabled) Button.SetEnabled(enabled);
                // Returns early when the count is unchanged, so the label and tooltip are
                // untouched.
                if (queuedCount == queued) return;
                queued = queuedCount;
                HudText.SetDisplay(count, queuedCount > 0);
                if (queuedCount > 0) count.SetNumber(queuedCount, HudFormat.IntFn);
                // The tooltip shows the queued count too.
                Button.Tooltip?.Refresh();
            }
        }
    }
}
