using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Labeled thin meter (.meter): a gradient fill child whose
    /// width is set by <see cref="SetValue"/>; tone and the thin variant are
    /// class toggles.</summary>
    [UxmlElement]
    public class HudMeter : VisualElement
    {
        public const string ClassName = "hud-meter";
        public const string FillClass = "hud-meter__fill";
        public const string ThinClass = "thin";

        private readonly HudGradient fill;
        /// <summary>
        /// Accent is added in the constructor so the first SwapTone has a matching class to remove.
        /// </summary>
        private HudKitTone tone = HudKitTone.Accent;
        /// <summary>
        /// NaN forces the first width write.
        /// </summary>
        private float last = float.NaN;

        public HudMeter()
        {
            AddToClassList(ClassName);
            AddToClassList(HudKit.ToneClass(tone));
            pickingMode = PickingMode.Ignore;
            fill = new HudGradient { name = "fill" };
            fill.AddToClassList(FillClass);
            Add(fill);
        }

        public HudGradient Fill { get { return fill; } }

        public HudKitTone Tone
        {
            get { return tone; }
            set
            {
                // Swap before storing; SwapTone needs the old tone.
                HudKit.SwapTone(this, tone, value);
                tone = value;
            }
        }

        /// <summary>The mini meter: same gradients at a smaller size, by
        /// the thin class.</summary>
        public bool Thin
        {
            get { return ClassListContains(ThinClass); }
            set { HudText.SetClass(this, ThinClass, value); }
        }

        public void SetValue(float value01)
        {
            // 0.5 gives 50%. Changes under 0.1 percentage point, a value01 change below 0.001, are
            // skipped. Out-of-range input is clamped, so -1 shows an empty bar.
            HudMotion.SetWidthPercent(fill, Mathf.Clamp01(value01) * 100f, ref last);
        }

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudMeter(); }
        }
    }
}
