using Perimeter.Client.Hud;
using Perimeter.Sim;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The tower facts surface: range, damage output, and the ammo ROW.
    /// </summary>
    public sealed class TowerBody : InspectorBody
    {
        VisualElement row;
        ItemSlot magazine;

        /// <summary>Exposed for tests: the one magazine cell.</summary>
        public ItemSlot Magazine => magazine;

        public override void Mount()
        {
            InspectorBodiesB.AttachStyle(Frame);
            row = InspectorUi.BodyRow("tower");
            magazine = new ItemSlot();
            row.Add(magazine.Root);
            Frame.BodyZone.Add(row);
        }

        public override void Bind(InspectorView v)
        {
            var s = v.Selection;
            // A tower type with no magazine hides the whole row.
            bool shown = BodiesBRules.TowerMagazine(s.Type, out int item, out int capacity);
            HudText.SetDisplay(row, shown);
            if (shown)
                magazine.Bind(item, s.Magazine, capacity, 0, InspectorRules.IsOutOfAmmo(s.State), false);
        }

        int factsType = int.MinValue;
        string rangeText, rangeTip, dpsText, dpsTip, burnText, burnTip;
        int burnItem;

        /// <summary>
        /// The permanent facts of a tower: what it can reach, what it hits for
        /// per second, and what one of those seconds consumes. Each piece is
        /// independent and is left out when the type has no figure for it.
        /// </summary>
        public override void CollectFacts(InspectorView v, InspectorFacts facts)
        {
            // Every fact here depends only on Type, so the strings are rebuilt only when the type
            // changes. The int.MinValue sentinel forces the first build.
            if (v.Type != factsType)
            {
                factsType = v.Type;
                double range = BodiesBRules.TowerRangeTiles(v.Type);
                rangeText = range > 0 ? HudFormat.Trim(range) : null;
                rangeTip = range > 0 ? C.RangeTip(rangeText) : null;
                double dps = BodiesBRules.TowerDps(v.Type);
                string dpsS = HudFormat.Trim(dps);
                dpsText = dps > 0 ? C.PerSecond(dpsS) : null;
                dpsTip = dps > 0 ? C.DamageTip(dpsS) : null;
                // If TowerBurn returns false, burnItem is 0, and that alone suppresses the burn
                // fact.
                burnItem = BodiesBRules.TowerBurn(v.Type, out int item, out double burn) ? item : 0;
                string burnS = HudFormat.Trim(burn);
                burnText = burnItem > 0 ? C.PerSecond(burnS) : null;
                burnTip = burnItem > 0 ? C.BurnTip(burnS, burnItem) : null;
            }
            // Each fact is added on its own; a missing figure drops only its own entry.
            if (rangeText != null) facts.AddGlyph("glyph-range", rangeText, rangeTip);
            if (dpsText != null) facts.AddGlyph("glyph-damage", dpsText, dpsTip);
            if (burnItem > 0) facts.AddItem(burnItem, burnText, burnTip);
        }
    }
}
