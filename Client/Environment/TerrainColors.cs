using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// The ground's vertex colours, one per lattice vertex (z * Verts + x): the palette colour of the
    /// cell class under the vertex (plain, ridge, cliff, water), lighter with height and mottled by
    /// the map's seed.
    /// </summary>
    public static class TerrainColors
    {
        static readonly Color32 Plain = new Color32(86, 92, 64, 255);
        static readonly Color32 Ridge = new Color32(112, 104, 86, 255);
        static readonly Color32 Cliff = new Color32(78, 72, 66, 255);
        static readonly Color32 Shore = new Color32(60, 66, 58, 255);

        public static Color32[] Resolve(TerrainField field, MapInfo map)
        {
            int n = field.Verts, size = field.Size;
            var colors = new Color32[n * n];
            var mottle = new TerrainNoise.ValueNoise(field.Seed, 9.0, 0.08);
            float span = Mathf.Max(1e-3f, field.MaxHeight - field.MinHeight);
            for (int z = 0; z < n; z++)
                for (int x = 0; x < n; x++)
                {
                    // The cell whose lower corner is this vertex, clamped onto the map.
                    int cx = Mathf.Min(x, size - 1), cz = Mathf.Min(z, size - 1), cell = cz * size + cx;
                    byte cls = map?.Classification != null && cell < map.Classification.Length ? map.Classification[cell] : (byte)0;
                    bool wet = map?.Water != null && cell < map.Water.Length && map.Water[cell] != 0;
                    Color32 c = wet ? Shore : cls == SimConstants.TERRAIN_CLIFF ? Cliff : cls == SimConstants.TERRAIN_RIDGE ? Ridge : Plain;
                    float h = (field.Heights[z * n + x] - field.MinHeight) / span;
                    float shade = 0.85f + 0.3f * h + (float)mottle.Sample(x, z);
                    colors[z * n + x] = new Color32(Scale(c.r, shade), Scale(c.g, shade), Scale(c.b, shade), 255);
                }
            return colors;
        }

        static byte Scale(byte v, float k) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * k), 0, 255);
    }
}
