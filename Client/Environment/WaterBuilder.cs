/*
 * Builds one combined water mesh for the terrain's ponds, or returns null when there are none. For
 * each pond it lays a square vertex grid at the pond's Level and checks each vertex against the
 * waterline circle. It then emits two triangles for each cell that is neither fully above the
 * water nor wholly outside the circle. All ponds share one vertex list, so each pond's indices are
 * offset by its first vertex.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Environment
{
    public struct Pond
    {
        public double X, Z;
        public double Radius;
        public double Waterline;
        public double Level;
        public double Depth;
    }

    // One mesh for every lake: a 0.25 world-unit grid over each pond's
    // bounding square. UVx carries the water depth above the terrain surface.
    public static class WaterBuilder
    {
        private const double Step = 0.25;

        public static Mesh Build(TerrainField field)
        {
            if (field.Ponds.Count == 0) return null;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            var wet = new List<bool>();

            foreach (var pond in field.Ponds)
            {
                // Half-side reaches 0.5 past the waterline; for example, a waterline of 2 gives
                // half 2.5, dim 20 and 21 by 21 vertices.
                double half = pond.Waterline + 0.5;
                int dim = (int)Math.Ceiling(half * 2 / Step);
                int first = verts.Count;
                // wet is indexed relative to first, so it is rebuilt for each pond.
                wet.Clear();

                for (int z = 0; z <= dim; z++)
                {
                    for (int x = 0; x <= dim; x++)
                    {
                        double wx = pond.X - half + x * Step;
                        double wz = pond.Z - half + z * Step;
                        verts.Add(Coords.WorldToUnity((float)wx, (float)pond.Level, (float)wz));
                        uvs.Add(new Vector2((float)(pond.Level - field.SurfaceHeight((float)wx, (float)wz)), 0));

                        double dx = wx - pond.X, dz = wz - pond.Z;
                        wet.Add(Math.Sqrt(dx * dx + dz * dz) < pond.Waterline);
                    }
                }

                for (int z = 0; z < dim; z++)
                {
                    for (int x = 0; x < dim; x++)
                    {
                        int a = first + z * (dim + 1) + x;
                        int b = a + 1;
                        int c = a + dim + 1;
                        int d = c + 1;

                        // A cell is skipped when all four corners stand above
                        // the water, or when none lies inside the waterline.
                        if (uvs[a].x < -0.05f && uvs[b].x < -0.05f && uvs[c].x < -0.05f && uvs[d].x < -0.05f) continue;
                        if (!(wet[a - first] || wet[b - first] || wet[c - first] || wet[d - first])) continue;

                        indices.Add(a); indices.Add(c); indices.Add(b);
                        indices.Add(b); indices.Add(c); indices.Add(d);
                    }
                }
            }

            // UInt32 indices allow more than 65535 vertices across all ponds.
            var mesh = new Mesh { name = "PerimeterWater", indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            // Passing true frees the CPU-side copy, so scripts can no longer read or edit the
            // returned mesh.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
