/*
 * Draws a progress ring. Value stores a clamped fraction and requests a repaint. OnStyle reads the
 * track color, fill color and stroke width from custom style properties. OnGenerate strokes the
 * track and the fill arc from the current layout size. Both colors start clear, so nothing is
 * drawn until a stylesheet supplies them.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Circular progress ring: a full track circle under a
    /// clockwise fill arc starting at twelve o'clock. Colors and stroke width
    /// come from --radial-track, --radial-fill and --radial-width; painted
    /// with Painter2D from the live element size.</summary>
    [UxmlElement]
    public class HudRadial : VisualElement
    {
        public const string ClassName = "hud-radial";

        private float value;
        private Color track = Color.clear;
        private Color fill = Color.clear;
        private float width = 3f;

        public HudRadial()
        {
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerate;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        /// <summary>Fill fraction, clamped to 0..1. Changes below 0.004 are
        /// skipped unless they cross zero.</summary>
        public float Value
        {
            get { return this.value; }
            set
            {
                float next = Mathf.Clamp01(value);
                // Tiny moves are skipped, but crossing zero is always written, so an empty ring
                // never keeps a sliver and a just-started one shows. For example, 0.5 to 0.503 is
                // skipped, while 0.002 to 0 is written.
                if (Mathf.Abs(next - this.value) < 0.004f && (next > 0f) == (this.value > 0f)) return;
                this.value = next;
                MarkDirtyRepaint();
            }
        }

        private void OnStyle(CustomStyleResolvedEvent e)
        {
            // TryGetValue assigns its out value even on failure, so a missing property leaves the
            // color at default with alpha 0, which OnGenerate treats as not drawn.
            e.customStyle.TryGetValue(TrackProperty, out track);
            e.customStyle.TryGetValue(FillProperty, out fill);
            // Width falls back to 3 px when it is absent or not positive.
            if (!e.customStyle.TryGetValue(WidthProperty, out width) || width <= 0f) width = 3f;
            MarkDirtyRepaint();
        }

        private void OnGenerate(MeshGenerationContext context)
        {
            float w = layout.width;
            float h = layout.height;
            // The radius is inset by half the stroke so the line stays inside the box. A 40x30
            // element with width 3 gets radius 15 - 1.5 = 13.5.
            float radius = Mathf.Min(w, h) / 2f - width / 2f;
            if (radius <= 0f) return;
            Vector2 center = new Vector2(w / 2f, h / 2f);
            Painter2D painter = context.painter2D;
            painter.lineWidth = width;
            painter.lineCap = LineCap.Butt;

            if (track.a > 0f)
            {
                painter.strokeColor = track;
                painter.BeginPath();
                painter.Arc(center, radius, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
                painter.Stroke();
            }

            if (fill.a > 0f && value > 0f)
            {
                painter.strokeColor = fill;
                painter.BeginPath();
                // -90 degrees points up in the y-down layout space. A value of 0.25 sweeps to 0
                // degrees, the three o'clock position.
                painter.Arc(center, radius, Angle.Degrees(-90f), Angle.Degrees(-90f + 360f * value), ArcDirection.Clockwise);
                painter.Stroke();
            }
        }

        private static readonly CustomStyleProperty<Color> TrackProperty =
            new CustomStyleProperty<Color>("--radial-track");
        private static readonly CustomStyleProperty<Color> FillProperty =
            new CustomStyleProperty<Color>("--radial-fill");
        private static readonly CustomStyleProperty<float> WidthProperty =
            new CustomStyleProperty<float>("--radial-width");

        [Serializable]
        public new class UxmlSerializedData : VisualElement.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudRadial(); }
        }
    }
}
