using System;
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    public static partial class BodiesARules
    {
        /// The factory lines' power, which sets their production speed.
        public static int FactoryLinePower(int type)
        {
            switch ((StructureType)type)
            {
                case StructureType.FactoryT1: return 10;
                case StructureType.FactoryT2: return 20;
                case StructureType.FactoryT3: return 40;
                // Power 0 marks a non-factory, and callers fall back to unscaled times.
                default: return 0;
            }
        }

        /// A unit's build time in seconds on a factory: a line it belongs to produces one
        /// unit per its base time scaled by `10 / power`.
        public static double UnitSecondsOn(int factoryType, int unitType)
        {
            var ticks = TypeTables.UnitProduceTicks(unitType);
            var power = FactoryLinePower(factoryType);
            if (ticks <= 0d) return 0d;
            if (power <= 0 || Array.IndexOf(BuildCatalog.FactoryProducts(factoryType), unitType) < 0)
                return ticks / Balance.TICK_RATE_HZ;
            var raw = ticks / Balance.TICK_RATE_HZ;
            // Scaled, rounded to whole ticks, with a floor of one tick. 300 ticks on power 40
            // become 75 ticks, which is 5 s.
            return Math.Max(1d, Math.Round(raw * (10d / power) * Balance.TICK_RATE_HZ)) / Balance.TICK_RATE_HZ;
        }

        /// The mass per second the factory's current unit draws, or zero when it is stalled
        /// or idle.
        public static double BenchMassPerS(SelectionSlice s, List<FactoryQueueRun> runs)
        {
            var unit = BenchUnit(s, runs, out var seconds);
            // BenchUnit returns a unit only when seconds > 0, so this never divides by zero.
            return unit <= 0 ? 0d : TypeTables.UnitProduceMassCost(unit) / seconds;
        }

        public static double BenchEnergyPerS(SelectionSlice s, List<FactoryQueueRun> runs)
        {
            var unit = BenchUnit(s, runs, out var seconds);
            return unit <= 0 ? 0d : TypeTables.UnitProduceEnergyCost(unit) / seconds;
        }

        static int BenchUnit(SelectionSlice s, List<FactoryQueueRun> runs, out double seconds)
        {
            seconds = 0d;
            // A nonzero stall code or an empty queue means idle. Only the head run draws.
            if (s.FactoryStallCode != 0 || runs.Count == 0) return 0;
            var unit = runs[0].Type;
            if (Array.IndexOf(BuildCatalog.FactoryProducts(s.Type), unit) < 0 || FactoryLinePower(s.Type) <= 0)
                return 0;
            seconds = UnitSecondsOn(s.Type, unit);
            return seconds > 0d ? unit : 0;
        }

        /// The seconds left on the factory's queue, the first run's progress taken off.
        public static double QueueSeconds(SelectionSlice s, List<FactoryQueueRun> runs)
        {
            var total = 0d;
            for (var i = 0; i < runs.Count; i++)
            {
                var unitS = UnitSecondsOn(s.Type, runs[i].Type);
                // Progress is a percent of the head run's current unit: a 10 s unit × 3 at 40%
                // leaves 30 − 4 = 26 s.
                var carried = i == 0 ? unitS * (s.FactoryProgress / 100d) : 0d;
                total += unitS * runs[i].Count - carried;
            }
            return total;
        }

        /// An item amount under a cost scale, rounded up.
        public static int ScaledItemCost(int amount, double costScale)
        {
            // A scale of exactly 1 passes through. Otherwise round up: 7 × 1.1 gives 8.
            return costScale != 1d ? (int)Math.Ceiling(amount * costScale) : amount;
        }

        /// The research items still missing: `required − delivered`, summed.
        public static double ResearchLeft(ResourceSlice r)
        {
            var need = 0d;
            for (var i = 0; i < r.ResearchItems.Count; i++)
                need += Math.Max(0d, r.ResearchItems[i].Required - r.ResearchItems[i].Delivered);
            return need;
        }
    }
}
