/*
 * Grid helpers for square fields stored row by row (index y*n+x): a separable box blur, a chamfer
 * distance transform from seed cells, smoothstep and clamp helpers, and seeded lattice value
 * noise. The static functions touch no shared state and return newly allocated arrays. After
 * construction, ValueNoise holds only its seed, inverse wavelength and amplitude, so the same seed
 * and inputs always give the same value.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Field functions shared with the web's terrain, so the server and the client derive walls, zones,
    /// sight and fog from the same geography.
    /// </summary>
    public static class TerrainNoise
    {
        /// <summary>
        /// Separable box blur, clamping at the edges.
        /// </summary>
        public static float[] BoxBlur(float[] src, int n, int r)
        {
            // tmp holds the horizontal pass and the vertical pass reads it, so the two
            // one-dimensional passes together average a (2r+1)-square window.
            var tmp = new float[n * n];
            var dst = new float[n * n];
            // The divisor is always the full window width, even at the edges, because clamped
            // indices repeat the edge cell rather than shrinking the window: with r=1 at x=0, the
            // cell averages src[0], src[0] and src[1] over 3.
            double width = 2.0 * r + 1;

            for (int y = 0; y < n; y++)
            {
                int row = y * n;
                for (int x = 0; x < n; x++)
                {
                    double s = 0;
                    for (int k = -r; k <= r; k++)
                    {
                        int xx = x + k;
                        if (xx < 0) xx = 0; else if (xx > n - 1) xx = n - 1;
                        s += src[row + xx];
                    }
                    tmp[row + x] = (float)(s / width);
                }
            }

            // The second pass runs column by column over tmp; the loop order does not change the
            // result.
            for (int x = 0; x < n; x++)
                for (int y = 0; y < n; y++)
                {
                    double s = 0;
                    for (int k = -r; k <= r; k++)
                    {
                        int yy = y + k;
                        if (yy < 0) yy = 0; else if (yy > n - 1) yy = n - 1;
                        s += tmp[yy * n + x];
                    }
                    dst[y * n + x] = (float)(s / width);
                }

            return dst;
        }

        /// <summary>
        /// Distance from every cell to the nearest seed cell, in cells, with fractional distances:
        /// a two-pass chamfer with a cost of one along an axis and sqrt(2) along a diagonal.
        /// </summary>
        public static float[] ChamferDistance(int size, Func<int, bool> isSeed)
        {
            var dist = new float[size * size];
            const double cardinal = 1.0, diagonal = 1.4142135623730951;

            // Lowers dist[k] to dist[from]+cost when that is shorter. Because it reads neighbours
            // already updated in the same sweep, one pass carries distances across the whole grid
            // in its direction.
            void Relax(int k, int from, double cost)
            {
                double v = dist[from] + cost;
                if (v < dist[k]) dist[k] = (float)v;
            }

            // Non-seed cells start at 1e9, meaning unreached; with no seed at all, every cell
            // stays 1e9.
            for (int k = 0; k < dist.Length; k++)
                dist[k] = isSeed(k) ? 0f : 1e9f;

            // Forward sweep from top-left: each cell relaxes from its left, up, up-left and
            // up-right neighbours, all already visited in this sweep.
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int k = y * size + x;
                    if (x > 0) Relax(k, k - 1, cardinal);
                    if (y > 0)
                    {
                        Relax(k, k - size, cardinal);
                        if (x > 0) Relax(k, k - size - 1, diagonal);
                        if (x < size - 1) Relax(k, k - size + 1, diagonal);
                    }
                }

            // The backward sweep mirrors the forward one so distances also reach cells above and
            // to the left of a seed. For a seed at (0,0), cell (1,1) ends at 1.414 and cell (2,1)
            // at 2.414 (1.414+1).
            for (int y = size - 1; y >= 0; y--)
                for (int x = size - 1; x >= 0; x--)
                {
                    int k = y * size + x;
                    if (x < size - 1) Relax(k, k + 1, cardinal);
                    if (y < size - 1)
                    {
                        Relax(k, k + size, cardinal);
                        if (x < size - 1) Relax(k, k + size + 1, diagonal);
                        if (x > 0) Relax(k, k + size - 1, diagonal);
                    }
                }

            return dist;
        }

        public static double Smoothstep(double a, double b, double x)
        {
            // Normalises x into the range a..b before clamping. Smoothstep(0,10,2.5) gives t=0.25
            // and a result of 0.0625*2.5=0.15625.
            double t = (x - a) / (b - a);
            t = t < 0 ? 0 : (t > 1 ? 1 : t);
            return t * t * (3 - 2 * t);
        }

        public static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        /// <summary>
        /// Lattice value noise with a smoothstep fade between lattice points, scaled to the given amplitude
        /// either side of zero.
        /// </summary>
        public sealed class ValueNoise
        {
            readonly uint _seed;
            /// <summary>
            /// The inverse is stored so Sample multiplies instead of divides; a wavelength of 10
            /// puts lattice points 10 world units apart.
            /// </summary>
            readonly double _inv, _amplitude;

            public ValueNoise(int seed, double wavelength, double amplitude)
            {
                _seed = (uint)seed;
                _inv = 1.0 / wavelength;
                _amplitude = amplitude;
            }

            double Lattice(int ix, int iy)
            {
                // Mixes the seed and both lattice coordinates into one unsigned hash, so each
                // lattice point gets a fixed pseudo-random value for a given seed.
                uint h = _seed ^ (uint)(ix * 668265261) ^ (uint)(iy * unchecked((int)0x9E3779B1));
                h = (h ^ h >> 15) * (h | 1u);
                h ^= h + (h ^ h >> 7) * (h | 61u);
                // Dividing by 2^32 maps the 32-bit hash into [0,1).
                return (h ^ h >> 14) / 4294967296.0;
            }

            public double Sample(double x, double z)
            {
                double fx = x * _inv, fz = z * _inv;
                // Floor rather than truncation, so negative coordinates pick the cell below: -0.3
                // gives cell -1 with a fraction of 0.7.
                double x0 = Math.Floor(fx), z0 = Math.Floor(fz);
                int ix = (int)x0, iz = (int)z0;
                double gx = fx - x0, gz = fz - z0;
                // Uses the same cubic fade as Smoothstep, which flattens the slope at lattice
                // points so cell borders do not show as creases.
                double ux = gx * gx * (3 - 2 * gx), uz = gz * gz * (3 - 2 * gz);
                double a = Lattice(ix, iz), b = Lattice(ix + 1, iz);
                double c = Lattice(ix, iz + 1), d = Lattice(ix + 1, iz + 1);
                double top = a + (b - a) * ux, bottom = c + (d - c) * ux;
                double n = top + (bottom - top) * uz;
                // Maps [0,1) to [-1,1) and scales it, so an amplitude of 2 gives values in [-2,2).
                return (n * 2 - 1) * _amplitude;
            }
        }
    }
}
