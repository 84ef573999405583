/*
 * Pure figures and guards that the device bodies read to fill their rows and facts, with no shared
 * mutable state beyond two static launcher profiles. Tower lookups map a structure type to a
 * magazine, a range, a damage rate and a per-second ammo burn. Launcher lookups hand back a
 * profile whose Bill of item/count pairs LauncherIntake expands into slots, matched against packed
 * contents. The shield, fitting and node helpers read sim tables or simple rules and fall back to
 * 0 or null rather than throwing.
 */
using System;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// Figures and guards for the device bodies, kept static so tests can
    /// assert the numbers without a panel host.
    /// </summary>
    public static class BodiesBRules
    {
        /// <summary>
        /// Item ids are cast to int once, so the switches can assign them straight to the int out
        /// parameters.
        /// </summary>
        const int ItemGunAmmo = (int)ItemType.Ammo;
        const int ItemBeamPods = (int)ItemType.CrystaliteCharge;
        const int ItemRocketMunitions = (int)ItemType.Shell;

        /// <summary>
        /// The magazine a tower draws on, item and cell capacity; false for a
        /// type without one.
        /// </summary>
        public static bool TowerMagazine(int type, out int item, out int capacity)
        {
            // Any int that matches none of the listed cases falls to default, which zeroes both
            // outs, so a false result always comes with item 0 and capacity 0.
            switch ((StructureType)type)
            {
                case StructureType.GunTurret: item = ItemGunAmmo;         capacity = 1;  return true;
                case StructureType.BeamTurret:     item = ItemBeamPods;        capacity = 1;  return true;
                case StructureType.HeavyLaserTurret:   item = ItemBeamPods;        capacity = 1;  return true;
                case StructureType.Mortar:     item = ItemRocketMunitions; capacity = 10; return true;
                default: item = 0; capacity = 0; return false;
            }
        }

        /// <summary>
        /// Range in tiles from the type table, 0 for a type without one.
        /// </summary>
        public static double TowerRangeTiles(int type)
        {
            // Only the short range is returned; the other two outputs are dropped, and a false
            // from the table gives 0, which TowerBody reads as no range fact.
            return TypeTables.TowerRange(type, out double shortTiles, out double longTiles, out _)
                ? shortTiles : 0;
        }

        /// <summary>
        /// Damage per second by tower type, 0 for a type that deals none.
        /// </summary>
        public static double TowerDps(int type)
        {
            // Mixed literals and Balance figures: SuperMortar gives 130/4.0 = 32.5 and
            // MissileTower gives 120/5.0 = 24. Railgun multiplies its per-bolt damage by 2/9 bolts
            // per second, so a damage of 90 would give 20.
            switch ((StructureType)type)
            {
                case StructureType.GunTurret: return 80;
                case StructureType.BeamTurret: return Balance.BEAM_TURRET_DPS;
                case StructureType.HeavyLaserTurret: return Balance.HEAVY_LASER_DPS;
                case StructureType.PlasmaT1: return 20;
                case StructureType.PlasmaT2: return 70;
                case StructureType.PlasmaT3: return 144;
                case StructureType.Mortar: return 20;
                case StructureType.SuperMortar: return 130 / 4.0;
                case StructureType.LightTurret: return 25;
                case StructureType.AutocannonBattery: return 45.71428571428571;
                case StructureType.MissileTower: return 120 / 5.0;
                case StructureType.Railgun: return Balance.RAILGUN_DAMAGE * RailgunBoltsPerS();
                default: return 0;
            }
        }

        /// <summary>
        /// Reports which item a tower burns and how many per second, reading the item from the
        /// turret ammo table before the rate is chosen.
        /// </summary>
        public static bool TowerBurn(int type, out int item, out double perS)
        {
            // The item comes from the turret ammo table; only the rate is priced here.
            item = (int)TypeTables.TurretAmmoItem(type);
            switch ((StructureType)type)
            {
                // A GunTurret spends 4/15 ≈ 0.267 items per second.
                case StructureType.GunTurret: perS = (4.0 / 15.0); break;
                case StructureType.Mortar: perS = (1.0 / 3.0); break;
                case StructureType.SuperMortar: perS = (3.0 / 8.0); break;
                case StructureType.BeamTurret: perS = (1.0 / 10.0); break;
                case StructureType.HeavyLaserTurret: perS = (1.0 / 10.0); break;
                // The Railgun's burn rate is its bolt rate, so its burn and its damage share the
                // same 2/9 figure.
                case StructureType.Railgun: perS = RailgunBoltsPerS(); break;
                default: perS = 0; item = 0; return false;
            }
            // A listed type whose table item is 0 or less is also reported false with both outs
            // zeroed, so callers can treat false as "no burn" without checking the item.
            if (item <= 0) { item = 0; perS = 0; return false; }
            return true;
        }

        /// <summary>Railgun bolts per second.</summary>
        static double RailgunBoltsPerS() => 2.0 / 9.0;

        // --- launchers ------------------------------------------------------

        /// <summary>The launcher profile for a type; false for a non-launcher.</summary>
        public static bool TryLauncher(int type, out BodiesBLauncherProfile profile)
        {
            // Hands back the shared static profile. Its Bill array is the one held by the field,
            // so writing into it would change every later lookup.
            if (type == (int)StructureType.StrategicMissileLauncher) { profile = Strategic; return true; }
            if (type == (int)StructureType.NuclearMissileLauncher) { profile = Nuclear; return true; }
            profile = default;
            return false;
        }

        /// <summary>
        /// Fills one intake slot per bill entry with what the launcher holds
        /// and what it needs; returns how many entries the bill has.
        /// </summary>
        public static int LauncherIntake(int type, string contents, BodiesBIntakeSlot[] into)
        {
            if (!TryLauncher(type, out var profile)) return 0;
            // The Bill holds item/count pairs, so 6 ints make 3 entries. The loop stops at
            // into.Length, yet the full entry count is returned.
            int count = profile.Bill.Length / 2;
            for (int i = 0; i < count && i < into.Length; i++)
            {
                // An even index holds the item id and the next odd index holds the count needed.
                int item = profile.Bill[i * 2];
                into[i] = new BodiesBIntakeSlot
                {
                    Item = item,
                    Held = PackedItems.ItemCount(contents, item),
                    Needed = profile.Bill[i * 2 + 1],
                };
            }
            return count;
        }

        /// <summary>The charge as a whole percent, clamped to 0..100.</summary>
        public static int LauncherPercent(double charge)
        {
            // AwayFromZero rounding: 49.5 becomes 50, -0.5 becomes -1 and is clamped to 0, and
            // 100.5 becomes 101 and is clamped to 100.
            double rounded = Math.Round(charge, MidpointRounding.AwayFromZero);
            if (rounded < 0) return 0;
            if (rounded > 100) return 100;
            return (int)rounded;
        }

        // --- shields --------------------------------------------------------

        public static double AegisPool()
        {
            // A missing shield table entry yields 0 instead of a null dereference; AegisRadius
            // uses the same guard.
            var shield = SimTables.AEGIS_SHIELD;
            return shield is null ? 0 : shield.pool;
        }

        public static double AegisRadius()
        {
            var shield = SimTables.AEGIS_SHIELD;
            return shield is null ? 0 : shield.radiusTiles;
        }

        public static int ShieldCellCapacity(int type)
        {
            // Only ShieldGeneratorT3 gets 10 cells; every other type, whether a shield or not,
            // gets 6.
            return type == (int)StructureType.ShieldGeneratorT3 ? 10 : 6;
        }

        public static bool IsShieldType(int type)
        {
            // The int is compared against a UnitType value and two StructureType values in the
            // same number space.
            return type == (int)UnitType.Aegis
                || type == (int)StructureType.ShieldGeneratorT2
                || type == (int)StructureType.ShieldGeneratorT3;
        }

        // --- fitting and nodes ----------------------------------------------

        /// <summary>The commander module's display name for its id, or null.</summary>
        public static string FittingModuleName(string exports)
        {
            // A null or empty id returns null before the scan. The first module whose id matches
            // exactly, by ordinal string equality, supplies the name.
            if (string.IsNullOrEmpty(exports)) return null;
            var modules = SimCopy.CommanderModules;
            for (int i = 0; i < modules.Length; i++)
                if (modules[i].Id == exports) return modules[i].Name;
            return null;
        }

        public static double NodeYieldPerS(string resource, bool rich)
        {
            // Crystal yields 0.5 and any other resource string, null included, yields 1.0, doubled
            // when rich: a rich crystal node gives 1.0 and a rich other node 2.0.
            return (resource == "crystal" ? 0.5 : 1.0) * (rich ? 2 : 1);
        }

        public static int NodeWorker(string resource)
        {
            // Every resource string except "crystal" maps to the Mine worker.
            return resource == "crystal" ? (int)StructureType.CrystalExtractor : (int)StructureType.Mine;
        }

        // Bill is item/count pairs.
        static readonly BodiesBLauncherProfile Strategic = new BodiesBLauncherProfile
        {
            Store = Balance.STRATEGIC_ROUND_STORE, LaunchRange = Balance.STRATEGIC_LAUNCH_RANGE, BlastDamage = Balance.STRATEGIC_BLAST_DAMAGE, BlastRadius = Balance.STRATEGIC_BLAST_RADIUS_TILES,
            Bill = new[] { (int)ItemType.FluxCell, Balance.STRATEGIC_ROUND_FLUX_CELLS, (int)ItemType.AlloyPlate, Balance.STRATEGIC_ROUND_ALLOY_PLATES, (int)ItemType.ControlModule, Balance.STRATEGIC_ROUND_CONTROL_MODULES },
        };

        /// <summary>
        /// Nuclear differs from Strategic only in its Balance figures and its second bill item.
        /// Both bills have three pairs, within the four intake cells LauncherBody shows.
        /// </summary>
        static readonly BodiesBLauncherProfile Nuclear = new BodiesBLauncherProfile
        {
            Store = Balance.NUCLEAR_ROUND_STORE, LaunchRange = Balance.NUCLEAR_LAUNCH_RANGE, BlastDamage = Balance.NUCLEAR_BLAST_DAMAGE, BlastRadius = Balance.NUCLEAR_BLAST_RADIUS_TILES,
            Bill = new[] { (int)ItemType.FluxCell, Balance.NUCLEAR_ROUND_FLUX_CELLS, (int)ItemType.TitaniumLattice, Balance.NUCLEAR_ROUND_TITANIUM_LATTICES, (int)ItemType.ControlModule, Balance.NUCLEAR_ROUND_CONTROL_MODULES },
        };
    }

}
