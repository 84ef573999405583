using System;
using System.Collections.Generic;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The map's height field: one height per lattice vertex, Size + 1 per side, laid out as
    /// j * Verts + i. A vertex takes the mean elevation of the cells that touch it, and the ponds
    /// are carved into it as dishes below their water level.
    /// </summary>
    public sealed class TerrainField
    {
        public readonly int Size, Verts, Seed;
        public readonly float[] Heights;
        public readonly byte[] Classification, Water;
        public readonly List<Pond> Ponds = new List<Pond>();
        public float MinHeight, MaxHeight;

        public TerrainField(int size, float[] elevation, byte[] classification, byte[] water, int seed,
                            List<(double x, double z, double radius, double depth)> ponds)
        {
            Size = size;
            Verts = size + 1;
            Seed = seed;
            Classification = classification;
            Water = water;
            Heights = new float[Verts * Verts];
            for (int j = 0; j < Verts; j++)
                for (int i = 0; i < Verts; i++)
                {
                    // The cells around vertex (i, j) are (i-1..i, j-1..j); those off the map are skipped.
                    double sum = 0;
                    int n = 0;
                    for (int y = j - 1; y <= j; y++)
                        for (int x = i - 1; x <= i; x++)
                        {
                            if (x < 0 || y < 0 || x >= size || y >= size) continue;
                            int k = y * size + x;
                            sum += elevation != null && k < elevation.Length ? elevation[k] : 0f;
                            n++;
                        }
                    Heights[j * Verts + i] = n > 0 ? (float)(sum / n) : 0f;
                }

            if (ponds != null)
                foreach (var p in ponds) Ponds.Add(Carve(p.x, p.z, p.radius, p.depth));

            MinHeight = float.PositiveInfinity;
            MaxHeight = float.NegativeInfinity;
            foreach (float h in Heights)
            {
                if (h < MinHeight) MinHeight = h;
                if (h > MaxHeight) MaxHeight = h;
            }
        }

        /// <summary>
        /// The water stands at the lowest ground on the pond's rim, and the bed falls by
        /// depth * (1 - (d/r)^2) below it, so the shore meets the water at the radius.
        /// </summary>
        Pond Carve(double x, double z, double radius, double depth)
        {
            double level = double.PositiveInfinity;
            for (int a = 0; a < 32; a++)
            {
                double t = a / 32.0 * Math.PI * 2;
                level = Math.Min(level, Bilinear(x + Math.Cos(t) * radius, z + Math.Sin(t) * radius));
            }
            int i0 = Math.Max(0, (int)Math.Floor(x - radius)), i1 = Math.Min(Size, (int)Math.Ceiling(x + radius));
            int j0 = Math.Max(0, (int)Math.Floor(z - radius)), j1 = Math.Min(Size, (int)Math.Ceiling(z + radius));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    double r = Math.Sqrt((i - x) * (i - x) + (j - z) * (j - z)) / radius;
                    if (r >= 1) continue;
                    int k = j * Verts + i;
                    Heights[k] = Math.Min(Heights[k], (float)(level - depth * (1 - r * r)));
                }
            return new Pond { X = x, Z = z, Radius = radius, Waterline = radius, Level = level, Depth = depth };
        }

        /// <summary>The height at lattice vertex (i, j), clamped to the lattice.</summary>
        public float LatticeHeight(int i, int j)
        {
            i = i < 0 ? 0 : i > Size ? Size : i;
            j = j < 0 ? 0 : j > Size ? Size : j;
            return Heights[j * Verts + i];
        }

        /// <summary>A cell's height: the mean of its four corners.</summary>
        public float CellHeight(int x, int y) =>
            (LatticeHeight(x, y) + LatticeHeight(x + 1, y) + LatticeHeight(x, y + 1) + LatticeHeight(x + 1, y + 1)) * 0.25f;

        /// <summary>Bilinear between the four vertices around (x, z), clamped to the lattice.</summary>
        public double Bilinear(double x, double z)
        {
            x = x < 0 ? 0 : x > Size ? Size : x;
            z = z < 0 ? 0 : z > Size ? Size : z;
            int i = Math.Min((int)x, Size - 1), j = Math.Min((int)z, Size - 1);
            double fx = x - i, fz = z - j;
            double top = LatticeHeight(i, j) + (LatticeHeight(i + 1, j) - LatticeHeight(i, j)) * fx;
            double bottom = LatticeHeight(i, j + 1) + (LatticeHeight(i + 1, j + 1) - LatticeHeight(i, j + 1)) * fx;
            return top + (bottom - top) * fz;
        }

        /// <summary>
        /// The height of the surface mesh at (x, z): the triangle of the cell that holds the point,
        /// split along the same checkerboard diagonal as TerrainSystem.BuildIndices.
        /// </summary>
        public float SurfaceHeight(float x, float z)
        {
            x = x < 0 ? 0 : x > Size ? Size : x;
            z = z < 0 ? 0 : z > Size ? Size : z;
            int i = Math.Min((int)x, Size - 1), j = Math.Min((int)z, Size - 1);
            float fx = x - i, fz = z - j;
            float a = LatticeHeight(i, j), b = LatticeHeight(i + 1, j);
            float c = LatticeHeight(i, j + 1), d = LatticeHeight(i + 1, j + 1);
            if (((i + j) & 1) == 0)
                // Diagonal from b to c.
                return fx + fz <= 1f ? a + (b - a) * fx + (c - a) * fz
                                     : d + (c - d) * (1f - fx) + (b - d) * (1f - fz);
            // Diagonal from a to d.
            return fx >= fz ? a + (b - a) * fx + (d - b) * fz
                            : a + (c - a) * fz + (d - c) * fx;
        }
    }
}
