/*
 * Holds the build menu's content as static tables and offers lookups that give an empty array,
 * never null, for a missing key. CategoryIds and CategoryMembers are parallel arrays: the name at
 * index i goes with the member list at index i. The private dictionaries can only be reached
 * through UnitBuildSet, ItemCost, FactoryProducts and Recipes. Each of these calls TryGetValue and
 * falls back to Array.Empty. Arrays are reference types, so a lookup hands back the stored array
 * itself. A caller that writes into a returned array changes the table for every later lookup.
 */
using System;
using System.Collections.Generic;
using static Perimeter.Sim.SimTables;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The buildable-content catalog: build-menu categories, the builder
    /// entries, per-unit tiered build sets, structure item costs, factory
    /// product sets and processing recipes, as plain mirrored tables.
    /// </summary>
    public static class BuildCatalog
    {
        // The seven build-menu categories and each id's members, in that
        // category's listing order.
        public static readonly string[] CategoryIds =
        {
            "mining", "logistics", "processing", "power", "defense", "research", "production"
        };
        /// <summary>
        /// Indexed the same way as CategoryIds: entry i lists the structure types of category i, in
        /// display order. For example, index 5 ("research") holds only type 26, and index 6
        /// ("production") holds 24, 25, 49 and 67.
        /// </summary>
        public static readonly int[][] CategoryMembers =
        {
            new[] { 2, 17, 72, 73, 31 },
            new[] { 5, 57, 55, 9, 61, 6, 37, 64, 32 },
            new[] { 3, 4, 18, 38, 29, 30, 33, 39 },
            new[] { 10, 23, 68, 71, 62, 63, 65, 66, 41, 42, 11, 59, 22, 15, 40, 43, 44 },
            new[] { 12, 14, 60, 16, 45, 46, 7, 20, 34, 21, 74, 75, 76, 58, 47, 48, 50, 51, 52, 53, 54 },
            new[] { 26 },
            new[] { 24, 25, 49, 67 }
        };

        // Builder build options: buildable by any Builder, independent of
        // the commander's build set. Which are actually shown is filtered
        // by the carried loadout.
        public static readonly int[] BuilderEntries =
        {
            2, 17, 3, 18, 4, 55, 5, 57, 6, 37, 9, 61, 11, 59, 22, 12, 14, 26,
            72, 73, 29, 30, 31, 32, 33, 38, 39, 47, 48, 64
        };

        // Team research unlock ids; an id's index is its bit in
        // BuildMenu.UnlockMask.
        public static readonly string[] UnlockIds = { "belt-mk2", "expanded-depots", "drone-capacity" };

        /// <summary>A tier's build-set members, or empty for a unit type
        /// with none. commanderBuildTier is clamped to 1..3.</summary>
        public static int[] UnitBuildSet(int unitType, int commanderBuildTier)
        {
            // Every BuildSets entry holds exactly three arrays, one per tier. The clamp below
            // depends on this to keep the index within 0..2.
            int[][] t;
            // An unknown unit type returns here, before any clamping. For example, 153 has no
            // entry, so its result is empty at every tier.
            if (!BuildSets.TryGetValue(unitType, out t)) return Array.Empty<int>();
            // Out-of-range tiers are pulled into 1..3 rather than rejected. For example, 0 or a
            // negative value becomes 1, and 5 becomes 3.
            int tier = commanderBuildTier < 1 ? 1
                : commanderBuildTier > 3 ? 3 : commanderBuildTier;
            // Tiers are 1-based and the arrays are 0-based, so tier 2 reads t[1]. For unit 150
            // that is the 27-type middle set.
            return t[tier - 1];
        }

        /// <summary>Item cost as {item,qty,...} pairs; empty for a structure
        /// without an item cost.</summary>
        public static int[] ItemCost(int type)
        {
            // Each cost is a flat array of item and quantity pairs, so its length is even. For
            // example, type 20 gives {2, 15, 4, 5}: 15 of item 2 and 5 of item 4.
            int[] c;
            // A structure with no entry, such as type 10, gets an empty array. Callers that step
            // through the array in pairs then do no work.
            return ItemCosts.TryGetValue(type, out c) ? c : Array.Empty<int>();
        }

        /// <summary>Factory product set; empty for a non-factory structure.</summary>
        public static int[] FactoryProducts(int type)
        {
            // Maps a factory structure type to the unit types it can produce, in listing order.
            // For example, 24 gives four unit types and 49 gives two.
            int[] p;
            // Types with no entry, such as 3, get an empty array rather than null.
            return Products.TryGetValue(type, out p) ? p : Array.Empty<int>();
        }

        /// <summary>
        /// Returns the stored recipe array for a structure type, or an empty array when the type
        /// has no recipes. For example, 3 yields three recipes, 4 yields one, and 2 yields none.
        /// </summary>
        public static CatalogRecipe[] Recipes(int type)
        {
            CatalogRecipe[] r;
            return RecipeTable.TryGetValue(type, out r) ? r : Array.Empty<CatalogRecipe>();
        }

        // ---- build-set tables ----
        // Tier 1, Tier 2, Tier 3 per unit type. Type 150's tiers are
        // nested, each a superset of the previous; the others are the same
        // at every tier.
        private static readonly Dictionary<int, int[][]> BuildSets = new Dictionary<int, int[][]>
        {
            [150] = new[]
            {
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41 },
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41, 40,
                    23, 7, 20, 34, 21, 75, 25, 42, 44, 54, 58, 63, 65 },
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41, 40,
                    23, 7, 20, 34, 21, 75, 25, 42, 44, 54, 58, 63, 65, 67, 49,
                    50, 76, 51, 52, 53, 66 }
            },
            [151] = new[]
            {
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41, 46, 62, 25 },
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41, 46, 62, 25 },
                new[] { 11, 1, 68, 71, 15, 10, 16, 45, 74, 60, 24, 43, 41, 46, 62, 25 }
            },
            [152] = new[]
            {
                new[] { 40, 23, 7, 20, 34, 21, 75, 25, 42, 44, 54, 58, 63, 65, 49 },
                new[] { 40, 23, 7, 20, 34, 21, 75, 25, 42, 44, 54, 58, 63, 65, 49 },
                new[] { 40, 23, 7, 20, 34, 21, 75, 25, 42, 44, 54, 58, 63, 65, 49 }
            },
            [154] = new[]
            {
                new[] { 67, 49, 50, 76, 51, 52, 53, 66 },
                new[] { 67, 49, 50, 76, 51, 52, 53, 66 },
                new[] { 67, 49, 50, 76, 51, 52, 53, 66 }
            }
        };

        // ---- item-cost table: structure type -> {item, qty, ...} ----
        private static readonly Dictionary<int, int[]> ItemCosts = new Dictionary<int, int[]>
        {
            [1] = new[] { 2, 1 },
            [2] = new[] { 2, 10 },
            [3] = new[] { 2, 10 },
            [4] = new[] { 2, 15 },
            [5] = new[] { 2, 1 },
            [6] = new[] { 2, 15 },
            [7] = new[] { 2, 10 },
            [9] = new[] { 2, 3 },
            [11] = new[] { 2, 5 },
            [12] = new[] { 2, 4 },
            [14] = new[] { 2, 10 },
            [17] = new[] { 2, 15 },
            [18] = new[] { 2, 15 },
            [20] = new[] { 2, 15, 4, 5 },
            [21] = new[] { 2, 20, 4, 2 },
            [22] = new[] { 2, 25, 4, 10 },
            [25] = new[] { 18, 10 },
            [26] = new[] { 2, 20, 4, 5 },
            [27] = new[] { 2, 30, 4, 10 },
            [28] = new[] { 2, 5 },
            [29] = new[] { 2, 25, 4, 5 },
            [30] = new[] { 2, 20, 4, 5 },
            [31] = new[] { 2, 10, 4, 5 },
            [32] = new[] { 2, 1 },
            [33] = new[] { 2, 25, 8, 10 },
            [34] = new[] { 2, 25, 4, 12 },
            [37] = new[] { 2, 40, 4, 10 },
            [38] = new[] { 2, 20 },
            [39] = new[] { 2, 30, 4, 5 },
            [41] = new[] { 2, 10 },
            [42] = new[] { 2, 60, 4, 15 },
            [43] = new[] { 2, 10 },
            [47] = new[] { 2, 30, 8, 10 },
            [48] = new[] { 2, 60, 8, 22, 11, 4 },
            [49] = new[] { 9, 10, 15, 25 },
            [50] = new[] { 2, 60, 15, 12 },
            [51] = new[] { 2, 50, 4, 20, 15, 15 },
            [52] = new[] { 2, 150, 15, 40 },
            [53] = new[] { 2, 300, 9, 20, 15, 80 },
            [54] = new[] { 2, 30, 15, 7 },
            [55] = new[] { 2, 8 },
            [56] = new[] { 2, 8 },
            [57] = new[] { 2, 2 },
            [59] = new[] { 2, 10 },
            [61] = new[] { 2, 6 },
            [64] = new[] { 2, 30, 4, 10 },
            [72] = new[] { 2, 60, 4, 20 },
            [73] = new[] { 2, 80, 4, 30 }
        };

        // ---- factory product table: structure type -> unit types ----
        private static readonly Dictionary<int, int[]> Products = new Dictionary<int, int[]>
        {
            [24] = new[] { 151, 153, 155, 156 },
            [25] = new[] { 152, 157, 158, 163, 159, 160 },
            [49] = new[] { 154, 161 }
        };

        /// <summary>
        /// The keys here (3, 4, 18, 29, 30, 33, 38, 39) are exactly the members of the "processing"
        /// category in CategoryMembers. Each CatalogRecipe is built from seven integers, and their
        /// meaning is defined by the CatalogRecipe constructor. The order of recipes within a key
        /// is the order Recipes returns them.
        /// </summary>
        private static readonly Dictionary<int, CatalogRecipe[]> RecipeTable =
            new Dictionary<int, CatalogRecipe[]>
        {
            [3] = new[]
            {
                new CatalogRecipe(1, 2, -1, 0, 2, 1, 2),
                new CatalogRecipe(7, 2, -1, 0, 13, 1, 2),
                new CatalogRecipe(5, 2, -1, 0, 17, 1, 2)
            },
            [4] = new[]
            {
                new CatalogRecipe(2, 1, -1, 0, 3, 4, 2)
            },
            [18] = new[]
            {
                new CatalogRecipe(5, 1, -1, 0, 4, 1, 2)
            },
            [29] = new[]
            {
                new CatalogRecipe(7, 1, 1, 1, 8, 1, 3),
                new CatalogRecipe(2, 1, 17, 1, 18, 1, 4)
            },
            [30] = new[]
            {
                new CatalogRecipe(15, 1, 4, 1, 9, 1, 4),
                new CatalogRecipe(15, 2, 16, 1, 11, 1, 6),
                new CatalogRecipe(19, 1, 14, 1, 20, 1, 6),
                new CatalogRecipe(20, 1, 16, 1, 21, 1, 8)
            },
            [33] = new[]
            {
                new CatalogRecipe(4, 1, -1, 0, 10, 1, 4)
            },
            [38] = new[]
            {
                new CatalogRecipe(2, 1, -1, 0, 12, 1, 2),
                new CatalogRecipe(8, 1, -1, 0, 15, 1, 2),
                new CatalogRecipe(13, 1, -1, 0, 14, 1, 2),
                new CatalogRecipe(2, 2, 17, 1, 6, 1, 4),
                new CatalogRecipe(12, 2, 4, 1, 19, 1, 4)
            },
            [39] = new[]
            {
                new CatalogRecipe(14, 1, 10, 1, 16, 1, 6)
            }
        };
    }
}
