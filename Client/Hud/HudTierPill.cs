/*
 * Shows a tier number as a pill: the text is T followed by the number, and the color comes from a
 * matching tier class.
 */
using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The title-bar tier pill: a "tier-N" class carries the color
    /// rule, the text is "T<tier>".</summary>
    [UxmlElement]
    public class HudTierPill : Label
    {
        public const string ClassName = "hud-tier-pill";

        private int tier;

        public HudTierPill()
        {
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
            displayTooltipWhenElided = false;
        }

        public int Tier
        {
            get { return tier; }
            set
            {
                // Tier starts at 0 with no tier class and no text, so setting 0 does nothing.
                // Otherwise the old class is removed first, so 2 to 3 swaps tier-2 for tier-3.
                if (tier == value) return;
                RemoveFromClassList("tier-" + tier);
                tier = value;
                AddToClassList("tier-" + tier);
                text = "T" + tier;
            }
        }

        [Serializable]
        public new class UxmlSerializedData : Label.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudTierPill(); }
        }
    }
}
