/*
 * Gallery fixtures for five inspector bodies: extractor, depot, factory, research lab and fusion
 * reactor. Each fixture names its case and lists its states. Fill starts from one structure type
 * and then changes the selection and resource slices for the chosen state. BodyCheck reads the
 * drawn body back for that same state and reports a failure for each expectation it misses. A
 * check that cannot get the expected body type stops early, except in the research fixture, which
 * still checks the mode-zone chip.
 */
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // An extractor is a rate column beside the shared retrofit ladder.
    internal sealed class ExtractorFixture : BodiesAFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-a-extractor"; }
        }

        public override string[] States
        {
            get
            {
                return new[] { "configured", "short", "installing", "max-level", "spent", "crystal-rich", "unpowered" };
            }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            // Every state begins as a Mine holding 1800 with an output of 4; the switch below only
            // changes what differs from that.
            Structure(s, StructureType.Mine);
            s.Amount = 1800;
            s.Output = 4;
            Rich(r);
            // The states "max-level", "crystal-rich" and "unpowered" set data here, but BodyCheck
            // only runs its ladder-presence and width checks on them.
            switch (state)
            {
                case "short":
                    // A charge of 2 leaves the next rung unaffordable, which the "short" check
                    // reads as a rung that is not takeable and whose first cost is flagged short.
                    r.Charge = 2;
                    break;
                case "installing":
                    // Level 2 together with a future upgrade end tick of 400 marks the second rung
                    // as installing.
                    s.MachineLevel = 2;
                    s.UpgradeEndTick = 400;
                    break;
                case "max-level":
                    s.MachineLevel = 3;
                    break;
                case "spent":
                    // A spent node still pays out, however little.
                    s.Amount = 0;
                    break;
                case "crystal-rich":
                    // Calling Structure again replaces the Mine type set above, while the fields
                    // already set on the slice stay until overwritten below.
                    Structure(s, StructureType.CrystalExtractor);
                    s.NodeRich = true;
                    s.ReserveCapacity = 2800;
                    s.Amount = 2000;
                    s.MachineLevel = 2;
                    break;
                case "unpowered":
                    s.Powered = false;
                    s.PowerFeederId = 0;
                    s.PowerLevel = 0;
                    break;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            ExtractorBody body = BodyAs<ExtractorBody>(report);
            if (body == null) { return; }
            // Every later check reads the ladder, so a missing or hidden ladder stops the check
            // here.
            if (!body.Ladder.Shown || body.Ladder.Root.resolvedStyle.display == DisplayStyle.None)
            {
                report.Fail("the retrofit ladder is not beside the panel");
                return;
            }
            float width = body.Ladder.Root.Q(null, "inspector-retrofit").resolvedStyle.width;
            // The ladder must measure 196 px, within 1 px either way.
            if (Mathf.Abs(width - 196) > 1f) { report.Fail("the ladder is not 196 px wide"); }
            RetrofitRung[] rungs = body.Ladder.View.Rungs;
            if (state == "configured")
            {
                // Index 1 is the L2 rung. In the configured state it must be the next rung,
                // takeable, and its element must accept pointer picking.
                if (rungs[1].State == RetrofitRungState.Next && rungs[1].Takeable && body.Ladder.RungAt(1).pickingMode == PickingMode.Position) { return; }
                report.Fail("the L2 rung is not the button");
            }
            else if (state == "short")
            {
                if (!rungs[1].Takeable && rungs[1].Cost1.Short) { return; }
                report.Fail("a rung the Depots cannot pay for is takeable");
            }
            else if (state == "installing")
            {
                if (rungs[1].State == RetrofitRungState.Installing) { return; }
                report.Fail("the rung being installed is not marked");
            }
            else if (state == "spent")
            {
                // An Amount of 0 must still print the rate label as "TRICKLE", not a number.
                string rate = body.Column.Root.Q<Label>(null, "inspector-rate").text;
                if (rate != "TRICKLE") { report.Fail("a spent node prints " + rate); }
            }
        }
    }

    // The depot grid and its export axis. The corner lights only for a
    // held slot whose item an export-dock on the team ships.
    internal sealed class DepotFixture : BodiesAFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-a-depot"; }
        }

        public override string[] States
        {
            get { return new[] { "empty", "configured", "medium-expanded", "hq", "unslotted" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.Depot);
            switch (state)
            {
                case "configured":
                    // Ten slots; two reserved; the docks shipping item 3.
                    // Fifty-seven units against a capacity of two hundred.
                    s.Contents = "2:45,3:12,6:0";
                    // The two reservations sit on slots 4 and 7, counting from 0; the check looks
                    // for the accent on cell 4, shown to users as slot 5.
                    s.Reservations = "4:6,7:2";
                    s.Exports = "0:3";
                    s.ExportOutlets = 1;
                    s.Amount = 57;
                    break;
                case "medium-expanded":
                    // The expanded tier holds twenty slots.
                    Structure(s, StructureType.MediumDepot);
                    r.TeamUnlocks = "belt-mk2,expanded-depots";
                    // The contents sum as 95 + 30 + 12 + 40 = 177.
                    s.Contents = "1:95,2:30,4:12,5:40";
                    s.Amount = 177;
                    break;
                case "hq":
                    // HQ → 10 slots; more hauled volume.
                    Structure(s, StructureType.HQ);
                    // The contents sum as 640 + 180 + 90 = 910.
                    s.Contents = "2:640,3:180,4:90";
                    s.Amount = 910;
                    break;
                case "unslotted":
                    // An eleventh item type lands past the held slots.
                    s.Contents = "1:1,2:1,3:1,4:1,5:1,6:1,7:1,8:1,9:1,10:1,11:1";
                    s.Amount = 11;
                    break;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            DepotBody body = BodyAs<DepotBody>(report);
            if (body == null) { return; }
            // Only the expanded tier expects 20 slots; every other state, HQ included, expects 10.
            int expected = state == "medium-expanded" ? 20 : 10;
            if (body.SlotCount != expected) { report.Fail(string.Format("the grid has {0} slots, expected {1}", body.SlotCount, expected)); }
            if (state == "configured")
            {
                if (!body.CellAt(4).ClassListContains("reserved")) { report.Fail("the reserved slot 5 does not wear the accent edge"); }
                for (int i = 0; i < body.SlotCount; i++)
                {
                    // A slot counts as shipping only when it holds item 3 and the rule's dock
                    // count is above zero. The drawn corner must match that for every slot, empty
                    // ones included.
                    bool shipping = body.Slots[i].Item == 3 && BodiesARules.ExportDockCount(6) > 0;
                    bool lit = body.CellAt(i).Q(null, "inspector-cell-corner").resolvedStyle.display != DisplayStyle.None;
                    if (shipping != lit) { report.Fail(string.Format("slot {0}'s export corner does not follow the docks", i + 1)); }
                }

                // A row flex direction on the grid is taken as proof that the body's stylesheet
                // applies.
                if (body.CellAt(0).parent.resolvedStyle.flexDirection != FlexDirection.Row)
                {
                    report.Fail("InspectorBodiesA.uss rules do not apply to the grid");
                }

                if (body.CapacityText != "57/200 · 10 SLOTS OF 20")
                {
                    report.Fail("the capacity line says " + body.CapacityText);
                }
            }

            if (state == "unslotted" && body.Overflow != 1) { report.Fail("the eleventh item type is not reported as unslotted"); }
        }
    }

    // The factory strip renders the snapshot's queue as runs.
    internal sealed class FactoryFixture : BodiesAFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-a-factory"; }
        }

        public override string[] States
        {
            get { return new[] { "queue", "empty", "stalled", "teammate" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.FactoryT2);
            // The queue has nine entries and the progress is 40. The "stalled" and "teammate"
            // states keep both and change only the stall code or ownership.
            s.FactoryQueue = "157,157,152,163,159,159,159,160,157";
            s.FactoryProgress = 40;
            switch (state)
            {
                case "empty":
                    s.FactoryQueue = "";
                    s.FactoryProgress = 0;
                    break;
                case "stalled":
                    s.FactoryStallCode = 1;
                    break;
                case "teammate":
                    // A Factory we cannot steer shows no strip.
                    s.Own = false;
                    break;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            FactoryQueueBody body = BodyAs<FactoryQueueBody>(report);
            if (body == null) { return; }
            // Only our own queue shows the strip. "teammate" has a queue but must hide it, and
            // "empty" has no queue.
            bool own = state == "queue" || state == "stalled";
            if (body.StripShown != own) { report.Fail(own ? "the queue strip is missing" : "the strip shows without a queue of our own"); }
            // In both states that show the strip, the check expects exactly four runs and a
            // non-empty ETA.
            if (own && body.ShownRuns != 4) { report.Fail(string.Format("the strip draws {0} runs, expected 4", body.ShownRuns)); }
            if (own && string.IsNullOrEmpty(body.EtaText)) { report.Fail("the queue clock is empty"); }
        }
    }

    internal sealed class ResearchFixture : BodiesAFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-a-research"; }
        }

        public override string[] States
        {
            get { return new[] { "bill", "idle", "unpowered" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.ResearchLab);
            r.TechTier = 1;
            // Every state except "idle" gets an active tier-2 project, a two-entry queue and one
            // bill row with 24 of 60 delivered.
            if (state != "idle")
            {
                r.ResearchActive = "tier-2";
                r.ResearchQueue = "tier-2,belt-mk2";
                r.ResearchItems.Add(new ResearchItemRow { Item = 19, Required = 60, Delivered = 24 });
            }
            if (state == "unpowered")
            {
                s.Powered = false;
                s.PowerFeederId = 0;
                s.PowerLevel = 0;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            ResearchLabBody body = BodyAs<ResearchLabBody>(report);
            // One bill item is expected while research is active and none while idle.
            int expected = state == "idle" ? 0 : 1;
            if (body != null && body.ShownSlots != expected) { report.Fail(string.Format("the bill shows {0} items, expected {1}", body.ShownSlots, expected)); }
            // The chip lives on the frame's mode zone, not the body, so this check runs even when
            // the body cast failed.
            Label chip = Panel.Frame.ModeZone.Q<Label>(null, "inspector-select-text");
            string expectedChip = state == "idle" ? "NO RESEARCH" : "TIER 2";
            if (chip == null || chip.text != expectedChip) { report.Fail("the tier chip says " + ((chip != null ? chip.text : null) ?? "nothing") + ", expected " + expectedChip); }
        }
    }

    internal sealed class FusionFixture : BodiesAFixture
    {
        public override string Name
        {
            get { return "inspector-bodies-a-fusion"; }
        }

        public override string[] States
        {
            get { return new[] { "fueled", "empty" }; }
        }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            Structure(s, StructureType.FusionReactorT2);
            // The empty reactor holds 0 and is put in the OutOfAmmo state; the fueled one holds 3.
            s.Amount = state == "empty" ? 0 : 3;
            if (state == "empty") { s.State = (int)StructureState.OutOfAmmo; }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            FusionBody body = BodyAs<FusionBody>(report);
            // The fuel slot must wear the "warn" class exactly when the store is empty, and an
            // empty reactor must also raise a head alert.
            if (body != null && body.Fuel.Root.ClassListContains("warn") != (state == "empty")) { report.Fail("the fuel slot's ring does not follow the store"); }
            if (state == "empty" && Panel.Frame.AlertText == null) { report.Fail("an empty reactor has no alert"); }
        }
    }
}
