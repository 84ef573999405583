/*
 * Registers and runs a gallery case that mounts the real inspector panel and feeds it a hand-built
 * selection for each state. Build registers a catch-all demo body and mounts a panel with PollGame
 * off. It then commits the selection and local slices to the context's store, sets the unit keys
 * and calls Rebind. AfterLayout ticks the panel once and opens the efficiency menu for
 * "menu-open". Check compares the alert, head, dock and grid against the state, and the stage's
 * Cleanup, set by Build for every state, removes the demo body again.
 */
using System;
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // Registers the inspector shell fixture with the gallery.
    public static class InspectorFixtures
    {
        /// <summary>
        /// Runs at subsystem registration, so the fixture is listed in the gallery before any scene
        /// loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("inspector-shell", () => new InspectorShellFixture());
        }
    }

    // The inspector panel mounted over a demo rows body in each selection state it shows: the
    // alert tab, the head, the dock's styling and pointer rules, the grid cells and the efficiency
    // menu, at 75%/100%/150%, plus a note with the cost of an unchanged-value rebind.
    internal sealed class InspectorShellFixture : GalleryFixture
    {
        const string DemoBody = "gallery-rows";
        /// <summary>
        /// Set by Build and read by AfterLayout, Check and Measure, so those rely on Build having
        /// run first for the same case.
        /// </summary>
        InspectorPanel panel;

        public override string Name { get { return "inspector-shell"; } }
        public override string[] States { get
        {
            return new[]
            {
                "empty", "configured", "configured-75", "configured-150", "menu-open", "picking",
                "disabled", "unpowered", "blocked", "brownout", "construction", "tower-dry", "node"
            };
        } }

        public override float UiScale(string state)
        {
            // Only the two configured scale states change the UI scale, to 0.75 and 1.5; every
            // other state stays at 1.
            return state == "configured-75" ? 0.75f : state == "configured-150" ? 1.5f : 1f;
        }

        public override void Build(GalleryStage stage, string state)
        {
            HudContext ctx = stage.Context;
            stage.Root.pickingMode = PickingMode.Position;
            // Priority 0 and a predicate matching entity selections in the Crafter or Extractor shape.
            // This lets the demo body serve any structure whose own body is not registered.
            InspectorBodies.Register(
                DemoBody, 0, v => v.Kind == SelectionKind.Entity
                && (v.Shape == InspectorShape.Crafter || v.Shape == InspectorShape.Extractor),
                () => new RowsBody());
            // Set before any state branch so every case removes the demo body; "menu-open"
            // replaces this callback with one that does the same and more.
            stage.Cleanup = () => InspectorBodies.Unregister(DemoBody);
            panel = new InspectorPanel { PollGame = false };
            panel.Mount(ctx);
            // The base selection is an owned, powered, enabled entity at power level 100 with
            // Count 1; each state below edits only the fields it needs.
            SelectionSlice sel = new SelectionSlice
            {
                Kind = SelectionKind.Entity, Id = 41, Own = true, Mark = 1,
                Powered = true, PowerFeederId = 3, PowerLevel = 100,
                MachineEnabled = true, MachineOverclock = 1, MachinePriority = 1,
                Status = "working", Count = 1
            };
            LocalSlice local = new LocalSlice { Unlocks = "" };
            int[] keys = Array.Empty<int>();
            int keyCount = 0;
            bool keyed = false;
            switch (state)
            {
                case "empty":
                    Entity(sel, StructureType.Depot);
                    break;
                case "menu-open":
                    Entity(sel, StructureType.Mine);
                    // With the "extractor" body removed for this case, its cleanup also has to
                    // call InspectorBodiesA.Register. Because that callback replaces the one set
                    // above, it must remove the demo body itself as well.
                    InspectorBodies.Unregister("extractor");
                    stage.Cleanup = () =>
                    {
                        InspectorBodies.Unregister(DemoBody);
                        InspectorBodiesA.Register();
                    };
                    sel.MachineOverclock = 1.25;
                    break;
                case "configured":
                case "configured-75":
                case "configured-150":
                    Entity(sel, StructureType.Smelter);
                    sel.Input = 6;
                    sel.Output = 3;
                    sel.CraftEndTick = 30;
                    sel.MachinePriority = 2;
                    sel.MachineOverclock = 1.25;
                    local.Unlocks = "machine-overclocking";
                    break;
                case "picking":
                    // Unit selections skip Entity, so Type holds a unit type while Kind stays
                    // Entity; Hp is 70% of that unit's max.
                    sel.Type = (int)UnitType.Warden;
                    sel.Hp = TypeTables.UnitMaxHp(sel.Type) * 0.7;
                    sel.Count = 5;
                    // Three Warden keys and two Dragoon keys, with keyCount 1, go unchanged to
                    // SetByHand below; this case's Check expects the Move grid cell to carry the
                    // "on" class.
                    keys = new[] { (int)UnitType.Warden, (int)UnitType.Warden, (int)UnitType.Warden, (int)UnitType.Dragoon, (int)UnitType.Dragoon };
                    keyCount = 1;
                    break;
                case "disabled":
                    sel.Type = (int)UnitType.Commander;
                    sel.Hp = TypeTables.UnitMaxHp(sel.Type);
                    // RefitModules mirrors Contents, and Check expects the Shield grid cell to be
                    // disabled in this state.
                    sel.Contents = "*repair-lathe,shield-bubble";
                    local.Role = (int)Role.Commander;
                    local.RefitModules = sel.Contents;
                    keys = new[] { (int)UnitType.Commander };
                    keyed = true;
                    break;
                case "unpowered":
                    Entity(sel, StructureType.Smelter);
                    sel.Powered = false;
                    sel.PowerFeederId = 0;
                    sel.PowerLevel = 0;
                    sel.Input = 6;
                    break;
                case "blocked":
                    Entity(sel, StructureType.Smelter);
                    sel.Status = "blocked";
                    sel.Output = 10;
                    sel.Input = 10;
                    break;
                case "brownout":
                    Entity(sel, StructureType.BeamTurret);
                    sel.PowerLevel = 62;
                    // Hp is scaled after Entity has set full structure HP, so Entity must run
                    // first in these branches: 80% here, 30% and 40% below.
                    sel.Hp *= 0.8;
                    break;
                case "construction":
                    Entity(sel, StructureType.Smelter);
                    sel.State = 2;
                    sel.StallCode = 1;
                    sel.Powered = false;
                    sel.PowerFeederId = 0;
                    sel.Hp *= 0.3;
                    break;
                case "tower-dry":
                    Entity(sel, StructureType.GunTurret);
                    sel.State = 1;
                    sel.TowerPriority = 3;
                    sel.Hp *= 0.4;
                    break;
                case "node":
                    sel.Kind = SelectionKind.Node;
                    sel.Id = 0;
                    sel.NodeResource = "ore";
                    sel.NodeRemaining = 1800;
                    sel.X = 40;
                    sel.Y = 52;
                    break;
            }
            // The order is store commits, then unit keys, then one Rebind. Measure later repeats
            // Rebind with these same committed values, which is why its note speaks of unchanged
            // values.
            ctx.Store.Selection.Commit(sel);
            ctx.Store.Local.Commit(local);
            panel.Units.SetByHand(keys, keyCount, keyed, -1, -1, false);
            panel.Rebind();
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // One 16 ms tick after layout; for "menu-open" the efficiency menu is then opened,
            // which Check tests through IsOpen.
            panel.Tick(0.016f);
            if (state == "menu-open")
                panel.Settings.Efficiency.Open();
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            string alert = panel.Frame.AlertText;
            // Only five states expect an alert text. For the rest want is null, so any alert there
            // fails, and a missing value prints as "nothing".
            string want = state == "unpowered" ? "NO POWER"
                : state == "blocked" ? "OUTPUT FULL"
                : state == "brownout" ? "BROWNOUT 62%"
                : state == "construction" ? "NO BUILDER IN RANGE"
                : state == "tower-dry" ? "NO AMMO" : null;
            if (alert != want)
                report.Fail("alert tab says " + (alert ?? "nothing") + ", expected " + (want ?? "nothing"));
            if (string.IsNullOrEmpty(panel.Frame.TitleText))
                report.Fail("the head has no name");
            if (panel.Frame.Dock.resolvedStyle.display == DisplayStyle.None)
                report.Fail("the dock is hidden");
            // Absolute position on the dock is read as the sign that the stylesheet reached it,
            // since nothing in this fixture sets it inline.
            if (panel.Frame.Dock.resolvedStyle.position != Position.Absolute)
                report.Fail("Inspector.uss is not applied to the dock");
            // Both the dock and the panel element must ignore the pointer, so neither is picked
            // itself.
            if (panel.Frame.Dock.pickingMode != PickingMode.Ignore
                || panel.Frame.Panel.pickingMode != PickingMode.Ignore)
                report.Fail("the dock or the panel takes the pointer");
            if (state == "picking"
                && !panel.Card.Grid.ButtonOf(GridCommand.Move).ClassListContains("on"))
                report.Fail("the armed Move cell is not lit");
            if (state == "disabled"
                && panel.Card.Grid.ButtonOf(GridCommand.Shield).enabledSelf)
                report.Fail("the module that is not fitted is not dead");
            if (state == "menu-open" && !panel.Settings.Efficiency.IsOpen)
                report.Fail("the efficiency menu did not open");
            // Timing runs only for "configured" and "picking", after all the other checks.
            if (state == "configured" || state == "picking")
                Measure(report);
        }

        void Measure(GalleryCaseReport report)
        {
            // Warm up, then note the time and the bytes allocated per unchanged-value Rebind.
            const int warm = 20, runs = 500;
            // The 20 warm-up calls fall outside the measured span and the allocation count.
            for (int i = 0; i < warm; i++) panel.Rebind();
            long before = GC.GetAllocatedBytesForCurrentThread();
            var clock = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < runs; i++) panel.Rebind();
            clock.Stop();
            long bytes = GC.GetAllocatedBytesForCurrentThread() - before;
            // Elapsed milliseconds times 1000 over 500 runs gives microseconds per call, so 2.5 ms
            // in total is noted as 5.0 us. The byte count is the current thread's allocation delta
            // divided the same way, so 0 B means no timed rebind allocated on this thread.
            report.Notes.Add(string.Format("rebuild with unchanged values: {0:0.0} us, {1:0} B per rebuild",
                clock.Elapsed.TotalMilliseconds * 1000.0 / runs, bytes / (double)runs));
        }

        /// <summary>
        /// Sets a structure type with that type's full HP from TypeTables; the state branches
        /// change Hp afterwards only by scaling it.
        /// </summary>
        static void Entity(SelectionSlice s, StructureType type)
        {
            s.Type = (int)type;
            s.Hp = TypeTables.StructureHp(s.Type);
        }

        // A demo body: an input slot, a work column and an output slot in one row, a fixed chip in
        // the mode zone, an action button in the controls zone and an orders card at the side.
        sealed class RowsBody : InspectorBody
        {
            ItemSlot input, output;
            GlyphSlot reserve;
            WorkColumn column;
            FixedChip chip;
            Label chipText;
            ActionButton action;
            OrdersCard card;
            /// <summary>
            /// One card array, made once with its card in Mount; Bind only changes that card's
            /// fields and hands the array to the orders card with a count of 1.
            /// </summary>
            readonly OrderCard[] cards = new OrderCard[1];

            public override void Mount()
            {
                chip = new FixedChip("glyph-recipe");
                Icons.ApplyItemSwatch(chip.AddSwatch(), 2);
                chipText = chip.AddText();
                Frame.ModeZone.Add(chip.Root);
                VisualElement row = InspectorUi.BodyRow();
                input = new ItemSlot();
                reserve = new GlyphSlot("glyph-node");
                column = new WorkColumn();
                output = new ItemSlot();
                row.Add(input.Root);
                row.Add(column.Root);
                row.Add(output.Root);
                Frame.BodyZone.Add(row);
                Frame.AddLeaf(column);
                // The action button's callback does nothing; the demo only shows the button.
                action = new ActionButton(() => { }, "glyph-build");
                Frame.ControlsZone.Add(action.Root);
                card = new OrdersCard();
                Frame.SideZone.Add(card.Root);
                cards[0] = new OrderCard { Glyph = "glyph-launch", Name = "Launch", Hint = "Gallery card" };
            }

            public override void Bind(InspectorView view)
            {
                SelectionSlice s = view.Selection;
                chipText.text = "IRON BAR";
                // Unbuilt selections hide both item slots and show the column at a fixed 0.3 fill
                // with a "30%" rate.
                bool unbuilt = view.Unbuilt;
                HudText.SetDisplay(input.Root, !unbuilt);
                HudText.SetDisplay(output.Root, !unbuilt);
                input.Bind(1, s.Input, 10, 2, InspectorRules.InputBadged(s), false);
                output.Bind(2, s.Output, 10, 1,
                    InspectorRules.OutputBadged(s), false);
                column.SetLook(view.Look, view.Halt);
                if (unbuilt)
                {
                    column.SetFill(0.3);
                    column.SetRate("30%");
                }
                else
                {
                    // When built, any halt other than None changes the column from 0.6 fill at
                    // "0.5/s" to 0.35 at "0/s".
                    column.SetFill(view.Halt == BarHalt.None ? 0.6 : 0.35);
                    column.SetRate(view.Halt == BarHalt.None ? "0.5/s" : "0/s");
                }
                // The same unbuilt flag swaps the button label to "Cancel" and turns the order
                // card off and disabled.
                action.Bind(unbuilt ? "Cancel" : "Relocate", unbuilt, false);
                cards[0].On = !unbuilt;
                cards[0].Disabled = unbuilt;
                card.Bind(cards, 1);
                reserve.SetCount(1800);
            }
        }
    }
}
