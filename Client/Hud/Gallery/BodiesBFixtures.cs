/*
 * Fills a selection slice for a wreck or a ground resource in each named state, then checks what
 * the inspector drew for it. Each fixture's Fill sets only the selection fields its body reads.
 * Its BodyCheck first asks BodyAs for the expected body type and stops when that comes back null.
 * Otherwise it compares the stat text, worked tag, chips or alert against values derived from what
 * Fill wrote.
 */
using Perimeter.Client.Hud.Panels;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    // A foreign wreck: the salvage left is shown as a stat and no chip is visible in the stats.
    internal sealed class BodiesBWreckFixture : BodiesBFixture
    {
        public override string Name { get { return "inspector-bodies-b-wreck"; } }
        public override string[] States { get { return new[] { "draining", "mk3" }; } }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            // Hp 1 and Own false give a foreign corpse; Mark is 3 only for the "mk3" state and 1
            // for "draining".
            s.Type = (int)Perimeter.Sim.CorpseType.Brute;
            s.Hp = 1;
            s.Own = false;
            s.Amount = 120;
            s.Mark = state == "mk3" ? 3 : 1;
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            if (BodyAs<WreckBody>(report) == null)
                return;
            // The 120 here must match the Amount set in Fill, or the compared stat text will
            // differ.
            ExpectStat(Copy.WreckLeftText(120), report);
            UQueryBuilder<VisualElement> chips = Panel.Frame.Dock.Q("stats").Query(className: "inspector-chip");
            // Hidden chips stay in the tree, so only chips whose resolved display is not None
            // count against the wreck.
            chips = chips.Where(e => e.resolvedStyle.display != DisplayStyle.None);
            if (chips.ToList().Count > 0)
                report.Fail("a wreck wears a chip");
        }
    }

    // Ground selections: ore and crystal nodes, tapped and untapped pools, and a coal seam. Each
    // names the structure that works it and never shows an alert.
    internal sealed class BodiesBGroundFixture : BodiesBFixture
    {
        public override string Name { get { return "inspector-bodies-b-ground"; } }
        public override string[] States { get
        {
            return new[] { "iron", "crystal-rich", "pool-tapped", "pool-untapped", "coal" };
        } }

        protected override void Fill(string state, SelectionSlice s, ResourceSlice r, LocalSlice local)
        {
            s.Id = 0;
            s.Own = false;
            s.X = 40;
            s.Y = 52;
            // Every state shares the Id, owner and map position set above; only the kind and that
            // kind's own fields differ.
            switch (state)
            {
                case "iron":
                    s.Kind = SelectionKind.Node;
                    s.NodeResource = "ore";
                    s.NodeRemaining = 1840;
                    return;
                case "crystal-rich":
                    s.Kind = SelectionKind.Node;
                    s.NodeResource = "crystal";
                    s.NodeRichDeposit = true;
                    s.NodeRemaining = 260;
                    return;
                case "pool-tapped":
                    s.Kind = SelectionKind.Field;
                    s.FieldId = 3;
                    s.FieldReserve = 900;
                    s.FieldTapped = true;
                    return;
                case "pool-untapped":
                    s.Kind = SelectionKind.Field;
                    s.FieldId = 4;
                    // The untapped pool gets a zero reserve and leaves FieldTapped as the slice
                    // already holds it.
                    s.FieldReserve = 0;
                    return;
                default:
                    // Any state not matched above, "coal" included, becomes a coal seam.
                    s.Kind = SelectionKind.Coal;
                    return;
            }
        }

        protected override void BodyCheck(string state, GalleryCaseReport report)
        {
            BodiesBGroundBody body = BodyAs<BodiesBGroundBody>(report);
            if (body == null)
                return;
            // Both pool states fall through to label 31, and the tag is compared in upper case, so
            // the copy's casing does not matter.
            string worked = state == "iron" ? Copy.StructureLabel(2)
                : state == "crystal-rich" ? Copy.StructureLabel(17)
                : state == "coal" ? Copy.StructureLabel(62)
                : Copy.StructureLabel(31);
            if (body.WorkedText != worked.ToUpperInvariant())
                report.Fail("the worked tag says " + body.WorkedText + ", expected " + worked.ToUpperInvariant());
            switch (state)
            {
                case "iron":
                    ExpectStat("STANDARD", report);
                    break;
                case "crystal-rich":
                    ExpectStat("RICH", report);
                    break;
                case "pool-tapped":
                    ExpectStat("TAPPED", report);
                    break;
                case "pool-untapped":
                    ExpectStat("NO TAP", report);
                    break;
                default:
                    ExpectStat("NEVER SPENT", report);
                    break;
            }
            // No ground state may raise an alert; a null alert text is the only pass.
            if (Panel.Frame.AlertText != null)
                report.Fail("ground shows an alert");
        }
    }
}
