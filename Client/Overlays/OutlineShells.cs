using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// Builds outline shells for the selection rim. A shell welds coincident
    /// vertices, so UV splits and fans are not topology. It then averages the
    /// normals that share each welded position, so a rim inflating along the
    /// normals stays closed across seams.
    ///
    /// Unreadable meshes fall back to the source itself.
    /// </summary>
    public static class OutlineShells
    {
        /// <summary>
        /// Keyed by mesh and submesh. A failed build is stored as null, so it is never retried and
        /// keeps returning the source mesh until Release.
        /// </summary>
        static readonly Dictionary<(Mesh, int), Mesh> Cache = new Dictionary<(Mesh, int), Mesh>();
        /// <summary>
        /// Scratch lists shared by every Build call; each call overwrites their contents.
        /// </summary>
        static readonly List<Vector3> Positions = new List<Vector3>(1024);
        static readonly List<Vector3> Normals = new List<Vector3>(1024);
        static readonly List<int> Triangles = new List<int>(3072);

        // Positions are quantised by rounding, never compared with a tolerance.
        const float WeldEpsilon = 0.0001f;

        /// <summary>
        /// The unreadable-mesh warning is logged once per run, for the first such mesh only.
        /// </summary>
        static bool _warned;

        /// <summary>Shell for a submesh; on success the submesh is the shell's 0.</summary>
        public static Mesh For(Mesh mesh, ref int submesh)
        {
            if (mesh == null) return null;
            var key = (mesh, submesh);
            if (!Cache.TryGetValue(key, out var shell))
            {
                shell = Build(mesh, submesh);
                Cache[key] = shell;
            }
            // With no shell, the caller keeps the source mesh and its submesh index unchanged.
            if (shell == null) return mesh;
            // The shell has a single submesh, so the caller's index must point at 0.
            submesh = 0;
            return shell;
        }

        public static void Release()
        {
            // Only shells are destroyed; source meshes are not owned here. Null entries from
            // failed builds are skipped.
            foreach (var shell in Cache.Values) if (shell != null) Object.Destroy(shell);
            Cache.Clear();
        }

        static Mesh Build(Mesh mesh, int submesh)
        {
            if (submesh < 0 || submesh >= mesh.subMeshCount) return null;
            if (!mesh.isReadable)
            {
                if (!_warned) Debug.LogWarning($"[overlays] outline shell: mesh {mesh.name} is not readable; the rim inflates along its own normals");
                _warned = true;
                return null;
            }
            if (mesh.GetTopology(submesh) != MeshTopology.Triangles) return null;

            mesh.GetVertices(Positions);
            mesh.GetNormals(Normals);
            if (Normals.Count != Positions.Count) return null;   // no normals, nothing to widen with
            mesh.GetTriangles(Triangles, submesh);

            // Weld: one shell vertex per distinct (quantised) position. The old->new
            // map lets each welded vertex take the sum of the normals sharing it.
            float scale = 1f / WeldEpsilon;
            var weldIndex = new Dictionary<Vector3Int, int>(Positions.Count);
            var remap = new int[Positions.Count];
            for (int i = 0; i < Positions.Count; i++)
            {
                var p = Positions[i];
                // The scale is 10000. x = 0.12344 rounds to 1234 and x = 0.12346 rounds to 1235,
                // so points closer than the epsilon can still land in different cells.
                var key = new Vector3Int(Mathf.RoundToInt(p.x * scale), Mathf.RoundToInt(p.y * scale), Mathf.RoundToInt(p.z * scale));
                if (!weldIndex.TryGetValue(key, out var welded))
                {
                    // Welded indices are dense from 0, which matches the size of the sum array
                    // below.
                    welded = weldIndex.Count;
                    weldIndex[key] = welded;
                }
                remap[i] = welded;
            }

            // The remapped triangle set drops triangles that weld onto the same
            // three positions as one already kept.
            var seen = new HashSet<(int, int, int)>();
            var tris = new List<int>(Triangles.Count);
            for (int t = 0; t + 2 < Triangles.Count; t += 3)
            {
                int a = remap[Triangles[t]], b = remap[Triangles[t + 1]], c = remap[Triangles[t + 2]];
                // Sorting makes the key independent of winding and rotation, so a reversed copy of
                // a triangle is also dropped.
                Sort(ref a, ref b, ref c);
                if (seen.Add((a, b, c)))
                {
                    // Kept triangles use the original indices, so UV and colour splits survive;
                    // only the normals change.
                    tris.Add(Triangles[t]);
                    tris.Add(Triangles[t + 1]);
                    tris.Add(Triangles[t + 2]);
                }
            }

            // Sum the normals of every referenced vertex per welded position and
            // normalise; a sum that cancels falls back to the vertex's own normal.
            var sum = new Vector3[weldIndex.Count];
            // Only vertices used by this submesh's kept triangles contribute, so other submeshes
            // do not bend the normals.
            var hit = new bool[Positions.Count];
            for (int i = 0; i < tris.Count; i++) hit[tris[i]] = true;
            for (int i = 0; i < Positions.Count; i++)
            {
                // Each vertex counts once. A cube corner split into three vertices gets
                // (1,1,1)/√3.
                if (hit[i]) sum[remap[i]] += Normals[i];
            }
            var outward = new Vector3[Positions.Count];
            for (int i = 0; i < Positions.Count; i++)
            {
                var n = sum[remap[i]];
                float m = n.magnitude;
                // Opposite normals such as (0,1,0) and (0,-1,0) sum to zero, so each vertex keeps
                // its own normal.
                outward[i] = m > 1e-6f ? n / m : Normals[i];
            }

            // Copying indexFormat keeps 32-bit indices for sources above 65535 vertices.
            var shell = new Mesh { name = mesh.name + " (outline)", indexFormat = mesh.indexFormat };
            shell.SetVertices(Positions);          // same positions: the seam stays
            shell.SetNormals(outward);
            shell.SetTriangles(tris, 0, calculateBounds: false);
            // Bounds are copied rather than computed, which matches because the positions are
            // identical.
            shell.bounds = mesh.bounds;
            // Passing true drops the CPU copy, so the shell cannot be read back afterwards.
            shell.UploadMeshData(true);
            return shell;
        }

        /// <summary>Three-element sort network; degeneracy is the caller's business.</summary>
        static void Sort(ref int a, ref int b, ref int c)
        {
            int t;
            if (a > b) { t = a; a = b; b = t; }
            if (b > c) { t = b; b = c; c = t; }
            if (a > b) { t = a; a = b; b = t; }
        }
    }
}
