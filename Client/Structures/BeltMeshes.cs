using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The belt's body mesh: the dark steel deck, the rails on both sides, accent caps
    /// marking the open ends, and a separate band surface in its own submesh.
    ///
    /// The band is the readable part of "which way does it flow": its vertices carry a
    /// second UV channel sweeping along the belt, and the first UV channel acts as a mask
    /// (`.x` = animate, `.y` = 1 on every surface).
    ///
    /// An end that closes against a wall gets a rail across the full belt width.
    /// </summary>
    public static class BeltMeshes
    {
        // The deck is 0.6 wide, with two 0.09 rails on either side of the band.
        public const float BeltWidth = 0.6f;
        public const float RailWidth = 0.09f;

        // ONE band width on every path, straight and corner alike.
        public const float BandWidth = 0.42000002f;
        public const float DeckTop = 0.085f;
        public const float RailTop = 0.125f;
        public const float BandLift = 0.001f; // proud of the deck
        /// <summary>
        /// This is DeckTop + BandLift, so the band never lies in the deck's top plane.
        /// </summary>
        public const float BandTop = 0.086f;
        private const float CapHeight = 0.022f;
        private const float CapLength = 0.09f;

        private static readonly Color Seam = Hex(0x000000);
        private static readonly Color Plate = Hex(0xFFFFFF);
        private static readonly Color Body = Hex(0x4E5764);
        private static readonly Color Accent = Hex(0xE78000);

        private static Color Hex(int rgb)
        {
            // Hex values are sRGB, and .linear converts them before they are stored as vertex
            // colours.
            Color c = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f,
                ((rgb & 255) / 255f));
            return c.linear;
        }

        public static Mesh Build(BeltMeshShape shape)
        {
            Builder b = new Builder();

            switch (shape)
            {
                case BeltMeshShape.Corner:      BuildCorner(b, 1); break;
                case BeltMeshShape.CornerReverse: BuildCorner(b, -1); break;
                // Any shape other than the two corners builds the straight tile.
                default:                        BuildStraight(b); break;
            }

            Mesh mesh = b.ToMesh();
            mesh.name = "Belt." + shape;
            return mesh;
        }

        /// <summary>The 1×1 straight tile along X: one arm with a marker cap at each end
        /// and a band running its full length.</summary>
        private static void BuildStraight(Builder b)
        {
            AddArm(b, -0.5f, 0f, 0.5f, 0f);
            AddBoundaryCap(b, -1, 0);
            AddBoundaryCap(b, 1, 0);

            const float bh = BandWidth / 2f;
            b.Band(new Vector2(-0.5f, -bh), new Vector2(0f, 0f),
                new Vector2(0.5f, -bh), new Vector2(1f, 0f),
                new Vector2(0.5f, bh), new Vector2(1f, 1f),
                new Vector2(-0.5f, bh), new Vector2(0f, 1f));
        }

        /// <summary>A 90° tile: a centre square, two arms towards the -X and the `turn` side,
        /// closing walls on the two other sides, and the band in two pieces that meet
        /// across the centre square.</summary>
        private static void BuildCorner(Builder b, int turn)
        {
            const float bh = BandWidth / 2f;
            float t = turn;

            // This is the deck under the centre square. The arms below stop at its edges (±0.21).
            b.Box(BandWidth, DeckTop, BandWidth, 0f, DeckTop / 2f, 0f, Seam, 0f);
            AddArm(b, -0.5f, 0f, -bh, 0f);
            // turn = ±1 picks whether the second arm leaves by +Z or -Z.
            AddArm(b, 0f, t * bh, 0f, t * 0.5f);
            AddClosingWall(b, 1, 0);
            AddClosingWall(b, 0, -turn);
            AddBoundaryCap(b, -1, 0);
            AddBoundaryCap(b, 0, turn);

            // The first piece ends on the diagonal of the centre square, and its flow U follows
            // distance along each edge. The outer edge runs x -0.5 to 0.21 with U 0 to 0.71. The
            // inner edge runs x -0.5 to -0.21 with U 0 to 0.29.
            b.Band(new Vector2(-0.5f, -t * bh), new Vector2(0f, 0f),
                new Vector2(bh, -t * bh), new Vector2(0.5f + bh, 0f),
                new Vector2(-bh, t * bh), new Vector2(0.5f - bh, 1f),
                new Vector2(-0.5f, t * bh), new Vector2(0f, 1f));
            b.Band(new Vector2(-bh, t * bh), new Vector2(0.5f + bh, 0f),
                new Vector2(bh, -t * bh), new Vector2(0.5f - bh, 1f),
                new Vector2(bh, t * 0.5f), new Vector2(1f, 1f),
                new Vector2(-bh, t * 0.5f), new Vector2(1f, 0f));
        }

        /// <summary>One straight stretch of deck from (ax, az) to (bx, bz), with a rail on
        /// each side.</summary>
        private static void AddArm(Builder b, float ax, float az, float bx, float bz)
        {
            float dx = bx - ax, dz = bz - az;
            // The floor keeps a zero-length arm from producing a degenerate box.
            float len = Mathf.Max(Mathf.Sqrt(dx * dx + dz * dz), 1E-4f);
            // A tie, as for a zero-length arm, counts as running along Z.
            bool alongX = Mathf.Abs(dx) > Mathf.Abs(dz);
            float mx = (ax + bx) / 2f, mz = (az + bz) / 2f;

            // The steel deck under the band.
            b.Box(alongX ? len : BandWidth, DeckTop, alongX ? BandWidth : len, mx, DeckTop / 2f, mz, Seam, 0f);

            // Two rails running ALONG the arm at ±0.255.
            for (int s = -1; s <= 1; s += 2)
            {
                // 0.255 = BandWidth/2 + RailWidth/2 (0.21 + 0.045). Each rail sits right beside
                // the band, and its outer face lands at 0.3, half of BeltWidth.
                float off = s * 0.51f / 2f;
                float rx = mx + (alongX ? 0f : off), rz = mz + (alongX ? off : 0f);
                b.Box(alongX ? len : RailWidth, RailTop, alongX ? RailWidth : len,
                    rx, RailTop / 2f, rz, Plate, 0f, Body);
            }
        }

        private static void AddBoundaryCap(Builder b, int dirX, int dirZ)
        {
            const float inset = 0.255f;
            // The cap spans y 0.1063 to 0.1283. It sinks into the rail and rises 0.0033 above
            // RailTop.
            const float capY = 0.117300004f;
            bool alongX = dirX != 0;
            // 0.455 = 0.5 - CapLength/2, so each cap ends flush with the tile edge. Only one axis
            // is read, and a non-zero dirX wins.
            float edge = (alongX ? dirX : dirZ) * 0.45499998f;
            for (int s = -1; s <= 1; s += 2)
            {
                b.Box(alongX ? CapLength : RailWidth, CapHeight, alongX ? RailWidth : CapLength,
                    alongX ? edge : s * inset, capY, alongX ? s * inset : edge, Accent, 1f);
            }
        }

        /// <summary>Where a side is closed instead: a rail the full belt width across,
        /// on the rail line of that side.</summary>
        private static void AddClosingWall(Builder b, int dirX, int dirZ)
        {
            bool alongX = Mathf.Abs(dirX) > 0;
            float span = BeltWidth;
            float cx = dirX * 0.51f / 2f, cz = dirZ * 0.51f / 2f;
            b.Box(alongX ? RailWidth : span, RailTop, alongX ? span : RailWidth,
                cx, RailTop / 2f, cz, Plate, 0f, Body);
        }

        private sealed class Builder
        {
            private readonly List<Vector3> _pos = new List<Vector3>();
            private readonly List<Vector3> _nrm = new List<Vector3>();
            private readonly List<Color> _col = new List<Color>();
            private readonly List<Vector2> _uv = new List<Vector2>();
            private readonly List<Vector2> _uv1 = new List<Vector2>();
            private readonly List<int> _solid = new List<int>();
            private readonly List<int> _band = new List<int>();

            /// <summary>An axis-aligned box without a bottom face, centred at (cx, cy, cz).</summary>
            public void Box(float sx, float sy, float sz, float cx, float cy, float cz, Color top, float mask, Color? side = null)
            {
                float x0 = cx - sx / 2f, x1 = cx + sx / 2f;
                float y0 = cy - sy / 2f, y1 = cy + sy / 2f;
                float z0 = cz - sz / 2f, z1 = cz + sz / 2f;
                Color sideColor = side ?? top;

                Quad(_solid, new Vector3(x0, y1, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1), new Vector3(x1, y1, z0), Vector3.up, top, mask);
                Quad(_solid, new Vector3(x1, y0, z0), new Vector3(x1, y1, z0), new Vector3(x1, y1, z1), new Vector3(x1, y0, z1), Vector3.right, sideColor, mask);
                Quad(_solid, new Vector3(x0, y0, z1), new Vector3(x0, y1, z1), new Vector3(x0, y1, z0), new Vector3(x0, y0, z0), Vector3.left, sideColor, mask);
                Quad(_solid, new Vector3(x1, y0, z1), new Vector3(x1, y1, z1), new Vector3(x0, y1, z1), new Vector3(x0, y0, z1), Vector3.forward, sideColor, mask);
                Quad(_solid, new Vector3(x0, y0, z0), new Vector3(x0, y1, z0), new Vector3(x1, y1, z0), new Vector3(x1, y0, z0), Vector3.back, sideColor, mask);
            }

            /// <summary>A flat band quad at <see cref="BandTop"/>, with its flow UVs in the second channel.</summary>
            public void Band(Vector2 p0, Vector2 uv0, Vector2 p1, Vector2 uv1, Vector2 p2, Vector2 uv2, Vector2 p3, Vector2 uv3)
            {
                int start = _pos.Count;
                Vector2 bandMask = new Vector2(0f, 1f);
                AddVertex(new Vector3(p0.x, BandTop, p0.y), Vector3.up, Color.white, bandMask, uv0);
                AddVertex(new Vector3(p1.x, BandTop, p1.y), Vector3.up, Color.white, bandMask, uv1);
                AddVertex(new Vector3(p2.x, BandTop, p2.y), Vector3.up, Color.white, bandMask, uv2);
                AddVertex(new Vector3(p3.x, BandTop, p3.y), Vector3.up, Color.white, bandMask, uv3);
                // Like Quad, this winding is tested so the band always faces up, whatever the
                // order of the four points passed in.
                Vector3 a = _pos[start], b = _pos[start + 1], c = _pos[start + 2];
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), Vector3.up) >= 0f)
                {
                    AddTri(_band, start, start + 1, start + 2);
                    AddTri(_band, start, start + 2, start + 3);
                    return;
                }
                AddTri(_band, start, start + 2, start + 1);
                AddTri(_band, start, start + 3, start + 2);
            }

            private void Quad(List<int> target, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, Color color, float mask)
            {
                int start = _pos.Count;
                // In channel 0, x carries the mask and y is 1 on every surface. Band vertices use
                // mask 0 with the flow in channel 1, while solid faces leave channel 1 at zero.
                Vector2 uv = new Vector2(mask, 1f);
                AddVertex(a, n, color, uv);
                AddVertex(b, n, color, uv);
                AddVertex(c, n, color, uv);
                AddVertex(d, n, color, uv);

                // Wind the two triangles so they face along the given normal.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f)
                {
                    AddTri(target, start, start + 1, start + 2);
                    AddTri(target, start, start + 2, start + 3);
                    return;
                }
                AddTri(target, start, start + 2, start + 1);
                AddTri(target, start, start + 3, start + 2);
            }

            private void AddVertex(Vector3 p, Vector3 n, Color c, Vector2 uv, Vector2 uv1 = default(Vector2))
            {
                _pos.Add(p);
                _nrm.Add(n);
                _col.Add(c);
                _uv.Add(uv);
                _uv1.Add(uv1);
            }

            private static void AddTri(List<int> target, int a, int b, int c)
            {
                target.Add(a);
                target.Add(b);
                target.Add(c);
            }

            private static int[] Reversed(List<int> source)
            {
                int[] result = new int[source.Count];
                for (int i = 0; i < source.Count; i += 3)
                {
                    result[i] = source[i];
                    result[i + 1] = source[i + 2];
                    result[i + 2] = source[i + 1];
                }
                return result;
            }

            /// <summary>Mirrors the geometry across X (and so flips every triangle's winding)
            /// and packs it into a two-submesh mesh: solid body first, band second.</summary>
            public Mesh ToMesh()
            {
                Vector3[] positions = new Vector3[_pos.Count];
                Vector3[] normals = new Vector3[_nrm.Count];
                for (int i = 0; i < positions.Length; i++)
                {
                    // Mirroring across X flips the handedness of every triangle. Reversed below
                    // swaps the second and third index of each triangle so the facing that Quad
                    // and Band chose is kept.
                    positions[i] = new Vector3(-_pos[i].x, _pos[i].y, _pos[i].z);
                    normals[i] = new Vector3(-_nrm[i].x, _nrm[i].y, _nrm[i].z);
                }

                Mesh mesh = new Mesh
                {
                    indexFormat = positions.Length > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16
                };
                mesh.SetVertices(positions);
                mesh.SetNormals(normals);
                mesh.SetColors(_col);
                mesh.SetUVs(0, _uv);
                mesh.SetUVs(1, _uv1);
                mesh.subMeshCount = 2;
                // Reversed reads indices three at a time. Both index lists are filled only through
                // AddTri, so their lengths are always multiples of 3.
                mesh.SetTriangles(Reversed(_solid), 0);
                mesh.SetTriangles(Reversed(_band), 1);
                mesh.RecalculateBounds();
                // After this the mesh is no longer readable from script, so every change to it
                // must come before this call.
                mesh.UploadMeshData(true);
                return mesh;
            }
        }
    }
}
