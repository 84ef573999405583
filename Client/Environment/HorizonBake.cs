using System;
using System.Threading.Tasks;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Bakes a horizon atlas from the terrain field: one tile per azimuth, each
    /// cell holding the steepest rise seen from it in that direction.
    /// </summary>
    public static class HorizonBake
    {
        /// <summary>
        /// Each azimuth takes one tile of a Columns by Columns atlas, so Azimuths must not exceed
        /// Columns².
        /// </summary>
        public const int Azimuths = 16;
        public const int Columns = 4;      // tiles per side of the atlas
        public const double MaxReach = 56; // metres

        public static Texture2D Bake(TerrainField field)
        {
            return ToTexture(BakeAtlas(field), field.Size);
        }

        public static byte[] BakeAtlas(TerrainField field)
        {
            int n = field.Size;
            // Size 256 gives a 1024 by 1024 single-byte atlas, 1 MiB.
            int atlas = n * Columns;
            var pixels = new byte[atlas * atlas];

            // Each azimuth writes only its own tile rows, so the parallel copies never overlap.
            Parallel.For(0, Azimuths, a =>
            {
                var tile = BakeTile(field, a);
                int tx = (a % Columns) * n;
                int ty = (a / Columns) * n;
                for (int j = 0; j < n; j++)
                    Buffer.BlockCopy(tile, j * n, pixels, (ty + j) * atlas + tx, n);
            });
            return pixels;
        }

        public static Texture2D ToTexture(byte[] atlas, int size)
        {
            int width = size * Columns;
            var tex = new Texture2D(width, width, TextureFormat.R8, false, true);
            tex.name = "PerimeterHorizon";
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The byte array must be exactly width² long for an R8 texture without mips.
            tex.SetPixelData(atlas, 0);
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// For each cell, march outwards along the azimuth and keep the steepest rise.
        /// Encoded as the elevation angle, scaled so a quarter turn reads 255.
        /// </summary>
        private static byte[] BakeTile(TerrainField field, int azimuthIndex)
        {
            int n = field.Size;
            var pixels = new byte[n * n];
            // Index 0 looks along +x and index 4 along +z, with 22.5 degrees between tiles.
            double angle = azimuthIndex / (double)Azimuths * Math.PI * 2.0;
            double dx = Math.Cos(angle), dz = Math.Sin(angle);

            for (int j = 0; j < n; j++)
            {
                double oz = j + 0.5;
                for (int i = 0; i < n; i++)
                {
                    double ox = i + 0.5;
                    // The small lift keeps the cell's own surface from registering as a rise.
                    double from = field.Bilinear(ox, oz) + 0.02;
                    double tan = 0;

                    // Steps grow with distance, 0.4 plus 6 percent of reach: 0.5, 0.93, 1.39 and
                    // so on, sampling sparser far out.
                    for (double reach = 0.5; reach < MaxReach; reach += 0.4 + reach * 0.06)
                    {
                        double sx = ox + dx * reach;
                        double sz = oz + dz * reach;
                        // Marching stops at the field edge. Ground beyond it adds no rise.
                        if (sx < 0 || sz < 0 || sx > n || sz > n) break;

                        double slope = (field.Bilinear(sx, sz) - from) / reach;
                        // tan starts at 0, so a cell that only sees lower ground encodes 0.
                        if (slope > tan) tan = slope;
                    }

                    double angleUp = Math.Atan(tan);
                    // 45 degrees is 127.5 and rounds away from zero to 128.
                    pixels[j * n + i] = (byte)Math.Min(255, Math.Round(angleUp / (Math.PI / 2) * 255, MidpointRounding.AwayFromZero));
                }
            }
            return pixels;
        }
    }
}
