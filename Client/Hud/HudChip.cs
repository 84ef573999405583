using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Inline toned pill (.chip): a shared tone class colors both
    /// the pill background and the text. Bare chips carry the neutral tone;
    /// set <see cref="Tone"/> for a per-item color.</summary>
    [UxmlElement]
    public class HudChip : Label
    {
        public const string ClassName = "hud-chip";

        private HudKitTone tone;
        private string lastUpperSource;

        public HudChip()
        {
            AddToClassList(ClassName);
            // The tone field starts at Neutral, the first enum member, so a bare chip carries the
            // neutral class that SwapTone later removes.
            AddToClassList(HudKit.ToneClass(tone));
            pickingMode = PickingMode.Ignore;
            displayTooltipWhenElided = false;
        }

        public HudKitTone Tone
        {
            get { return tone; }
            set
            {
                // SwapTone must see the old tone before the field is overwritten, or the old class
                // would stay on the element.
                HudKit.SwapTone(this, tone, value);
                tone = value;
            }
        }

        /// <summary>Display-time faux-caps through HudText.SetUpper;
        /// recoloring a chip does not disturb the label.</summary>
        public void SetUpper(string value) { HudText.SetUpper(this, value, ref lastUpperSource); }

        [Serializable]
        public new class UxmlSerializedData : Label.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudChip(); }
        }
    }
}
