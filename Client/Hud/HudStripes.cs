using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>A diagonal two-tone stripe cycle behind a plate (mockup
    /// <c>.stripes</c>). Painted with <see cref="Painter2D"/> from the live
    /// element size; the colors and band width come from --stripe-a,
    /// --stripe-b and --stripe-band.</summary>
    [UxmlElement]
    public class HudStripes : VisualElement
    {
        // Band width defaults to 7px, a ~20px horizontal cycle at 45 degrees.
        private float offset;
        /// <summary>
        /// Clear until a style resolves, so an unstyled element paints nothing visible.
        /// </summary>
        private Color a = Color.clear;
        private Color b = Color.clear;
        private float band = 7f;

        public HudStripes()
        {
            // Ignored for picking, so pointer events reach whatever lies beneath the pattern.
            pickingMode = PickingMode.Ignore;
            style.overflow = Overflow.Hidden; // corner safety behind the clip
            generateVisualContent += OnGenerate;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        /// <summary>Band-phase offset in CSS pixels; only its value modulo
        /// <see cref="Period"/> matters.</summary>
        public float Offset
        {
            get => offset;
            set
            {
                // Equal values skip the repaint, so callers may set Offset every frame.
                if (value == offset) return;
                offset = value;
                MarkDirtyRepaint();
            }
        }

        /// <summary>The pattern's horizontal period, CSS pixels.</summary>
        public float Period => band * 2f * 1.41421356f;

        private void OnStyle(CustomStyleResolvedEvent e)
        {
            e.customStyle.TryGetValue(AProperty, out a);
            e.customStyle.TryGetValue(BProperty, out b);
            // A zero or negative band would make step zero and the stripe loop below would never
            // advance, so any missing or non-positive value falls back to 7.
            if (!e.customStyle.TryGetValue(BandProperty, out band) || band <= 0f) band = 7f;
            MarkDirtyRepaint();
        }

        private void OnGenerate(MeshGenerationContext context)
        {
            float width = layout.width;
            float height = layout.height;
            // Before the first layout pass the size is zero; nothing is drawn until a real size
            // arrives.
            if (width <= 0f || height <= 0f) return;
            Painter2D painter = context.painter2D;

            // Base: the whole field in color b.
            painter.fillColor = b;
            painter.BeginPath();
            painter.MoveTo(Vector2.zero);
            painter.LineTo(new Vector2(width, 0f));
            painter.LineTo(new Vector2(width, height));
            painter.LineTo(new Vector2(0f, height));
            painter.ClosePath();
            painter.Fill();

            // Stripes: 45-degree bands spanning [-h, w] in the shifted
            // frame, so windows partially outside the rect keep coverage.
            float gap = band * 1.41421356f;
            float step = gap * 2f;
            // With band 7, gap is 9.9 and step 19.8. For offset 25 and height 10, start is 5.2 -
            // 19.8 - 10 = -24.6. Starting at least one step plus the height left of zero keeps x =
            // 0 covered, because each band leans right by the height at its top. C# % keeps the
            // sign, so a negative offset only moves start further left.
            float start = (offset % step) - step - height;
            painter.fillColor = a;
            for (float s = start; s < width + height; s += step)
            {
                painter.BeginPath();
                // Each band is a parallelogram whose bottom edge is [s, s+gap] and whose top edge
                // is the same span shifted right by the height, which gives the 45-degree slope.
                painter.MoveTo(new Vector2(s, height));
                painter.LineTo(new Vector2(s + gap, height));
                painter.LineTo(new Vector2(s + gap + height, 0f));
                painter.LineTo(new Vector2(s + height, 0f));
                painter.ClosePath();
                painter.Fill();
            }
        }

        private static readonly CustomStyleProperty<Color> AProperty =
            new CustomStyleProperty<Color>("--stripe-a");
        private static readonly CustomStyleProperty<Color> BProperty =
            new CustomStyleProperty<Color>("--stripe-b");
        private static readonly CustomStyleProperty<float> BandProperty =
            new CustomStyleProperty<float>("--stripe-band");

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudStripes(); }
        }
    }
}
