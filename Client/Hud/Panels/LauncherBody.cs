using System.Globalization;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The launcher's rack: an intake slot per bill item, then a column showing
    /// how full the rack is. Range, blast and the ready count are its facts.
    /// </summary>
    public sealed class LauncherBody : InspectorBody
    {
        VisualElement row;
        readonly ItemSlot[] slots = new ItemSlot[MaxBill];
        WorkColumn column;
        readonly BodiesBIntakeSlot[] intake = new BodiesBIntakeSlot[MaxBill];
        int lastPercent = int.MinValue;
        int lastLine = -1; // 0 full / 1 loading / 2 empty
        int factsType = int.MinValue;
        string rangeText, rangeTip, blastText, blastTip, readyText, readyTip;
        double factsReady = double.NaN;

        /// <summary>The most intake cells a rack bill can show.</summary>
        const int MaxBill = 4;

        /// <summary>Exposed for tests: the rack column.</summary>
        public WorkColumn Column => column;

        /// <summary>Exposed for tests: one intake cell.</summary>
        public ItemSlot SlotAt(int index) => slots[index];

        /// <summary>Exposed for tests: how many of them the current selection shows.</summary>
        public int ShownSlots { get; private set; }

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
            row = InspectorUi.BodyRow("launcher");
            for (int i = 0; i < slots.Length; i++) { slots[i] = new ItemSlot(); row.Add(slots[i].Root); }
            column = new WorkColumn();
            row.Add(column.Root);
            Frame.BodyZone.Add(row);
            Frame.AddLeaf(column);
        }

        public override void Bind(InspectorView v)
        {
            var s = v.Selection;
            // A selection that is not a launcher hides the rack and leaves the column untouched.
            if (!BodiesBRules.TryLauncher(s.Type, out var profile)) { HudText.SetDisplay(row, false); return; }
            HudText.SetDisplay(row, true);

            // The rack: what is held of each bill item against what it needs.
            int filled = BodiesBRules.LauncherIntake(s.Type, s.Contents, intake);
            for (int i = 0; i < slots.Length; i++)
            {
                bool on = i < filled;
                HudText.SetDisplay(slots[i].Root, on);
                if (on)
                {
                    var it = intake[i];
                    // Needed is passed both as capacity and as the fourth argument. Exactly one of
                    // the short and done flags is set, split at Held == Needed.
                    slots[i].Bind(it.Item, it.Held, it.Needed, it.Needed, it.Held < it.Needed, it.Held >= it.Needed);
                }
            }
            ShownSlots = filled;

            int percent = BodiesBRules.LauncherPercent(s.ChargeValue);
            // Strategic racks are full at 4 stored and nuclear racks at 2.
            bool full = s.Amount >= profile.Store;
            bool ready = percent > 0;
            // The column idles only when the rack is neither full nor charging.
            column.SetLook(BarLook.Run, full || ready ? BarHalt.None : BarHalt.Warn);
            // A full rack forces the column to 1.0 whatever the charge; otherwise a 37% charge
            // fills it to 0.37.
            column.SetFill(full ? 1.0 : percent / 100.0);
            int line = full ? 0 : ready ? 1 : 2;
            // Full and empty carry fixed text, so while loading a percent change also forces a
            // rewrite. Outside loading only a line change does.
            if (line != lastLine || (ready && percent != lastPercent))
            {
                lastLine = line;
                lastPercent = percent;
                column.SetRate(full ? "RACK FULL" : ready ? C.RoundPercent(percent) : "NO PARTS");
            }
        }

        /// <summary>
        /// Range, blast and the ready entry. Range and blast follow Type; the
        /// ready figures move with the stored count, so they refresh whenever it
        /// changes.
        /// </summary>
        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            // A non-launcher adds no facts, and the cached strings are left as they were.
            if (!BodiesBRules.TryLauncher(v.Type, out var profile)) return;
            if (v.Type != factsType)
            {
                factsType = v.Type;
                rangeText = profile.LaunchRange.ToString(CultureInfo.InvariantCulture);
                rangeTip = C.LaunchRangeTip(rangeText);
                blastText = C.BlastText(profile.BlastDamage, profile.BlastRadius);
                blastTip = C.BlastTip(profile.BlastDamage, profile.BlastRadius);
                // Resetting to NaN makes the ready text rebuild for the new profile's Store even
                // when Amount hasn't changed, since a finite Amount never equals NaN.
                factsReady = double.NaN;
            }
            double have = v.Selection.Amount;
            if (!have.Equals(factsReady))
            {
                factsReady = have;
                readyText = C.ReadyText(have, profile.Store);
                readyTip = C.RoundsReadyTip(have, profile.Store);
            }
            // The three facts are always added in this order: range, blast, ready.
            facts.AddGlyph("glyph-range", rangeText, rangeTip);
            facts.AddGlyph("glyph-damage", blastText, blastTip);
            facts.AddGlyph("glyph-target", readyText, readyTip);
        }
    }
}
