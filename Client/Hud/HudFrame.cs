/*
 * Draws a chamfered HUD panel whose whole look comes from USS custom properties. OnStyle copies
 * those properties into fields, rebuilds the fill and edge gradients and asks for a repaint.
 * OnGenerate then paints from that state in layers: an optional dropped shadow with its halo, a
 * glow halo, the edge and fill, the left bar and the top highlight. Build writes a chamfered
 * rectangle into a reused point buffer. Trace turns that buffer into a Painter2D path, and Halo
 * turns it into a feathered vertex mesh. The corners bit mask decides which corners Build cuts.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // A chamfered panel: cut corners, a one-pixel edge, a gradient fill, a
    // left-edge accent bar, a top highlight, a drop shadow and a glow, all
    // painted from custom style properties.
    [UxmlElement]
    public partial class HudFrame : VisualElement
    {
        /// <summary>
        /// ClassName is added to every frame in the constructor, but FillClass only to frames made
        /// by Fill, so stylesheets can tell the two apart.
        /// </summary>
        public const string ClassName = "hud-frame";
        public const string FillClass = "hud-frame-fill";

        /// <summary>
        /// Colours read through Read fall back to clear, and every layer they feed is skipped at
        /// zero alpha. Float properties fall back to the same defaults the fields start with.
        /// </summary>
        static readonly CustomStyleProperty<float> ChamferProperty = new CustomStyleProperty<float>("--frame-chamfer");
        static readonly CustomStyleProperty<int> CornersProperty = new CustomStyleProperty<int>("--frame-corners");
        static readonly CustomStyleProperty<Color> FromProperty = new CustomStyleProperty<Color>("--frame-from");
        static readonly CustomStyleProperty<Color> ToProperty = new CustomStyleProperty<Color>("--frame-to");
        static readonly CustomStyleProperty<float> AngleProperty = new CustomStyleProperty<float>("--frame-angle");
        static readonly CustomStyleProperty<Color> EdgeProperty = new CustomStyleProperty<Color>("--frame-edge");
        static readonly CustomStyleProperty<Color> EdgeToProperty = new CustomStyleProperty<Color>("--frame-edge-to");
        static readonly CustomStyleProperty<Color> HighlightProperty = new CustomStyleProperty<Color>("--frame-highlight");
        static readonly CustomStyleProperty<Color> BarProperty = new CustomStyleProperty<Color>("--frame-bar");
        static readonly CustomStyleProperty<float> BarWidthProperty = new CustomStyleProperty<float>("--frame-bar-width");
        static readonly CustomStyleProperty<Color> ShadowProperty = new CustomStyleProperty<Color>("--frame-shadow");
        static readonly CustomStyleProperty<float> ShadowSizeProperty = new CustomStyleProperty<float>("--frame-shadow-size");
        static readonly CustomStyleProperty<float> ShadowDropProperty = new CustomStyleProperty<float>("--frame-shadow-drop");
        static readonly CustomStyleProperty<Color> GlowProperty = new CustomStyleProperty<Color>("--frame-glow");
        static readonly CustomStyleProperty<float> GlowSizeProperty = new CustomStyleProperty<float>("--frame-glow-size");

        /// <summary>
        /// Bit flags for the corners mask that can be combined, so TopLeft | BottomRight = 5 cuts
        /// just those two corners.
        /// </summary>
        public const int TopLeft = 1;
        public const int TopRight = 2;
        public const int BottomRight = 4;
        public const int BottomLeft = 8;

        const float EdgeWidth = 1f;
        // 2 - √2: a 45° cut, inset by the one-pixel edge, loses this much of
        // its arm length.
        const float DiagonalInset = 0.586f;
        /// <summary>
        /// A halo gets one ring step per 15 degrees the outline turns at a vertex, clamped to
        /// between 1 and HaloMaxArc steps.
        /// </summary>
        const float HaloArcStep = 15f;
        const int HaloMaxArc = 8;
        const float LightGamma = 2.2f;

        // Ring positions across the halo's width, with the shadow's alpha and
        // the glow's shape at each of them.
        static readonly float[] HaloAt = { 0f, 0.07f, 0.15f, 0.25f, 0.37f, 0.52f, 0.72f, 1f };
        /// <summary>
        /// Both tables line up index for index with HaloAt and end at zero, so the outermost ring
        /// is fully transparent and the halo has no hard outer rim.
        /// </summary>
        static readonly float[] ShadowAlpha = { 0.6f, 0.47f, 0.36f, 0.26f, 0.17f, 0.09f, 0.03f, 0f };
        static readonly float[] GlowShape = { 0.5f, 0.417f, 0.326f, 0.227f, 0.134f, 0.059f, 0.015f, 0f };

        /// <summary>
        /// Without a --frame-corners value only the top-right corner is cut. Without
        /// --frame-chamfer the chamfer is 0 and no corner is cut at all.
        /// </summary>
        int corners = TopRight;
        float chamfer;
        Color from = Color.clear;
        Color to = Color.clear;
        float angle = 180f;
        bool hasFill;
        bool hasGradient;
        Color edge = Color.clear;
        Color edgeTo = Color.clear;
        bool hasEdgeGradient;
        Color highlight = Color.clear;
        Color bar = Color.clear;
        float barWidth = 6f;
        Color shadow = Color.clear;
        float shadowSize = 18f;
        float shadowDrop = 8f;
        Color glow = Color.clear;
        float glowSize = 12f;

        /// <summary>
        /// The gradients, key arrays and point buffers are refilled on each resolve or repaint
        /// rather than allocated.
        /// </summary>
        readonly Gradient fillGradient = new Gradient();
        readonly Gradient edgeGradient = new Gradient();
        readonly GradientColorKey[] colorKeys = new GradientColorKey[2];
        readonly GradientAlphaKey[] alphaKeys = new GradientAlphaKey[2];
        /// <summary>
        /// Eight is the most points Build can write, two per corner when all four corners are cut.
        /// </summary>
        readonly Vector2[] outline = new Vector2[8];
        readonly Vector2[] inset = new Vector2[8];

        /// <summary>
        /// Up to eight outline vertices with up to HaloMaxArc + 1 rings each, so 72 entries hold
        /// the largest halo.
        /// </summary>
        readonly Vector2[] haloBase = new Vector2[(HaloMaxArc + 1) * 8];
        readonly Vector2[] haloDir = new Vector2[(HaloMaxArc + 1) * 8];

        public HudFrame()
        {
            AddToClassList(ClassName);
            generateVisualContent += OnGenerate;
            RegisterCallback<CustomStyleResolvedEvent>(OnStyle);
        }

        // A frame that ignores picking and carries the fill class.
        public static HudFrame Fill()
        {
            var element = new HudFrame { pickingMode = PickingMode.Ignore };
            element.AddToClassList(FillClass);
            return element;
        }

        static Color Read(ICustomStyle style, CustomStyleProperty<Color> property)
        {
            return style.TryGetValue(property, out var value) ? value : Color.clear;
        }

        static float Read(ICustomStyle style, CustomStyleProperty<float> property, float fallback)
        {
            return style.TryGetValue(property, out var value) ? value : fallback;
        }

        void SetKeys(Gradient gradient, Color a, Color b)
        {
            // A two-stop gradient from a at 0 to b at 1, with the alpha keys taken from each
            // colour's own alpha.
            colorKeys[0] = new GradientColorKey(a, 0f);
            colorKeys[1] = new GradientColorKey(b, 1f);
            alphaKeys[0] = new GradientAlphaKey(a.a, 0f);
            alphaKeys[1] = new GradientAlphaKey(b.a, 1f);
            gradient.SetKeys(colorKeys, alphaKeys);
        }

        void OnStyle(CustomStyleResolvedEvent e)
        {
            var style = e.customStyle;
            chamfer = Read(style, ChamferProperty, 0f);
            if (!style.TryGetValue(CornersProperty, out corners))
            {
                corners = TopRight;
            }
            hasFill = style.TryGetValue(FromProperty, out from);
            // A gradient fill needs both stops. With only --frame-from the fill is a flat colour,
            // and with only --frame-to there is no fill at all.
            hasGradient = style.TryGetValue(ToProperty, out to) && hasFill;
            angle = Read(style, AngleProperty, 180f);
            edge = Read(style, EdgeProperty);
            // An edge gradient needs only its end stop. Its start comes from --frame-edge, or is
            // clear when that property is unset.
            hasEdgeGradient = style.TryGetValue(EdgeToProperty, out edgeTo);
            highlight = Read(style, HighlightProperty);
            bar = Read(style, BarProperty);
            barWidth = Read(style, BarWidthProperty, 6f);
            shadow = Read(style, ShadowProperty);
            shadowSize = Read(style, ShadowSizeProperty, 18f);
            shadowDrop = Read(style, ShadowDropProperty, 8f);
            glow = Read(style, GlowProperty);
            glowSize = Read(style, GlowSizeProperty, 12f);
            if (hasGradient)
            {
                SetKeys(fillGradient, from, to);
            }
            if (hasEdgeGradient)
            {
                SetKeys(edgeGradient, edge, edgeTo);
            }
            MarkDirtyRepaint();
        }

        // Appends a rectangle with the requested corners chamfered, walking
        // top-left, top-right, bottom-right, bottom-left.
        int Build(Vector2[] points, float x0, float y0, float x1, float y1, float c)
        {
            var n = 0;
            var any = c > 0f;

            if (c > 0f && (corners & TopLeft) != 0)
            {
                points[n++] = new Vector2(x0, y0 + c);
                points[n++] = new Vector2(x0 + c, y0);
            }
            else
            {
                points[n++] = new Vector2(x0, y0);
            }

            if (any && (corners & TopRight) != 0)
            {
                points[n++] = new Vector2(x1 - c, y0);
                points[n++] = new Vector2(x1, y0 + c);
            }
            else
            {
                points[n++] = new Vector2(x1, y0);
            }

            if (any && (corners & BottomRight) != 0)
            {
                points[n++] = new Vector2(x1, y1 - c);
                points[n++] = new Vector2(x1 - c, y1);
            }
            else
            {
                points[n++] = new Vector2(x1, y1);
            }

            if (any && (corners & BottomLeft) != 0)
            {
                points[n++] = new Vector2(x0 + c, y1);
                points[n++] = new Vector2(x0, y1 - c);
            }
            else
            {
                points[n++] = new Vector2(x0, y1);
            }

            // Returns 4 to 8 points. For example, a 100 by 40 rectangle with c = 10 and only
            // TopRight set gives (0,0), (90,0), (100,10), (100,40), (0,40) and returns 5.
            return n;
        }

        /// <summary>
        /// The offset moves every point, so the shadow can reuse the outline without rebuilding it.
        /// The path is closed but neither filled nor stroked; callers set the paint and do that
        /// themselves.
        /// </summary>
        static void Trace(Painter2D painter, Vector2[] points, int count, Vector2 offset)
        {
            painter.BeginPath();
            painter.MoveTo(points[0] + offset);
            for (var i = 1; i < count; i++)
            {
                painter.LineTo(points[i] + offset);
            }
            painter.ClosePath();
        }

        // Feathers outward from the outline over the HaloAt spans. At each
        // outline vertex the normal sweeps across the corner's arc, so the rim
        // follows the chamfers. Emitted as a mesh of rings, each fading from
        // the outline to the halo's full size.
        void Halo(MeshGenerationContext context, Vector2[] points, int count, float size, Color color, Vector2 offset, bool light)
        {
            var ringCount = 0;
            for (var v = 0; v < count; v++)
            {
                var before = points[(v + count - 1) % count];
                var at = points[v];
                var after = points[(v + 1) % count];
                // Build walks clockwise on screen, where y grows downward, so turning each edge
                // direction to (y, -x) gives its outward normal; the top edge, which runs along
                // +x, gets (0, -1).
                var d0 = (at - before).normalized;
                var d1 = (after - at).normalized;
                var n0 = new Vector2(d0.y, -d0.x);
                var n1 = new Vector2(d1.y, -d1.x);

                // The angle between the incoming and outgoing normals is how far the outline turns
                // here: 90 degrees at a square corner, 45 at each end of a 45-degree chamfer.
                var sweep = Vector2.SignedAngle(n0, n1);
                // For example, 90 degrees gives arc 6, so 7 rings fan out from the same vertex. A
                // plain rectangle has 28 rings, and a frame with all four corners cut has 8
                // vertices with 4 rings each, 32 in all.
                var arc = Mathf.Clamp(Mathf.CeilToInt(Mathf.Abs(sweep) / HaloArcStep), 1, HaloMaxArc);
                // The step runs from 0 to arc inclusive, so a vertex's last ring points along the
                // outgoing normal, parallel to the next vertex's first ring, and together they
                // form a straight band along the edge. The length check stops writing once the
                // buffers are full.
                for (var step = 0; step <= arc && ringCount < haloBase.Length; step++, ringCount++)
                {
                    var radians = sweep * step / arc * Mathf.Deg2Rad;
                    var cos = Mathf.Cos(radians);
                    var sin = Mathf.Sin(radians);
                    haloBase[ringCount] = at + offset;
                    // Rotates n0 by the step's share of the sweep.
                    haloDir[ringCount] = new Vector2(n0.x * cos - n0.y * sin, n0.x * sin + n0.y * cos);
                }
            }

            var ringStride = HaloAt.Length;
            // Each ring has one vertex per HaloAt entry, and each pair of neighbouring rings forms
            // seven quads of two triangles; 32 rings give 256 vertices and 1344 indices.
            var allocation = context.Allocate(ringCount * ringStride, ringCount * (ringStride - 1) * 6, null);

            for (var r = 0; r < ringCount; r++)
            {
                for (var i = 0; i < ringStride; i++)
                {
                    // Each vertex sits size * HaloAt[i] out along its ring's direction, so the
                    // last entry lands at the halo's full size.
                    var position = haloBase[r] + haloDir[r] * (size * HaloAt[i]);
                    // Light is raised to a gamma so it falls off fast from the
                    // rim instead of spreading as a wide band; the shadow fades
                    // along ShadowAlpha.
                    var falloff = light ? Mathf.Pow(color.a * GlowShape[i], LightGamma) : color.a * ShadowAlpha[i];
                    // The colour stays fixed along a ring and only its alpha changes. With alpha 1
                    // the glow's innermost vertex gets 0.5^2.2, about 0.22, while a shadow of
                    // alpha 0.5 starts at 0.3.
                    var shade = new Color(color.r, color.g, color.b, falloff);
                    allocation.SetNextVertex(new Vertex
                    {
                        position = new Vector3(position.x, position.y, Vertex.nearZ),
                        tint = shade
                    });
                }
            }

            for (var r = 0; r < ringCount; r++)
            {
                // Wrapping back to ring 0 closes the band all the way around the outline.
                var next = (r + 1) % ringCount;
                for (var i = 0; i < ringStride - 1; i++)
                {
                    // a and b are neighbouring vertices on this ring, and d and c the matching
                    // ones on the next; the quad is split into triangles a-b-c and c-d-a.
                    var a = (ushort)(r * ringStride + i);
                    var b = (ushort)(r * ringStride + i + 1);
                    var c = (ushort)(next * ringStride + i + 1);
                    var d = (ushort)(next * ringStride + i);
                    allocation.SetNextIndex(a);
                    allocation.SetNextIndex(b);
                    allocation.SetNextIndex(c);
                    allocation.SetNextIndex(c);
                    allocation.SetNextIndex(d);
                    allocation.SetNextIndex(a);
                }
            }
        }

        void OnGenerate(MeshGenerationContext context)
        {
            var w = layout.width;
            var h = layout.height;
            // Nothing is drawn until layout has given the element a size.
            if (w <= 0f || h <= 0f)
            {
                return;
            }
            // The chamfer is capped at half the shorter side so that two cuts on the same side
            // cannot cross; a 100 by 20 frame with a 30 chamfer is cut by 10.
            var c = Mathf.Min(chamfer, Mathf.Min(w, h) / 2f);

            // The shadow and the glow are drawn first, so the panel's edge and
            // fill lie on top of them.
            var count = Build(outline, 0f, 0f, w, h, c);
            var painter = context.painter2D;

            if (shadow.a > 0f && shadowSize > 0f)
            {
                var drop = new Vector2(0f, shadowDrop);
                // A dropped shadow also fills the offset outline itself; an
                // undropped one stays a rim.
                if (shadowDrop != 0f)
                {
                    painter.fillColor = shadow;
                    Trace(painter, outline, count, drop);
                    painter.Fill();
                }
                // The halo is moved by the same drop, so it feathers out from the dropped outline
                // rather than from the panel.
                Halo(context, outline, count, shadowSize, shadow, drop, false);
            }

            if (glow.a > 0f && glowSize > 0f)
            {
                Halo(context, outline, count, glowSize, glow, Vector2.zero, true);
            }

            // An edge is drawn when a gradient has more than one stop to show,
            // even when the first stop is transparent.
            var drawEdge = edge.a > 0f || (hasEdgeGradient && edgeTo.a > 0f);
            // The chamfer for outlines inset by the one-pixel edge: c = 10 gives 9.414, and a
            // chamfer under 0.586 gives no cut at all.
            var inner = Mathf.Max(0f, c - DiagonalInset);
            if (hasFill)
            {
                var inset0 = 0f;
                // The edge is painted as the whole outline, and the fill then covers all of it
                // except a one-pixel border. With no edge, inset0 stays 0 and the fill uses the
                // outline's own size and chamfer.
                if (drawEdge)
                {
                    if (hasEdgeGradient)
                    {
                        // The edge gradient always runs horizontally across the frame's width,
                        // whatever the fill angle.
                        painter.fillGradient = FillGradient.MakeLinearGradient(
                            edgeGradient, new Vector2(0f, 0f), new Vector2(w, 0f), AddressMode.Clamp);
                    }
                    else
                    {
                        painter.fillColor = edge;
                    }
                    Trace(painter, outline, count, Vector2.zero);
                    painter.Fill();
                    inset0 = EdgeWidth;
                }

                var innerCount = Build(inset, inset0, inset0, w - inset0, h - inset0, inset0 > 0f ? inner : c);
                if (hasGradient)
                {
                    var radians = angle * Mathf.Deg2Rad;
                    // The same CSS-style direction HudGradient uses: 180 gives (0, 1), a line from
                    // top centre to bottom centre, and 90 gives (1, 0), running left to right.
                    var direction = new Vector2(Mathf.Sin(radians), -Mathf.Cos(radians));
                    // reach is half the box's extent along the direction, so the gradient line
                    // spans the box exactly from its first corner to its last.
                    var reach = (Mathf.Abs(w * direction.x) + Mathf.Abs(h * direction.y)) / 2f;
                    var centre = new Vector2(w / 2f, h / 2f);
                    painter.fillGradient = FillGradient.MakeLinearGradient(
                        fillGradient, centre - direction * reach, centre + direction * reach, AddressMode.Clamp);
                }
                else
                {
                    painter.fillColor = from;
                }
                Trace(painter, inset, innerCount, Vector2.zero);
                painter.Fill();
            }
            else if (drawEdge)
            {
                if (hasEdgeGradient)
                {
                    // A gradient edge is the ring between the outline and its one-pixel inset,
                    // running left to right like the edge under a fill.
                    painter.fillGradient = FillGradient.MakeLinearGradient(
                        edgeGradient, new Vector2(0f, 0f), new Vector2(w, 0f), AddressMode.Clamp);
                    var ringCount = Build(inset, EdgeWidth, EdgeWidth, w - EdgeWidth, h - EdgeWidth, inner);
                    // Outline and inset form one path of two closed loops.
                    Trace(painter, outline, count, Vector2.zero);
                    painter.MoveTo(inset[0]);
                    for (var i = 1; i < ringCount; i++)
                    {
                        painter.LineTo(inset[i]);
                    }
                    painter.ClosePath();
                    // Odd-even filling paints only what lies inside exactly one loop, which is the
                    // one-pixel ring.
                    painter.Fill(FillRule.OddEven);
                }
                else
                {
                    // A one-pixel stroke is centred on its path, so the path is inset by half a
                    // pixel to keep the whole line inside the box. Mitred joins keep the chamfer
                    // corners sharp.
                    var innerCount = Build(inset, 0.5f, 0.5f, w - 0.5f, h - 0.5f, c);
                    painter.strokeColor = edge;
                    painter.lineWidth = EdgeWidth;
                    painter.lineJoin = LineJoin.Miter;
                    Trace(painter, inset, innerCount, Vector2.zero);
                    painter.Stroke();
                }
            }

            if (bar.a > 0f && barWidth > 0f)
            {
                // The bar sits one pixel in from the left, inside the edge, and spans x = 1 to 1 +
                // barWidth.
                var left = 1f;
                var right = 1f + barWidth;
                // The bar follows the inner chamfer: its outer side drops by the
                // whole cut, its inner side only by what the cut reaches past
                // the bar's width.
                var topLeft = 1f;
                var topRight = 1f;
                var bottomLeft = h - 1f;
                var bottomRight = h - 1f;
                if (inner > 0f && (corners & TopLeft) != 0)
                {
                    // With inner 9.414 and barWidth 6, the top-left point moves to y 10.414 and
                    // the top-right to 4.414, both on the chamfer's diagonal, so the bar's top
                    // follows the cut.
                    topLeft += inner;
                    topRight += Mathf.Max(0f, inner - barWidth);
                }
                if (inner > 0f && (corners & BottomLeft) != 0)
                {
                    bottomLeft -= inner;
                    bottomRight -= Mathf.Max(0f, inner - barWidth);
                }
                painter.fillColor = bar;
                painter.BeginPath();
                painter.MoveTo(new Vector2(left, topLeft));
                painter.LineTo(new Vector2(right, topRight));
                painter.LineTo(new Vector2(right, bottomRight));
                painter.LineTo(new Vector2(left, bottomLeft));
                painter.ClosePath();
                painter.Fill();
            }

            // Under the top edge, between the chamfers: a straight highlight
            // and a cut one would fight each other across the corner.
            if (highlight.a > 0f)
            {
                // from1 and to1 stop one pixel short of any cut corner; w = 100 and c = 10 with
                // only TopRight cut gives a line from 1 to 89.
                var from1 = c > 0f && (corners & TopLeft) != 0 ? c + 1f : 1f;
                var to1 = c > 0f && (corners & TopRight) != 0 ? w - c - 1f : w - 1f;
                // A frame too narrow between its cuts gets no highlight.
                if (to1 > from1)
                {
                    painter.strokeColor = highlight;
                    painter.lineWidth = 1f;
                    painter.BeginPath();
                    // A one-pixel line at y = 1.5 covers the pixel row from 1 to 2, just under the
                    // top edge.
                    painter.MoveTo(new Vector2(from1, 1.5f));
                    painter.LineTo(new Vector2(to1, 1.5f));
                    painter.Stroke();
                }
            }
        }
    }
}
