/*
 * Gallery cases for the second set of inspector bodies: tower, launchers, anti-missile battery,
 * shield, fitting constructor, underground belt mouth and the cases named wreck and ground. A
 * static registrar maps each case name to a fixture factory at subsystem registration.
 * BodiesBFixture holds the shared flow. Build mounts an inspector panel, lets the subclass Fill a
 * default selection, resource set and local slice, then commits them to the store and rebinds.
 * AfterLayout ticks the panel once. Check verifies the frame, the head alert and the stylesheet
 * before handing off to the subclass BodyCheck. Helpers read the stat line, rate labels and real
 * visibility.
 */
using System;
using System.Linq;
using System.Text;
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // The gallery states record the ammo and queue wiring at the Tower,
    // launcher, ACU, underground-mouth and ground bodies.
    public static class InspectorBodiesBFixtures
    {
        /// <summary>
        /// Unity runs this at subsystem registration, before the first scene loads, so the case
        /// names exist before the gallery looks them up. Each key matches the Name its fixture
        /// returns.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            GalleryFixtures.Register(
                "inspector-bodies-b-tower", () => new BodiesBTowerFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-launcher", () => new BodiesBLauncherFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-anti-missile", () => new BodiesBAntiMissileFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-shield", () => new BodiesBShieldFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-acu-fitting", () => new BodiesBFittingFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-underground", () => new BodiesBUndergroundFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-wreck", () => new BodiesBWreckFixture());
            GalleryFixtures.Register(
                "inspector-bodies-b-ground", () => new BodiesBGroundFixture());
        }
    }

    /// <summary>One body; the shared mount, verdicts and rate-text helpers.</summary>
    internal abstract class BodiesBFixture : GalleryFixture
    {
        /// <summary>
        /// Set by Build and read by AfterLayout, Check and the helpers, so Build has to run first.
        /// </summary>
        protected InspectorPanel Panel;

        protected abstract void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local);

        /// <summary>The head alert a state expects, and whether it is asserted.</summary>
        protected virtual string ExpectedAlert(string state, out bool check)
        {
            check = false;
            return null;
        }

        protected virtual void BodyCheck(string state, GalleryCaseReport report)
        {
        }

        public override void Build(GalleryStage stage, string state)
        {
            // Both body sets are registered before the panel mounts, so a case works on its own
            // without needing another fixture to run first.
            InspectorBodiesA.Register();
            InspectorBodiesB.Register();
            HudContext context = stage.Context;
            stage.Root.pickingMode = PickingMode.Position;
            // Polling is off, so this case feeds the panel only through the store commits below.
            Panel = new InspectorPanel { PollGame = false };
            Panel.Mount(context);

            // These defaults are an owned, powered, enabled level-1 entity. Fill overrides only
            // the fields its state changes.
            SelectionSlice sel = new SelectionSlice
            {
                Kind = SelectionKind.Entity, Id = 88, Own = true, Mark = 1,
                Powered = true, PowerFeederId = 3, PowerLevel = 100,
                MachineEnabled = true, MachineOverclock = 1, MachinePriority = 1,
                MachineLevel = 1, Status = "working", Count = 1
            };
            ResourceSlice resources = new ResourceSlice
            {
                IronBars = 400, Charge = 120, Alloy = 80, ControlModules = 40
            };
            LocalSlice local = new LocalSlice { Unlocks = string.Empty };
            Fill(state, sel, resources, local);
            // Backfills Hp when Fill left it at 0 or less. A known structure gets its table Hp, a
            // unit gets its maximum Hp, and any other type gets 1.
            if (sel.Kind == SelectionKind.Entity && sel.Hp <= 0)
            {
                sel.Hp = TypeTables.IsKnownStructureType(sel.Type) ? TypeTables.StructureHp(sel.Type)
                    : TypeTables.IsUnitType(sel.Type) ? TypeTables.UnitMaxHp(sel.Type) : 1;
            }

            // The three slices are committed before Rebind so the panel binds to the filled state.
            // The unit list is cleared by hand so no group selection is drawn.
            context.Store.Selection.Commit(sel);
            context.Store.Resources.Commit(resources);
            context.Store.Local.Commit(local);
            Panel.Units.SetByHand(Array.Empty<int>(), 0, false, -1, -1, false);
            Panel.Rebind();
        }

        public override void AfterLayout(GalleryStage stage, string state)
        {
            // One 16 ms tick after layout lets the panel refresh the body from the resolved styles
            // before Check reads them.
            Panel.Tick(0.016f);
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            InspectorFrame frame = Panel.Frame;
            if (frame.Dock.resolvedStyle.display == DisplayStyle.None) { report.Fail("the dock is hidden"); }
            if (string.IsNullOrEmpty(frame.TitleText)) { report.Fail("the head has no name"); }
            // Every later check needs a body, so a missing one ends Check here.
            if (Panel.Body == null)
            {
                report.Fail("no body drew the selection");
                return;
            }

            string expected = ExpectedAlert(state, out bool check);
            // The alert is compared only when the state asserts it, so a null expected alert still
            // fails if any alert text shows.
            if (check && frame.AlertText != expected)
            {
                report.Fail("alert tab says " + (frame.AlertText ?? "nothing") + ", expected " + (expected ?? "nothing"));
            }

            // The sheet is loaded from Resources by path and must be one of the dock's own style
            // sheets. A missing resource also fails.
            StyleSheet sheet = Resources.Load<StyleSheet>("PerimeterHud/InspectorBodiesB");
            if (sheet == null || !frame.Dock.styleSheets.Contains(sheet))
            {
                report.Fail("InspectorBodiesB.uss is not attached to the dock");
            }

            BodyCheck(state, report);
        }

        protected static void Structure(SelectionSlice s, StructureType type)
        {
            s.Type = (int)type;
            s.Hp = TypeTables.StructureHp(s.Type);
        }

        protected T BodyAs<T>(GalleryCaseReport report) where T : InspectorBody
        {
            T body = Panel.Body as T;
            if (body == null) { report.Fail("the body is " + (Panel.Body != null ? Panel.Body.GetType().Name : "none") + ", expected " + typeof(T).Name); }
            return body;
        }

        /// <summary>The head's stat line, numbers and words in order.</summary>
        protected string Stats()
        {
            StringBuilder sb = new StringBuilder();
            // Takes only the stat labels that are displayed and whose direct parent is displayed,
            // in tree order. Each text is followed by " | ", so the labels "12" and "3/s" give "12
            // | 3/s | ".
            Panel.Frame.Dock.Q("stats").Query<Label>(null, "inspector-stat-text").ForEach(delegate(Label l)
            {
                if (l.resolvedStyle.display != DisplayStyle.None && l.parent.resolvedStyle.display != DisplayStyle.None)
                {
                    sb.Append(l.text).Append(" | ");
                }
            });
            return sb.ToString();
        }

        protected void ExpectStat(string text, GalleryCaseReport report)
        {
            string line = Stats();
            // The expected text plus the " | " separator must appear somewhere in the built line.
            if (!line.Contains(text + " | ")) { report.Fail("the head does not show " + text + ": " + line); }
        }

        protected static string RateOf(WorkColumn column)
        {
            return column.Root.Q<Label>(null, "inspector-rate").text;
        }

        protected static bool Shown(VisualElement e)
        {
            // Walks from the element up to the root. Any ancestor with display None counts as
            // hidden, even if the element itself is displayed.
            for (VisualElement cur = e; cur != null; cur = cur.parent)
            {
                if (cur.resolvedStyle.display == DisplayStyle.None) { return false; }
            }

            return true;
        }
    }

    // The Tower body — the magazine draws by capability, and the head
    // keeps the combat stats.
    internal sealed class BodiesBTowerFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-tower"; }
        }

        public override string[] States
        {
            get { return new[] { "configured", "out-of-ammo", "no-item", "unpowered" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            // Every state starts as a Mortar with 7 rounds and its type's default tower priority.
            Structure(s, StructureType.Mortar);
            s.Magazine = 7;
            s.TowerPriority = (int)TypeTables.DefaultTowerPriority(s.Type);
            switch (state)
            {
                case "out-of-ammo":
                    s.State = (int)StructureState.OutOfAmmo;
                    s.Magazine = 0;
                    break;
                case "no-item":
                    // The Light Turret burns no item, so this state expects no magazine slot.
                    Structure(s, StructureType.LightTurret);
                    break;
                case "unpowered":
                    Structure(s, StructureType.BeamTurret);
                    s.Magazine = 0;
                    s.Powered = false;
                    s.PowerFeederId = 0;
                    s.PowerLevel = 0;
                    break;
            }
        }

        protected override string ExpectedAlert(string state, out bool check)
        {
            // Only the configured and out-of-ammo states are asserted. Configured must show no
            // alert, and out-of-ammo must show "NO SHELL".
            check = state == "configured" || state == "out-of-ammo";
            return state == "out-of-ammo" ? "NO SHELL" : null;
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            TowerBody body = BodyAs<TowerBody>(report);
            if (body == null) { return; }
            bool shown = state != "no-item";
            // The magazine counts as shown only if it and all of its ancestors are displayed.
            if (Shown(body.Magazine.Root) != shown) { report.Fail(shown ? "the magazine slot is missing" : "a tower that burns no item draws a slot"); }
            if (state == "out-of-ammo" && !body.Magazine.Root.ClassListContains("warn")) { report.Fail("a dry gun's slot is not ringed"); }
            if (state == "configured")
            {
                // Both expected stats come from the shared rules called with 21, formatted the
                // same way the head would format them.
                ExpectStat(HudFormat.Trim(BodiesBRules.TowerRangeTiles(21)), report);
                ExpectStat(Copy.PerSecond(HudFormat.Trim(BodiesBRules.TowerDps(21))), report);
            }
        }
    }

    // The launcher body — one item bill, furnished to LAUNCH only on our
    // own silo; the round bar carries the reload and warns while empty.
    internal sealed class BodiesBLauncherFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-launcher"; }
        }

        public override string[] States
        {
            get { return new[] { "assembling", "rack-full", "no-parts", "nuclear", "unpowered", "allied" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.StrategicMissileLauncher);
            // Every launcher state starts with 1 round ready, 42 reload progress, and two item
            // entries in its contents.
            s.Amount = 1;
            s.ChargeValue = 42;
            s.Contents = ((int)ItemType.FluxCell) + ":6," + ((int)ItemType.ControlModule) + ":2";
            switch (state)
            {
                case "rack-full":
                    s.Amount = 4;
                    // A full rack of 4 with no reload in progress must read "RACK FULL".
                    s.ChargeValue = 0;
                    break;
                case "no-parts":
                    s.Amount = 0;
                    s.ChargeValue = 0;
                    // Only two units of one item are left, which the rate line must read as "NO
                    // PARTS" with an amber track and a disabled Launch cell.
                    s.Contents = ((int)ItemType.FluxCell) + ":2";
                    break;
                case "nuclear":
                    Structure(s, StructureType.NuclearMissileLauncher);
                    s.Contents = ((int)ItemType.TitaniumLattice) + ":8," + ((int)ItemType.ControlModule) + ":1";
                    break;
                case "unpowered":
                    s.Powered = false;
                    s.PowerFeederId = 0;
                    s.PowerLevel = 0;
                    break;
                case "allied":
                    s.Own = false;
                    break;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            LauncherBody body = BodyAs<LauncherBody>(report);
            if (body == null) { return; }
            // The bill shows three slots in every state, including the nuclear launcher with its
            // different contents.
            if (body.ShownSlots != 3) { report.Fail(string.Format("the bill shows {0} slots, expected 3", body.ShownSlots)); }
            string rate = RateOf(body.Column);
            // Every state other than "rack-full" and "no-parts" expects the reload percentage
            // "42%", taken from ChargeValue 42.
            string expected = state == "rack-full" ? "RACK FULL" : state == "no-parts" ? "NO PARTS" : "42%";
            if (rate != expected) { report.Fail("the round line says " + rate + ", expected " + expected); }
            if (body.Column.Root.Q(null, "inspector-track").ClassListContains("warn") != (state == "no-parts"))
            {
                report.Fail("the round bar's amber does not follow the parts");
            }

            bool own = state != "allied";
            GridCell launch = Panel.Card.Grid.CellOf(GridCommand.Launch);
            // The Launch cell must be present only when we own the silo. When it is present, it
            // must be disabled only in the "no-parts" state.
            if (launch.Shown != own) { report.Fail(own ? "the Launch cell is missing" : "an allied launcher offers Launch"); }
            if (own && launch.Disabled != (state == "no-parts")) { report.Fail("the Launch cell's state does not follow the rack"); }
            if (state == "assembling")
            {
                // The assembling state expects 1 of 4 ready and the blast line built from 1800 and
                // 5.
                ExpectStat(Copy.ReadyText(1, 4), report);
                ExpectStat(Copy.BlastText(1800, 5), report);
            }
        }
    }

    // The anti-missile battery's ready count is the body's whole line.
    internal sealed class BodiesBAntiMissileFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-anti-missile"; }
        }

        public override string[] States
        {
            get { return new[] { "ready", "empty", "unpowered" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.AntiMissileBattery);
            // "ready" holds 4 rounds. "empty" and "unpowered" hold 0, and "unpowered" also cuts
            // power.
            s.Amount = state == "ready" ? 4 : 0;
            if (state == "unpowered")
            {
                s.Powered = false;
                s.PowerFeederId = 0;
                s.PowerLevel = 0;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            if (BodyAs<AntiMissileBody>(report) == null) { return; }
            // The ready line reads 4 or 0 out of 6. The "40" stat uses invariant formatting so the
            // expected text does not change with the machine's culture.
            ExpectStat(Copy.ReadyText(state == "ready" ? 4 : 0, 6), report);
            ExpectStat(40.ToString(System.Globalization.CultureInfo.InvariantCulture), report);
        }
    }

    // The shield body — the dome pool, the Flux Cell slot only for a
    // dome, and the type's own ladder while retrofits remain.
    internal sealed class BodiesBShieldFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-shield"; }
        }

        public override string[] States
        {
            get { return new[] { "configured", "dome-down", "t3", "retrofitting", "aegis", "aegis-off" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.ShieldGeneratorT2);
            // The pool starts at 60% of the type's maximum at level 1.
            s.Amount = 4;
            s.ShieldPool = BodiesARules.ShieldMaxPool(s.Type, 1) * 0.6;
            switch (state)
            {
                case "dome-down":
                    s.Amount = 0;
                    s.ShieldPool = 0;
                    break;
                case "t3":
                    Structure(s, StructureType.ShieldGeneratorT3);
                    s.Amount = 9;
                    s.ShieldPool = BodiesARules.ShieldMaxPool(s.Type, 1);
                    break;
                case "retrofitting":
                    s.MachineLevel = 2;
                    s.UpgradeEndTick = 400;
                    s.ShieldPool = 0;
                    break;
                case "aegis":
                    // The two Aegis states swap in a unit type, so Hp comes from the unit table
                    // instead of Structure.
                    s.Type = (int)UnitType.Aegis;
                    s.Hp = TypeTables.UnitMaxHp(s.Type);
                    s.ShieldPool = BodiesBRules.AegisPool() * 0.75;
                    break;
                case "aegis-off":
                    s.Type = (int)UnitType.Aegis;
                    s.Hp = TypeTables.UnitMaxHp(s.Type);
                    s.ShieldPool = 0;
                    s.MachineEnabled = false;
                    break;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            ShieldBody body = BodyAs<ShieldBody>(report);
            if (body == null) { return; }
            bool aegis = state.StartsWith("aegis", StringComparison.Ordinal);
            // The Flux Cell slot must be visible for every dome state and hidden for both Aegis
            // states.
            if (Shown(body.Cells.Root) == aegis) { report.Fail(aegis ? "the Aegis draws a Flux Cell slot" : "the Flux Cell slot is missing"); }
            // The pool track wears "stop" exactly in the three states with no active pool: dome
            // down, retrofitting and Aegis switched off.
            bool down = state == "dome-down" || state == "retrofitting" || state == "aegis-off";
            if (body.Column.Root.Q(null, "inspector-track").ClassListContains("stop") != down) { report.Fail("the pool bar does not stop when the dome is down"); }
            if (string.IsNullOrEmpty(body.RadiusText)) { report.Fail("the rate line has no dome radius"); }
            // Only the T2 dome states expect a ladder. T3 and the Aegis states must have either no
            // ladder or one that is not shown.
            bool laddered = state == "configured" || state == "dome-down" || state == "retrofitting";
            if ((body.Ladder != null && body.Ladder.Shown) != laddered) { report.Fail(laddered ? "the retrofit ladder is missing" : "a dome without retrofits draws a ladder"); }
            // The configured pool line must show a current and maximum pair joined by "/".
            if (state == "configured" && !RateOf(body.Column).Contains("/")) { report.Fail("the pool line is missing"); }
        }
    }

    // The constructor while it fits — the bar labels the module it is
    // fitting and is drawn as a build bar.
    internal sealed class BodiesBFittingFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-acu-fitting"; }
        }

        public override string[] States
        {
            get { return new[] { "fitting", "unnamed" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            s.Type = (int)UnitType.Commander;
            s.Hp = TypeTables.UnitMaxHp(s.Type);
            // The commander is put in the Refit state with progress 42. Exports carries the module
            // key, or is empty in the "unnamed" state.
            s.State = (int)StructureState.Refit;
            s.Amount = 42;
            s.Exports = state == "fitting" ? "heavy-cannon" : string.Empty;
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            AcuFittingBody body = BodyAs<AcuFittingBody>(report);
            if (body == null) { return; }
            // "heavy-cannon" must render as "Heavy Cannon". The "unnamed" state passes null, so
            // the expected line carries progress alone.
            string expected = Copy.FittingLine(42, state == "fitting" ? "Heavy Cannon" : null);
            if (RateOf(body.Column) != expected) { report.Fail("the fitting line says " + RateOf(body.Column) + ", expected " + expected); }
            if (!body.Column.Root.Q(null, "inspector-track").ClassListContains("build")) { report.Fail("the fitting bar is not a build bar"); }
        }
    }

    // The underground-mouth body — the empty-exit alert, the button
    // and the tunnel range.
    internal sealed class BodiesBUndergroundFixture : BodiesBFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-b-underground"; }
        }

        public override string[] States
        {
            get { return new[] { "no-exit", "paired", "allied" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.BeltDive);
            // Only "paired" has an exit. The allied state stays unpaired and is also marked as not
            // our own.
            s.TunnelUnpaired = state != "paired";
            s.Own = state != "allied";
        }

        protected override string ExpectedAlert(string state, out bool check)
        {
            // The alert is asserted in every state: "NO EXIT" unless paired, otherwise none.
            check = true;
            return state == "paired" ? null : "NO EXIT";
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            UndergroundMouthBody body = BodyAs<UndergroundMouthBody>(report);
            if (body == null) { return; }
            bool asked = state != "paired";
            // "Place exit" must be shown whenever the mouth is unpaired, allied included, and in
            // those states the head must show the tunnel limit built from 10.
            if (Shown(body.PlaceExit.Root) != asked) { report.Fail(asked ? "Place exit is missing" : "a paired entrance offers Place exit"); }
            if (asked) { ExpectStat(Copy.TunnelMaxText(10), report); }
        }
    }
}
