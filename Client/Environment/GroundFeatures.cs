/*
 * Tints a per-vertex terrain colour array from a JSON description of map features. Apply parses
 * the JSON into the nested serializable classes, then stamps resource nodes, titanium field cells
 * and coal spots, in that order, each as a soft disc blended towards a fixed tint. Each stamp
 * lerps from the colour already in the array, so later stamps layer over earlier ones where they
 * overlap. Empty, unreadable or null-parsing JSON leaves the colours unchanged.
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Paints the ground features from the map's extra data: resource nodes read
    /// as their material, titanium fields as exposed titanium, and coal spots as
    /// a faint dark stain in the rock.
    /// </summary>
    public static class GroundFeatures
    {
        /// <summary>
        /// Tints are packed as 0xRRGGBB and unpacked into opaque Color32 values inside Stamp.
        /// </summary>
        private const int OreHex = 0x5E3B27;
        private const int CrystalHex = 0x5A4682;
        private const int TitaniumHex = 0x7F868D;
        private const int CoalHex = 0x2B2826;

        public static void Apply(Color32[] colors, TerrainField field, string extraJson)
        {
            // A JSON parse failure is caught, logged as a warning and leaves the array untouched,
            // so a bad features string never stops the caller.
            if (string.IsNullOrEmpty(extraJson)) return;
            ExtraJson extra;
            try
            {
                extra = JsonUtility.FromJson<ExtraJson>(extraJson);
            }
            catch (Exception e)
            {
                Debug.LogWarning("Environment: could not read map features: " + e.Message);
                return;
            }
            if (extra == null) return;

            // Nodes are centred on their cell by the +0.5 offset; only the exact string "crystal"
            // picks the crystal tint, and any other resource value gets the ore tint.
            if (extra.nodes != null)
                foreach (var node in extra.nodes)
                    Stamp(colors, field, node.x + 0.5, node.y + 0.5, 2.2,
                        node.resource == "crystal" ? CrystalHex : OreHex, 0.85f);

            // Null fields and fields without a cell list are skipped one by one instead of ending
            // the whole pass.
            if (extra.titaniumFields != null)
                foreach (var titaniumField in extra.titaniumFields)
                    if (titaniumField != null && titaniumField.cells != null)
                        foreach (var cell in titaniumField.cells)
                            Stamp(colors, field, cell.x + 0.5, cell.y + 0.5, 1.1,
                                TitaniumHex, 0.7f);

            // Coal spots are offset by a full cell rather than half, which places them on a cell
            // corner one step in from the given x and y.
            if (extra.coalSpots != null)
                foreach (var spot in extra.coalSpots)
                    Stamp(colors, field, spot.x + 1, spot.y + 1, 2.0,
                        CoalHex, 0.35f);
        }

        private static void Stamp(Color32[] colors, TerrainField field,
            double cx, double cz, double radius, int hex, float strength)
        {
            // The colour array is read as a square grid of Verts by Verts entries, indexed z * n +
            // x, so it must hold at least that many entries.
            int n = field.Verts;
            // The disc's bounding box is clamped to the grid. For example, cx = 0.5 and radius 2.2
            // give x0 = max(0, floor(-1.7)) = 0 and x1 = ceil(2.7) = 3 when n is larger.
            int x0 = Math.Max(0, (int)Math.Floor(cx - radius));
            int x1 = Math.Min(n - 1, (int)Math.Ceiling(cx + radius));
            int z0 = Math.Max(0, (int)Math.Floor(cz - radius));
            int z1 = Math.Min(n - 1, (int)Math.Ceiling(cz + radius));
            var tint = new Color32((byte)((hex >> 16) & 255), (byte)((hex >> 8) & 255),
                (byte)(hex & 255), 255);

            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // Full strength at the node, easing out to nothing by the edge.
                    double d = Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
                    // The falloff runs from 0.55 of the radius out to the radius itself, so with
                    // radius 2.2 it spans 1.21 to 2.2. The result is scaled by strength, which
                    // sets the largest blend weight a stamp can reach.
                    float a = (float)(1 - TerrainNoise.Smoothstep(radius * 0.55, radius, d)) * strength;
                    if (a <= 0f) continue;

                    int i = z * n + x;
                    colors[i] = Color32.Lerp(colors[i], tint, a);
                }
            }
        }

        // JsonUtility needs names and shapes that match the file exactly.
        [Serializable] private sealed class NodeJson { public int x; public int y; public string resource; public bool rich; }
        [Serializable] private sealed class CellJson { public int x; public int y; }
        [Serializable] private sealed class TitaniumFieldJson { public CellJson[] cells; }
        [Serializable] private sealed class ExtraJson
        {
            public NodeJson[] nodes;
            public TitaniumFieldJson[] titaniumFields;
            public CellJson[] coalSpots;
        }
    }
}
