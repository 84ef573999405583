/*
 * Registers four gallery cases for the economy HUD and supplies the data they share. Economy
 * pushes one fixed set of player, research and resource readings through the stage's HudBridge and
 * ends with a Flush. On builds a second HudContext over the same stage services so that a panel
 * can be mounted beside the stage's own. Each fixture runs Build, then AfterLayout if it overrides
 * it, then Check, and keeps its panel in a field between those calls. Cleanup hooks put the shared
 * Ui flags back and hide tooltips so that one state does not leak into the next.
 */
using System;
using Perimeter.Client;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// Shared helpers for the fixture classes below; the keys passed to Register match each
    /// fixture's Name property.
    /// </summary>
    public static class EconomyFixtures
    {
        /// <summary>
        /// Player name passed to OnPlayerChange, so the HUD treats the gallery as the local player.
        /// </summary>
        public const string Local = "gallery";

        /// <summary>
        /// SubsystemRegistration runs this before the first scene loads, so all four cases are
        /// registered before the gallery lists them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("economy-topbar", () => new TopbarFixture());
            GalleryFixtures.Register("economy-build", () => new BuildFixture());
            GalleryFixtures.Register("economy-tooltip", () => new TooltipCardFixture());
            GalleryFixtures.Register("economy-warning", () => new WarningFixture());
        }

        // the bridge defaults are zero; a meter at full scale (stockpile / capacity) proves nothing
        internal static void Economy(HudBridge b, int role, bool stalled = false, bool noEnergy = false)
        {
            // role is passed through unchanged; the top bar fixture sends 1 for "builder" and 2
            // otherwise, and the build fixture sends 2 for commander states and 1 otherwise.
            b.OnPlayerChange(Local, role, "", 0);
            b.OnTechTier(2);
            b.OnTeamUnlocks("");
            b.OnDebugMode(false);
            // Tech tier 2 and these caps are the baseline that the build fixture's
            // "commander-power-caps" and "locked-tier-research" states partly override after this
            // call.
            b.OnEconomyCaps(3, 2, 8);
            b.SetEconomyCounts(2, 2);
            b.SetEngineerRating(8);
            // Stalled mass has nothing stored and spends more than it earns (3.2 in, 18 out);
            // normal mass holds 640 of 1500 and earns more than it spends (12.4 in, 4.6 out), so
            // neither meter sits at zero or at full.
            b.OnMassStored(stalled ? 0 : 640); b.OnMassCapacity(1500);
            b.OnMassIncome(stalled ? 3.2 : 12.4); b.OnMassExpense(stalled ? 18 : 4.6);
            // noEnergy zeroes stored energy, capacity, supply and expense together instead of
            // leaving a capacity with nothing in it.
            b.OnEnergyStored(noEnergy ? 0 : 2400); b.OnEnergyCapacity(noEnergy ? 0 : 6000);
            b.OnPowerSupply(noEnergy ? 0 : 340); b.OnEnergyExpense(noEnergy ? 0 : 410);
            b.OnAmmoStored(1240); b.OnAmmoIncome(6.5); b.OnAmmoExpense(2.1);
            b.OnCrystaliteChargeStored(85);
            b.OnChargeIncome(0.8); b.OnChargeExpense(0);
            b.OnIronBarsStored(12345);
            b.OnIronOreStored(420); b.OnCrystaliteOreStored(96); b.OnTitaniteOreStored(0);
            b.OnIronPlatesStored(220); b.OnTitaniumBarsStored(14); b.OnAlloyStored(31);
            b.OnShellStored(48); b.OnControlModulesStored(6); b.OnFluxCellsStored(0);
            b.OnResearchItemChange(9, 40, 16);
            // Every setter above is followed by this single Flush; later fixture code that calls
            // bridge setters again also calls Flush before its panel is built.
            b.Flush();
        }

        // another context sharing one store and registry — a second panel on the same stage
        internal static HudContext On(GalleryStage stage)
        {
            // Copies each service reference from the stage context and swaps in the stage root, so
            // both contexts read and write the same store, bridge and Ui state; members not listed
            // keep their defaults.
            var c = stage.Context;
            return new HudContext
            {
                Root = stage.Root, Store = c.Store, Bridge = c.Bridge, Ui = c.Ui,
                Chat = c.Chat, Tooltip = c.Tooltip, Clock = c.Clock,
            };
        }
    }

    // the top bar: one reading named per slot, not eight meters and two commands
    sealed class TopbarFixture : GalleryFixture
    {
        /// <summary>
        /// Must match the key used in EconomyFixtures.Register.
        /// </summary>
        public override string Name
        {
            get
            {
                return "economy-topbar";
            }
        }

        public override string[] States
        {
            get
            {
                return new[] { "commander", "builder", "stalled", "tray-open", "tooltip", "scale-150" };
            }
        }

        /// <summary>
        /// Returning true here marks this case as translucent to the gallery.
        /// </summary>
        public override bool Translucent
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Only "scale-150" renders at 1.5; every other state renders at 1.
        /// </summary>
        public override float UiScale(string state)
        {
            return state == "scale-150" ? 1.5f : 1;
        }

        /// <summary>
        /// Set in Build and read in AfterLayout and Check, so Build must run first for each state.
        /// </summary>
        TopbarPanel panel;

        public override void Build(GalleryStage stage, string state)
        {
            var b = stage.Context.Bridge;
            // Role 1 only for "builder"; "commander" and every other state use role 2, which Check
            // relies on when it expects the engineer rating.
            var role = state == "builder" ? 1 : 2;
            // "stalled" turns on both the mass stall and the empty energy bank; no other state
            // uses either.
            EconomyFixtures.Economy(b, role, stalled: state == "stalled", noEnergy: state == "stalled");
            // The tray flag lives on the shared Ui, so Cleanup clears it again.
            stage.Context.Ui.TrayOpen = state == "tray-open";

            panel = new TopbarPanel();
            // Mounted through On, so the panel's Root is the stage root and TopbarSlots.Get below
            // can find the slot holders in it.
            panel.Mount(EconomyFixtures.On(stage));

            // the panel paints nothing; stand in what the original left, menu and right did
            Slot(stage, TopbarSlot.Supply, 58);
            Slot(stage, TopbarSlot.Menu, 543);
            Slot(stage, TopbarSlot.Wave, 294);

            // First frame before layout; AfterLayout paints again once sizes are resolved.
            panel.Frame(0);
            // Ui and the current tooltip outlive this case, so both are reset when the stage tears
            // it down.
            stage.Cleanup = () =>
            {
                stage.Context.Ui.TrayOpen = false;
                TooltipTarget.Current?.HideNow();
            };
        }

        /// <summary>
        /// Appends a fixed-width, bordered box to the given top bar slot; picking is ignored, so
        /// the box never takes pointer events away from the real controls.
        /// </summary>
        static void Slot(GalleryStage stage, TopbarSlot slot, float width)
        {
            var holder = TopbarSlots.Get(stage.Root, slot);
            var box = new VisualElement { name = "stand-in", pickingMode = PickingMode.Ignore };
            box.style.width = width;
            box.style.borderLeftWidth = 1;
            box.style.borderLeftColor = new Color(0.17f, 0.23f, 0.26f);
            holder.Add(box);
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // Repaints now that layout has resolved, before the tooltip is opened against the
            // laid-out meter.
            panel.Frame(0);
            if (state == "tooltip")
            {
                panel.MassTip.ShowNow();
            }
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            // The toggle is also the anchor for the tray position test below.
            var toggle = panel.Root.Q<HudButton>("stock-toggle");
            if (toggle == null || string.IsNullOrEmpty(toggle.text))
            {
                report.Fail("stock toggle has no label");
            }

            var rank = panel.Root.Q("engineer");
            // Both sides are booleans, so this fails whenever visibility and role disagree: in
            // "builder" the rating must be hidden, and in every other state it must be shown.
            if ((rank.resolvedStyle.display != DisplayStyle.None) != (state != "builder"))
            {
                report.Fail("engineer rating shown for the wrong role");
            }
            if (state == "tray-open" && panel.Tray == null)
            {
                report.Fail("tray did not open");
            }
            if (state == "tray-open" && panel.Tray != null)
            {
                // hangs beneath its own group, not over the bar or off the screen
                var tray = panel.Tray.Root.worldBound;
                var anchor = toggle.worldBound;
                // The tray's left edge must line up with the toggle's within 1 pixel, and its top
                // may sit at most 1 pixel above the toggle's bottom; with the toggle at xMin 100
                // and yMax 40, a tray at (100.5, 39.5) passes and one at yMin 38 fails.
                if (Mathf.Abs(tray.xMin - anchor.xMin) > 1 || tray.yMin < anchor.yMax - 1)
                {
                    report.Fail("tray does not hang from the STOCK toggle: "
                        + tray + " vs " + anchor);
                }
            }
            // Only "stalled" has expense above income with nothing stored, so only there must the
            // mass meter carry the "stalled" class.
            if (state == "stalled" && !panel.Root.Q("mass").Q("meter").ClassListContains("stalled"))
            {
                report.Fail("mass meter is not stalled");
            }
            // MassTip was opened in AfterLayout, so the shared tooltip must report visible by now.
            if (state == "tooltip" && !stage.Context.Tooltip.Visible)
            {
                report.Fail("meter tooltip did not open");
            }
        }
    }

    // the build panel: category tabs and tiles from the tables, disabled tiles still clickable
    sealed class BuildFixture : GalleryFixture
    {
        public override string Name
        {
            get
            {
                return "economy-build";
            }
        }

        public override string[] States
        {
            get
            {
                return new[] { "builder-logistics", "builder-processing-hover", "commander-power-caps", "commander-defense-armed", "locked-tier-research", "disabled", "folded", "produce" };
            }
        }

        BuildPanel panel;

        public override void Build(GalleryStage stage, string state)
        {
            var b = stage.Context.Bridge;
            // Commander covers the "commander-…" states plus "produce" and "locked-tier-research";
            // every other state is builder.
            var commander = state.StartsWith("commander") || state == "produce" || state == "locked-tier-research";
            EconomyFixtures.Economy(b, commander ? 2 : 1);

            // input is a local captured by the InputSource lambda below, so the panel reads
            // whatever value it holds after the switch.
            var input = BuildInput.None;
            input.Role = commander ? (int)Perimeter.Sim.Role.Commander : (int)Perimeter.Sim.Role.Builder;
            // "disabled" is the only state that turns input off; its tiles are still drawn, and
            // Check still requires a nonzero tile count.
            input.Enabled = state != "disabled";
            input.BuildUnitType = (int)Perimeter.Sim.UnitType.EngineerT1;

            var ui = stage.Context.Ui;
            // "folded" closes the panel; Cleanup sets the flag back to open.
            ui.BuildPanelOpen = state != "folded";

            switch (state)
            {
                case "builder-logistics":
                case "folded":
                case "disabled":
                    // The three states share the logistics tab and differ only in the enabled and
                    // open flags.
                    ui.BuildCategory = Category("logistics");
                    break;
                case "builder-processing-hover":
                    ui.BuildCategory = Category("processing");
                    break;
                case "commander-power-caps":
                    ui.BuildCategory = Category("power");
                    // without the plant's own research the generator tab shows its lock
                    b.SetEconomyCounts(3, 1);
                    b.Flush();
                    break;
                case "commander-defense-armed":
                    ui.BuildCategory = Category("defense");
                    // Arms the light turret so Check can expect that tile to be selected.
                    input.ArmedType = (int)Perimeter.Sim.StructureType.LightTurret;
                    input.BuildUnitType = (int)Perimeter.Sim.UnitType.Commander;
                    break;
                case "locked-tier-research":
                    ui.BuildCategory = Category("defense");
                    // Drops the tier below the 2 that Economy set, then flushes again so the panel
                    // sees tier 1 when it mounts.
                    b.OnTechTier(1);
                    b.Flush();
                    break;
                case "produce":
                    // 4242 is the id that FactoryQueueSource below answers with a queue; any other
                    // id gets an empty string.
                    input.FactoryId = 4242;
                    input.FactoryType = (int)Perimeter.Sim.StructureType.FactoryT2;
                    break;
            }
            if (state == "builder-logistics")
            {
                b.OnTeamUnlocks("");
                b.Flush();
            }

            panel = new BuildPanel { InputSource = () => input, FactoryQueueSource = id => id == 4242 ? "157,157,152" : "" };
            panel.Mount(EconomyFixtures.On(stage));
            panel.Frame(0);

            // Closes both tooltips and reopens the panel flag, undoing what "folded" and the hover
            // state changed on shared state.
            stage.Cleanup = () =>
            {
                panel.Tooltip?.Hide();
                stage.Context.Ui.BuildPanelOpen = true;
                TooltipTarget.Current?.HideNow();
            };
        }

        /// <summary>
        /// Returns the tab index of a category id, or -1 if BuildCatalog.CategoryIds does not
        /// contain it.
        /// </summary>
        static int Category(string id)
        {
            return Array.IndexOf(BuildCatalog.CategoryIds, id);
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // Repaints after layout so the tile looked up below exists with a resolved position.
            panel.Frame(0);
            if (state == "builder-processing-hover")
            {
                // Tiles are named "tile-" plus the numeric structure type, which is also how Check
                // finds the turret and drone pad tiles.
                var tile = panel.Root.Q<HudButton>("tile-" + (int)Perimeter.Sim.StructureType.Smelter);
                // ForceHover keeps the hover look without a real pointer, and the tooltip is shown
                // against that tile.
                tile.ForceHover = true;
                panel.Tooltip.Show((int)Perimeter.Sim.StructureType.Smelter, tile);
            }
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            // A folded panel only has to drop its body; the return skips the tile checks, which
            // need the body.
            if (state == "folded")
            {
                if (panel.Root.Q("build-panel") != null)
                {
                    report.Fail("folded panel still draws its body");
                }
                return;
            }

            // The factory tab shows unit tiles, so the structure tile checks below do not apply to
            // this state and are skipped.
            if (state == "produce")
            {
                // a factory's tab builds units: the Warden carries the queued count
                var warden = panel.Root.Q<HudButton>("produce-" + (int)Perimeter.Sim.UnitType.Warden);
                var queued = warden?.Q<HudLabel>(null, "build-tile-count");
                if (queued == null || queued.text != "2")
                {
                    report.Fail("Warden queue count is not 2");
                }
                return;
            }

            // Every remaining state, "disabled" included, must still lay out tiles.
            if (panel.TileCount == 0)
            {
                report.Fail("no tiles");
            }
            if (state == "commander-defense-armed")
            {
                var wall = panel.Root.Q<HudButton>("tile-" + (int)Perimeter.Sim.StructureType.LightTurret);
                if (!wall.Selected)
                {
                    report.Fail("armed tile is not selected");
                }
            }
            if (state == "builder-logistics")
            {
                // the unit pad needs the upgraded factory, not the initial logistics acquisition
                var pad = panel.Root.Q<HudButton>("tile-" + (int)Perimeter.Sim.StructureType.SupplyDronePad);
                if (pad == null || !pad.ClassListContains("locked"))
                {
                    report.Fail("Supply Drone Pad is not research-locked");
                }
            }
            // Tooltip.Type holds whatever was passed to Show in AfterLayout.
            if (state == "builder-processing-hover" && panel.Tooltip.Type != (int)Perimeter.Sim.StructureType.Smelter)
            {
                report.Fail("build tooltip did not open");
            }
            if (state == "builder-processing-hover")
            {
                // the popover sits above its tile and keeps its card — no border, no extra surface
                var card = panel.Tooltip.Layer.worldBound;
                var screen = stage.Root.worldBound;
                // Only the vertical bounds are tested, with half a pixel of slack at the top and
                // bottom of the stage root.
                if (card.yMin < screen.yMin - 0.5f || card.yMax > screen.yMax + 0.5f)
                {
                    report.Fail("build tooltip leaves the screen: " + card);
                }
            }
        }
    }

    // every type's card from the cached data: fields show a value, side menus show a list
    sealed class TooltipCardFixture : GalleryFixture
    {
        public override string Name
        {
            get
            {
                return "economy-tooltip";
            }
        }

        public override string[] States
        {
            get
            {
                return new[] { "cards", "cards-upgraded" };
            }
        }

        // one of each kind, including the extractor the walk did not cover
        static readonly int[] Types = { (int)Perimeter.Sim.StructureType.Mine, (int)Perimeter.Sim.StructureType.Smelter, (int)Perimeter.Sim.StructureType.Depot, (int)Perimeter.Sim.StructureType.SolarGeneratorT1, (int)Perimeter.Sim.StructureType.Splitter };

        /// <summary>
        /// No panel is mounted; the cards are built directly and placed in a wrapping row on the
        /// stage root.
        /// </summary>
        public override void Build(GalleryStage stage, string state)
        {
            // the tooltip layer borrowed from the panel, exactly as the mounted layer is laid out
            HudMarks.Use(stage.Root);
            // Resources.Load returns null when the sheet is absent, so the sheet is attached only
            // if it was found.
            var sheet = Resources.Load<StyleSheet>("BuildTooltip");

            var cards = new VisualElement { name = "cards", pickingMode = PickingMode.Ignore };
            if (sheet != null)
            {
                cards.styleSheets.Add(sheet);
            }
            // Inset 20 from the left, top and right, with wrapping, so the cards flow onto more
            // lines when the row fills.
            cards.style.position = Position.Absolute;
            cards.style.left = 20;
            cards.style.top = 20;
            cards.style.right = 20;
            cards.style.flexDirection = FlexDirection.Row;
            cards.style.flexWrap = Wrap.Wrap;
            cards.style.alignItems = Align.FlexStart;

            // "cards-upgraded" asks every card for level 7; "cards" asks for level 0.
            var level = state == "cards-upgraded" ? 7 : 0;
            for (var i = 0; i < Types.Length; i++)
            {
                var card = BuildTooltip.Card(Types[i], level, true);
                // Check finds each card again by this name.
                card.name = "card-" + Types[i];
                card.style.marginRight = 14;
                card.style.marginBottom = 14;
                cards.Add(card);
            }
            stage.Root.Add(cards);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            foreach (var type in Types)
            {
                var card = stage.Root.Q("card-" + type);
                // A card missing or holding fewer than three children counts as incomplete.
                if (card == null || card.childCount < 3)
                {
                    report.Fail("card " + type + " is incomplete");
                }
            }
        }
    }

    // the single warning line under the topbar's left zone
    sealed class WarningFixture : GalleryFixture
    {
        public override string Name
        {
            get
            {
                return "economy-warning";
            }
        }

        public override string[] States
        {
            get
            {
                return new[] { "missing-item", "stalled-power", "exit-out-of-reach", "demolish" };
            }
        }

        PlacementWarning panel;

        public override void Build(GalleryStage stage, string state)
        {
            // Each state builds its line once here; the LineSource lambda below only returns it.
            string line;
            switch (state)
            {
                case "missing-item":
                    line = PlacementWarning.LineFor(PlacementVerdict.Invalid, GhostReason.MissingItem, 9, 30);
                    break;
                case "stalled-power":
                    line = PlacementWarning.LineFor(PlacementVerdict.StalledPower, GhostReason.None, 0, 3);
                    break;
                case "exit-out-of-reach":
                    line = PlacementWarning.LineFor(PlacementVerdict.Invalid, GhostReason.ExitOutOfReach, 0, 55);
                    break;
                default:
                    // "demolish" and any state not listed fall through to this fixed text instead
                    // of LineFor.
                    line = "Depot is not empty";
                    break;
            }

            // The panel pulls its text through LineSource on each Frame.
            panel = new PlacementWarning { LineSource = () => line };
            panel.Mount(EconomyFixtures.On(stage));
            panel.Frame(0);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            // Check only asks that the line is displayed; the text itself is not compared.
            if (panel.Root.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("warning line is hidden");
            }
        }
    }
}
