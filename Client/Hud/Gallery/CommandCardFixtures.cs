/*
 * Registers the "cmdcard" gallery fixture, which stages the real inspector panel with its command
 * grid in eleven named states and then checks what was laid out. Build folds each state into a
 * base selection (commander, engineer, mixed group, factory or launcher). It seeds progression and
 * the selection into the stores, mounts the panel, hand-sets the unit bar and rebinds it. Refit
 * states also open a RefitModal, and hover states force a cell's hover. AfterLayout ticks the
 * panel once and shows the forced tooltip, and Check compares the grid, wells, tooltip and modal
 * with what each base state should show. The panel and modal fields carry Build's objects into the
 * later two calls, so Build must run first.
 */
using System;
using System.Globalization;
using Perimeter.Client.Hud.Panels;
using UnityEngine;
using UnityEngine.UIElements;
using Types = Perimeter.Sim.TypeTables;

namespace Perimeter.Client.Hud.Gallery
{
    // The Command Card around the ship inspector, and the To Refit screen.
    // The inspector fixtures build it for real: InspectorPanel.Mount forks the Dock into
    // inspector | grid | unit bar, Rebind offers the card from the selection, and the
    // panel's own Tick follows - the live wiring, not a reconstruction.
    public static class CommandCardFixtures
    {
        /// <summary>
        /// Check expects this loadout to give the commander a shown but disabled Shield cell and a
        /// lit Repair Lathe cell.
        /// </summary>
        internal const string Loadout = "engineering-suite,*heavy-cannon,*repair-lathe,shield-bubble";
        // The hull plus every fitment: the refit modal's rows.
        internal const string Unlocks = "engineering-suite,heavy-cannon,repair-lathe,shield-bubble,field-engineering-suite,omni-sensor";
        /// <summary>
        /// Three of one unit type, so the unit bar has a single group.
        /// </summary>
        internal static readonly int[] Engineers = { 151, 151, 151 };
        /// <summary>
        /// Three distinct types (151, 155, 157) in one selection; Check expects exactly one of
        /// their wells to be lit as the active group.
        /// </summary>
        internal static readonly int[] Mixed = { 151, 151, 155, 155, 157, 157, 157 };
        internal static readonly int[] Commander = { 150 };

        /// <summary>
        /// Runs at Unity's earliest load stage, so the factory is in the gallery registry before
        /// any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GalleryFixtures.Register("cmdcard", () => new CommandCardFixture());
        }

