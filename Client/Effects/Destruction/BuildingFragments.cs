using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects.Destruction
{
    /// <summary>
    /// A breakable building's surface, via cut geometry: the shell is read
    /// triangle by triangle, clipped along its own axes about its own centre,
    /// each half capped over its cut, and the groups of connected triangles
    /// found are the fragments.
    /// </summary>
    public static class BuildingFragments
    {
        /// <summary>
        /// One triangle corner. Triangle lists hold three corners per triangle with none shared, so
        /// every list's Count is a multiple of three.
        /// </summary>
        public struct Vertex
        {
            public Vector3 P, N;
            public Vector4 C;
            public Vector2 U0, U1, U2;
        }

        /// <summary>
        /// The tolerance for lying on a cut plane. Clip and Cap both use it, so the seam Clip
        /// leaves is the seam Cap finds.
        /// </summary>
        const float Eps = 1e-6f;

        // The wall of freshly opened volume, a dull machined cut.
        static readonly Vector4 CapColor = new Vector4(0.025f, 0.028f, 0.03f, 1f);

        /// <summary>
        /// Interpolating two unit normals shortens the result, so it is renormalised. Clip only
        /// passes t between 0 and 1.
        /// </summary>
        static Vertex Lerp(in Vertex a, in Vertex b, float t) => new Vertex
        {
            P = Vector3.LerpUnclamped(a.P, b.P, t),
            N = Vector3.LerpUnclamped(a.N, b.N, t).normalized,
            C = Vector4.LerpUnclamped(a.C, b.C, t),
            U0 = Vector2.LerpUnclamped(a.U0, b.U0, t),
            U1 = Vector2.LerpUnclamped(a.U1, b.U1, t),
            U2 = Vector2.LerpUnclamped(a.U2, b.U2, t)
        };

        // A vertex's position rounded to 1e-5, so equal positions meet as
        // keys. Ordered so an edge can hold its two ends in a fixed order.
        readonly struct PKey : IEquatable<PKey>
        {
            readonly long x, y, z;

            public PKey(Vector3 p)
            {
                // Rounding to 1e-5 makes near-equal corners one key. For example, 1.234561 and
                // 1.234564 both give 123456.
                x = (long)Math.Round(p.x * 1e5);
                y = (long)Math.Round(p.y * 1e5);
                z = (long)Math.Round(p.z * 1e5);
            }

            public bool Equals(PKey o) => x == o.x && y == o.y && z == o.z;
            public override bool Equals(object obj) => obj is PKey o && Equals(o);
            /// <summary>
            /// Collisions only cost lookup speed, because Equals decides equality.
            /// </summary>
            public override int GetHashCode() => (int)(x * 73856093L ^ y * 19349663L ^ z * 83492791L);

            public int CompareTo(PKey o)
            {
                int c = x.CompareTo(o.x);
                if (c != 0) return c;
                c = y.CompareTo(o.y);
                if (c != 0) return c;
                return z.CompareTo(o.z);
            }
        }

        // An undirected edge, its two ends held in sorted order so both
        // windings of the same edge give the same key.
        readonly struct EKey : IEquatable<EKey>
        {
            readonly PKey a, b;

            public EKey(PKey p, PKey q)
            {
                if (p.CompareTo(q) <= 0) { a = p; b = q; }
                else { a = q; b = p; }
            }

            public bool Equals(EKey o) => a.Equals(o.a) && b.Equals(o.b);
            public override bool Equals(object obj) => obj is EKey o && Equals(o);
            /// <summary>
            /// The constructor fixes the order of a and b, so both windings of an edge hash alike.
            /// </summary>
            public override int GetHashCode() => a.GetHashCode() * 31 + b.GetHashCode();
        }

        // One edge of a cut seam, its ends in the order the cut first met
        // them, and how many triangles share it.
        sealed class Edge
        {
            /// <summary>
            /// A and B keep exact positions for the cap triangles. Ka and Kb are the rounded keys
            /// that chain edges into loops.
            /// </summary>
            public Vector3 A, B;
            public PKey Ka, Kb;
            public int Count;
        }

        // Closes the faces a cut leaves open on the seam. Edges lying in the
        // cut plane are counted; those used an odd number of times form the
        // rim, which is gathered into loops by shared ends and fanned from
        // each loop's centroid, facing away from the kept side.
        static void Cap(List<Vertex> tris, int axis, float plane, int side)
        {
            var edges = new Dictionary<EKey, Edge>();
            // Every triangle is scanned, not just the cut ones, so faces already lying on the
            // plane pair off against the seam.
            for (int t = 0; t < tris.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    Vector3 p = tris[t + k].P, q = tris[t + (k + 1) % 3].P;
                    if (Mathf.Abs(p[axis] - plane) > Eps || Mathf.Abs(q[axis] - plane) > Eps)
                        continue;
                    var a = new PKey(p);
                    var b = new PKey(q);
                    // An edge whose ends round to one key would only give zero-area cap triangles.
                    if (a.Equals(b)) continue;
                    var key = new EKey(a, b);
                    if (edges.TryGetValue(key, out Edge e))
                    {
                        e.Count++;
                        continue;
                    }
                    edges[key] = new Edge { A = p, B = q, Ka = a, Kb = b, Count = 1 };
                }

            var free = new List<Edge>();
            foreach (Edge e in edges.Values)
                if (e.Count % 2 == 1) free.Add(e);

            // Fan from the corner centroid: each triangle whose cross product
            // comes back against n is flipped so it faces along n.
            var n = Vector3.zero;
            // With side +1 the kept half is axis >= plane, so the cap faces -axis.
            n[axis] = -side;

            var rim = new Dictionary<PKey, Vector3>();
            var loop = new List<Edge>();
            while (free.Count > 0)
            {
                Edge first = free[0];
                free.RemoveAt(0);
                loop.Clear();
                loop.Add(first);
                rim.Clear();
                rim[first.Ka] = first.A;
                rim[first.Kb] = first.B;

                // Takes every remaining edge on the loop, whatever the order
                // they arrive in, by passing the list until nothing joins.
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < free.Count; i++)
                    {
                        Edge e = free[i];
                        // Edges join on any shared end, so two rims touching at one point are
                        // capped as a single loop.
                        if (!rim.ContainsKey(e.Ka) && !rim.ContainsKey(e.Kb))
                            continue;
                        // The i-- rescans the element that has just moved into slot i.
                        free.RemoveAt(i--);
                        loop.Add(e);
                        rim[e.Ka] = e.A;
                        rim[e.Kb] = e.B;
                        grew = true;
                    }
                }

                // This is the unweighted mean of the distinct rim corners. A fan from it covers
                // the loop exactly when every rim edge faces it, as for a convex loop.
                var c = Vector3.zero;
                foreach (Vector3 v in rim.Values) c += v;
                c /= rim.Count;

                foreach (Edge e in loop)
                {
                    Vector3 a = e.A, b = e.B;
                    Vector3 cross = Vector3.Cross(b - a, c - a);
                    // Edges in line with the centroid enclose no area. The 1e-14 bound applies to
                    // the squared length of the cross product.
                    if (cross.sqrMagnitude < 1e-14f) continue;
                    if (Vector3.Dot(cross, n) < 0f)
                    {
                        Vector3 swap = b; b = a; a = swap;
                    }
                    tris.Add(CapVertex(a, n));
                    tris.Add(CapVertex(b, n));
                    tris.Add(CapVertex(c, n));
                }
            }
        }

        static Vertex CapVertex(Vector3 p, Vector3 n) => new Vertex
        {
            P = p,
            N = n,
            C = CapColor,
            U0 = new Vector2(0f, 1f)
        };

        // Sutherland-Hodgman against the plane axis ~ plane: side +1 keeps
        // axis >= plane, -1 keeps axis <= plane.
        public static List<Vertex> Clip(List<Vertex> source, int axis, float plane, int side)
        {
            var outTris = new List<Vertex>(source.Count);
            var poly = new List<Vertex>(4);
            for (int t = 0; t < source.Count; t += 3)
            {
                poly.Clear();
                for (int k = 0; k < 3; k++)
                {
                    Vertex cur = source[t + k], nxt = source[t + (k + 1) % 3];
                    // These are signed distances with the kept side positive, so one test serves
                    // both sides.
                    float dc = side * (cur.P[axis] - plane), dn = side * (nxt.P[axis] - plane);
                    // Corners within Eps of the plane are kept as they are and never start an
                    // intersection, so a corner on the plane is never duplicated.
                    if (dc >= -Eps) poly.Add(cur);
                    if ((dc > Eps && dn < -Eps) || (dc < -Eps && dn > Eps))
                    {
                        // t = dc / (dc - dn). For example, dc 0.3 and dn -0.1 give t 0.75, three
                        // quarters of the way to nxt.
                        Vertex v = Lerp(cur, nxt, dc / (dc - dn));
                        v.P[axis] = plane; // the plane exactly, so caps line up
                        poly.Add(v);
                    }
                }
                // One plane leaves a triangle at most four corners, which fan into at most two
                // triangles. Fewer than three corners give none.
                for (int i = 1; i + 1 < poly.Count; i++)
                {
                    outTris.Add(poly[0]);
                    outTris.Add(poly[i]);
                    outTris.Add(poly[i + 1]);
                }
            }
            // Capping runs over the finished list, because rim edges are counted across all of its
            // triangles.
            Cap(outTris, axis, plane, side);
            return outTris;
        }

        struct Measured
        {
            public List<Vertex> Tris;
            public Vector3 Size, Centre;
            public float Area;
        }

        static int Root(int[] parents, int i)
        {
            // Path halving: each step points a node at its grandparent, shortening later lookups.
            while (parents[i] != i)
            {
                parents[i] = parents[parents[i]];
                i = parents[i];
            }
            return i;
        }

        // Groups of triangles joined by shared edges, done in position space
        // so a hard edge's split vertices join their two sides.
        static List<List<Vertex>> ComponentGroups(List<Vertex> tris, bool largeOnly, out bool whole)
        {
            whole = false;
            int n = tris.Count / 3;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            // Each edge records only its first triangle. Later triangles on that edge join the
            // first one, which links all of them.
            var first = new Dictionary<EKey, int>(n * 2);
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                {
                    var a = new PKey(tris[t * 3 + k].P);
                    var b = new PKey(tris[t * 3 + (k + 1) % 3].P);
                    if (a.Equals(b)) continue;
                    var e = new EKey(a, b);
                    if (first.TryGetValue(e, out int o))
                        parent[Root(parent, t)] = Root(parent, o);
                    else
                        first[e] = t;
                }

            var groups = new Dictionary<int, List<Vertex>>();
            // This keeps components in the order their first triangle appears.
            var roots = new List<int>();
            for (int t = 0; t < n; t++)
            {
                int r = Root(parent, t);
                if (!groups.TryGetValue(r, out List<Vertex> g))
                {
                    g = new List<Vertex>();
                    groups[r] = g;
                    roots.Add(r);
                }
                g.Add(tris[t * 3]);
                g.Add(tris[t * 3 + 1]);
                g.Add(tris[t * 3 + 2]);
            }

            // A single component comes back whole when only large pieces are
            // wanted; otherwise fewer than three components give no grouping.
            if (largeOnly && roots.Count == 1)
            {
                whole = true;
                return new List<List<Vertex>> { tris };
            }
            // A null result tells Fracture to cut the whole model instead.
            if (!largeOnly && roots.Count < 3) return null;

            if (largeOnly)
            {
                // At most the two biggest components, each above a threshold
                // scaled to the largest one and to the whole model.
                var measured = new List<Measured>();
                foreach (int r in roots) measured.Add(Measure(groups[r]));
                measured.Sort((a, b) => b.Area.CompareTo(a.Area));
                // For example, a largest component of area 100 and a model area of 1000 give
                // max(12, 15) = 15.
                float threshold = Mathf.Max(
                    (measured.Count > 0 ? measured[0].Area : 0f) * 0.12f,
                    Measure(tris).Area * 0.015f);

                var keep = new List<List<Vertex>>();
                foreach (Measured g in measured)
                {
                    if (g.Area < threshold) continue;
                    keep.Add(g.Tris);
                    if (keep.Count == 2) break;
                }
                return keep;
            }

            // Large components are halved along their longer horizontal axis
            // and their height; the pieces are then merged down to eight.
            float houseArea = Measure(tris).Area;
            float centreArea = 0f;
            var centreGroups = new List<Measured>();
            foreach (int r in roots)
            {
                Measured g = Measure(groups[r]);
                centreGroups.Add(g);
                centreArea += g.Area;
            }
            var split = new List<Measured>();
            foreach (Measured g in centreGroups)
            {
                // Small components are kept as they are.
                if (g.Area < Mathf.Min(centreArea * 0.45f, houseArea * 0.35f))
                {
                    split.Add(g);
                    continue;
                }
                var pieces = new List<List<Vertex>> { g.Tris };
                // x is the longer horizontal axis. Components taller than 0.6 are also cut through
                // their height; flatter ones are cut along the other horizontal axis. A component
                // therefore yields at most four pieces.
                int x = g.Size.x > g.Size.z ? 0 : 2;
                int h = g.Size.y > 0.6f ? 1 : x == 0 ? 2 : 0;
                foreach (int axis in new[] { x, h })
                {
                    // Both cuts go through the component's centre, which is measured once before
                    // either cut.
                    if (g.Size[axis] < 0.18f) continue;
                    pieces = SplitAll(pieces, axis, g.Centre[axis]);
                }
                foreach (List<Vertex> piece in pieces) split.Add(Measure(piece));
            }

            // The eight largest pieces are kept, and every other piece joins
            // the kept one whose centre is nearest.
            split.Sort((a, b) => b.Area.CompareTo(a.Area));
            int keepCount = Mathf.Min(8, split.Count);
            var keepPieces = new List<List<Vertex>>(keepCount);
            for (int i = 0; i < keepCount; i++)
                keepPieces.Add(new List<Vertex>(split[i].Tris));
            for (int i = keepCount; i < split.Count; i++)
            {
                int nearest = 0;
                float best = float.MaxValue;
                for (int j = 0; j < keepCount; j++)
                {
                    // Distances use centres measured before merging. A tie goes to the larger kept
                    // piece, since the list is sorted by area and only a strictly smaller distance
                    // replaces the best.
                    float d = (split[j].Centre - split[i].Centre).sqrMagnitude;
                    if (d < best) { best = d; nearest = j; }
                }
                keepPieces[nearest].AddRange(split[i].Tris);
            }
            return keepPieces;
        }

        /// <summary>
        /// This is the box-based area from Measure, not the true surface area.
        /// </summary>
        public static float Area(List<Vertex> tris) => Measure(tris).Area;

        /// <summary>
        /// This uses the same edge-sharing grouping as ComponentGroups, returning every component
        /// unfiltered in order of its first triangle.
        /// </summary>
        public static List<List<Vertex>> Components(List<Vertex> tris)
        {
            int n = tris.Count / 3;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;

            var first = new Dictionary<EKey, int>(n * 2);
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                {
                    var a = new PKey(tris[t * 3 + k].P);
                    var b = new PKey(tris[t * 3 + (k + 1) % 3].P);
                    if (a.Equals(b)) continue;
                    var e = new EKey(a, b);
                    if (first.TryGetValue(e, out int o))
                        parent[Root(parent, t)] = Root(parent, o);
                    else
                        first[e] = t;
                }

            var groups = new Dictionary<int, List<Vertex>>();
            var order = new List<List<Vertex>>();
            for (int t = 0; t < n; t++)
            {
                int r = Root(parent, t);
                if (!groups.TryGetValue(r, out List<Vertex> g))
                {
                    g = new List<Vertex>();
                    groups[r] = g;
                    order.Add(g);
                }
                g.Add(tris[t * 3]);
                g.Add(tris[t * 3 + 1]);
                g.Add(tris[t * 3 + 2]);
            }
            return order;
        }

        // Clips every group on both sides of one plane, keeping the halves
        // that are not empty.
        static List<List<Vertex>> SplitAll(
            List<List<Vertex>> groups, int axis, float plane)
        {
            var halves = new List<List<Vertex>>(groups.Count * 2);
            foreach (List<Vertex> g in groups)
                for (int side = -1; side <= 1; side += 2)
                {
                    List<Vertex> half = Clip(g, axis, plane, side);
                    // A group lying wholly on one side gives one empty half, which is dropped, so
                    // a cut never adds empty pieces.
                    if (half.Count > 0) halves.Add(half);
                }
            return halves;
        }

        public static List<Vertex> Read(Mesh mesh, int submesh)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var colors = new List<Color>();
            var uv0 = new List<Vector2>();
            var uv1 = new List<Vector2>();
            var uv2 = new List<Vector2>();
            mesh.GetVertices(vertices);
            mesh.GetNormals(normals);
            mesh.GetColors(colors);
            mesh.GetUVs(0, uv0);
            mesh.GetUVs(1, uv1);
            mesh.GetUVs(2, uv2);
            int[] indices = mesh.GetIndices(submesh);
            // Colours are used only when every vertex has one.
            bool hasColors = colors.Count == vertices.Count;

            var tris = new List<Vertex>(indices.Length);
            // The t + 2 bound skips a trailing group of fewer than three indices.
            for (int t = 0; t + 2 < indices.Length; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int i = indices[t + k];
                    // Missing normals default to up and missing UV1 and UV2 to zero. Without UVs,
                    // U0 is (0,1) when colours exist and (1,1) when they do not; cap vertices use
                    // (0,1).
                    tris.Add(new Vertex
                    {
                        P = vertices[i],
                        N = i < normals.Count ? normals[i] : Vector3.up,
                        C = hasColors ? (Vector4)colors[i] : new Vector4(0.35f, 0.4f, 0.45f, 1f),
                        U0 = i < uv0.Count ? uv0[i] : new Vector2(hasColors ? 0f : 1f, 1f),
                        U1 = i < uv1.Count ? uv1[i] : Vector2.zero,
                        U2 = i < uv2.Count ? uv2[i] : Vector2.zero
                    });
                }
            return tris;
        }

        // Reads one submesh of a model and fractures it.
        public static List<BuildingFragment> Fracture(Mesh mesh, int submesh, bool largeOnly)
        {
            var pieces = new List<BuildingFragment>();
            // A null mesh or an out-of-range submesh gives an empty list.
            if (mesh == null || submesh >= mesh.subMeshCount) return pieces;
            List<Vertex> source = Read(mesh, submesh);
            if (source.Count < 3) return pieces;

            return Fracture(source, largeOnly, mesh.name);
        }

        // largeOnly keeps only the sizable pieces of the shell.
        public static List<BuildingFragment> Fracture(
            List<Vertex> triangles, bool largeOnly, string name)
        {
            var pieces = new List<BuildingFragment>();
            // The model is measured before any grouping, so whole-model cuts go through its own
            // centre.
            Measured whole = Measure(triangles);
            List<List<Vertex>> groups = ComponentGroups(
                triangles, largeOnly, out bool kept);
            // If no component reaches the size threshold, there are no pieces.
            if (largeOnly && (groups == null || groups.Count == 0)) return pieces;

            // Without usable components the whole model is cut about its
            // centre: along its longer horizontal axis when only large pieces
            // are wanted, along all three axes otherwise.
            bool noShell = groups == null || groups.Count == 0
                || largeOnly && groups.Count == 1 && kept;
            // In largeOnly mode, a single component returned whole also counts as having no shell.
            if (noShell)
                groups = new List<List<Vertex>> { triangles };

            int axisX = whole.Size.x >= whole.Size.z ? 0 : 2;
            // Without largeOnly, a model with no shell is cut along x, then z, then y, giving up
            // to eight pieces. With largeOnly, it gets one cut, and only when its longer
            // horizontal side is at least 1.2.
            foreach (int axis in largeOnly
                ? noShell && whole.Size[axisX] >= 1.2f ? new[] { axisX } : Array.Empty<int>()
                : noShell ? new[] { 0, 2, 1 } : Array.Empty<int>())
            {
                // Too thin along this axis to be worth cutting.
                if (whole.Size[axis] < (axis == 1 ? 0.45f : 0.18f)) continue;
                groups = SplitAll(groups, axis, whole.Centre[axis]);
            }

            foreach (List<Vertex> g in groups)
                pieces.Add(Build(g, name + " piece " + pieces.Count));
            return pieces;
        }

        public static BuildingFragment Whole(List<Vertex> tris, string name)
        {
            return Build(tris, name);
        }

        static BuildingFragment Build(List<Vertex> tris, string name)
        {
            Measured m = Measure(tris);
            // Every corner is its own vertex, with index i pointing at vertex i, so count is both
            // the vertex count and the index count.
            int count = tris.Count;
            var verts = new Vector3[count];
            var normals = new Vector3[count];
            var colors = new Color[count];
            var uv0 = new Vector2[count];
            var uv1 = new Vector2[count];
            var uv2 = new Vector2[count];
            var indices = new int[count];
            for (int i = 0; i < count; i++)
            {
                Vertex v = tris[i];
                // Positions are stored relative to the piece's centre. Pivot gives that centre
                // back for placing the mesh.
                verts[i] = v.P - m.Centre;
                normals[i] = v.N;
                colors[i] = v.C;
                uv0[i] = v.U0;
                uv1[i] = v.U1;
                uv2[i] = v.U2;
                indices[i] = i;
            }

            var mesh = new Mesh
            {
                name = name,
                // Over 65535 vertices the indices need 32 bits.
                indexFormat = count > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16
            };
            mesh.vertices = verts;
            mesh.normals = normals;
            mesh.colors = colors;
            mesh.uv = uv0;
            mesh.uv2 = uv1;
            mesh.uv3 = uv2;
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.RecalculateBounds();
            // Faces are never edited after this, so the CPU-side copy is
            // released.
            mesh.UploadMeshData(true);

            // Half is the half-extent of the piece's axis-aligned box.
            return new BuildingFragment { Mesh = mesh, Pivot = m.Centre, Half = m.Size * 0.5f };
        }

        static Measured Measure(List<Vertex> tris)
        {
            var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var hi = -lo;
            for (int i = 0; i < tris.Count; i++)
            {
                lo = Vector3.Min(lo, tris[i].P);
                hi = Vector3.Max(hi, tris[i].P);
            }
            // An empty list gets zero size and a centre at the origin, not the infinite starting
            // bounds.
            if (tris.Count == 0) lo = hi = Vector3.zero;
            Vector3 size = hi - lo;
            // Area is half the bounding box's surface. For example, a size of (2,3,4) gives 6 + 8
            // + 12 = 26.
            return new Measured { Tris = tris, Size = size, Centre = (lo + hi) * 0.5f, Area = size.x * size.y + size.x * size.z + size.y * size.z };
        }
    }
}
