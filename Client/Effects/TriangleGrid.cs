/*
 * Builds a square grid over the XZ extent of one submesh and stores, for each cell, the triangles
 * whose XZ bounding box overlaps it, in compressed sparse row arrays. Build copies out each
 * triangle's three vertices, sizes the grid, counts triangles per cell, prefix-sums the counts
 * into CellStart and then fills CellItems. Query walks the cells under a box and uses a
 * per-triangle stamp so that each triangle is reported once per call.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>The terrain's triangles bucketed into cells sized at eight over the cell count, so a query finds the few
/// a burst or a footprint can reach.</summary>
public sealed class TriangleGrid
{
    /// <summary>The web's TARGET_TRIANGLES_PER_CELL, with a grid of at least one cell and at most 64 a side.</summary>
    public const int TrianglesPerCell = 8;
    public const int MaxGridSide = 64;

    public Vector3[] Vertices;               // world space, three per triangle
    /// <summary>
    /// Grid origin and cell size in x and z. Cols and Rows are set to the same side.
    /// </summary>
    public float MinX, MinZ, CellX, CellZ;
    public int Cols, Rows;
    public int[] CellStart;                  // CSR over the cells
    public int[] CellItems;                  // triangle indices
    private uint[] stamp;                    // a triangle may sit in several cells; a query takes each once
    private uint query;

    public int Triangles => Vertices.Length / 3;

    public static TriangleGrid Build(Mesh mesh, int submesh)
    {
        List<Vector3> all = new List<Vector3>();
        mesh.GetVertices(all);
        int[] indices = mesh.GetIndices(submesh);
        int triangles = indices.Length / 3;
        // Vertices are copied per triangle, so shared mesh vertices are duplicated and triangle t
        // owns entries 3t to 3t+2.
        TriangleGrid grid = new TriangleGrid { Vertices = new Vector3[triangles * 3] };
        float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
        float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        for (int i = 0; i < triangles * 3; i++)
        {
            Vector3 v = all[indices[i]];
            grid.Vertices[i] = v;
            if (v.x < minX) { minX = v.x; }
            if (v.x > maxX) { maxX = v.x; }
            if (v.z < minZ) { minZ = v.z; }
            if (v.z > maxZ) { maxZ = v.z; }
        }

        // An empty submesh gets a unit extent so the cell sizes below stay finite.
        if (triangles == 0)
        {
            minX = minZ = 0f;
            maxX = maxZ = 1f;
        }

        // Example: 20,000 triangles gives ceil(sqrt(2,500)) = 50 cells a side; 100,000 gives 112,
        // which is capped at 64.
        int side = Mathf.Max(1, Mathf.Min(MaxGridSide,
            Mathf.CeilToInt(Mathf.Sqrt(triangles / (float)TrianglesPerCell))));
        grid.Cols = side;
        grid.Rows = side;
        grid.MinX = minX;
        grid.MinZ = minZ;
        // The 1e-6 floor keeps a zero-width extent from making the divisions below divide by zero.
        grid.CellX = Mathf.Max(1e-6f, (maxX - minX) / side);
        grid.CellZ = Mathf.Max(1e-6f, (maxZ - minZ) / side);

        // Each triangle's clamped cell range is kept so that the fill pass need not recompute it.
        int[] span = new int[triangles * 4]; // x0, x1, z0, z1
        int[] counts = new int[side * side + 1];
        for (int t = 0; t < triangles; t++)
        {
            Vector3 a = grid.Vertices[t * 3], b = grid.Vertices[t * 3 + 1], c = grid.Vertices[t * 3 + 2];
            // A vertex exactly at maxX maps to cell side, which Clamp pulls back to side - 1.
            int x0 = Clamp(Mathf.FloorToInt((Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - minX) / grid.CellX), side);
            int x1 = Clamp(Mathf.FloorToInt((Mathf.Max(a.x, Mathf.Max(b.x, c.x)) - minX) / grid.CellX), side);
            int z0 = Clamp(Mathf.FloorToInt((Mathf.Min(a.z, Mathf.Min(b.z, c.z)) - minZ) / grid.CellZ), side);
            int z1 = Clamp(Mathf.FloorToInt((Mathf.Max(a.z, Mathf.Max(b.z, c.z)) - minZ) / grid.CellZ), side);
            span[t * 4] = x0;
            span[t * 4 + 1] = x1;
            span[t * 4 + 2] = z0;
            span[t * 4 + 3] = z1;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // Counts are stored one slot up so that the prefix sum below gives start
                    // offsets directly.
                    counts[z * side + x + 1]++;
                }
            }
        }

        grid.CellStart = new int[side * side + 1];
        for (int i = 1; i <= side * side; i++)
        {
            // Cell c's triangles end up in CellItems from CellStart[c] up to CellStart[c + 1].
            grid.CellStart[i] = grid.CellStart[i - 1] + counts[i];
        }

        int[] fill = new int[side * side];
        // fill is a per-cell write cursor that starts at each cell's start offset.
        System.Array.Copy(grid.CellStart, fill, side * side);
        grid.CellItems = new int[grid.CellStart[side * side]];
        for (int t = 0; t < triangles; t++)
        {
            for (int z = span[t * 4 + 2]; z <= span[t * 4 + 3]; z++)
            {
                for (int x = span[t * 4]; x <= span[t * 4 + 1]; x++)
                {
                    grid.CellItems[fill[z * side + x]++] = t;
                }
            }
        }

        grid.stamp = new uint[triangles];
        return grid;
    }

    private static int Clamp(int value, int size) => value < 0 ? 0 : (value >= size ? size - 1 : value);

    /// <summary>The triangles whose cells an axis-aligned box touches, each once, in <paramref name="found"/>.</summary>
    public void Query(float minX, float minZ, float maxX, float maxZ, List<int> found)
    {
        float x1 = MinX + CellX * Cols, z1 = MinZ + CellZ * Rows;
        // A box lying wholly outside the grid adds nothing.
        if (maxX < MinX || minX > x1 || maxZ < MinZ || minZ > z1)
        {
            return;
        }

        int x0 = Clamp(Mathf.FloorToInt((minX - MinX) / CellX), Cols);
        int xn = Clamp(Mathf.FloorToInt((maxX - MinX) / CellX), Cols);
        int z0 = Clamp(Mathf.FloorToInt((minZ - MinZ) / CellZ), Rows);
        int zn = Clamp(Mathf.FloorToInt((maxZ - MinZ) / CellZ), Rows);
        // A new stamp value per call marks the triangles already added in this query without
        // clearing the array.
        query++;
        if (query == 0u) // the counter came all the way round; clear the bits before reusing any
        {
            System.Array.Clear(stamp, 0, stamp.Length);
            query = 1u;
        }

        for (int z = z0; z <= zn; z++)
        {
            for (int x = x0; x <= xn; x++)
            {
                int cell = z * Cols + x;
                for (int i = CellStart[cell]; i < CellStart[cell + 1]; i++)
                {
                    int t = CellItems[i];
                    if (stamp[t] != query)
                    {
                        stamp[t] = query;
                        // found is appended to, not cleared. The results are triangles sharing a
                        // cell with the box, and they need not overlap it.
                        found.Add(t);
                    }
                }
            }
        }
    }
}