        // The panel's parts in screen space for cropped-view evidence - one source, so
        // every report reads the same rects.
        internal static void NoteRect(GalleryCaseReport report, string name, Rect r)
        {
            // Invariant culture and the {n:0} format give whole-pixel numbers on every locale: a
            // Rect of (12.4, 7.6, 300, 80) named "dock" is noted as "crop dock 12 8 300 80".
            report.Notes.Add(string.Format(
                CultureInfo.InvariantCulture, "crop {0} {1:0} {2:0} {3:0} {4:0}",
                name, r.x, r.y, r.width, r.height));
        }
    }

    internal sealed class CommandCardFixture : GalleryFixture
    {
        public override string Name { get { return "cmdcard"; } }
        /// <summary>
        /// A new array is built on each read.
        /// </summary>
        public override string[] States
        {
            get
            {
                return new[]
                {
                    "commander", "engineer", "mixed", "mixed-tab", "commander-refit-hover",
                    "commander-dead-hover", "refit-modal", "refit-modal-all", "factory",
                    "launcher", "grid-75"
                };
            }
        }
        public override bool Translucent { get { return true; } }
        // The card shares the panel's scaled slab, so shrinking it shrinks the card with
        // the inspector.
        public override float UiScale(string state) { return state == "grid-75" ? 0.75f : 1f; }

        /// <summary>
        /// Folds the hover, refit-modal and grid-75 states into "commander", so they share its
        /// selection and its expectations in Check; the other five selection states are returned
        /// unchanged.
        /// </summary>
        private static string Base(string state)
        {
            if (state == "engineer" || state == "mixed" || state == "mixed-tab"
                || state == "factory" || state == "launcher")
            {
                return state;
            }
            return "commander";
        }

        private InspectorPanel panel;
        private RefitModal modal;

        /// <summary>
        /// Order matters here: the context and stores are seeded, the panel is mounted, the
        /// selection is committed and the unit bar is set by hand before Rebind reads them. Only
        /// then is the modal opened or a hover forced.
        /// </summary>
        public override void Build(GalleryStage stage, string state)
        {
            HudStore store = stage.Context.Store;
            HudContext ctx = EconomyFixtures.On(stage);
            // Only "refit-modal-all" turns on RefitAllOptions, and the same flag picks the extra
            // SetLocal arguments below.
            UiStore ui = new UiStore { RefitAllOptions = state == "refit-modal-all" };
            ctx.Ui = ui;
            // A page nobody clicks must still be able to click - otherwise the capture's
            // click on the Refit cell lands on the desk instead of the modal.
            stage.Root.pickingMode = PickingMode.Position;

            bool allOptions = state == "refit-modal-all";
            // In the all-options state this passes "omni-sensor" and 42, where the other states
            // pass "" and 0. Check then expects a "refit-omni-sensor" button in the modal.
            ProgressionFixtures.SetLocal(store, 2, CommandCardFixtures.Unlocks,
                CommandCardFixtures.Loadout, allOptions ? "omni-sensor" : "", allOptions ? 42 : 0, 0, "*");

            // Count starts at 1, and the unit-type step below replaces it with the number of
            // selected units.
            SelectionSlice selection = new SelectionSlice
            {
                Kind = SelectionKind.Entity, Id = 7, Own = true, Mark = 1, Count = 1
            };
            // Defaults for states that set no group: no selected units, active index 0, and -1 for
            // both the grid's active type and its structure.
            int[] selected = Array.Empty<int>();
            int active = 0;
            int gridActive = -1;
            int gridStructure = -1;
            string baseState = Base(state);
            switch (baseState)
            {
                case "engineer":
                    selection.Type = 151;
                    selected = CommandCardFixtures.Engineers;
                    break;
                case "mixed":
                case "mixed-tab":
                    selection.Type = 151;
                    selected = CommandCardFixtures.Mixed;
                    // "mixed" keeps 151 as the grid's active type. "mixed-tab" takes the next
                    // larger type in Mixed, which is 155, and sets active index 2. The selection's
                    // type then follows gridActive so that panel and grid agree.
                    gridActive = baseState == "mixed" ? 151 : NextAfter(selected, 151);
                    active = baseState == "mixed-tab" ? 2 : 0;
                    selection.Type = gridActive;
                    break;
                case "factory":
                    selection.Type = (int)Perimeter.Sim.StructureType.FactoryT1;
                    selection.Hp = Types.StructureHp(selection.Type);
                    // Only the factory hands the selected entity's id (7) to the unit bar as the
                    // grid's structure.
                    gridStructure = selection.Id;
                    break;
                case "launcher":
                    selection.Type = (int)Perimeter.Sim.StructureType.StrategicMissileLauncher;
                    selection.Hp = Types.StructureHp(selection.Type);
                    // Check expects a live, enabled Launch cell for this launcher.
                    selection.Amount = 1d;
                    break;
                default:
                    selection.Type = (int)Perimeter.Sim.UnitType.Commander;
                    selection.Contents = CommandCardFixtures.Loadout;
                    selected = CommandCardFixtures.Commander;
                    break;
            }
            // Unit selections get full unit HP and a count of their selected units: 1 for the
            // commander, 3 for engineers, 7 for the mixed group. Structures keep their StructureHp
            // and a count of 1.
            if (Types.IsUnitType(selection.Type))
            {
                selection.Hp = Types.UnitMaxHp(selection.Type);
                selection.Count = selected.Length;
            }

            // The panel is built with game polling off, so only what this fixture commits reaches
            // it.
            panel = new InspectorPanel { PollGame = false };
            panel.Mount(ctx);
            store.Selection.Commit(selection);
            panel.Units.SetByHand(selected, active, false, gridActive, gridStructure, false);
            panel.Rebind();

            // Cleared on each build, so Check's modal assertions run only when this build opened
            // one.
            modal = null;
            if (state == "refit-modal" || state == "refit-modal-all")
            {
                // The Refit cell's hook: open the modal, then tick it so the cell reads the
                // flag the same frame - the check asserts the cell is On too.
                modal = new RefitModal(stage.Root, ProgressionFixtures.Hooks(true),
                    ui, () => { ui.RefitOpen = false; });
                // The modal is ticked right after the keyed Refit command so that the cell's On
                // state is settled before Check reads it.
                panel.Card.Grid.TryKey(GridCommand.Refit);
                RefitPanel.Tick(ctx, modal);
            }
            if (state == "commander-refit-hover")
            {
                // The return skips the dead-hover branch below; both states then show their
                // tooltips in AfterLayout.
                panel.Card.Grid.ForceHover(GridCommand.Refit, true);
                return;
            }
            if (state == "commander-dead-hover")
            {
                panel.Card.Grid.ForceHover(GridCommand.Shield, true);
            }
        }

        /// <summary>
        /// Returns the smallest entry strictly greater than type, or -1 if there is none. For Mixed
        /// and 151, the loop skips 151 and keeps 155 over 157.
        /// </summary>
        private static int NextAfter(int[] types, int type)
        {
            int best = -1;
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] > type && (best < 0 || types[i] < best))
                {
                    best = types[i];
                }
            }
            return best;
        }

        /// <summary>
        /// A single tick of 0.016 s, about one frame at 60 Hz, lets the panel follow its own update
        /// before capture. Forced hovers then show their tooltip at once rather than after a delay.
        /// </summary>
        public override void AfterLayout(GalleryStage stage, string state)
        {
            panel.Tick(0.016f);
            if (state == "commander-refit-hover")
            {
                panel.Card.Grid.TipOf(GridCommand.Refit).ShowNow();
                return;
            }
            if (state == "commander-dead-hover")
            {
                panel.Card.Grid.TipOf(GridCommand.Shield).ShowNow();
            }
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            ProgressionFixtures.MarkCoveredByTooltip(stage);
            CommandGrid grid = panel.Card.Grid;
            string baseState = Base(state);

            // The grid must be displayed and also found inside the panel's Dock under the name
            // "command-grid".
            if (grid.Root.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("the command grid is hidden");
            }
            if (panel.Frame.Dock.Q("command-grid") == null)
            {
                report.Fail("the command grid is not beside the inspector");
            }

            // The measured cell - one size for all cells.
            float w = float.NaN;
            // The first slot found sets the reference size, and every later slot must be within
            // 0.5 px of it. With no slots, w and h stay NaN: the comparisons are then false, so
            // nothing fails and the note reports NaN.
            float h = float.NaN;
            int live = 0;
            grid.Root.Query(className: "cmd-slot").ForEach(e =>
            {
                Rect r = e.worldBound;
                if (float.IsNaN(w))
                {
                    w = r.width;
                    h = r.height;
                }
                else if (Mathf.Abs(r.width - w) > 0.5f || Mathf.Abs(r.height - h) > 0.5f)
                {
                    report.Fail("grid slots differ in size");
                }
                // Live cells are the slots without the "empty" class; the count goes only into the
                // note.
                if (!e.ClassListContains("empty"))
                {
                    live++;
                }
            });
            // Slots must also be square to within 0.5 px.
            if (Mathf.Abs(w - h) > 0.5f)
            {
                report.Fail(string.Format("grid slots are not square ({0:0.0} x {1:0.0})", w, h));
            }

            // Every cell shows the key of its binding.
            for (int i = 0; i < 13; i++)
            {
                // Casts 0 through 12 to GridCommand. Each of those cells must show a non-empty key
                // text equal to CommandGridLayout.KeyOf for its command.
                GridCommand bound = (GridCommand)i;
                if (grid.KeyTextOf(bound) != CommandGridLayout.KeyOf(bound) || grid.KeyTextOf(bound).Length == 0)
                {
                    report.Fail(string.Format("the {0} cell shows '{1}', not its binding",
                        bound, grid.KeyTextOf(bound)));
                }
            }

            bool attackMove = grid.CellOf(GridCommand.AttackMove).Shown;
            // Attack Move is expected only for the commander-based states and for "mixed-tab",
            // whose active type is 155. It is not expected for engineers, "mixed" with 151, the
            // factory or the launcher.
            bool wantAttackMove = baseState == "commander" || baseState == "mixed-tab";
            if (attackMove != wantAttackMove)
            {
                report.Fail("Attack Move shown for an unarmed active group, or hidden for an armed one");
            }
            // Refit must be shown exactly when the base state is "commander".
            if (grid.CellOf(GridCommand.Refit).Shown != (baseState == "commander"))
            {
                report.Fail("Refit shown without the local ACU as the active group, or hidden with it");
            }
            if (baseState == "mixed-tab" && grid.CellOf(GridCommand.Build).Shown)
            {
                report.Fail("the builder orders show for an active group that cannot build");
            }
            if (baseState == "mixed" || baseState == "mixed-tab")
            {
                // The wells tell the same story: exactly the active type's well is lit.
                int lit = 0;
                // Counts wells carrying the "active" class; any total other than 1 fails.
                for (int i = 0; i < panel.UnitBar.WellCount; i++)
                {
                    lit += panel.UnitBar.WellAt(i).ClassListContains("active") ? 1 : 0;
                }
                if (lit != 1)
                {
                    report.Fail(string.Format("{0} selection wells are lit as the active group, expected 1", lit));
                }
            }
            if (baseState == "commander")
            {
                // The commander's Shield cell must be shown and disabled at once.
                GridCell shield = grid.CellOf(GridCommand.Shield);
                if (!shield.Shown || !shield.Disabled)
                {
                    report.Fail("the Shield Bubble that is not fitted is not a dead cell");
                }
                if (!grid.CellOf(GridCommand.RepairLathe).On)
                {
                    report.Fail("the running Repair Lathe is not lit");
                }
            }
            if (baseState == "factory")
            {
                if (!grid.CellOf(GridCommand.Build).Shown || !grid.CellOf(GridCommand.Rally).Shown)
                {
                    report.Fail("a Factory shows no Produce or Rally Point");
                }
            }
            if (baseState == "launcher")
            {
                if (!grid.CellOf(GridCommand.Launch).Shown || grid.CellOf(GridCommand.Launch).Disabled)
                {
                    report.Fail("a launcher with a round shows no live Launch");
                }
            }

            if (state == "commander-refit-hover" || state == "commander-dead-hover")
            {
                // If no tooltip exists for this panel, the label is null and the overlap test is
                // skipped.
                Label tipLabel = HudTooltip.For(stage.Root.panel)?.Label;
                if (tipLabel != null && tipLabel.worldBound.Overlaps(grid.Root.Q(null, "cmd-grid").worldBound))
                {
                    report.Fail("the tooltip covers the grid");
                }
            }

            if (modal != null)
            {
                if (!modal.Open || !modal.View.Shown)
                {
                    report.Fail("the Refit cell did not open the refit modal");
                }
                if (!grid.CellOf(GridCommand.Refit).On)
                {
                    report.Fail("the Refit cell is not lit while the modal is open");
                }
                // The dialog may exceed the root's height by at most 1 px.
                if (modal.Dialog.worldBound.height > stage.Root.worldBound.height + 1f)
                {
                    report.Fail("refit modal taller than the screen");
                }
                if (state == "refit-modal-all" && modal.View.Root.Q<HudButton>("refit-omni-sensor") == null)
                {
                    report.Fail("the fitting row has no ABORT button");
                }
            }

            // Records the live-cell count and the measured slot size, followed by the dock and
            // grid rects in the shared crop format.
            report.Notes.Add(string.Format(
                "grid: {0} live cells, slot {1:0} x {2:0} design px", live, w, h));
            CommandCardFixtures.NoteRect(report, "dock", panel.Frame.Dock.worldBound);
            CommandCardFixtures.NoteRect(report, "grid", grid.Root.worldBound);
        }
    }
}
