/*
 * Holds the tech tree's fixed node and edge tables and the pure queries a view runs over them:
 * lane ordering, grid-cell lookup, tier and text filtering, and hover highlighting. Nodes are
 * addressed by their position in the Nodes array. Edges store From and To as such positions, and
 * Visible reads Copy's text arrays at the same position, so the node order, the edge endpoints and
 * those text arrays must stay aligned. Lanes and NodesInCell place cards in a lane-by-tier grid,
 * Visible decides which of them show, and EdgesTouching and Hot pick out what to emphasise while
 * one card is hovered. Every query is static and keeps no state between calls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>An inline icon inside a node's costs.</summary>
    public readonly struct TechChip
    {
        /// <summary>
        /// In Nodes, Item -1 appears only on chips whose Spin is true, and every chip with Spin
        /// true has Item -1; all other chips use non-negative item numbers.
        /// </summary>
        public readonly int Item;       // item kind
        /// <summary>
        /// Every chip in Nodes has a positive quantity; the struct itself accepts any int.
        /// </summary>
        public readonly int Qty;
        /// <summary>
        /// Colour held as an int. In Nodes, chips with the same Item always carry the same Color
        /// (every Item 2 chip shares one value, every Item 4 chip another), so the value follows
        /// the item rather than the node.
        /// </summary>
        public readonly int Color;
        /// <summary>
        /// Set only on the Item -1 chips in Nodes; the struct places no rule tying it to Item.
        /// </summary>
        public readonly bool Spin;

        /// <summary>
        /// Stores the four values exactly as given, with no range checks.
        /// </summary>
        public TechChip(int item, int qty, int color, bool spin)
        {
            Item = item; Qty = qty; Color = color; Spin = spin;
        }
    }

    /// <summary>A graph node.</summary>
    public readonly struct TechNodeData
    {
        /// <summary>
        /// Starts with s for structures and u for units, followed by the same number as Type; for
        /// example, "s23" has Type 23. Nothing in this file looks nodes up by Id, because edges and
        /// text use array position instead.
        /// </summary>
        public readonly string Id;
        /// <summary>
        /// Structure entries in Nodes come first and Unit entries after them; the two kinds differ
        /// in the data they carry (units have no footprint, no chips and no recipes).
        /// </summary>
        public readonly TechNodeKind Kind;
        public readonly int Type;           // numeric structure or unit type
        /// <summary>
        /// Column of the grid, compared directly by Lanes and NodesInCell. No node in Nodes uses
        /// Unaligned, so Lanes returns three lanes for this table.
        /// </summary>
        public readonly TechLane Lane;
        /// <summary>
        /// Row of the grid, from 1 to 3 in Nodes, matching Tiers. It must stay nonzero, since 0 is
        /// the AllTiers value and selecting it shows every tier.
        /// </summary>
        public readonly int Tier;
        /// <summary>
        /// Whole number per node, from 50 up to 6000 in Nodes.
        /// </summary>
        public readonly int Hp;
        /// <summary>
        /// Signed value that is negative for many structures, positive for some, and zero for every
        /// unit. It is a double so that fractional entries such as 37.5 and 168.75 are kept
        /// exactly.
        /// </summary>
        public readonly double Power;
        /// <summary>
        /// Width and height of the footprint in whole cells. Structures in Nodes use 1 to 5 per
        /// side, and units use 0 by 0.
        /// </summary>
        public readonly int FootprintW;
        public readonly int FootprintH;
        /// <summary>
        /// True for some Commander structures and false for every Builder, Shared and Unit node in
        /// Nodes.
        /// </summary>
        public readonly bool HasRange;
        /// <summary>
        /// A count only, with no recipes attached here. It is zero for most nodes and all units,
        /// and at most 5 (s38) in Nodes.
        /// </summary>
        public readonly int RecipeCount;
        /// <summary>
        /// Cost chips in the order listed. Units hold an empty array rather than null, so a loop
        /// over Chips needs no null check for any entry in Nodes; the array is shared, not copied,
        /// by the constructor.
        /// </summary>
        public readonly TechChip[] Chips;

        /// <summary>
        /// Assigns every field as given, with no validation.
        /// </summary>
        public TechNodeData(string id, TechNodeKind kind, int type, TechLane lane, int tier,
            int hp, double power, int footprintW, int footprintH, bool hasRange, int recipeCount, TechChip[] chips)
        {
            Id = id; Kind = kind; Type = type; Lane = lane; Tier = tier;
            Hp = hp; Power = power; FootprintW = footprintW; FootprintH = footprintH; HasRange = hasRange;
            RecipeCount = recipeCount; Chips = chips;
        }
    }

    /// <summary>A graph edge.</summary>
    public readonly struct TechEdgeData
    {
        /// <summary>
        /// Positions in Nodes, not Type numbers or Ids: From 20 is the 21st node, s24, not
        /// structure type 20. Both ends must be below Nodes.Length, or Hot will index past its
        /// array.
        /// </summary>
        public readonly int From;
        public readonly int To;
        /// <summary>
        /// In Edges, Resource links carry a real item and colour, while every Build link sets both
        /// Item and Color to -1.
        /// </summary>
        public readonly TechEdgeKind Kind;
        /// <summary>
        /// The item the link stands for on Resource edges, and -1 on Build edges. The same pair of
        /// nodes can appear more than once with different items.
        /// </summary>
        public readonly int Item;
        /// <summary>
        /// Colour held as an int. On Resource edges it equals the Color of a chip with the same
        /// Item wherever both appear (item 2 uses the same value in both tables).
        /// </summary>
        public readonly int Color;

        /// <summary>
        /// Stores the five values as given, with no check that the indices fall inside Nodes.
        /// </summary>
        public TechEdgeData(int from, int to, TechEdgeKind kind, int item, int color)
        {
            // No validation happens here; a self-loop or an out-of-range index would be accepted.
            From = from; To = to; Kind = kind; Item = item; Color = color;
        }
    }

    /// <summary>The tech tree's pure model: its nodes and edges, and the
    /// filters and highlighting over them.</summary>
    public static class TechTreeGraph
    {
        /// <summary>
        /// Tier filter value meaning "no tier restriction". Visible skips the tier test when given
        /// 0, and no node uses tier 0, so this value cannot collide with a real row.
        /// </summary>
        public const int AllTiers = 0;

        /// <summary>Lanes in display order; <see cref="TechLane.Unaligned"/> only when used.</summary>
        public static TechLane[] Lanes(TechNodeData[] nodes)
        {
            // Scans every node with no early exit. The result depends only on whether at least one
            // Unaligned node exists.
            bool unaligned = false;
            foreach (TechNodeData n in nodes)
                if (n.Lane == TechLane.Unaligned) unaligned = true;
            // Returns a fresh array on each call, so a caller may modify the result without
            // affecting later calls. The three fixed lanes always come in the same order, and
            // Unaligned, when present, is always last.
            return unaligned
                ? new[] { TechLane.Builder, TechLane.Shared, TechLane.Commander, TechLane.Unaligned }
                : new[] { TechLane.Builder, TechLane.Shared, TechLane.Commander };
        }

        /// <summary>Indices of the nodes in one grid cell (lane, tier).</summary>
        public static List<int> NodesInCell(TechNodeData[] nodes, TechLane lane, int tier)
        {
            // A cell with no nodes yields an empty list, not null.
            var indices = new List<int>();
            // Scans in index order, so the indices come back ascending. For example, Builder at
            // tier 3 gives 30 (s39) and then 39 (s48).
            for (int i = 0; i < nodes.Length; i++)
            {
                // Both lane and tier must match exactly; there is no AllTiers shortcut here, so
                // tier 0 finds nothing in Nodes.
                if (nodes[i].Lane == lane && nodes[i].Tier == tier)
                    indices.Add(i);
            }
            return indices;
        }

        /// <summary>Whether a node shows at all: the tier filter, and the
        /// filter box, which matches cards by name/summary/price
        /// (case-insensitive).</summary>
        public static bool Visible(TechNodeData[] nodes, int index, int tierFilter, string query)
        {
            // The tier test runs first, and a node that fails it is hidden even when the text
            // matches. For example, tierFilter 2 hides s2 (tier 1) whatever the query is.
            if (tierFilter != AllTiers && nodes[index].Tier != tierFilter) return false;
            // A null query is treated as empty. Surrounding whitespace is trimmed but inner spaces
            // are kept, so "  ab cd " becomes "ab cd".
            string q = (query ?? "").Trim().ToLowerInvariant();
            // A blank or whitespace-only query matches every node that passed the tier test, and
            // Copy is not read at all.
            if (q.Length == 0) return true;
            // Reads four of Copy's arrays at the same index as the node, so each must have an
            // entry for every position in nodes. The fields are joined with single spaces, so a
            // query containing a space can match across the end of one field and the start of the
            // next.
            string hay = (Copy.TechNodeName[index] + " " + Copy.TechNodeSummary[index]
                + " " + Copy.TechNodeCost[index] + " " + Copy.TechNodeRangeValue[index])
                .ToLowerInvariant();
            // Both sides are lowered with the invariant culture before the ordinal Contains, which
            // is what makes the match case-insensitive.
            return hay.Contains(q);
        }

        /// <summary>Indices (into <paramref name="edges"/>) touching a node — the
        /// highlighted set while a card is hovered.</summary>
        public static List<int> EdgesTouching(TechEdgeData[] edges, int node)
        {
            // Returns edge positions rather than node positions, so the caller reads Edges[e] to
            // find the far end.
            var indices = new List<int>();
            // A self-loop is listed once, because the two tests are joined by ||. Repeated pairs
            // are listed separately: node 1 (s3) and node 23 (s29) share two edges, with items 2
            // and 17, and both are returned.
            for (int e = 0; e < edges.Length; e++)
                if (edges[e].From == node || edges[e].To == node) indices.Add(e);
            // Empty when the node has no links; the list is in ascending edge order.
            return indices;
        }

        /// <summary>Which nodes light up while <paramref name="hover"/> is
        /// hovered: itself plus every node it links. null with no
        /// hover (everything shows).</summary>
        public static bool[] Hot(int nodeCount, TechEdgeData[] edges, int hover)
        {
            // Any negative hover returns null. Callers must read null as "nothing dimmed" rather
            // than "nothing lit".
            if (hover < 0) return null;
            // Sized by nodeCount. hover and every edge endpoint must be below nodeCount, or the
            // indexing throws IndexOutOfRangeException.
            var hot = new bool[nodeCount];
            // The hovered node stays lit even when it has no edges.
            hot[hover] = true;
            // Follows links in both directions but only one step out. Hovering 20 (s24) lights 20,
            // its build targets 67, 69, 71 and 72, and 66 (u150), which points at it; neighbours
            // of those nodes stay dark. Repeated or duplicate edges simply set the same flags
            // again.
            foreach (TechEdgeData e in edges)
                if (e.From == hover || e.To == hover) { hot[e.From] = true; hot[e.To] = true; }
            return hot;
        }

        /// <summary>
        /// Order is significant: position, not Id, is the key used by Edges and by Copy's text
        /// arrays, so inserting or reordering entries changes what every later index refers to.
        /// Structures fill positions 0 to 65 and units fill 66 to 79. The Ids are not sorted by
        /// number; s34 sits between s22 and s23.
        /// </summary>
        public static readonly TechNodeData[] Nodes =
        {
            new TechNodeData("s2", TechNodeKind.Structure, 2, TechLane.Builder, 1, 200, 0, 3, 1, false, 0, new[]{ new TechChip(2, 10, 13225684, false) }),
            new TechNodeData("s3", TechNodeKind.Structure, 3, TechLane.Builder, 1, 200, -2.0, 2, 2, false, 3, new[]{ new TechChip(2, 10, 13225684, false) }),
            new TechNodeData("s4", TechNodeKind.Structure, 4, TechLane.Builder, 1, 200, 0, 2, 2, false, 1, new[]{ new TechChip(2, 15, 13225684, false) }),
            new TechNodeData("s5", TechNodeKind.Structure, 5, TechLane.Builder, 1, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 1, 13225684, false) }),
            new TechNodeData("s6", TechNodeKind.Structure, 6, TechLane.Builder, 1, 300, 0, 1, 2, false, 0, new[]{ new TechChip(2, 15, 13225684, false) }),
            new TechNodeData("s7", TechNodeKind.Structure, 7, TechLane.Commander, 2, 400, 0, 1, 1, true, 0, new[]{ new TechChip(2, 10, 13225684, false), new TechChip(-1, 375, 9676205, true) }),
            new TechNodeData("s9", TechNodeKind.Structure, 9, TechLane.Builder, 1, 80, 0, 1, 1, false, 0, new[]{ new TechChip(2, 3, 13225684, false) }),
            new TechNodeData("s10", TechNodeKind.Structure, 10, TechLane.Commander, 1, 200, 15.0, 1, 2, false, 0, new[]{ new TechChip(-1, 100, 9676205, true) }),
            new TechNodeData("s11", TechNodeKind.Structure, 11, TechLane.Shared, 1, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 5, 13225684, false) }),
            new TechNodeData("s12", TechNodeKind.Structure, 12, TechLane.Builder, 1, 500, 0, 1, 1, false, 0, new[]{ new TechChip(2, 4, 13225684, false) }),
            new TechNodeData("s14", TechNodeKind.Structure, 14, TechLane.Builder, 1, 1500, 0, 1, 1, false, 0, new[]{ new TechChip(2, 10, 13225684, false) }),
            new TechNodeData("s15", TechNodeKind.Structure, 15, TechLane.Commander, 1, 200, -50.0, 2, 2, false, 0, new[]{ new TechChip(-1, 360, 9676205, true) }),
            new TechNodeData("s16", TechNodeKind.Structure, 16, TechLane.Commander, 1, 350, 0, 1, 1, true, 0, new[]{ new TechChip(-1, 150, 9676205, true) }),
            new TechNodeData("s17", TechNodeKind.Structure, 17, TechLane.Builder, 1, 200, 0, 2, 2, false, 0, new[]{ new TechChip(2, 15, 13225684, false) }),
            new TechNodeData("s18", TechNodeKind.Structure, 18, TechLane.Builder, 1, 200, -4.0, 2, 2, false, 1, new[]{ new TechChip(2, 15, 13225684, false) }),
            new TechNodeData("s20", TechNodeKind.Structure, 20, TechLane.Commander, 2, 400, -4.0, 1, 2, true, 0, new[]{ new TechChip(2, 15, 13225684, false), new TechChip(4, 5, 6174888, false), new TechChip(-1, 750, 9676205, true) }),
            new TechNodeData("s21", TechNodeKind.Structure, 21, TechLane.Commander, 2, 350, 0, 2, 1, true, 0, new[]{ new TechChip(2, 20, 13225684, false), new TechChip(4, 2, 6174888, false), new TechChip(-1, 850, 9676205, true) }),
            new TechNodeData("s22", TechNodeKind.Structure, 22, TechLane.Builder, 1, 200, -3.0, 1, 1, false, 0, new[]{ new TechChip(2, 25, 13225684, false), new TechChip(4, 10, 6174888, false) }),
            new TechNodeData("s34", TechNodeKind.Structure, 34, TechLane.Commander, 2, 600, -9.0, 1, 1, true, 0, new[]{ new TechChip(2, 25, 13225684, false), new TechChip(4, 12, 6174888, false), new TechChip(-1, 1500, 9676205, true) }),
            new TechNodeData("s23", TechNodeKind.Structure, 23, TechLane.Commander, 2, 400, 37.5, 2, 2, false, 0, new[]{ new TechChip(-1, 250, 9676205, true) }),
            new TechNodeData("s24", TechNodeKind.Structure, 24, TechLane.Commander, 1, 800, -5.0, 3, 3, false, 0, new[]{ new TechChip(-1, 250, 9676205, true) }),
            new TechNodeData("s25", TechNodeKind.Structure, 25, TechLane.Commander, 1, 1200, -8.0, 3, 4, false, 0, new[]{ new TechChip(18, 10, 10389707, false), new TechChip(-1, 1250, 9676205, true) }),
            new TechNodeData("s26", TechNodeKind.Structure, 26, TechLane.Builder, 1, 200, -3.0, 2, 2, false, 0, new[]{ new TechChip(2, 20, 13225684, false), new TechChip(4, 5, 6174888, false) }),
            new TechNodeData("s29", TechNodeKind.Structure, 29, TechLane.Builder, 1, 200, -3.0, 2, 3, false, 2, new[]{ new TechChip(2, 25, 13225684, false), new TechChip(4, 5, 6174888, false) }),
            new TechNodeData("s30", TechNodeKind.Structure, 30, TechLane.Builder, 2, 200, -3.0, 2, 2, false, 4, new[]{ new TechChip(2, 20, 13225684, false), new TechChip(4, 5, 6174888, false) }),
            new TechNodeData("s31", TechNodeKind.Structure, 31, TechLane.Builder, 2, 220, -2.0, 1, 3, false, 0, new[]{ new TechChip(2, 10, 13225684, false), new TechChip(4, 5, 6174888, false) }),
            new TechNodeData("s32", TechNodeKind.Structure, 32, TechLane.Builder, 2, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 1, 13225684, false) }),
            new TechNodeData("s33", TechNodeKind.Structure, 33, TechLane.Builder, 2, 200, -4.0, 2, 3, false, 1, new[]{ new TechChip(2, 25, 13225684, false), new TechChip(8, 10, 13940842, false) }),
            new TechNodeData("s37", TechNodeKind.Structure, 37, TechLane.Builder, 1, 600, 0, 2, 2, false, 0, new[]{ new TechChip(2, 40, 13225684, false), new TechChip(4, 10, 6174888, false) }),
            new TechNodeData("s38", TechNodeKind.Structure, 38, TechLane.Builder, 1, 200, -3.0, 2, 2, false, 5, new[]{ new TechChip(2, 20, 13225684, false) }),
            new TechNodeData("s39", TechNodeKind.Structure, 39, TechLane.Builder, 3, 200, -5.0, 3, 3, false, 1, new[]{ new TechChip(2, 30, 13225684, false), new TechChip(4, 5, 6174888, false) }),
            new TechNodeData("s40", TechNodeKind.Structure, 40, TechLane.Commander, 2, 450, -200.0, 3, 3, false, 0, new[]{ new TechChip(-1, 1125, 9676205, true) }),
            new TechNodeData("s41", TechNodeKind.Structure, 41, TechLane.Commander, 1, 300, 0, 2, 2, false, 0, new[]{ new TechChip(2, 10, 13225684, false), new TechChip(-1, 50, 9676205, true) }),
            new TechNodeData("s42", TechNodeKind.Structure, 42, TechLane.Commander, 2, 600, 0, 3, 3, false, 0, new[]{ new TechChip(2, 60, 13225684, false), new TechChip(4, 15, 6174888, false), new TechChip(-1, 375, 9676205, true) }),
            new TechNodeData("s43", TechNodeKind.Structure, 43, TechLane.Commander, 1, 300, 0, 4, 2, false, 0, new[]{ new TechChip(2, 10, 13225684, false), new TechChip(-1, 150, 9676205, true) }),
            new TechNodeData("s44", TechNodeKind.Structure, 44, TechLane.Commander, 2, 600, 0, 4, 3, false, 0, new[]{ new TechChip(-1, 500, 9676205, true) }),
            new TechNodeData("s45", TechNodeKind.Structure, 45, TechLane.Commander, 1, 280, 0, 1, 1, true, 0, new[]{ new TechChip(-1, 100, 9676205, true) }),
            new TechNodeData("s46", TechNodeKind.Structure, 46, TechLane.Commander, 1, 500, 0, 1, 1, true, 0, new[]{ new TechChip(-1, 250, 9676205, true) }),
            new TechNodeData("s47", TechNodeKind.Structure, 47, TechLane.Builder, 2, 900, -12.0, 2, 2, false, 0, new[]{ new TechChip(2, 30, 13225684, false), new TechChip(8, 10, 13940842, false) }),
            new TechNodeData("s48", TechNodeKind.Structure, 48, TechLane.Builder, 3, 1500, -25.0, 4, 3, false, 0, new[]{ new TechChip(2, 60, 13225684, false), new TechChip(8, 22, 13940842, false), new TechChip(11, 4, 7644927, false) }),
            new TechNodeData("s49", TechNodeKind.Structure, 49, TechLane.Commander, 2, 1800, -16.0, 4, 4, false, 0, new[]{ new TechChip(9, 10, 8183997, false), new TechChip(15, 25, 11570236, false), new TechChip(-1, 3000, 9676205, true) }),
            new TechNodeData("s50", TechNodeKind.Structure, 50, TechLane.Commander, 3, 1400, 0, 2, 2, true, 0, new[]{ new TechChip(2, 60, 13225684, false), new TechChip(15, 12, 11570236, false), new TechChip(-1, 1875, 9676205, true) }),
            new TechNodeData("s51", TechNodeKind.Structure, 51, TechLane.Commander, 3, 1200, -20.0, 2, 2, true, 0, new[]{ new TechChip(2, 50, 13225684, false), new TechChip(4, 20, 6174888, false), new TechChip(15, 15, 11570236, false), new TechChip(-1, 2200, 9676205, true) }),
            new TechNodeData("s52", TechNodeKind.Structure, 52, TechLane.Commander, 3, 1500, -12.0, 2, 2, true, 0, new[]{ new TechChip(2, 150, 13225684, false), new TechChip(15, 40, 11570236, false), new TechChip(-1, 1900, 9676205, true) }),
            new TechNodeData("s53", TechNodeKind.Structure, 53, TechLane.Commander, 3, 2500, -25.0, 3, 3, true, 0, new[]{ new TechChip(2, 300, 13225684, false), new TechChip(9, 20, 8183997, false), new TechChip(15, 80, 11570236, false), new TechChip(-1, 6000, 9676205, true) }),
            new TechNodeData("s54", TechNodeKind.Structure, 54, TechLane.Commander, 2, 900, -8.0, 2, 2, true, 0, new[]{ new TechChip(2, 30, 13225684, false), new TechChip(15, 7, 11570236, false), new TechChip(-1, 1400, 9676205, true) }),
            new TechNodeData("s55", TechNodeKind.Structure, 55, TechLane.Builder, 1, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 8, 13225684, false) }),
            new TechNodeData("s56", TechNodeKind.Structure, 56, TechLane.Builder, 1, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 8, 13225684, false) }),
            new TechNodeData("s57", TechNodeKind.Structure, 57, TechLane.Builder, 2, 50, 0, 1, 1, false, 0, new[]{ new TechChip(2, 2, 13225684, false) }),
            new TechNodeData("s58", TechNodeKind.Structure, 58, TechLane.Commander, 2, 300, 0, 1, 1, false, 0, new[]{ new TechChip(-1, 200, 9676205, true) }),
            new TechNodeData("s59", TechNodeKind.Structure, 59, TechLane.Builder, 2, 200, 0, 2, 2, false, 0, new[]{ new TechChip(2, 10, 13225684, false) }),
            new TechNodeData("s60", TechNodeKind.Structure, 60, TechLane.Commander, 1, 200, 0, 1, 1, false, 0, new[]{ new TechChip(-1, 15, 9676205, true) }),
            new TechNodeData("s61", TechNodeKind.Structure, 61, TechLane.Builder, 2, 80, 0, 1, 1, false, 0, new[]{ new TechChip(2, 6, 13225684, false) }),
            new TechNodeData("s62", TechNodeKind.Structure, 62, TechLane.Commander, 1, 800, 45.0, 2, 2, false, 0, new[]{ new TechChip(-1, 300, 9676205, true) }),
            new TechNodeData("s63", TechNodeKind.Structure, 63, TechLane.Commander, 2, 1200, 112.5, 2, 2, false, 0, new[]{ new TechChip(-1, 560, 9676205, true) }),
            new TechNodeData("s64", TechNodeKind.Structure, 64, TechLane.Builder, 1, 300, -4.0, 2, 2, false, 0, new[]{ new TechChip(2, 30, 13225684, false), new TechChip(4, 10, 6174888, false) }),
            new TechNodeData("s65", TechNodeKind.Structure, 65, TechLane.Commander, 2, 1200, 168.75, 2, 2, false, 0, new[]{ new TechChip(-1, 1125, 9676205, true) }),
            new TechNodeData("s66", TechNodeKind.Structure, 66, TechLane.Commander, 3, 1800, 500.0, 3, 3, false, 0, new[]{ new TechChip(-1, 2500, 9676205, true) }),
            new TechNodeData("s67", TechNodeKind.Structure, 67, TechLane.Commander, 3, 6000, 0, 4, 3, false, 0, new[]{ new TechChip(-1, 7100, 9676205, true) }),
            new TechNodeData("s68", TechNodeKind.Structure, 68, TechLane.Commander, 1, 600, -2.0, 3, 3, false, 0, new[]{ new TechChip(-1, 360, 9676205, true) }),
            new TechNodeData("s71", TechNodeKind.Structure, 71, TechLane.Commander, 1, 350, 0, 3, 1, false, 0, new[]{ new TechChip(-1, 180, 9676205, true) }),
            new TechNodeData("s72", TechNodeKind.Structure, 72, TechLane.Builder, 1, 1400, -12.0, 5, 3, false, 0, new[]{ new TechChip(2, 60, 13225684, false), new TechChip(4, 20, 6174888, false) }),
            new TechNodeData("s73", TechNodeKind.Structure, 73, TechLane.Builder, 1, 1600, -8.0, 5, 5, false, 0, new[]{ new TechChip(2, 80, 13225684, false), new TechChip(4, 30, 6174888, false) }),
            new TechNodeData("s74", TechNodeKind.Structure, 74, TechLane.Commander, 1, 260, 0, 1, 1, true, 0, new[]{ new TechChip(-1, 300, 9676205, true) }),
            new TechNodeData("s75", TechNodeKind.Structure, 75, TechLane.Commander, 2, 450, 0, 1, 2, true, 0, new[]{ new TechChip(-1, 900, 9676205, true) }),
            new TechNodeData("s76", TechNodeKind.Structure, 76, TechLane.Commander, 3, 1100, 0, 2, 2, true, 0, new[]{ new TechChip(-1, 2200, 9676205, true) }),

            new TechNodeData("u150", TechNodeKind.Unit, 150, TechLane.Commander, 1, 1000, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u151", TechNodeKind.Unit, 151, TechLane.Commander, 1, 200, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u152", TechNodeKind.Unit, 152, TechLane.Commander, 2, 300, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u153", TechNodeKind.Unit, 153, TechLane.Commander, 1, 60, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u154", TechNodeKind.Unit, 154, TechLane.Commander, 3, 450, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u155", TechNodeKind.Unit, 155, TechLane.Commander, 1, 165, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u156", TechNodeKind.Unit, 156, TechLane.Commander, 1, 210, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u157", TechNodeKind.Unit, 157, TechLane.Commander, 2, 450, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u158", TechNodeKind.Unit, 158, TechLane.Commander, 2, 80, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u159", TechNodeKind.Unit, 159, TechLane.Commander, 2, 500, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u160", TechNodeKind.Unit, 160, TechLane.Commander, 2, 650, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u161", TechNodeKind.Unit, 161, TechLane.Commander, 3, 1000, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u162", TechNodeKind.Unit, 162, TechLane.Commander, 1, 6000, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
            new TechNodeData("u163", TechNodeKind.Unit, 163, TechLane.Commander, 2, 650, 0, 0, 0, false, 0, System.Array.Empty<TechChip>()),
        };

        /// <summary>
        /// Resource edges come first, then Build edges. Build links run both ways between
        /// structures and units, for example from 20 (s24) to unit 67 (u151), and from unit 66
        /// (u150) to structure 5 (s7). Each entry counts as its own edge even when a pair repeats,
        /// so arrows and highlights treat 1 to 23 with item 2 and 1 to 23 with item 17 as two
        /// links.
        /// </summary>
        public static readonly TechEdgeData[] Edges =
        {
            new TechEdgeData(0, 1, TechEdgeKind.Resource, 1, 9071423),
            new TechEdgeData(62, 1, TechEdgeKind.Resource, 7, 9415093),
            new TechEdgeData(13, 1, TechEdgeKind.Resource, 5, 7227072),
            new TechEdgeData(1, 2, TechEdgeKind.Resource, 2, 13225684),
            new TechEdgeData(2, 5, TechEdgeKind.Resource, 3, 15171584),
            new TechEdgeData(13, 14, TechEdgeKind.Resource, 5, 7227072),
            new TechEdgeData(14, 15, TechEdgeKind.Resource, 4, 6174888),
            new TechEdgeData(29, 16, TechEdgeKind.Resource, 6, 15103791),
            new TechEdgeData(14, 18, TechEdgeKind.Resource, 4, 6174888),
            new TechEdgeData(62, 23, TechEdgeKind.Resource, 7, 9415093),
            new TechEdgeData(0, 23, TechEdgeKind.Resource, 1, 9071423),
            new TechEdgeData(1, 23, TechEdgeKind.Resource, 2, 13225684),
            new TechEdgeData(1, 23, TechEdgeKind.Resource, 17, 9264614),
            new TechEdgeData(29, 24, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(14, 24, TechEdgeKind.Resource, 4, 6174888),
            new TechEdgeData(30, 24, TechEdgeKind.Resource, 16, 9344155),
            new TechEdgeData(29, 24, TechEdgeKind.Resource, 19, 4891593),
            new TechEdgeData(29, 24, TechEdgeKind.Resource, 14, 5083046),
            new TechEdgeData(14, 27, TechEdgeKind.Resource, 4, 6174888),
            new TechEdgeData(1, 29, TechEdgeKind.Resource, 2, 13225684),
            new TechEdgeData(23, 29, TechEdgeKind.Resource, 8, 13940842),
            new TechEdgeData(1, 29, TechEdgeKind.Resource, 13, 8094344),
            new TechEdgeData(1, 29, TechEdgeKind.Resource, 17, 9264614),
            new TechEdgeData(14, 29, TechEdgeKind.Resource, 4, 6174888),
            new TechEdgeData(29, 30, TechEdgeKind.Resource, 14, 5083046),
            new TechEdgeData(27, 30, TechEdgeKind.Resource, 10, 6418687),
            new TechEdgeData(23, 21, TechEdgeKind.Resource, 18, 10389707),
            new TechEdgeData(23, 27, TechEdgeKind.Resource, 8, 13940842),
            new TechEdgeData(23, 38, TechEdgeKind.Resource, 8, 13940842),
            new TechEdgeData(23, 39, TechEdgeKind.Resource, 8, 13940842),
            new TechEdgeData(24, 39, TechEdgeKind.Resource, 11, 7644927),
            new TechEdgeData(24, 40, TechEdgeKind.Resource, 9, 8183997),
            new TechEdgeData(29, 40, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(29, 41, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(29, 42, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(29, 43, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(24, 44, TechEdgeKind.Resource, 9, 8183997),
            new TechEdgeData(29, 44, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(29, 45, TechEdgeKind.Resource, 15, 11570236),
            new TechEdgeData(20, 67, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(20, 69, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(20, 71, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(20, 72, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 68, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 73, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 74, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 79, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 75, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(21, 76, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(40, 70, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(40, 77, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 5, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 7, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 8, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 11, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 12, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 15, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 16, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 18, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 19, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 20, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(67, 21, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 31, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 32, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 33, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 34, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 35, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 36, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(67, 37, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 40, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 41, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 42, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 43, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 44, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 45, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 49, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 51, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(67, 53, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 54, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 56, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 57, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 58, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 59, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 60, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(66, 63, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(68, 64, TechEdgeKind.Build, -1, -1),
            new TechEdgeData(70, 65, TechEdgeKind.Build, -1, -1),
        };

        /// <summary>Tier rows in order.</summary>
        public static readonly int[] Tiers = { 1, 2, 3 };
    }
}
