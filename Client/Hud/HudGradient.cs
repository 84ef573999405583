/*
 * Paints a linear gradient over an element's whole layout box from USS custom properties, with two
 * or three stops. OnStyle reads from, to, an optional mid and an angle, rebuilds the shared
 * Gradient and asks for a repaint. OnGenerate turns the angle into a gradient line through the box
 * centre and fills the layout rectangle with it. Nothing is drawn unless both from and to are set.
 * The element is set to ignore picking, so pointer picking passes through it.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // A full-bleed linear gradient with an optional middle stop, painted from
    // custom style properties.
    [UxmlElement]
    public partial class HudGradient : VisualElement
    {
        static readonly CustomStyleProperty<Color> FromProperty = new CustomStyleProperty<Color>("--grad-from");
        static readonly CustomStyleProperty<Color> ToProperty = new CustomStyleProperty<Color>("--grad-to");
        static readonly CustomStyleProperty<Color> MidProperty = new CustomStyleProperty<Color>("--grad-mid");
        static readonly CustomStyleProperty<float> AngleProperty = new CustomStyleProperty<float>("--grad-angle");

        Color from = Color.clear;
        Color to = Color.clear;
        Color mid;
        bool hasMid;
        bool hasColours;
        float angle = 180f;

        readonly Gradient gradient = new Gradient();
        /// <summary>
        /// Separate two-key and three-key arrays match the stop count handed to SetKeys, and are
        /// refilled rather than allocated on each resolve.
        /// </summary>
        readonly GradientColorKey[] colorKeys2 = new GradientColorKey[2];
        readonly GradientAlphaKey[] alphaKeys2 = new GradientAlphaKey[2];
        readonly GradientColorKey[] colorKeys3 = new GradientColorKey[3];
        readonly GradientAlphaKey[] alphaKeys3 = new GradientAlphaKey[3];

        public HudGradient()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += OnGenerate;
            // Every resolve is compared with the last one and repaints only
            // when the colours or the angle changed.
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        void OnStyle(CustomStyleResolvedEvent e)
        {
            var style = e.customStyle;
            var hasFrom = style.TryGetValue(FromProperty, out var nextFrom);
            var hasTo = style.TryGetValue(ToProperty, out var nextTo);
            hasMid = style.TryGetValue(MidProperty, out var nextMid);
            if (!style.TryGetValue(AngleProperty, out var nextAngle))
            {
                // An unset angle reads as 180, which runs top to bottom.
                nextAngle = 180f;
            }

            if (hasFrom == hasColours && nextFrom == from && nextTo == to &&
                nextMid == mid && nextAngle == angle && hasFrom == hasTo)
            {
                return;
            }

            // When only one of from and to is set, hasColours stays false and OnGenerate draws
            // nothing, though the colour fields are still stored.
            hasColours = hasFrom && hasTo;
            from = nextFrom;
            to = nextTo;
            mid = nextMid;
            angle = nextAngle;

            if (hasColours)
            {
                if (hasMid)
                {
                    colorKeys3[0] = new GradientColorKey(from, 0f);
                    // The mid stop is pinned to 0.5, halfway along the gradient line.
                    colorKeys3[1] = new GradientColorKey(mid, 0.5f);
                    colorKeys3[2] = new GradientColorKey(to, 1f);
                    alphaKeys3[0] = new GradientAlphaKey(from.a, 0f);
                    alphaKeys3[1] = new GradientAlphaKey(mid.a, 0.5f);
                    alphaKeys3[2] = new GradientAlphaKey(to.a, 1f);
                    gradient.SetKeys(colorKeys3, alphaKeys3);
                }
                else
                {
                    colorKeys2[0] = new GradientColorKey(from, 0f);
                    colorKeys2[1] = new GradientColorKey(to, 1f);
                    alphaKeys2[0] = new GradientAlphaKey(from.a, 0f);
                    alphaKeys2[1] = new GradientAlphaKey(to.a, 1f);
                    gradient.SetKeys(colorKeys2, alphaKeys2);
                }
            }
            MarkDirtyRepaint();
        }

        void OnGenerate(MeshGenerationContext context)
        {
            var w = layout.width;
            var h = layout.height;
            if (!hasColours || w <= 0f || h <= 0f)
            {
                return;
            }

            // A CSS gradient direction: 0deg points up, and the line sweeps
            // across the box far enough to cover every corner.
            var radians = angle * Mathf.Deg2Rad;
            var direction = new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));
            // For example, a 200 by 100 box at 90 degrees gives direction (1, 0) and reach 100, a
            // line from (0, 50) to (200, 50). At 45 degrees the reach is (141.4 + 70.7) / 2, about
            // 106.
            var reach = (Mathf.Abs(w * direction.x) + Mathf.Abs(h * direction.y)) / 2f;
            var centre = new Vector2(w / 2f, h / 2f);

            var painter = context.painter2D;
            painter.fillGradient = FillGradient.MakeLinearGradient(
                gradient, centre - direction * reach, centre + direction * reach, AddressMode.Clamp);
            painter.BeginPath();
            // The fill path is the full layout rectangle in the element's local coordinates.
            painter.MoveTo(new Vector2(0f, 0f));
            painter.LineTo(new Vector2(w, 0f));
            painter.LineTo(new Vector2(w, h));
            painter.LineTo(new Vector2(0f, h));
            painter.ClosePath();
            painter.Fill();
        }
    }
}
