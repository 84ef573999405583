/*
 * Draws a horizontal bar of equal slabs. SetValue turns a 0..1 fraction into a lit-slab count, and
 * Count sets how many slabs there are. OnStyle reads the on color, the off color and the gap from
 * custom style properties, and OnGenerate fills one rectangle per slab from the current layout.
 * Each setter repaints only when its stored number changes, and UXML can set Count through the
 * serialized data.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>A row of slabs (10 by default) filling left to right with
    /// the ceiling of the value fraction: lit slabs take --seg-on, the rest
    /// --seg-off, separated by --seg-gap. Painted with Painter2D from the
    /// live element size like <see cref="HudStripes"/>, so the rule holds
    /// at any stretch.</summary>
    [UxmlElement]
    public class HudSegments : VisualElement
    {
        public const string ClassName = "hud-segments";

        private int lit;
        private Color on = Color.clear;
        private Color off = Color.clear;
        private float gap = 2f;
        private int count = 10;

        public HudSegments()
        {
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerate;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        [UxmlAttribute]
        public int Count
        {
            get { return count; }
            set
            {
                // Count is at least 1, so the slab division in OnGenerate never divides by zero.
                // Shrinking it also pulls lit down, so lit never exceeds count.
                int next = Mathf.Max(1, value);
                if (next == count) return;
                count = next;
                lit = Mathf.Min(lit, count);
                MarkDirtyRepaint();
            }
        }

        public void SetValue(float value01)
        {
            // The small subtraction keeps float error from lighting one slab too many: 0.3f times
            // 10 lands just above 3, which would otherwise ceil to 4. Any value above zero still
            // lights at least one slab; with 10 slabs, 0.05 gives ceil(0.4999) = 1.
            int next = Mathf.Clamp(Mathf.CeilToInt(Mathf.Clamp01(value01) * count - 0.0001f), 0, count);
            if (next == lit) return;
            lit = next;
            MarkDirtyRepaint();
        }

        private void OnStyle(CustomStyleResolvedEvent e)
        {
            e.customStyle.TryGetValue(OnProperty, out on);
            e.customStyle.TryGetValue(OffProperty, out off);
            // Gap falls back to 2 px only when it is absent or negative, so zero is allowed for
            // touching slabs.
            if (!e.customStyle.TryGetValue(GapProperty, out gap) || gap < 0f) gap = 2f;
            MarkDirtyRepaint();
        }

        private void OnGenerate(MeshGenerationContext context)
        {
            float width = layout.width;
            float height = layout.height;
            if (width <= 0f || height <= 0f) return;
            // For example, width 118, gap 2 and 10 slabs give (118 - 18) / 10 = 10 px slabs at x =
            // 0, 12, 24 and so on. A row too narrow for its gaps draws nothing.
            float slab = (width - gap * (count - 1)) / count;
            if (slab <= 0f) return;
            Painter2D painter = context.painter2D;
            for (int i = 0; i < count; i++)
            {
                Color color = i < lit ? on : off;
                // Transparent slabs are skipped rather than filled, so the default clear colors
                // draw nothing.
                if (color.a <= 0f) continue;
                float x = i * (slab + gap);
                painter.fillColor = color;
                painter.BeginPath();
                painter.MoveTo(new Vector2(x, 0f));
                painter.LineTo(new Vector2(x + slab, 0f));
                painter.LineTo(new Vector2(x + slab, height));
                painter.LineTo(new Vector2(x, height));
                painter.ClosePath();
                painter.Fill();
            }
        }

        // --seg-gap is px.
        private static readonly CustomStyleProperty<Color> OnProperty =
            new CustomStyleProperty<Color>("--seg-on");
        private static readonly CustomStyleProperty<Color> OffProperty =
            new CustomStyleProperty<Color>("--seg-off");
        private static readonly CustomStyleProperty<float> GapProperty =
            new CustomStyleProperty<float>("--seg-gap");

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            [SerializeField]
            private int Count;

            [SerializeField]
            [UxmlIgnore]
            [HideInInspector]
            private UxmlAttributeFlags Count_UxmlAttributeFlags;

            [RegisterUxmlCache]
            [System.Diagnostics.Conditional("UNITY_EDITOR")]
            public static void Register()
            {
                UxmlDescriptionCache.RegisterType(typeof(UxmlSerializedData),
                    new[] { new UxmlAttributeNames("Count", "count", null, Array.Empty<string>()) }, false);
            }

            public override object CreateInstance() { return new HudSegments(); }

            public override void Deserialize(object obj)
            {
                base.Deserialize(obj);
                var row = (HudSegments)obj;
                // Count goes through the property setter, so a UXML value below 1 is raised to 1.
                if (ShouldWriteAttributeValue(Count_UxmlAttributeFlags))
                    row.Count = Count;
            }
        }
    }
}
