/*
 * Builds the meshes the overlay pass draws. Fixed shapes are properties that build their mesh on
 * first read and keep it in a static field, so later reads return the same instance. The methods
 * that take a radius, size or segment count build a new mesh on every call. Ground shapes lie in
 * the XZ plane with +Y up. Marker glyphs lie in the XY plane within a unit square centred on the
 * origin. Glyphs with an outline add their dark, larger copy to the builder first and the coloured
 * shape after it.
 */
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Lazily built meshes for the overlay pass: rings, discs, markers
    /// and glyphs. Colours are converted with OverlayDraw.Hex.
    /// </summary>
    public static class OverlayMeshes
    {
        public static Mesh Quad
        {
            get
            {
                // Built once and then reused; the corners at ±0.5 make a 1×1 square centred on the
                // origin, with UVs running from (0,0) at bottom-left to (1,1) at top-right.
                if (_quad != null) return _quad;
                var b = new MeshBuilder();
                int i = b.V(new Vector3(-0.5f, -0.5f, 0f), Color.white, new Vector2(0f, 0f));
                b.V(new Vector3(0.5f, -0.5f, 0f), Color.white, new Vector2(1f, 0f));
                b.V(new Vector3(0.5f, 0.5f, 0f), Color.white, new Vector2(1f, 1f));
                b.V(new Vector3(-0.5f, 0.5f, 0f), Color.white, new Vector2(0f, 1f));
                // The two index triples split the square along its bottom-left to top-right
                // diagonal, both listed in the same turning order so the halves face the same way.
                b.T(i, i + 2, i + 1);
                b.T(i, i + 3, i + 2);
                _quad = b.Build("OverlayQuad");
                return _quad;
            }
        }

        /// XZ ring around +Y, centred, radius in world units.
        public static Mesh FlatRing(string name, float inner, float outer, int segments, float phase = 0f)
        {
            var b = new MeshBuilder();
            // The loop includes k == segments, so the last inner/outer pair repeats the first
            // angle one full turn later and the band closes without index wrap-around; segments =
            // 4 gives 10 points and 8 triangles, and phase rotates the start angle in radians.
            for (int k = 0; k <= segments; k++)
            {
                float a = phase + k * Mathf.PI * 2f / segments;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                b.V(new Vector3(cos * inner, 0f, sin * inner), Color.white, Vector2.zero);
                b.V(new Vector3(cos * outer, 0f, sin * outer), Color.white, Vector2.zero);
            }
            for (int k = 0; k < segments; k++)
            {
                // Pair k sits at 2k (inner) and 2k + 1 (outer), so each segment's two triangles
                // join pair k to pair k + 1.
                int i = k * 2;
                b.T(i, i + 1, i + 3);
                b.T(i, i + 3, i + 2);
            }
            return b.Build(name);
        }

        /// Camera-facing ring in the XY plane (billboarded by the pass).
        public static Mesh BillboardRing(string name, float inner, float outer, int segments)
        {
            var b = new MeshBuilder();
            // Same layout as FlatRing but in the XY plane and with no phase, so the first pair
            // lies on +X.
            for (int k = 0; k <= segments; k++)
            {
                float a = k * Mathf.PI * 2f / segments;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                b.V(new Vector3(cos * inner, sin * inner, 0f), Color.white, Vector2.zero);
                b.V(new Vector3(cos * outer, sin * outer, 0f), Color.white, Vector2.zero);
            }
            for (int k = 0; k < segments; k++)
            {
                int i = k * 2;
                b.T(i, i + 1, i + 3);
                b.T(i, i + 3, i + 2);
            }
            return b.Build(name);
        }

        /// XZ disc around the origin.
        public static Mesh FlatDisc(string name, float radius, int segments)
        {
            var b = new MeshBuilder();
            // The centre is added first and its index c anchors every triangle; the segments + 1
            // rim points follow, and the last one repeats the first so the fan closes.
            int c = b.V(Vector3.zero, Color.white, Vector2.zero);
            for (int k = 0; k <= segments; k++)
            {
                float a = k * Mathf.PI * 2f / segments;
                b.V(new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius), Color.white, Vector2.zero);
            }
            // Triangle k uses rim points c + 1 + k and c + 2 + k, so segments = 6 gives a hexagon
            // of six wedges.
            for (int k = 0; k < segments; k++) b.T(c, c + 1 + k, c + 2 + k);
            return b.Build(name);
        }

        /// The move-order destination arrowhead, mirrored into Unity XZ
        /// (render +y is world -Z).
        static readonly float[] KitArrowXz =
        {
             0.2f, 0.075f, 0.025f, 0.075f,
             0.2f, -0.075f, 0.025f, -0.075f,
             -0.05f, 0.15f, 0.025f, 0.15f,
             0.025f, -0.15f, -0.05f, -0.15f,
             -0.2f, 0f, -0.4f, 0.4f,
             0.4f, 0.4f, -0.5f, 0.5f,
             -0.4f, -0.4f, 0.5f, 0.5f,
             -0.5f, -0.5f, 0.5f, -0.5f,
             0.4f, -0.4f,
        };
        /// <summary>
        /// Seventeen points (34 floats) and fifteen index triples; every index is below 17, so each
        /// one addresses a point in the order that Arrow adds them.
        /// </summary>
        static readonly int[] KitArrowIndices =
        {
             2, 1, 0,  1, 2, 3,  4, 1, 3,  1, 4, 5,
             4, 3, 6,  4, 6, 7,  4, 7, 8,  11, 10, 9,
            11, 9, 12, 13, 10, 11, 12, 14, 11,  10, 13, 15,
            16, 14, 12, 15, 16, 10, 16, 15, 14,
        };

        public static Mesh Arrow
        {
            get
            {
                if (_arrow != null) return _arrow;
                var b = new MeshBuilder();
                Color body = OverlayDraw.Hex(0xE4A35E);
                // Each stored pair (a, b) becomes (b, 0, -a): the second value goes to X and the
                // first, negated, to Z, so the pair (0.2, 0.075) lands at (0.075, 0, -0.2).
                for (int k = 0; k < KitArrowXz.Length; k += 2)
                    b.V(new Vector3(KitArrowXz[k + 1], 0f, -KitArrowXz[k]), body, Vector2.zero);
                for (int k = 0; k < KitArrowIndices.Length; k += 3)
                    b.T(KitArrowIndices[k], KitArrowIndices[k + 1], KitArrowIndices[k + 2]);
                _arrow = b.Build("OverlayArrow");
                return _arrow;
            }
        }

        /// The construction lightning bolt: a dark copy grown 1.14x about
        /// the centre under a yellow one, laid out in a 64-pixel frame
        /// (pixel y runs down).
        public static Mesh Bolt
        {
            get
            {
                if (_bolt != null) return _bolt;
                var b = new MeshBuilder();
                // src is the frame width and (tox, toy) its centre, so growth by g scales about
                // the middle of the frame.
                const float src = 64f, tox = 32f, toy = 32f;
                Color[] layers = { OverlayDraw.Hex(0x151719) /* dark outline */, OverlayDraw.Hex(0xFFC928) /* yellow */ };
                float[] grows = { 1.14f, 1f };
                // The dark layer goes in first at 1.14 scale and the yellow after it at 1.0, so
                // the yellow bolt sits on a border about 7% larger.
                for (int layer = 0; layer < 2; layer++)
                {
                    Color c = layers[layer];
                    float g = grows[layer];
                    // P grows a pixel point about (32, 32), divides by 64 and flips y so that
                    // pixel y running down becomes +Y up; pixel (37, 4) maps to about (0.078,
                    // 0.4375) at g = 1, and at g = 1.14 it grows to (37.7, 0.08), which maps to
                    // about (0.089, 0.499).
                    Vector3 P(float x, float y)
                    {
                        float qx = (x - tox) * g + tox;
                        float qy = (y - toy) * g + toy;
                        return new Vector3(qx / src - 0.5f, 0.5f - qy / src, 0f);
                    }
                    // Each layer is two four-point pieces that share the points (28, 35) and (36,
                    // 27), joining into one bolt.
                    b.Fan(c, P(37f, 4f), P(14f, 35f), P(28f, 35f), P(36f, 27f));
                    b.Fan(c, P(28f, 35f), P(22f, 60f), P(51f, 27f), P(36f, 27f));
                }
                _bolt = b.Build("OverlayBolt");
                return _bolt;
            }
        }

        /// The unplugged power marker: a plug made of pixel rects, each
        /// drawn over a dark copy grown by 3 pixels, in a 64-pixel frame.
        public static Mesh Unplugged
        {
            get
            {
                if (_unplugged != null) return _unplugged;
                var b = new MeshBuilder();
                Color dark = OverlayDraw.Hex(0x151719);
                Color cream = OverlayDraw.Hex(0xFF9A33);
                // 4-tuple rects {x0,y0,x1,y1} in the 64x64 pixel frame.
                float[] rects =
                {
                    4f, 29f, 13f, 35f,  13f, 18f, 27f, 46f,  27f, 23f, 35f, 28f,
                    27f, 36f, 35f, 41f,  40f, 18f, 52f, 46f,  52f, 29f, 60f, 35f,
                };
                // Every rect's dark copy is widened by 3 pixels on all sides, and all of them are
                // added before any cream rect, so neighbouring outlines merge underneath instead
                // of covering cream already placed.
                for (int k = 0; k < rects.Length; k += 4)
                    PixelRect(b, dark, rects[k] - 3f, rects[k + 1] - 3f, rects[k + 2] + 3f, rects[k + 3] + 3f);
                for (int k = 0; k < rects.Length; k += 4)
                    PixelRect(b, cream, rects[k], rects[k + 1], rects[k + 2], rects[k + 3]);
                // These two dark rects come last and sit inside the cream rect spanning x 40–52
                // and y 18–46, cutting two dark slots into it.
                PixelRect(b, dark, 40f, 23f, 44f, 28f);
                PixelRect(b, dark, 40f, 36f, 44f, 41f);
                _unplugged = b.Build("OverlayUnplugged");
                return _unplugged;
            }
        }

        static void PixelRect(MeshBuilder b, Color c, float x0, float y0, float x1, float y1)
        {
            // Same pixel-to-unit mapping as the bolt's P without growth: pixel (0, 0) maps to
            // (-0.5, 0.5) and (64, 64) maps to (0.5, -0.5).
            Vector3 P(float x, float y) { return new Vector3(x / 64f - 0.5f, 0.5f - y / 64f, 0f); }
            b.Fan(c, P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1));
        }

        /// <summary>
        /// The allow/deny diamond: a dark outline ring, a faint fill and
        /// a bright inner ring.
        /// </summary>
        public static Mesh Diamond
        {
            get
            {
                if (_diamond != null) return _diamond;
                var b = new MeshBuilder();
                // Both rings are centred on 0.40625, the fill's corner distance: the dark band
                // spans 0.37125–0.44125 (0.07 wide) and the bright one spans 0.38925–0.42325
                // (0.034 wide), so the bright line runs along the middle of the dark one and along
                // the fill's edge.
                AddDiamondRing(b, 0.44125f, 0.37125f, new Color(0.05f, 0.06f, 0.07f, 0.55f));
                b.Fan(new Color(1f, 1f, 1f, 0.22f), new Vector3(0f, 0.40625f, 0f), new Vector3(0.40625f, 0f, 0f),
                    new Vector3(0f, -0.40625f, 0f), new Vector3(-0.40625f, 0f, 0f));
                AddDiamondRing(b, 0.42325f, 0.38925f, new Color(1f, 1f, 1f, 0.95f));
                _diamond = b.Build("OverlayDiamond");
                return _diamond;
            }
        }

        static void AddDiamondRing(MeshBuilder b, float outer, float inner, Color c)
        {
            // Corners lie on the axes at 0, 90, 180 and 270 degrees, which gives a diamond rather
            // than an upright square; each step adds one band quad between consecutive corners,
            // with the outer pair followed by the inner pair reversed.
            for (int k = 0; k < 4; k++)
            {
                float a0 = k * Mathf.PI * 0.5f;
                float a1 = (k + 1) * Mathf.PI * 0.5f;
                Vector3 o0 = new Vector3(Mathf.Cos(a0) * outer, Mathf.Sin(a0) * outer, 0f);
                Vector3 o1 = new Vector3(Mathf.Cos(a1) * outer, Mathf.Sin(a1) * outer, 0f);
                Vector3 i0 = new Vector3(Mathf.Cos(a0) * inner, Mathf.Sin(a0) * inner, 0f);
                Vector3 i1 = new Vector3(Mathf.Cos(a1) * inner, Mathf.Sin(a1) * inner, 0f);
                b.Fan(c, o0, o1, i1, i0);
            }
        }

        /// <summary>
        /// The need-marker plate: a bright octagonal rim around a dark
        /// translucent octagon, with a bright bar near the bottom.
        /// </summary>
        public static Mesh Plate
        {
            get
            {
                // Ring builds an octagon from a square of half-size r with each corner cut back by
                // t along both edges; grow adds fully to r and at 0.4 times to t, so Ring(0.023)
                // gives r = 0.4605 and t ≈ 0.1967.
                Vector3[] Ring(float grow)
                {
                    float r = 0.4375f + grow;
                    float t = 0.1875f + grow * 0.4f;
                    return new[]
                    {
                        new Vector3(-r + t, r, 0f), new Vector3(r - t, r, 0f),
                        new Vector3(r, r - t, 0f), new Vector3(r, -r + t, 0f),
                        new Vector3(r - t, -r, 0f), new Vector3(-r + t, -r, 0f),
                        new Vector3(-r, -r + t, 0f), new Vector3(-r, r - t, 0f),
                    };
                }
                if (_plate != null) return _plate;
                var b = new MeshBuilder();
                Vector3[] rim = Ring(0.023f);
                Vector3[] face = Ring(0f);
                Color cap = new Color(1f, 1f, 1f, 0.95f);
                // Each rim quad joins point k to point k + 1 on the grown and plain octagons; the
                // modulo closes the last quad from point 7 back to point 0.
                for (int k = 0; k < 8; k++)
                {
                    int j = (k + 1) % 8;
                    b.Fan(cap, rim[k], rim[j], face[j], face[k]);
                }
                // The whole face octagon is passed as one point array for the dark translucent
                // fill.
                b.Fan(new Color(0.043f, 0.067f, 0.078f, 0.72f), face);

                // The bar spans y -0.40625 to -0.328125 and x ±0.25, which keeps it inside the
                // face, whose bottom edge is at -0.4375.
                float by0 = -0.40625f, by1 = by0 + 0.078125f, bx0 = -0.25f, bx1 = 0.25f;
                b.Fan(cap, new Vector3(bx0, by0, 0f), new Vector3(bx0, by1, 0f),
                    new Vector3(bx1, by1, 0f), new Vector3(bx1, by0, 0f));
                _plate = b.Build("OverlayNeedPlate");
                return _plate;
            }
        }

        /// <summary>
        /// Arrival spike: a downward triangle fading from 0.85 alpha along
        /// its top edge to 0.05 at the tip.
        /// </summary>
        public static Mesh Spike
        {
            get
            {
                if (_spike != null) return _spike;
                var b = new MeshBuilder();
                // The two top corners at y 0.5 share one alpha and the tip at (0, -0.5) has its
                // own, so the fade runs along the triangle's height.
                int first = b.V(new Vector3(-0.47f, 0.5f, 0f), new Color(1f, 1f, 1f, .85f), Vector2.zero);
                b.V(new Vector3(0.47f, 0.5f, 0f), new Color(1f, 1f, 1f, .85f), Vector2.zero);
                b.V(new Vector3(0f, -0.5f, 0f), new Color(1f, 1f, 1f, .05f), Vector2.zero);
                b.T(first, first + 1, first + 2);
                _spike = b.Build("OverlaySpike");
                return _spike;
            }
        }

        public static Mesh Pole
        {
            get
            {
                if (_pole != null) return _pole;
                var b = new MeshBuilder();
                // Six side quads make an open hexagonal tube of radius 0.025 from y 0 to 0.9, with
                // no end caps.
                const int sides = 6;
                for (int i = 0; i < sides; i++)
                {
                    float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                    var o0 = new Vector3(Mathf.Cos(a0) * .025f, 0f, Mathf.Sin(a0) * .025f);
                    var o1 = new Vector3(Mathf.Cos(a1) * .025f, 0f, Mathf.Sin(a1) * .025f);
                    b.Fan(Color.white, o0, o1, o1 + Vector3.up * .9f, o0 + Vector3.up * .9f);
                }
                _pole = b.Build("OverlayFlagPole");
                return _pole;
            }
        }

        public static Mesh Pennant
        {
            get
            {
                if (_pennant != null) return _pennant;
                // The triangle is built in the XY plane and then turned 45 degrees about Y; its
                // inner edge lies 0.025 from the axis and spans y 0.66–0.9, matching the pole's
                // radius and top.
                var r = Quaternion.Euler(0f, 45f, 0f);
                var b = new MeshBuilder();
                b.Fan(Color.white, r * new Vector3(-.025f, .9f, 0f), r * new Vector3(-.405f, .78f, 0f),
                    r * new Vector3(-.025f, .66f, 0f));
                _pennant = b.Build("OverlayPennant");
                return _pennant;
            }
        }

        /// XZ octagonal band of outer radius r and width w, its first
        /// vertex 22.5 degrees off +X.
        public static Mesh Octagon(string name, float r, float w)
        {
            const int n = 8;
            var b = new MeshBuilder();
            for (int i = 0; i < n; i++)
            {
                // Adding π / n (22.5 degrees) moves the corners off the axes, so the flat edges
                // face ±X and ±Z; w is the band width measured inward from r.
                float a0 = i / (float)n * Mathf.PI * 2f + Mathf.PI / n;
                float a1 = (i + 1) / (float)n * Mathf.PI * 2f + Mathf.PI / n;
                Vector3 O(float rr, float a) { return new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr); }
                b.Fan(Color.white, O(r, a0), O(r, a1), O(r - w, a1), O(r - w, a0));
            }
            return b.Build(name);
        }

        /// <summary>
        /// Four ticks starting just outside a ring of the given radius and
        /// pointing outward at 0/90/180/270 degrees.
        /// </summary>
        public static Mesh PingTicks(float ringRadius, float length, float width)
        {
            var b = new MeshBuilder();
            for (int d = 0; d < 4; d++)
            {
                // Each tick is built pointing along +Z and turned by d × 90 degrees about Y
                // through V.
                float t = d * Mathf.PI / 2f, st = Mathf.Sin(t), ct = Mathf.Cos(t);
                Vector3 V(float cx, float cz) { return new Vector3(cx * ct - cz * st, 0f, cx * st + cz * ct); }
                // Each tick starts 0.05 beyond ringRadius and is centred across its width, so
                // ringRadius 1 with length 0.3 gives a tick from 1.05 to 1.35.
                float a = ringRadius + 0.05f, ib = a + length, half = width / 2f;
                b.Fan(Color.white, V(-half, a), V(half, a), V(half, ib), V(-half, ib));
            }
            return b.Build("OverlayPingTicks");
        }
        /// XZ footprint border, centred at the origin: four edge bands of
        /// 0.09 world unit inside a 1 wu square.
        public static Mesh SquareRing
        {
            get
            {
                if (_squareRing != null) return _squareRing;
                // o is the half-size of the 1×1 square and i is the band width.
                const float o = 0.5f, i = 0.09f;
                var b = new MeshBuilder();
                // top band (-Z in render = +y), bottom, left, right
                b.Fan(Color.white, new Vector3(-o, 0f, -o), new Vector3(o, 0f, -o), new Vector3(o, 0f, -o + i), new Vector3(-o, 0f, -o + i));
                b.Fan(Color.white, new Vector3(-o, 0f, o - i), new Vector3(o, 0f, o - i), new Vector3(o, 0f, o), new Vector3(-o, 0f, o));
                // The left and right bands run only between the inner edges of the top and bottom
                // bands, so each corner square is covered once.
                b.Fan(Color.white, new Vector3(-o, 0f, -o + i), new Vector3(-o + i, 0f, -o + i), new Vector3(-o + i, 0f, o - i), new Vector3(-o, 0f, o - i));
                b.Fan(Color.white, new Vector3(o - i, 0f, -o + i), new Vector3(o, 0f, -o + i), new Vector3(o, 0f, o - i), new Vector3(o - i, 0f, o - i));
                _squareRing = b.Build("OverlaySquareRing");
                return _squareRing;
            }
        }

        /// <summary>
        /// Hover-candidate box: the six faces of a 1.02-wide, 1.4-tall box
        /// standing on the origin.
        /// </summary>
        public static Mesh HighlightBox
        {
            get
            {
                Vector3 P(float x, float y, float z) { return new Vector3(x, y, z); }
                if (_box != null) return _box;
                var b = new MeshBuilder();
                // hs is half of the 1.02 width; the faces follow in the order top, bottom, -Z, +Z,
                // -X, +X.
                const float hs = 0.51f, hh = 1.4f;
                b.Fan(Color.white, P(-hs, hh, -hs), P(hs, hh, -hs), P(hs, hh, hs), P(-hs, hh, hs));
                b.Fan(Color.white, P(-hs, 0f, -hs), P(-hs, 0f, hs), P(hs, 0f, hs), P(hs, 0f, -hs));
                b.Fan(Color.white, P(-hs, 0f, -hs), P(hs, 0f, -hs), P(hs, hh, -hs), P(-hs, hh, -hs));
                b.Fan(Color.white, P(-hs, 0f, hs), P(-hs, hh, hs), P(hs, hh, hs), P(hs, 0f, hs));
                b.Fan(Color.white, P(-hs, 0f, -hs), P(-hs, hh, -hs), P(-hs, hh, hs), P(-hs, 0f, hs));
                b.Fan(Color.white, P(hs, 0f, -hs), P(hs, 0f, hs), P(hs, hh, hs), P(hs, hh, -hs));
                _box = b.Build("OverlayHighlightBox");
                return _box;
            }
        }

        /// Open cone band from radius r0 at y=0 to r1 at y=h.
        public static Mesh Cone(string name, float r0, float r1, float h, int segments)
        {
            var b = new MeshBuilder();
            // Each segment adds one quad from the ring of radius r0 at y 0 to the ring of radius
            // r1 at height h; r1 = 0 narrows the top to a point, and no caps are added.
            for (int k = 0; k < segments; k++)
            {
                float a0 = k * Mathf.PI * 2f / segments;
                float a1 = (k + 1) * Mathf.PI * 2f / segments;
                var p0 = new Vector3(Mathf.Cos(a0), 0f, Mathf.Sin(a0));
                var p1 = new Vector3(Mathf.Cos(a1), 0f, Mathf.Sin(a1));
                // p0 and p1 are unit directions, so scaling them by r0 or r1 gives the ring points
                // directly.
                b.Fan(Color.white, p0 * r0, p1 * r0, p1 * r1 + Vector3.up * h, p0 * r1 + Vector3.up * h);
            }
            return b.Build(name);
        }

        /// <summary>
        /// Meshes cached by the properties above; each stays null until its property is first read.
        /// </summary>
        static Mesh _quad, _arrow, _bolt, _unplugged, _diamond, _plate, _spike, _pole,
            _pennant, _squareRing, _box;
    }
}
