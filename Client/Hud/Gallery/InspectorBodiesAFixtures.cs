/*
 * Registers the inspector body gallery cases and the base class that drives them. The base mounts
 * an InspectorPanel with game polling off and sets up a selection, resource and local slice with
 * default values. Each subclass changes those slices for its state in Fill, then the base fills in
 * missing HP, commits all three slices to the store and rebinds the panel. After layout the panel
 * ticks once, and Check runs the shared dock, title, alert, picking and style sheet checks before
 * handing over to the subclass's BodyCheck.
 */
using System;
using Perimeter.Client;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>
    /// Holds only the registration of the inspector body cases.
    /// </summary>
    public static class InspectorBodiesAFixtures
    {
        /// <summary>
        /// SubsystemRegistration runs this before the first scene loads, so the cases are
        /// registered before the gallery lists them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            GalleryFixtures.Register("inspector-bodies-a-construction", () => new ConstructionFixture());
            GalleryFixtures.Register("inspector-bodies-a-crafter", () => new CrafterFixture());
            GalleryFixtures.Register("inspector-bodies-a-extractor", () => new ExtractorFixture());
            GalleryFixtures.Register("inspector-bodies-a-depot", () => new DepotFixture());
            GalleryFixtures.Register("inspector-bodies-a-factory", () => new FactoryFixture());
            GalleryFixtures.Register("inspector-bodies-a-research", () => new ResearchFixture());
            GalleryFixtures.Register("inspector-bodies-a-fusion", () => new FusionFixture());
        }
    }

    // one body, many selections: each subclass repaints the same mounted panel body per state
    abstract class BodiesAFixture : GalleryFixture
    {
        /// <summary>
        /// Set by Build and read by AfterLayout, Check and the subclasses' checks.
        /// </summary>
        protected InspectorPanel Panel;

        /// <summary>
        /// Edits the passed objects in place; it runs after the defaults below are set and before
        /// HP is filled in and the slices are committed.
        /// </summary>
        protected abstract void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local);
        /// <summary>
        /// By default check is false, so the alert text is not compared for that state.
        /// </summary>
        protected virtual string ExpectedAlert(string state, out bool check) { check = false; return null; }
        protected virtual void BodyCheck(string state, GalleryCaseReport report) { }

        public override void Build(GalleryStage stage, string state)
        {
            // Called on every Build, before the panel is mounted.
            InspectorBodiesA.Register();
            var ctx = stage.Context;
            // The stage root takes the pointer, while Check requires the dock and panel inside it
            // to ignore it.
            stage.Root.pickingMode = PickingMode.Position;
            Panel = new InspectorPanel { PollGame = false };
            Panel.Mount(ctx);

            // Defaults describe an own, powered, enabled, working entity; Fill overrides only the
            // fields each state needs.
            var s = new SelectionSlice
            {
                Kind = SelectionKind.Entity, Id = 77, Own = true,
                Mark = 1, Powered = true, PowerFeederId = 3, PowerLevel = 100,
                MachineEnabled = true, MachineOverclock = 1, MachinePriority = 1, MachineLevel = 1,
                Status = "working", Count = 1,
            };
            var r = new ResourceSlice();
            var local = new LocalSlice { Unlocks = "" };
            Fill(state, s, r, local);
            // If Fill left HP at zero or below, it falls back to the table value: structure HP for
            // a known structure type, otherwise unit max HP. Construction states scale HP down and
            // "planned" sets it to 1, so none of those take the fallback.
            if (s.Hp <= 0)
            {
                s.Hp = TypeTables.IsKnownStructureType(s.Type) ? TypeTables.StructureHp(s.Type) : TypeTables.UnitMaxHp(s.Type);
            }
            // the three worlds reach the panel by construction, not by a frame-time racer
            ctx.Store.Selection.Commit(s);
            ctx.Store.Resources.Commit(r);
            ctx.Store.Local.Commit(local);
            // An empty unit list, set by hand, since the panel does not poll the game.
            Panel.Units.SetByHand(Array.Empty<int>(), 0, false);
            // Rebind runs after all three commits so the panel picks its body from the committed
            // selection.
            Panel.Rebind();
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // One tick of 0.016 seconds after layout lets the body paint with resolved sizes
            // before Check reads it.
            Panel.Tick(0.016f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            var frame = Panel.Frame;
            if (frame.Dock.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("the dock is hidden");
            }
            if (string.IsNullOrEmpty(frame.TitleText))
            {
                report.Fail("the head has no name");
            }
            if (Panel.Body == null)
            {
                report.Fail("no body drew the selection");
                return;
            }
            // A null expected alert means no alert is wanted; both sides print as "nothing" in the
            // message.
            var expected = ExpectedAlert(state, out var check);
            if (check && frame.AlertText != expected)
            {
                report.Fail("alert tab says " + (frame.AlertText ?? "nothing") + ", expected " + (expected ?? "nothing"));
            }
            if (frame.Dock.pickingMode != PickingMode.Ignore || frame.Panel.pickingMode != PickingMode.Ignore)
            {
                report.Fail("the dock or the panel takes the pointer");
            }
            // the house language comes with the sheet, not with a hand-invented palette
            var sheet = Resources.Load<StyleSheet>("PerimeterHud/InspectorBodiesA");
            if (sheet == null || !frame.Dock.styleSheets.Contains(sheet))
            {
                report.Fail("InspectorBodiesA.uss is not attached to the dock");
            }
            BodyCheck(state, report);
        }

        /// <summary>
        /// Sets the type and full table HP together; calling it again for another type replaces
        /// both.
        /// </summary>
        protected static void Structure(SelectionSlice s, StructureType type)
        {
            s.Type = (int)type;
            s.Hp = TypeTables.StructureHp(s.Type);
        }

        protected static void Rich(ResourceSlice r)
        {
            r.IronBars = 400; r.Charge = 120; r.Alloy = 80; r.ControlModules = 40;
        }

        /// <summary>
        /// Returns null and records a failure when the body is missing or of another type; callers
        /// return early on null.
        /// </summary>
        protected T BodyAs<T>(GalleryCaseReport report) where T : InspectorBody
        {
            var body = Panel.Body as T;
            if (body == null)
            {
                report.Fail("the body is " + (Panel.Body?.GetType().Name ?? "none") + ", expected " + typeof(T).Name);
            }
            return body;
        }
    }

    sealed class ConstructionFixture : BodiesAFixture
    {
        public override string Name => "inspector-bodies-a-construction";
        public override string[] States => new[] { "building", "no-builder", "no-power", "planned", "throttled" };

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            // Every state starts from the same partly built launcher: HP at 42% of the table
            // value, Amount 42, 1.5 per second, unpowered.
            Structure(s, StructureType.StrategicMissileLauncher);
            s.State = 2;
            s.Hp *= 0.42;
            s.Amount = 42;
            s.BuildRatePerS = 1.5;
            s.Powered = false; s.PowerFeederId = 0;
            switch (state)
            {
                case "no-builder": s.StallCode = 1; break;
                case "no-power": s.StallCode = 2; s.Amount = 18; break;
                case "planned":
                    // "planned" resets progress to nothing: Amount 0, HP 1, and a different State
                    // value.
                    s.State = 3; s.StallCode = 1; s.Amount = 0; s.Hp = 1;
                    break;
                case "throttled":
                    s.StallCode = 6; s.CostScale = 0.5;
                    break;
            }
        }

        protected override string ExpectedAlert(string state, out bool check)
        {
            // The alert is compared only in "building", where none is expected, and "no-builder";
            // the other states leave it unchecked.
            check = state == "no-builder" || state == "building";
            return state == "no-builder" ? "NO BUILDER IN RANGE" : null;
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            var body = BodyAs<ConstructionBody>(report);
            if (body == null)
            {
                return;
            }
            if (body.Cancel.Root.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("Cancel is not shown");
            }
            // the command rides the mode bar: the bill leaves the body to it
            var bill = Panel.Frame.ModeZone.Q(null, "bodies-bill");
            if (bill == null || bill.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("the item bill is not in the mode bar");
            }
            // The expected text is built from Amount and BuildRatePerS set in Fill: 42 and 1.5
            // give "42% · 1.5/s", "no-power" has Amount 18 and gives "18% · 1.5/s", and "planned"
            // shows only "0%".
            var readout = body.Column.Root.Q<Label>(null, "inspector-rate").text;
            var expected = state == "planned"
                ? "0%"
                : state == "no-power" ? "18% · 1.5/s" : "42% · 1.5/s";
            if (readout != expected)
            {
                report.Fail("the build line says " + readout + ", expected " + expected);
            }
            // the bar points the way the project is moving
            var track = body.Column.Root.Q(null, "inspector-track");
            // "stop" only for "no-power", "warn" only for "no-builder" and "planned", and "build"
            // always; "building" and "throttled" carry neither "stop" nor "warn".
            var stop = state == "no-power";
            var warn = state == "no-builder" || state == "planned";
            if (track.ClassListContains("stop") != stop || track.ClassListContains("warn") != warn
                || !track.ClassListContains("build"))
            {
                report.Fail("the build bar's look does not follow the stall");
            }
        }
    }

    sealed class CrafterFixture : BodiesAFixture
    {
        public override string Name => "inspector-bodies-a-crafter";
        public override string[] States => new[] { "configured", "menu-open", "two-input", "single-recipe", "starved", "blocked", "unpowered", "disabled", "brownout" };

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            // The Smelter with input 6, output 3 and craft end tick 30 is the base for every
            // state; the two other structure types replace it.
            Structure(s, StructureType.Smelter);
            s.Input = 6;
            s.Output = 3;
            s.CraftEndTick = 30;
            switch (state)
            {
                case "two-input":
                    // Structure resets the type and HP, and the second input slot is filled only
                    // here.
                    Structure(s, StructureType.AlloyFoundry);
                    s.Input2 = 4;
                    break;
                case "single-recipe":
                    Structure(s, StructureType.MunitionsPlant);
                    break;
                case "starved":
                    s.Status = "starved"; s.Input = 0; s.Output = 0;
                    break;
                case "blocked":
                    // Both buffers are set to 10, and the alert expected for this state is "OUTPUT
                    // FULL".
                    s.Status = "blocked"; s.Input = 10; s.Output = 10;
                    break;
                case "unpowered":
                    s.Powered = false; s.PowerFeederId = 0; s.PowerLevel = 0;
                    break;
                case "disabled":
                    s.MachineEnabled = false;
                    break;
                case "brownout":
                    // Partial power of 62 is what the expected "BROWNOUT 62%" alert reflects.
                    s.PowerLevel = 62;
                    break;
            }
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // The base tick runs first so the body exists before its recipe menu is opened.
            base.AfterLayout(stage, state);
            if (state == "menu-open")
            {
                (Panel.Body as CrafterBody)?.Select.Open();
            }
        }

        protected override string ExpectedAlert(string state, out bool check)
        {
            // Only these four states compare the alert; "configured" expects none.
            check = state == "configured" || state == "blocked" || state == "unpowered" || state == "brownout";
            switch (state)
            {
                case "blocked": return "OUTPUT FULL";
                case "unpowered": return "NO POWER";
                case "brownout": return "BROWNOUT 62%";
                default: return null;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            var body = BodyAs<CrafterBody>(report);
            if (body == null)
            {
                return;
            }
            // The select is checked through its anchor's resolved display.
            var selectShown = body.Select.Anchor.resolvedStyle.display != DisplayStyle.None;
            // The select is hidden only in single-recipe, the Munitions Plant state.
            if (selectShown != (state != "single-recipe"))
            {
                report.Fail(state == "single-recipe" ? "a single recipe shows a select" : "the recipe select is missing");
            }
            if (state == "menu-open" && !body.Select.IsOpen)
            {
                report.Fail("the recipe menu did not open");
            }
            var twoInput = state == "two-input";
            // The second input slot must be shown in "two-input" and hidden in every other state.
            if ((body.Input2.Root.resolvedStyle.display != DisplayStyle.None) != twoInput)
            {
                report.Fail("the second IN slot does not follow the recipe");
            }
            if (state == "starved" && !body.Input.Root.ClassListContains("warn"))
            {
                report.Fail("a starved crafter does not ring IN");
            }
            if (state == "blocked" && !body.Output.Root.ClassListContains("warn"))
            {
                report.Fail("a blocked crafter does not ring OUT");
            }
            var rate = body.Column.Root.Q<Label>(null, "inspector-rate").text;
            // Starved, blocked, unpowered and disabled crafters must all print a zero rate.
            if ((state == "starved" || state == "blocked" || state == "unpowered" || state == "disabled") && rate != "0/s")
            {
                report.Fail("a halted crafter prints " + rate);
            }
            // Only the base Smelter state is given an exact expected rate.
            if (state == "configured" && rate != "0.5/s")
            {
                report.Fail("a working Smelter prints " + rate + ", expected 0.5/s");
            }
        }
    }
}
