using System.Collections.Generic;
using System.Globalization;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>Where the map keeps its deposits, re-parsed only when the map does: resource nodes and
    /// titanium fields travel as raw <see cref="MapInfo.ExtraJson"/> and become world objects nowhere. The panel
    /// reads which node it was pointed at back out of ExtraJson, and the remaining amounts out of the state's rows.
    /// </summary>
    public sealed class HudDepositFeed
    {
        /// <summary>How often the per-field titanium remainders refresh.</summary>
        public const double TitaniumRefreshMs = 200;

        private const int CrystalChargeFieldType = (int)StructureType.CrystalExtractor;
        private const int CrystalChargeRadiusCells = 4;
        private const double CapacityPerCrystalCell = 200;
        private const string ResourceCrystal = "crystal";

        /// <summary>
        /// All cell tables key on y * size + x. For example, with size 64, cell (3, 2) is 131.
        /// </summary>
        private readonly Dictionary<int, NodeJson> nodeByCell = new Dictionary<int, NodeJson>();
        private readonly Dictionary<int, int> fieldByCell = new Dictionary<int, int>();
        private readonly Dictionary<int, double> mapAmount = new Dictionary<int, double>();
        /// <summary>
        /// Cells seen as rows in any poll of the current state instance. It is cleared when the
        /// state instance or the map changes.
        /// </summary>
        private readonly HashSet<int> hadRow = new HashSet<int>();
        /// <summary>
        /// Cells seen as rows in this poll only.
        /// </summary>
        private readonly HashSet<int> hasRow = new HashSet<int>();
        private readonly List<double> sums = new List<double>();
        private readonly List<int> totals = new List<int>();
        private MapInfo parsedFor;
        private int size;
        private GameState rowsOf;
        private double nextTitaniumMs;

        [System.Serializable]
        private sealed class CellJson { public int x; public int y; public double amount; }

        [System.Serializable]
        private sealed class FieldJson { public CellJson[] cells; }

        [System.Serializable]
        private sealed class NodeJson { public int x; public int y; public string resource; public bool rich; }

        [System.Serializable]
        private sealed class ExtraJson { public NodeJson[] nodes; public FieldJson[] titaniumFields; }

        /// <summary>What deposit spot (<paramref name="x"/>, <paramref name="y"/>) is. <paramref name="rich"/> is the
        /// node flag as the map set it. <paramref name="remaining"/> reads the dynamic row when one exists and
        /// stays 0 otherwise.
        /// </summary>
        public bool TryNode(int x, int y, GameState state, out string resource, out bool rich, out double remaining)
        {
            Ensure();
            resource = "";
            rich = false;
            remaining = 0;
            // size <= 0 means no usable map, so every lookup misses.
            if (size <= 0 || !nodeByCell.TryGetValue(y * size + x, out NodeJson node)) return false;
            resource = node.resource ?? "";
            rich = node.rich;
            // The state's node rows are keyed by the invariant decimal string of the same
            // flattened index, for example "131".
            if (state?.nodes != null && state.nodes.TryGetValue((y * size + x).ToString(CultureInfo.InvariantCulture), out NodeState row)
                && row != null) remaining = row.remaining;
            return true;
        }

        /// <summary>A crystal charge field's capacity, summed over the crystal nodes of the map inside its radius
        /// of 4 cells: 200 per crystal cell, doubled where the node reads rich.
        /// </summary>
        public double CrystalFieldCapacity(int x, int y, int rot)
        {
            Ensure();
            TypeTables.FootprintCenterCell(CrystalChargeFieldType, x, y, rot,
                out float centerX, out float centerY);
            // Moves to cell-centre coordinates so the distance test below compares centre to
            // centre.
            double cx = centerX + 0.5, cy = centerY + 0.5;
            int radius = CrystalChargeRadiusCells;
            double reach = (double)radius * radius;
            double total = 0;
            // Scans one cell past the radius on each side so no cell is missed around the floor.
            // The test is squared against 16. For example, centre (10.5, 10.5): node (14, 10) has
            // dx 4 and dy 0, giving 16, which counts. Node (14, 11) gives 17, which does not.
            for (int yy = (int)System.Math.Floor(cy) - radius - 1; yy <= (int)System.Math.Floor(cy) + radius + 1; yy++)
            {
                for (int xx = (int)System.Math.Floor(cx) - radius - 1; xx <= (int)System.Math.Floor(cx) + radius + 1; xx++)
                {
                    // The bounds check is required because y * size + x for an out-of-range x
                    // would alias a cell on another row.
                    if (xx < 0 || yy < 0 || xx >= size || yy >= size
                        || !nodeByCell.TryGetValue(yy * size + xx, out NodeJson node) || node.resource != ResourceCrystal) continue;
                    double dx = xx + 0.5 - cx, dy = yy + 0.5 - cy;
                    if (dx * dx + dy * dy > reach) continue;
                    total += CapacityPerCrystalCell * (node.rich ? 2 : 1);
                }
            }
            return total;
        }

        /// <summary>Whether cell <paramref name="cell"/> is a rich node, per the map's own flag.
        /// </summary>
        public bool RichAt(int cell)
        {
            Ensure();
            return nodeByCell.TryGetValue(cell, out NodeJson node) && node.rich;
        }

        /// <summary>Titanium remainders, summed per field from the dynamic cells the state still carries and the
        /// map's own per-cell amount for cells never seen as rows, so the readout falls as the field is mined.
        /// A row whose cell belongs to no field of the map is ignored.
        /// </summary>
        public void FeedTitanium(HudBridge bridge, GameState state, double nowMs)
        {
            // Returns before Ensure, so a full recount runs at most once per 200 ms. The deadline
            // advances even when the map has no fields.
            if (state == null || nowMs < nextTitaniumMs) return;
            nextTitaniumMs = nowMs + TitaniumRefreshMs;
            Ensure();
            // With no titanium fields nothing is handed to the bridge.
            if (sums.Count == 0) return;
            // Row history belongs to one state instance. A new instance starts its history empty.
            if (!ReferenceEquals(rowsOf, state))
            {
                rowsOf = state;
                hadRow.Clear();
            }
            for (int i = 0; i < sums.Count; i++) sums[i] = 0;
            hasRow.Clear();
            if (state.titaniumCells != null)
            {
                foreach (System.Collections.DictionaryEntry entry in state.titaniumCells.items)
                {
                    if (!(entry.Value is TitaniumCellState row)
                        || !int.TryParse(entry.Key as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cell)
                        || !fieldByCell.TryGetValue(cell, out int index)) continue;
                    hasRow.Add(cell);
                    hadRow.Add(cell);
                    // Negative remainders count as 0.
                    sums[index] += System.Math.Max(0, row.remaining);
                }
            }
            // A cell the row map has carried at any point is the state's own record. Saves drop zero rows and
            // keep stale ones, so an entry can be 0 without the cell being depleted, and one missing entirely may
            // be stale as well; seeding either from the map would count it twice. A cell the state never carried
            // is fed from the map's own amount.
            foreach (KeyValuePair<int, double> cell in mapAmount)
            {
                if (!hasRow.Contains(cell.Key) && !hadRow.Contains(cell.Key))
                    sums[fieldByCell[cell.Key]] += cell.Value;
            }
            // Math.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
            for (int i = 0; i < sums.Count; i++) totals[i] = (int)System.Math.Round(sums[i]);
            bridge.SetTitaniumFieldsRemaining(totals);
        }

        /// <summary>
        /// Re-parses only when the World.Map reference changes. Any change clears every table and
        /// the row history, so no key built with an old size survives.
        /// </summary>
        private void Ensure()
        {
            MapInfo map = World.Map;
            if (map == parsedFor) return;
            parsedFor = map;
            size = map?.Size ?? 0;
            nodeByCell.Clear();
            fieldByCell.Clear();
            mapAmount.Clear();
            hadRow.Clear();
            sums.Clear();
            totals.Clear();
            rowsOf = null;
            // With no map, no extras or size 0, all tables stay empty. TryNode then returns false
            // and FeedTitanium stops early.
            if (map == null || string.IsNullOrEmpty(map.ExtraJson) || size <= 0) return;
            ExtraJson extras;
            try { extras = JsonUtility.FromJson<ExtraJson>(map.ExtraJson); }
            catch (System.ArgumentException ex) { Debug.LogWarning("[hud] map features did not parse: " + ex.Message); return; }
            if (extras?.nodes != null)
                foreach (NodeJson node in extras.nodes) nodeByCell[node.y * size + node.x] = node;
            if (extras?.titaniumFields == null) return;
            for (int i = 0; i < extras.titaniumFields.Length; i++)
            {
                // Every field gets a slot, even one with null cells, so slot i always matches
                // field i of the map.
                sums.Add(0);
                totals.Add(0);
                CellJson[] cells = extras.titaniumFields[i]?.cells;
                if (cells == null) continue;
                foreach (CellJson cell in cells)
                {
                    int key = cell.y * size + cell.x;
                    // A cell listed in several fields belongs to the first, so its amount is
                    // counted once.
                    if (fieldByCell.ContainsKey(key)) continue;
                    fieldByCell[key] = i;
                    mapAmount[key] = cell.amount;
                }
            }
        }
    }
}
