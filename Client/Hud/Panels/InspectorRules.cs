/*
 * Makes the inspector's decisions from type codes and a SelectionSlice. It picks the layout shape,
 * maximum and shown hp, power readings, craft progress, bar look and halt, and one alert line.
 * StatusText produces the status strings that HaltFor, the badge checks and CauseLine compare
 * against. AlertFor runs its checks in a fixed order and returns the first that applies, drawing
 * on ShapeFor, PowerFor and CauseLine along the way. The only state is a cache of enemy type
 * codes, filled on first use, that maps a corpse back to its hostile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    // The inspector's decisions, with none of the panel on them. The panel presents SelectionSlice whole — it never reaches past the slice into the simulation.
    public static class InspectorRules
    {
        /// <summary>
        /// Below half of the top hp the chip turns critical. For example, 40 of 100 is 0.4 and
        /// gives Crit, while 60 of 100 gives Hurt.
        /// </summary>
        public const double CriticalIntegrity = 0.5;
        public const string StatusNone = "none";
        public const string StatusWorking = "working";
        public const string StatusStarved = "starved";
        public const string StatusBlocked = "blocked";

        /// <summary>
        /// Stays null until the first EnemyForCorpse call fills it from the EnemyType enum; every
        /// later call reuses it.
        /// </summary>
        private static int[] enemyTypes;

        // The three clock steps a machine offers; its power draw scales with the square of the step.
        public static readonly double[] OverclockSteps = { 1.0, 1.25, 1.5 };

        // The order the tower-target menu lists its choices in.
        public static readonly int[] TargetPriorityOrder = { (int)TowerPriority.First, (int)TowerPriority.Closest, (int)TowerPriority.Furthest, (int)TowerPriority.Strongest, (int)TowerPriority.Weakest };

        public static string StatusText(MachineStatus status)
        {
            // Any status value not listed here maps to StatusNone.
            switch (status)
            {
                case MachineStatus.Working: return StatusWorking;
                case MachineStatus.Starved: return StatusStarved;
                case MachineStatus.Blocked: return StatusBlocked;
                default: return StatusNone;
            }
        }

        // The two states a structure sits in on the way to being a structure: the ghost on the plot, and the frame under construction.
        public static bool IsUnbuilt(int state)
        {
            return state == (int)StructureState.Ghost || state == (int)StructureState.UnderConstruction;
        }

        public static bool IsCrafter(int type)
        {
            return BuildCatalog.Recipes(type).Length != 0;
        }

        /// <summary>
        /// Order decides ties. An unbuilt state wins over any type, and the drone pad is tested
        /// before the recipe check. A type with recipes shows as Crafter even if it is also an
        /// extractor, depot or tower.
        /// </summary>
        public static InspectorShape ShapeFor(int type, int state)
        {
            if (IsUnbuilt(state)) return InspectorShape.Construction;
            if (type == (int)StructureType.SupplyDronePad) return InspectorShape.DronePad;
            if (IsCrafter(type)) return InspectorShape.Crafter;
            if (TypeTables.IsExtractorType(type)) return InspectorShape.Extractor;
            if (TypeTables.IsDepotType(type)) return InspectorShape.Depot;
            if (TypeTables.IsTowerType(type)) return InspectorShape.Tower;
            return InspectorShape.Basic;
        }

        // Known structures and units take their table maximum; a hostile is sized by the table and scaled by its mark; anything else keeps its own hp.
        public static double MaxHpFor(int type, double hp, int mark)
        {
            if (TypeTables.IsKnownStructureType(type)) return TypeTables.StructureHp(type);
            if (TypeTables.IsUnitType(type)) return TypeTables.UnitMaxHp(type);
            // A mark below 1 counts as 1, so marks 0 and 1 both give the table hp, and mark 3
            // triples it.
            if (TypeTables.IsEnemyType(type)) return TypeTables.EnemyMaxHp(type) * Math.Max(1, mark);
            return hp;
        }

        public static int DisplayHp(double hp)
        {
            // Rounds half up: 12.5 shows as 13, 12.4 as 12, and -0.5 as 0.
            return (int)Math.Floor(hp + 0.5);
        }

        public static ChipState IntegrityState(int now, int top)
        {
            if (now >= top) return ChipState.Ok;
            // When top is zero or less and now is below it, the result is Hurt, never Crit, and no
            // division by zero happens.
            return top > 0 && now / (double)top < CriticalIntegrity ? ChipState.Crit : ChipState.Hurt;
        }

        public static double EffectivePowerDraw(int type, double overclock, bool enabled)
        {
            // Draw grows with the square of the step. A table draw of 4 at step 1.5 gives 4 × 2.25
            // = 9. A disabled machine draws 0 at any step.
            return enabled ? TypeTables.StructurePowerDraw(type) * Math.Pow(overclock, 2) : 0;
        }

        public static PowerReadout PowerFor(int type, bool powered, int feederId, double overclock, int powerLevel, bool enabled)
        {
            var reading = new PowerReadout();
            // The Commander gets a fixed global supply of 10 and skips coverage, draw, income and
            // the grid-connection test.
            if (type == (int)UnitType.Commander) { reading.Supply = 10; reading.Global = true; return reading; }
            reading.Supply = TypeTables.StructurePowerSupply(type);
            reading.Coverage = TypeTables.StructurePowerCoverage(type);
            reading.Draw = EffectivePowerDraw(type, overclock, enabled);
            // powerLevel is a percentage clamped to 0..1, so 75 gives 0.75 and 130 gives 1. A
            // disabled machine scales to 0.
            double scale = enabled ? Math.Min(1, Math.Max(0, powerLevel / 100.0)) : 0;
            if (TypeTables.IsConverterType(type))
            {
                reading.HasMassIncome = true;
                // At powerLevel 50, a MassFabricatorT2 shows 24 × 0.5 = 12 income, and any other
                // converter shows 2.5.
                reading.MassIncomeFull = type == (int)StructureType.MassFabricatorT2 ? 24 : 5;
                reading.MassIncome = reading.MassIncomeFull * scale;
            }
            // Only types that supply, draw or cover power get a connection. Those with coverage
            // fault when unpowered; the rest fault when no feeder is set (id 0).
            if (reading.Supply > 0 || TypeTables.StructurePowerDraw(type) > 0 || reading.Coverage > 0)
            {
                reading.HasConnection = true;
                reading.Fault = reading.Coverage > 0 ? !powered : feederId == 0;
            }
            return reading;
        }

        public static bool IsOutOfAmmo(int state)
        {
            return state == (int)StructureState.OutOfAmmo;
        }

        public static int MagazineItem(int type)
        {
            double item = TypeTables.TurretAmmoItem(type);
            return item > 0 ? (int)item : -1;
        }

        public static double CraftFraction(double craftEndTick, double nowTick, double durationTicks)
        {
            // Returns 0 when no craft is running (end tick 0 or less), when the duration is not
            // positive, or when now is NaN or infinite.
            if (craftEndTick <= 0 || durationTicks <= 0 || double.IsNaN(nowTick) || double.IsInfinity(nowTick)) return 0;
            // Example: end 150, now 120 and duration 60 give 1 - 30/60 = 0.5. Values outside 0..1
            // are clamped.
            double f = 1 - (craftEndTick - nowTick) / durationTicks;
            return f < 0 ? 0 : f > 1 ? 1 : f;
        }

        public static BarLook LookFor(SelectionSlice s)
        {
            return IsUnbuilt(s.State) || s.UpgradeEndTick > 0 ? BarLook.Build : BarLook.Run;
        }

        // How the bar shows a halt: stopped, warned, or not at all.
        public static BarHalt HaltFor(SelectionSlice s)
        {
            // A switched-off machine always shows Stop, ahead of every other check. While unbuilt,
            // stall code 2 stops, codes 0 and 6 show nothing, and any other code warns.
            if (!s.MachineEnabled) return BarHalt.Stop;
            if (IsUnbuilt(s.State))
            {
                if (s.StallCode == 2) return BarHalt.Stop;
                if (s.StallCode == 0 || s.StallCode == 6) return BarHalt.None;
                return BarHalt.Warn;
            }
            // A machine that wants power but has none stops. A running upgrade then hides starved
            // or blocked warnings.
            if (TypeTables.StructurePowerDraw(s.Type) > 0 && !s.Powered) return BarHalt.Stop;
            if (s.UpgradeEndTick > 0) return BarHalt.None;
            return s.Status == StatusStarved || s.Status == StatusBlocked ? BarHalt.Warn : BarHalt.None;
        }

        public static bool InputBadged(SelectionSlice s)
        {
            return s.Status == StatusStarved;
        }

        public static bool OutputBadged(SelectionSlice s)
        {
            return s.Status == StatusBlocked;
        }

        // The single reason a structure is not just running, or null when it is.
        public static string AlertFor(SelectionSlice s)
        {
            // Check order picks the one reason shown when several hold: construction stall,
            // switched-off converter, missing feeder, brownout, grid link, ammo, fuel, tunnel,
            // shield, and finally the status cause.
            if (ShapeFor(s.Type, s.State) == InspectorShape.Construction) return Copy.ConstructionStallLine(s.StallCode);
            bool enabled = s.MachineEnabled;
            bool wantsPower = TypeTables.StructurePowerDraw(s.Type) > 0;
            if (TypeTables.IsConverterType(s.Type) && !enabled) return "Switched off";
            if (wantsPower && enabled && s.PowerFeederId == 0) return "No power";
            // The level is rounded first, so 99.6 counts as 100 and gives no brownout, while 99.4
            // becomes 99 and does.
            int powerLevel = (int)Math.Round(s.PowerLevel);
            if (wantsPower && enabled && powerLevel < 100) return Copy.AlertBrownout(powerLevel);
            if (PowerGridRules.IsProducer(s.Type))
            {
                if (PowerGridRules.IsDisconnectedProducer(s.Type, true, s.Powered)) return "Not connected to grid";
            }
            else
            {
                // For non-producers, the PowerFor fault only counts when the structure itself
                // supplies power.
                PowerReadout gridReading = PowerFor(s.Type, s.Powered, s.PowerFeederId, s.MachineOverclock, powerLevel, enabled);
                if (gridReading.Supply > 0 && gridReading.HasConnection && gridReading.Fault) return "Not connected to grid";
            }
            if (TypeTables.IsTowerType(s.Type) && IsOutOfAmmo(s.State))
            {
                int item = MagazineItem(s.Type);
                return item >= 0 ? Copy.AlertNoItem(item) : "Unsupplied";
            }
            // A reactor out of fuel names the fuel item it needs.
            if (TypeTables.IsFusionReactorType(s.Type) && IsOutOfAmmo(s.State))
            {
                double fuel = TypeTables.FusionFuelItem(s.Type);
                return fuel > 0 ? Copy.AlertNoItem((int)fuel) : "No fuel";
            }
            if (s.TunnelUnpaired) return "No exit";
            // Only the T2 and T3 shield generators report a dome down, once their pool is empty or
            // negative.
            if ((s.Type == (int)StructureType.ShieldGeneratorT2 || s.Type == (int)StructureType.ShieldGeneratorT3) && s.ShieldPool <= 0) return "Dome down";
            return CauseLine(s.Status, s.NeedCode, s.NeedItem, s.Type);
        }

        public static string CauseLine(string status, int needCode, int needItem, int type)
        {
            if (status == StatusBlocked) return "Output full";
            if (status != StatusStarved) return null;
            if (TypeTables.IsExtractorType(type)) return "Node empty";
            // Need code 6 with a positive item names the missing item. Any other starved case
            // reads "No input", except extractors, which report their node empty.
            return needCode == 6 && needItem > 0 ? Copy.AlertNoItems(needItem) : "No input";
        }

        // Counts unit types into groups, ordered by type code.
        public static void UnitGroups(IReadOnlyList<int> types, List<UnitGroup> into)
        {
            // The list is rebuilt from scratch. A new type is inserted before the first larger
            // type, so the groups stay ascending. Trace for [5,2,5]: (5,1), then (2,1),(5,1), then
            // (2,1),(5,2).
            into.Clear();
            for (int i = 0; i < types.Count; i++)
            {
                int type = types[i];
                int at = -1;
                for (int g = 0; g < into.Count; g++)
                {
                    if (into[g].Type == type) { at = g; break; }
                }
                if (at >= 0)
                {
                    // The group is copied out, bumped and stored back, so the list entry changes
                    // even if UnitGroup is a value type.
                    UnitGroup hit = into[at];
                    hit.Count++;
                    into[at] = hit;
                    continue;
                }
                int to = into.Count;
                for (int g = 0; g < into.Count; g++)
                {
                    if (into[g].Type > type) { to = g; break; }
                }
                into.Insert(to, new UnitGroup { Type = type, Count = 1 });
            }
        }

        // The hostile whose death a corpse marks. Held type codes carry no back-reference, so the answer comes off the one table they all came from.
        public static int EnemyForCorpse(int corpseType)
        {
            if (enemyTypes == null)
            {
                var values = Enum.GetValues(typeof(EnemyType));
                enemyTypes = new int[values.Length];
                for (int i = 0; i < values.Length; i++) enemyTypes[i] = (int)values.GetValue(i);
            }
            for (int i = 0; i < enemyTypes.Length; i++)
            {
                // Returns the first enemy whose corpse type matches, or -1 when none does.
                if ((int)TypeTables.CorpseTypeFor(enemyTypes[i]) == corpseType) return enemyTypes[i];
            }
            return -1;
        }

        public static string NameFor(int type, int mark)
        {
            // Fallback chain: a wreck name keyed by its enemy, then the enemy name, then the unit
            // or structure label. After that comes the enum name, and last the raw code in
            // invariant digits.
            if (TypeTables.IsCorpseType(type)) return Copy.WreckName(EnemyForCorpse(type), mark);
            if (TypeTables.IsEnemyType(type)) return Copy.EnemyName(type, mark);
            string known = TypeTables.IsUnitType(type) ? Copy.UnitLabel(type) : Copy.StructureLabel(type);
            if (!string.IsNullOrEmpty(known)) return known;
            if (TypeTables.IsUnitType(type) && Enum.IsDefined(typeof(UnitType), type)) return ((UnitType)type).ToString();
            return Enum.IsDefined(typeof(StructureType), type) ? ((StructureType)type).ToString() : type.ToString(CultureInfo.InvariantCulture);
        }
    }
}
