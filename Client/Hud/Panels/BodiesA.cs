/*
 * Turns selection, resource and table data into the numbers the structure panels show: machine
 * output rates, depot capacities and slot layouts, and retrofit ladders. Every method is static
 * and works from the passed-in slices and the shared type and balance tables. The exception is
 * EnsureStats, which caches per-level stat texts in static arrays on first use. RetrofitViewFor
 * builds three RetrofitRung values, each with a state worked out from the current level and any
 * running upgrade. For each rung not yet bought, it asks FillCost, via RetrofitCost, for the
 * invoice and shortfall. DepotInventory uses caller-owned lists as scratch and rebuilds the slot
 * list on every call.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    /// One Retrofit rung. `Stat*` are the rung's stat texts; `Cost` holds the amount and
    /// whether stock falls short of it.
    public struct RetrofitRung
    {
        /// <summary>
        /// Rung number from 1 to 3, one more than its index in RetrofitView.Rungs.
        /// </summary>
        public int Level;
        public RetrofitRungState State;
        public string StatA;
        public string StatB;
        /// <summary>
        /// How many of Cost0 and Cost1 are in use: 0 for bought rungs or rungs with no invoice,
        /// otherwise 2, as RetrofitCost returns.
        /// </summary>
        public int CostCount;
        public RetrofitCostPart Cost0, Cost1;

        /// <summary>
        /// Any index other than 0 reads Cost1, so callers should stay below CostCount.
        /// </summary>
        public RetrofitCostPart CostAt(int index) => index == 0 ? Cost0 : Cost1;

        /// The taker gate: a "next" rung with no cost line short.
        public bool Takeable =>
            State == RetrofitRungState.Next
            && (CostCount <= 0 || !Cost0.Short) && (CostCount <= 1 || !Cost1.Short);
    }

    /// <summary>
    /// Filled in place by RetrofitViewFor, so one instance can be reused across refreshes; each
    /// successful call overwrites all three rungs.
    /// </summary>
    public sealed class RetrofitView
    {
        /// "Pool" then "Dome" for the shield generator, or just "Rate" for every other kind.
        public string HeadA, HeadB;
        public int Level, MaxLevel;
        /// Zero unless this structure is mid-upgrade.
        public double EndTick;
        public double DurationS;
        /// <summary>
        /// True for every kind but the shield generator; single-column views also leave each rung's
        /// StatB empty.
        /// </summary>
        public bool Single => string.IsNullOrEmpty(HeadB);
        /// <summary>
        /// Indexed by rung level minus one; the ladder is fixed at three rungs, matching the max of
        /// 3 in RetrofitViewFor.
        /// </summary>
        public readonly RetrofitRung[] Rungs = new RetrofitRung[3];
    }

    /// Table rules the structure panels share.
    public static partial class BodiesARules
    {
        /// Maps an extractor to its output item.
        public static int ExtractorOutputItem(int type)
        {
            // Only these two types yield an item; any other type gets -1, which MachineRatePerS
            // turns into zero output.
            if (type == (int)StructureType.Mine) return (int)ItemType.IronOre;
            if (type == (int)StructureType.CrystalExtractor) return (int)ItemType.CrystaliteOre;
            return -1;
        }

        public static bool TryRecipe(int type, int recipeIndex, out CatalogRecipe recipe)
        {
            var recipes = BuildCatalog.Recipes(type);
            // An out-of-range index, including -1, gives false and a default recipe rather than
            // throwing.
            if (recipeIndex >= 0 && recipeIndex < recipes.Length) { recipe = recipes[recipeIndex]; return true; }
            recipe = default;
            return false;
        }

        /// The recipe's seconds at 15 ticks per second.
        public static double CraftDurationTicks(int type, int recipeIndex)
        {
            // For example, a 2 s recipe is 30 ticks; Math.Round rounds halves to even, so a 2.5 s
            // recipe's 37.5 becomes 38.
            return TryRecipe(type, recipeIndex, out var recipe) ? Math.Round(recipe.CraftTimeS * 15d) : 0d;
        }

        /// The fraction of its output a powered machine currently runs — 1.0 for an
        /// unmetered structure, `clamp01(powerLevel / 100)` otherwise.
        public static double MachinePowerShare(SelectionSlice s)
        {
            // Types that draw no power always run at full share, whatever their PowerLevel reads.
            if (TypeTables.StructurePowerDraw(s.Type) <= 0d) return 1d;
            // PowerLevel is a percentage: 75 gives 0.75, and anything above 100 is held at 1.
            return Math.Min(1d, Math.Max(0d, s.PowerLevel / 100d));
        }

        public static double LevelSpeed(int level)
        {
            var speeds = SimTables.MACHINE_LEVEL_SPEED_MULTIPLIER.items;
            // Levels outside the table, such as a negative level, run at normal speed.
            return level >= 0 && level < speeds.Length ? speeds[level] : 1d;
        }

        /// A built machine's output per second; zero while it is unbuilt or upgrading.
        public static double MachineRatePerS(SelectionSlice s)
        {
            if (InspectorRules.IsUnbuilt(s.State) || s.UpgradeEndTick > 0d) return 0d;
            // The power share scales the overclock, so a 1.5 overclock at 50% power runs at 0.75.
            var overclock = s.MachineOverclock * MachinePowerShare(s);
            if (TypeTables.IsExtractorType(s.Type))
            {
                var item = ExtractorOutputItem(s.Type);
                if (item < 0) return 0d;
                // Crystalite is mined at half the ore rate. For example, a rich crystal extractor
                // at overclock 1, full power and level speed 1 gives 0.5 × 1 × 1 × 2 = 1 per
                // second. Level speed applies only on this extractor path.
                return (item == (int)ItemType.CrystaliteOre ? 0.5d : 1d) * overclock * LevelSpeed(s.MachineLevel)
                    * (s.NodeRich ? 2d : 1d);
            }
            // A zero craft time would divide by zero, so it yields no rate, as does a missing
            // recipe.
            if (!TryRecipe(s.Type, s.MachineRecipe, out var recipe) || recipe.CraftTimeS <= 0d) return 0d;
            // For example, two outputs every 4 s at full power and overclock 1 give 0.5 per
            // second.
            return recipe.OutputCount * overclock / recipe.CraftTimeS;
        }

        /// The server's reserve capacity, else the node's capacity for the item.
        public static double ReserveCapacityFor(SelectionSlice s, int item)
        {
            // Any non-positive server value falls back to the node capacity worked out locally.
            return s.ReserveCapacity > 0d ? s.ReserveCapacity : NodeCapacityFor(item, s.NodeRich);
        }

        public static bool WorksField(int type) => type == (int)StructureType.CrystalExtractor;

        /// <summary>
        /// Crystalite nodes use their own base capacity; a rich node of either item multiplies it.
        /// </summary>
        public static double NodeCapacityFor(int item, bool rich) =>
            (item == (int)ItemType.CrystaliteOre ? Balance.CRYSTAL_NODE_CAPACITY : Balance.ORE_NODE_CAPACITY) * (rich ? Balance.RICH_NODE_MULTIPLIER : 1d);

        /// The effective slot size the depot's capacity divides by — every depot but the
        /// earthworks pile follows the team's expanded-depots upgrade.
        public static int SlotSizeFor(int type, string teamUnlocks) =>
            type != (int)StructureType.HQ && InspectorView.HasUnlock(teamUnlocks, "expanded-depots")
                ? Balance.EXPANDED_DEPOTS_SLOT_SIZE : (int)TypeTables.DepotSlotSize(type);

        /// A depot's capacity — the earthworks pile is a flat 2000 units.
        public static int DepotCapacityFor(int type, string teamUnlocks)
        {
            // The HQ's capacity is a fixed balance value and ignores the expanded-depots unlock.
            if (type == (int)StructureType.HQ) return Balance.HQ_DEPOT_CAPACITY;
            if (!TypeTables.IsDepotType(type)) return 0;
            // Base capacity divided by the base slot size gives the slot count, which is then
            // multiplied by the effective slot size. So the unlock grows capacity without adding
            // slots. Integer division drops any remainder.
            return (type == (int)StructureType.MediumDepot ? Balance.MEDIUM_DEPOT_CAPACITY : Balance.DEPOT_CAPACITY) / Balance.DEPOT_SLOT_SIZE * SlotSizeFor(type, teamUnlocks);
        }

        public static int DepotSlotsFor(int type, string teamUnlocks)
        {
            var size = SlotSizeFor(type, teamUnlocks);
            // A zero slot size yields no slots rather than dividing by zero.
            return size > 0 ? DepotCapacityFor(type, teamUnlocks) / size : 0;
        }

        public static int ExportDockCount(int type)
        {
            // Only port set 0 is counted; each port not marked as input counts as an export dock.
            var ports = TypeTables.StructureIoPorts(type, 0);
            var count = 0;
            for (var i = 0; i < ports.Length; i++) if (!ports[i].Input) count++;
            return count;
        }

        /// Lays a depot's stock into its slots, honouring reservations; returns the stock
        /// left over once every slot is filled.
        public static int DepotInventory(string contents, string reservations, int slotCount, int slotSize,
            List<DepotSlot> into, List<PackedPair> stock, List<PackedPair> reserved)
        {
            // `stock` and `reserved` are refilled here; on return, `stock` holds what each item
            // has left, often zero.
            into.Clear();
            PackedItems.ParseItemCounts(contents, stock);
            PackedItems.ParseReservations(reservations, slotCount, reserved);
            // Reservations first: a pinned slot is positional and takes up to a slot of its
            // item's stock before the other slots are filled.
            for (var i = 0; i < slotCount; i++)
            {
                var item = PackedItems.Get(reserved, i, 0);
                // Reservations are looked up by slot index; an item of 0 means the slot is free.
                into.Add(new DepotSlot { Item = item, Count = 0, Reserved = item != 0, Index = i });
            }
            for (var i = 0; i < into.Count; i++)
            {
                if (!into[i].Reserved) continue;
                var d = into[i];
                // A pinned slot takes at most one slot's worth of its item; any excess goes to the
                // free slots below.
                d.Count = Take(stock, d.Item, slotSize);
                into[i] = d;
            }
            // Sorting by item key makes free slots fill in item order, so the layout stays stable
            // across refreshes.
            stock.Sort((a, b) => a.Key.CompareTo(b.Key));
            var unpinned = 0;
            for (var k = 0; k < stock.Count; k++)
            {
                var item = stock[k].Key;
                // One item may span several free slots in slotSize chunks. Example: slotSize 50,
                // three slots with slot 1 pinned to item 7, stock {4:120, 7:30}. Slot 1 takes item
                // 7's 30, item 4 fills slots 0 and 2 with 50 each, and 20 is left over.
                while (PackedItems.Get(stock, item, 0) > 0)
                {
                    while (unpinned < into.Count && into[unpinned].Reserved) unpinned++;
                    // Once no free slot remains, this leaves the inner loop; each later item does
                    // the same, so its whole stock counts as leftover.
                    if (unpinned >= into.Count) break;
                    var d = into[unpinned];
                    d.Item = item;
                    d.Count = Take(stock, item, slotSize);
                    into[unpinned] = d;
                    unpinned++;
                }
            }
            var total = 0;
            // Items whose count has fallen to zero add nothing.
            for (var i = 0; i < stock.Count; i++) total += stock[i].Value;
            return total;
        }

        static int Take(List<PackedPair> stock, int item, int slotSize)
        {
            var stored = PackedItems.Get(stock, item, 0);
            var cap = Math.Min(stored, slotSize);
            // Writes back only when something is taken, so an item absent from stock is never
            // added.
            if (cap > 0) PackedItems.MapSet(stock, item, stored - cap);
            return cap;
        }

        /// Fills `into` from the type's retrofit ladder; false when the structure cannot be
        /// retrofitted right now (wrong kind, or still under construction).
        public static bool RetrofitViewFor(SelectionSlice s, ResourceSlice resources, RetrofitView into)
        {
            var type = s.Type;
            // On false, the view is left untouched.
            if (!TypeTables.IsRetrofittableType(type) || InspectorRules.IsUnbuilt(s.State)) return false;
            var max = 3;
            var level = s.MachineLevel;
            // During an upgrade, the code treats MachineLevel as the level being installed, so
            // that rung shows Installing and no rung is Next.
            var ascending = s.UpgradeEndTick > 0d;
            var shield = type == (int)StructureType.ShieldGeneratorT2;
            EnsureStats(max);
            into.HeadA = shield ? "Pool" : "Rate";
            into.HeadB = shield ? "Dome" : "";
            into.Level = level;
            into.MaxLevel = max;
            into.EndTick = ascending ? s.UpgradeEndTick : 0d;
            into.DurationS = TypeTables.RetrofitDurationSeconds(type);
            for (var k = 1; k <= max; k++)
            {
                var bought = k <= level;
                // At level 2 with no upgrade running, the rungs are Done, Current, Next; with an
                // upgrade running, they are Done, Installing, Locked.
                var state = ascending && k == level ? RetrofitRungState.Installing
                    : bought ? (k == level ? RetrofitRungState.Current : RetrofitRungState.Done)
                    : (k == level + 1 && !ascending ? RetrofitRungState.Next : RetrofitRungState.Locked);
                var rung = new RetrofitRung
                {
                    Level = k, State = state,
                    StatA = shield ? poolStats[k] : speedStats[k],
                    StatB = shield ? domeStats[k] : "",
                };
                // A rung's cost is the invoice for reaching it from the level below. Rung 1 gets
                // no lines, since RetrofitCost rejects levels under 1.
                if (!bought) FillCost(type, k - 1, resources, ref rung);
                // Each rung is a new value, so an earlier fill's costs never linger on bought
                // rungs.
                into.Rungs[k - 1] = rung;
            }
            return true;
        }

        /// <summary>
        /// Indexed by level 1 to 3; index 0 stays null.
        /// </summary>
        static string[] speedStats, poolStats, domeStats;

        static void EnsureStats(int max)
        {
            // The first call's max fixes the array sizes; later calls reuse them whatever max they
            // pass.
            if (speedStats != null) return;
            var speed = new string[max + 1];
            var pool = new string[max + 1];
            var dome = new string[max + 1];
            // Pool and dome texts are always built for the tier-2 generator, the one type
            // RetrofitViewFor gives Pool and Dome headings.
            var shield = (int)StructureType.ShieldGeneratorT2;
            for (var k = 1; k <= max; k++)
            {
                speed[k] = Copy.RetrofitSpeedStat(LevelSpeed(k));
                pool[k] = HudFormat.Trim(ShieldMaxPool(shield, k));
                dome[k] = HudFormat.Trim(ShieldRadius(shield, k));
            }
            // Assigned only after the loop, so a non-null speedStats means all three arrays are
            // complete.
            speedStats = speed;
            poolStats = pool;
            domeStats = dome;
        }

        /// The next rung's invoice from the level a structure stands at; zero lines once it
        /// has reached the top rung.
        public static int RetrofitCost(int type, int fromLevel,
            out int item0, out int count0, out int item1, out int count1)
        {
            item0 = count0 = item1 = count1 = 0;
            // Only the steps from level 1 and from level 2 are priced; level 0 and the top rung
            // give zero lines.
            if (!TypeTables.IsRetrofittableType(type) || fromLevel < 1 || fromLevel >= 3) return 0;
            if (type == (int)StructureType.ShieldGeneratorT2)
            {
                // The shield generator pays the same balance-defined invoice for both steps.
                item0 = (int)ItemType.IronBar; count0 = Balance.SHIELD_GENERATOR_RETROFIT_IRON_BAR_COST; item1 = (int)ItemType.AlloyBar; count1 = Balance.SHIELD_GENERATOR_RETROFIT_ALLOY_BAR_COST;
            }
            else if (fromLevel == 1)
            {
                // Other retrofittable kinds pay iron bars and crystalite charges for the first
                // step, then alloy bars and control modules for the second.
                item0 = (int)ItemType.IronBar; count0 = 15; item1 = (int)ItemType.CrystaliteCharge; count1 = 5;
            }
            else
            {
                item0 = (int)ItemType.AlloyBar; count0 = 10; item1 = (int)ItemType.ControlModule; count1 = 5;
            }
            return 2;
        }

        public static double ShieldMaxPool(int type, int level)
        {
            // The tier-3 generator has a fixed pool whatever its level.
            if (type == (int)StructureType.ShieldGeneratorT3) return Balance.SHIELD_GENERATOR_T3_POOL;
            var mult = SimTables.SHIELD_GENERATOR_LEVEL_MULTIPLIER.items;
            // A level outside the multiplier table keeps the base tier-2 pool.
            var m = level >= 0 && level < mult.Length ? mult[level] : 1d;
            return Balance.SHIELD_GENERATOR_T2_POOL * m;
        }

        public static double ShieldRadius(int type, int level)
        {
            if (type == (int)StructureType.ShieldGeneratorT3) return Balance.SHIELD_GENERATOR_T3_RADIUS_TILES;
            var bonus = SimTables.SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES.items;
            // Outside the bonus table, the tier-2 radius gets no bonus.
            var b = level >= 0 && level < bonus.Length ? bonus[level] : 0d;
            return Balance.SHIELD_GENERATOR_T2_RADIUS_TILES + b;
        }

        static void FillCost(int type, int fromLevel, ResourceSlice resources, ref RetrofitRung r)
        {
            // A line is Short when team stock is below its count, for example 12 iron bars held
            // against 15 needed; Takeable reads these flags.
            r.CostCount = RetrofitCost(type, fromLevel, out var i0, out var c0, out var i1, out var c1);
            if (r.CostCount > 0)
            {
                r.Cost0 = new RetrofitCostPart { Item = i0, Count = c0, Short = DepotTray.Stock(resources, i0) < c0 };
                r.Cost1 = new RetrofitCostPart { Item = i1, Count = c1, Short = DepotTray.Stock(resources, i1) < c1 };
            }
        }
    }
}
