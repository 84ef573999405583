/*
 * Accumulates vertices in three parallel lists plus a triangle index list, then copies them into a
 * Unity mesh. V appends to all three vertex lists at once, so they stay equal in length and its
 * returned index is valid for T; Fan uses both for convex polygons.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Collects vertices, colours, UVs and triangles and builds a mesh from them.
    /// </summary>
    public sealed class MeshBuilder
    {
        readonly List<Vector3> _p = new List<Vector3>();
        readonly List<Color> _c = new List<Color>();
        readonly List<Vector2> _uv = new List<Vector2>();
        readonly List<int> _t = new List<int>();

        public int V(Vector3 p, Color c, Vector2 uv = default)
        {
            _p.Add(p); _c.Add(c); _uv.Add(uv);
            return _p.Count - 1;
        }

        public void T(int a, int b, int c)
        {
            _t.Add(a); _t.Add(b); _t.Add(c);
        }

        /// <summary>Convex fan around the first point.</summary>
        public void Fan(Color c, params Vector3[] points)
        {
            int first = V(points[0], c);
            for (int i = 1; i < points.Length; i++) V(points[i], c);
            // Four points starting at index k give triangles (k, k+1, k+2) and (k, k+2, k+3);
            // fewer than three points add none.
            for (int i = 1; i + 1 < points.Length; i++) T(first, first + i, first + i + 1);
        }

        public Mesh Build(string name)
        {
            var m = new Mesh { name = name };
            m.SetVertices(_p);
            m.SetColors(_c);
            m.SetUVs(0, _uv);
            m.SetTriangles(_t, 0);
            m.RecalculateBounds();
            // Passing true releases the CPU-side copy, so the built mesh is no longer readable.
            m.UploadMeshData(true);
            return m;
        }
    }
}
