using System.Collections.Generic;
using Perimeter.Client.Hud;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The research lab: the active project on a chip and its remaining bill
    /// as item slots.
    /// </summary>
    public sealed class ResearchLabBody : InspectorBody
    {
        public override bool ReadsResources => true;
        FixedChip chip;
        Label chipText;
        VisualElement row;
        readonly List<ItemSlot> slots = new List<ItemSlot>();

        // Exposed for tests: how many slots the current tick asked for.
        public int ShownSlots { get; private set; }

        // Only ever the string acted on, so equal next tick is a free no-op.
        string lastActive;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            chip = new FixedChip("glyph-research");
            chipText = chip.AddText();
            Frame.ModeZone.Add(chip.Root);
            row = InspectorUi.BodyRow("bill");
            Frame.BodyZone.Add(row);
        }

        public override void Bind(InspectorView v)
        {
            var r = v.Resources;
            // Null and empty both mean no project. lastActive starts null, so the first Bind
            // always writes the chip, even with nothing active.
            string active = r.ResearchActive ?? "";
            if (active != lastActive)
            {
                lastActive = active;
                chipText.text = active == ""
                    ? "NO RESEARCH"
                    : ResearchMath.Name(active).ToUpperInvariant();
            }

            var bill = r.ResearchItems;
            // Slots only ever grow and are reused across selections. Cells beyond the current bill
            // stay mounted and are hidden by the loop below.
            while (slots.Count < bill.Count)
            {
                var s = new ItemSlot();
                slots.Add(s);
                row.Add(s.Root);
            }

            for (int i = 0; i < slots.Count; i++)
            {
                bool on = i < bill.Count;
                HudText.SetDisplay(slots[i].Root, on);
                if (on)
                {
                    var item = bill[i];
                    // A line counts as done once Delivered reaches Required; over-delivery also
                    // counts as done.
                    slots[i].Bind(item.Item, item.Delivered, item.Required, 0,
                                  false, item.Delivered >= item.Required);
                }
            }
            ShownSlots = bill.Count;
            // An empty bill hides the whole row rather than leaving an empty strip.
            HudText.SetDisplay(row, bill.Count > 0);
        }

        /// <summary>
        /// Adds the research queue length as a fact, with the upgrades hotkey
        /// in its tip.
        /// </summary>
        public override void CollectFacts(InspectorView view, InspectorFacts facts)
        {
            base.CollectFacts(view, facts);
            int queued = 0;
            string q = view.Resources.ResearchQueue ?? "";
            // The queue is a comma-separated list, so "a,b,c" counts 3. The empty check matters
            // because splitting "" still yields one element.
            if (q != "") queued = q.Split(',').Length;
            facts.AddGlyph("glyph-research", C.LabQueueFact(queued),
                           C.LabQueueTip(KeyBindings.Label("Hotkeys/Upgrades")));
        }
    }
}
