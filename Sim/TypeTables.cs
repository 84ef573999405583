/*
 * Holds the fixed rule data for every wire type id and answers lookups against it. Most tables are
 * dense arrays of length Size, built once during type initialization by Dense, Members, Kinds and
 * Names from flat id/value lists. Each accessor checks the id against 0..Size-1 and returns that
 * table's absent value outside it. Footprint rects and I/O ports are packed rows that BuildRects
 * and BuildPorts expand into flat per-type, per-rot tables, while tower ranges, footprint sizes
 * and anchor cells are scanned row by row on each call. Number, Predicate and Text reach the same
 * tables by string name.
 */
using System;
using System.Collections.Generic;

namespace Perimeter.Sim
{
    /// <summary>
    /// The per-type (and per-rot) rule tables: membership flags, cost
    /// sheets, power and storage tuning, ranges, footprints and I/O ports.
    ///
    /// SHAPE NOTES:
    /// - Every per-type table is a DENSE array of length <see cref="Size"/>
    ///   indexed by the wire type id; an id outside the table returns the
    ///   table's absent value.
    /// - Number tables use a per-table absent value (0, or -1 for belt
    ///   stack size, turret ammo item and fusion fuel item).
    /// - The four string tables (economyCapClass / nodeBoundResource /
    ///   weaponProfile / research requirement) return null for "no entry".
    /// - Footprints default to 1x1; I/O port lists are empty for types
    ///   without ports.
    /// </summary>
    public static class TypeTables
    {
        /// <summary>N+1 where N is the highest structure/unit/enemy/corpse
        /// wire id — the dense-array length.</summary>
        public const int Size = 336;

        // Wire-name reverse map — "" for an unnamed id.
        public static string TypeName(int type)
        {
            // Names are not unique across ids: the enemy body and its corpse share one (200 and
            // 300 both read "Runner"), and 160 and 207 both read "Lancer". A name therefore cannot
            // be mapped back to a single id. Ids with no row inside the range (13, 19, 77..149 and
            // others) also return "".
            return type >= 0 && type < Size ? _names[type] : "";
        }

        // Kind 0 none / 1 structure / 2 unit / 3 enemy / 4 corpse.
        public static int KindOf(int type)
        {
            // Kinds follow the id bands filled into _kind: 1..76 structures, 150..163 units,
            // 200..235 enemies, 300..335 corpses. Gaps inside those bands (13, 19, 35, 36,
            // 210..219 and so on) and every out-of-range id return 0, so 0 also covers a negative
            // id.
            return type >= 0 && type < Size ? _kind[type] : 0;
        }

        /// <summary>
        /// Every membership predicate follows the same pattern: the bounds check runs first and
        /// short-circuits, so a negative or too-large id returns false instead of indexing outside
        /// the array. Membership here takes in one unit (158) and enemies 206, 226 and 231..235,
        /// which makes it a superset of IsAircraftType.
        /// </summary>
        public static bool IsAirUnitType(int type)
        {
            return type >= 0 && type < Size && _isAirUnitType[type];
        }
        /// <summary>
        /// Members are 231..235. IsFixedWingType (233, 234) is a subset of this set, and this set
        /// is a subset of IsAirUnitType.
        /// </summary>
        public static bool IsAircraftType(int type)
        {
            return type >= 0 && type < Size && _isAircraftType[type];
        }
        /// <summary>
        /// Members are 5, 55, 56 and 57. This set includes both underground ids (55, 56) that
        /// IsUndergroundBeltType reports, so a belt-tile check alone does not separate surface
        /// belts from underground ones.
        /// </summary>
        public static bool IsBeltTileType(int type)
        {
            return type >= 0 && type < Size && _isBeltTileType[type];
        }
        /// <summary>
        /// Members are the three colossus ids (204, 208, 209), the citadel 223 and its three
        /// variants 227..229, seven ids in all.
        /// </summary>
        public static bool IsBossEnemyType(int type)
        {
            return type >= 0 && type < Size && _isBossEnemyType[type];
        }
        /// <summary>
        /// Only the variants 227..229 are members. The base citadel 223 is not, although
        /// IsBossEnemyType includes it.
        /// </summary>
        public static bool IsCitadelVariant(int type)
        {
            return type >= 0 && type < Size && _isCitadelVariant[type];
        }
        public static bool IsColossusType(int type)
        {
            return type >= 0 && type < Size && _isColossusType[type];
        }
        /// <summary>
        /// Members are 15 and 40. These two are also the ids that EconomyCapClass tags
        /// "fabricator".
        /// </summary>
        public static bool IsConverterType(int type)
        {
            return type >= 0 && type < Size && _isConverterType[type];
        }
        /// <summary>
        /// Members are exactly the corpse-band ids 300..309 and 320..335, the same ids that _kind
        /// marks as 4. The two tables are stored separately, though, so editing one does not change
        /// the other.
        /// </summary>
        public static bool IsCorpseType(int type)
        {
            return type >= 0 && type < Size && _isCorpseType[type];
        }
        /// <summary>
        /// Members are 6, 8 and 37. The depot tuning tables below hold values for every structure
        /// id, so membership is decided here and not by a nonzero DepotSlotSize.
        /// </summary>
        public static bool IsDepotType(int type)
        {
            return type >= 0 && type < Size && _isDepotType[type];
        }
        /// <summary>
        /// Members are 200..209 and 220..235, which matches the ids that _kind marks as 3.
        /// </summary>
        public static bool IsEnemyType(int type)
        {
            return type >= 0 && type < Size && _isEnemyType[type];
        }
        /// <summary>
        /// Members are 2 and 17. Both ids are also in the retrofittable set.
        /// </summary>
        public static bool IsExtractorType(int type)
        {
            return type >= 0 && type < Size && _isExtractorType[type];
        }
        public static bool IsFactoryType(int type)
        {
            return type >= 0 && type < Size && _isFactoryType[type];
        }
        public static bool IsFixedWingType(int type)
        {
            return type >= 0 && type < Size && _isFixedWingType[type];
        }
        /// <summary>
        /// Members are 65 and 66. These are also the only ids with a FusionFuelItem other than -1.
        /// </summary>
        public static bool IsFusionReactorType(int type)
        {
            return type >= 0 && type < Size && _isFusionReactorType[type];
        }
        /// <summary>
        /// Members match the kind-1 ids: 1..12, 14..18, 20..34 and 37..76.
        /// </summary>
        public static bool IsKnownStructureType(int type)
        {
            return type >= 0 && type < Size && _isKnownStructureType[type];
        }
        public static bool IsMachineType(int type)
        {
            return type >= 0 && type < Size && _isMachineType[type];
        }
        /// <summary>
        /// This set is the known-structure set without 8, 27, 28, 69 and 70, so those five are
        /// known structures that this flag does not mark placeable.
        /// </summary>
        public static bool IsPlayerPlaceableType(int type)
        {
            return type >= 0 && type < Size && _isPlayerPlaceableType[type];
        }
        /// <summary>
        /// Members are 8, 10, 11, 23, 59, 62, 63, 65 and 66. Among them, 11 and 59 have power
        /// coverage but no entry in StructurePowerSupply, so node membership does not by itself
        /// imply a supply value.
        /// </summary>
        public static bool IsPowerNodeType(int type)
        {
            return type >= 0 && type < Size && _isPowerNodeType[type];
        }
        /// <summary>
        /// Members are 2, 17 and 47. RetrofitDurationSeconds holds a value for every structure id,
        /// so use this flag, not that table, to tell whether a retrofit applies.
        /// </summary>
        public static bool IsRetrofittableType(int type)
        {
            return type >= 0 && type < Size && _isRetrofittableType[type];
        }
        public static bool IsSplitterType(int type)
        {
            return type >= 0 && type < Size && _isSplitterType[type];
        }
        public static bool IsSquareFootprint(int type)
        {
            return type >= 0 && type < Size && _isSquareFootprint[type];
        }
        /// <summary>
        /// Members are 52 and 53. They are the only tower-range rows with kind 2.
        /// </summary>
        public static bool IsStrategicLauncherType(int type)
        {
            return type >= 0 && type < Size && _isStrategicLauncherType[type];
        }
        public static bool IsSubstrateCollector(int type)
        {
            return type >= 0 && type < Size && _isSubstrateCollector[type];
        }
        /// <summary>
        /// Twelve ids are members. FootprintRotOf reads this flag to decide whether a footprint
        /// turns with the base rot or with the structure's own rot.
        /// </summary>
        public static bool IsTowerType(int type)
        {
            return type >= 0 && type < Size && _isTowerType[type];
        }
        public static bool IsUndergroundBeltType(int type)
        {
            return type >= 0 && type < Size && _isUndergroundBeltType[type];
        }
        public static bool IsUnitType(int type)
        {
            return type >= 0 && type < Size && _isUnitType[type];
        }
        /// <summary>
        /// Members are 12, 14 and 60. RequiresFundedPlacement covers only 12 and 14, so 60 is a
        /// wall that this flag set does not mark for funded placement.
        /// </summary>
        public static bool IsWallType(int type)
        {
            return type >= 0 && type < Size && _isWallType[type];
        }
        public static bool IsCoalSpotBound(int type)
        {
            return type >= 0 && type < Size && _isCoalSpotBound[type];
        }
        /// <summary>
        /// The twenty ids flagged here are the same twenty that have rows in _ioPorts.
        /// StructureIoPorts never reads this flag, though; it reads _portTable directly.
        /// </summary>
        public static bool HasIoPorts(int type)
        {
            return type >= 0 && type < Size && _hasIoPorts[type];
        }
        // Members: 21 Mortar, 50 SuperMortar.
        public static bool CanTargetDetected(int type)
        {
            return type >= 0 && type < Size && _canTargetDetected[type];
        }
        public static bool RequiresFundedPlacement(int type)
        {
            return type >= 0 && type < Size && _requiresFundedPlacement[type];
        }
        public static bool UnitCanBuild(int type)
        {
            // Members are 150, 151, 152 and 154. EngineerRatingCost has values only for 151, 152
            // and 154, so 150 can build while its rating stays 0.
            return type >= 0 && type < Size && _unitCanBuild[type];
        }
        public static bool UnitHasWeapon(int type)
        {
            return type >= 0 && type < Size && _unitHasWeapon[type];
        }
        public static bool EnemyLeavesWreck(int type)
        {
            // Enemies 206, 226 and 231..235 are not members. Among the corpse mass rows, 306, 326
            // and 331..335 also have no entry.
            return type >= 0 && type < Size && _enemyLeavesWreck[type];
        }

        // Structure cost sheets (hp/credits/mass/crystal/total/energy), keyed by StructureType.
        // 0 = no cost-sheet row.
        public static double StructureHp(int type)
        {
            // Every number accessor works like the predicates: an out-of-range id returns the
            // absent value given here, and an in-range id with no row returns the same value
            // because Dense filled the array with it. The caller therefore cannot tell "no row"
            // from an explicit 0.
            return type >= 0 && type < Size ? _structureHp[type] : 0d;
        }
        public static double StructureCost(int type)
        {
            return type >= 0 && type < Size ? _structureCost[type] : 0d;
        }
        public static double StructureMassCost(int type)
        {
            return type >= 0 && type < Size ? _structureMassCost[type] : 0d;
        }
        public static double StructureCrystaliteChargeCost(int type)
        {
            return type >= 0 && type < Size ? _structureCrystaliteChargeCost[type] : 0d;
        }
        public static double StructureTotalCost(int type)
        {
            // The total is stored, not computed. For type 21 the stored 872 equals credits 20 +
            // mass 850 + crystalite 2, but nothing here recomputes it, so changing one of those
            // sheets leaves the total as it was.
            return type >= 0 && type < Size ? _structureTotalCost[type] : 0d;
        }
        public static double StructureEnergyCost(int type)
        {
            return type >= 0 && type < Size ? _structureEnergyCost[type] : 0d;
        }

        // Power anatomy, keyed by StructureType. 0 = absent.
        public static double StructurePowerDraw(int type)
        {
            // Draw values sit in their own table, apart from supply. For example, 40 draws 200
            // while no structure supplies more than 500 (id 66).
            return type >= 0 && type < Size ? _structurePowerDraw[type] : 0d;
        }
        public static double StructurePowerSupply(int type)
        {
            return type >= 0 && type < Size ? _structurePowerSupply[type] : 0d;
        }
        public static double StructurePowerCoverage(int type)
        {
            return type >= 0 && type < Size ? _structurePowerCoverage[type] : 0d;
        }
        /// <summary>
        /// The class comes back as a double. A caller must convert it to int before passing it to
        /// PowerLinkClassReach: 59 has class 1 (reach 30), and every other id has class 0 (reach
        /// 0).
        /// </summary>
        public static double StructurePowerLinkClass(int type)
        {
            return type >= 0 && type < Size ? _structurePowerLinkClass[type] : 0d;
        }

        // Energy/mass storage, keyed by StructureType. 0 = absent.
        public static double StructureEnergyStorage(int type)
        {
            // Only 8, 41 and 42 store energy (1000, 1500 and 5000). Mass storage is held only by
            // 43 and 44.
            return type >= 0 && type < Size ? _structureEnergyStorage[type] : 0d;
        }
        public static double StructureMassStorage(int type)
        {
            return type >= 0 && type < Size ? _structureMassStorage[type] : 0d;
        }

        // Construction-area reach, keyed by StructureType.
        public static double StructureDepotReach(int type)
        {
            // Every structure id has reach 1 except 37, which has 2. Non-structure ids return 0.
            return type >= 0 && type < Size ? _structureDepotReach[type] : 0d;
        }

        // Depot tuning, keyed by StructureType. 0 = absent.
        public static double DepotSlotSize(int type)
        {
            // Every structure id gets 20 except 8, which gets 200, whether or not IsDepotType
            // marks it.
            return type >= 0 && type < Size ? _depotSlotSize[type] : 0d;
        }
        public static double DepotConstructionPayRadius(int type)
        {
            // The value is 15 for structure ids, 26 for 8 and 30 for 37. DepotSupplyRadius holds
            // the same numbers in a separate table, so a change to one radius does not carry over
            // to the other.
            return type >= 0 && type < Size ? _depotConstructionPayRadius[type] : 0d;
        }
        public static double DepotSupplyRadius(int type)
        {
            return type >= 0 && type < Size ? _depotSupplyRadius[type] : 0d;
        }

        // Splitter out-port sides, keyed by StructureType.
        // 0 = not a splitter; members carry 2/3.
        public static double SplitterOutputSides(int type)
        {
            // The value is returned as a double; 9 gives 2 and 61 gives 3. Round or cast it before
            // using it as a count.
            return type >= 0 && type < Size ? _splitterOutputSides[type] : 0d;
        }

        // Engineer rating, keyed by UnitType. 0 = non-engineer.
        public static double EngineerRatingCost(int type)
        {
            // Only 151, 152 and 154 have ratings (1, 3 and 5), matching the builders in
            // UnitCanBuild other than 150.
            return type >= 0 && type < Size ? _engineerRatingCost[type] : 0d;
        }

        // Tech tier, keyed by StructureType. 0 = no row.
        public static double TechTierForStructure(int type)
        {
            // Most structure ids sit at tier 1; 30..33, 47, 57, 59 and 61 sit at tier 2, and 39,
            // 48 and 67 at tier 3. Units and enemies return 0.
            return type >= 0 && type < Size ? _techTierForStructure[type] : 0d;
        }

        // Fusion fuel burn time and capacity, keyed by StructureType. 0 = absent.
        public static double FusionFuelBurnTimeS(int type)
        {
            // Every structure id has a burn time of 8 except 66, which has 12, and
            // FusionFuelCapacity is 10 for all of them except 66, which has 6. A nonzero value
            // here therefore does not mean the type burns fuel; IsFusionReactorType or
            // FusionFuelItem tells that.
            return type >= 0 && type < Size ? _fusionFuelBurnTimeS[type] : 0d;
        }
        public static double FusionFuelCapacity(int type)
        {
            return type >= 0 && type < Size ? _fusionFuelCapacity[type] : 0d;
        }
        public static double DefaultTowerPriority(int type)
        {
            // Only 7 (4), 34 (3), 46 (4) and 51 (3) carry a priority. Other towers, such as 16 or
            // 50, return 0.
            return type >= 0 && type < Size ? _defaultTowerPriority[type] : 0d;
        }
        public static double RetrofitDurationSeconds(int type)
        {
            return type >= 0 && type < Size ? _retrofitDurationSeconds[type] : 0d;
        }

        // Turret/belt/fuel series tuning, keyed by StructureType.
        public static double TurretTraverseRate(int type)
        {
            // Structure ids default to 5. Slower traverse rates are set for 21 (1.5), 45 (2), 46
            // (3), 50 (0.45), 51 (1.2), 74 (2.5), 75 (1.5) and 76 (0.8).
            return type >= 0 && type < Size ? _turretTraverseRate[type] : 0d;
        }
        public static double BeltStackSize(int type)
        {
            // This table is filled with -1, not 0, so an out-of-range id and a type without a row
            // both read -1. Only 5 (1) and 57 (5) have a stack size; the underground ids 55 and 56
            // have none.
            return type >= 0 && type < Size ? _beltStackSize[type] : -1d;
        }
        public static double TurretAmmoItem(int type)
        {
            // The item ids stored here are compared against -1 for "no ammo", because 0 is not the
            // absent value in this table.
            return type >= 0 && type < Size ? _turretAmmoItem[type] : -1d;
        }
        public static double FusionFuelItem(int type)
        {
            // Only 65 (18) and 66 (16) have fuel items; every other id reads -1.
            return type >= 0 && type < Size ? _fusionFuelItem[type] : -1d;
        }

        // Unit tuning, keyed by UnitType.
        public static double UnitMaxHp(int type)
        {
            // Unit ids 150..163 all have a max hp. Enemy hp is kept separately in EnemyMaxHp, so
            // UnitMaxHp returns 0 for an enemy id.
            return type >= 0 && type < Size ? _unitMaxHp[type] : 0d;
        }
        public static double UnitProduceMassCost(int type)
        {
            return type >= 0 && type < Size ? _unitProduceMassCost[type] : 0d;
        }
        public static double UnitProduceEnergyCost(int type)
        {
            return type >= 0 && type < Size ? _unitProduceEnergyCost[type] : 0d;
        }
        public static double UnitProduceTicks(int type)
        {
            // Id 150 has no row in the three produce tables, so its mass cost, energy cost and
            // ticks all read 0.
            return type >= 0 && type < Size ? _unitProduceTicks[type] : 0d;
        }
        public static double UnitSpeedTilesPerS(int type)
        {
            return type >= 0 && type < Size ? _unitSpeedTilesPerS[type] : 0d;
        }
        public static double UnitBodyRadius(int type)
        {
            // Most units use 0.4. Larger bodies are 159 (0.6), 160 (0.63), 161 (0.75), 162 (1.55)
            // and 163 (0.76).
            return type >= 0 && type < Size ? _unitBodyRadius[type] : 0d;
        }

        // Enemy tuning, keyed by EnemyType.
        public static double EnemyMaxHp(int type)
        {
            return type >= 0 && type < Size ? _enemyMaxHp[type] : 0d;
        }
        public static double EnemyBodyRadiusOf(int type)
        {
            return type >= 0 && type < Size ? _enemyBodyRadiusOf[type] : 0d;
        }
        // EnemyType -> combat type; variants map to their base body.
        public static double EnemyCombatType(int type)
        {
            // Base bodies map to themselves; variants map to their base. For example, 225 maps to
            // 203, 226 to 206, 227 to 204 and 230 to 205.
            return type >= 0 && type < Size ? _enemyCombatType[type] : 0d;
        }

        // Per-body corpse id: corpse id = 300 + (body - 200). 0 = no corpse id.
        public static double CorpseTypeFor(int type)
        {
            // For example, 224 maps to 324, since 300 + (224 - 200) = 324. Every enemy id 200..209
            // and 220..235 has a row, including those that EnemyLeavesWreck excludes.
            return type >= 0 && type < Size ? _corpseTypeFor[type] : 0d;
        }

        // Per-body faction id.
        public static double FactionOf(int type)
        {
            // Enemies 220..235 give faction 1. All other ids, including 200..209, give 0.
            return type >= 0 && type < Size ? _factionOf[type] : 0d;
        }

        // Per-corpse wreck mass, keyed by corpse type id.
        public static double CorpseMassFor(int type)
        {
            // This table is keyed by corpse id, not body id, so the body goes through
            // CorpseTypeFor first. For example, body 201 maps to corpse 301, which gives mass 90;
            // passing 201 directly returns 0.
            return type >= 0 && type < Size ? _corpseMassFor[type] : 0d;
        }

        public static double SightRange(int type)
        {
            // The rows cover structures, units, corpses (all 6) and only two enemies, 205 and 230
            // (11). Every other enemy id reads 0.
            return type >= 0 && type < Size ? _sightRange[type] : 0d;
        }

        public static double DetectionRange(int type)
        {
            // Only 22 (40) and 150 (16) have detection ranges.
            return type >= 0 && type < Size ? _detectionRange[type] : 0d;
        }

        // Detection radius while unpowered.
        public static double DetectionRangeUnpowered(int type)
        {
            // Only 150 keeps a detection range while unpowered (16). Id 22 reads 0 here even
            // though its powered range is 40.
            return type >= 0 && type < Size ? _detectionRangeUnpowered[type] : 0d;
        }

        // String tables, keyed by StructureType. null = no row.
        public static string EconomyCapClass(int type)
        {
            // String accessors return null both for out-of-range ids and for in-range ids without
            // a row, because Names was given null as the fallback. Callers must check for null
            // before using the result.
            return type >= 0 && type < Size ? _economyCapClass[type] : null;
        }
        public static string NodeBoundResource(int type)
        {
            // Only type 2 has a bound resource ("ore").
            return type >= 0 && type < Size ? _nodeBoundResource[type] : null;
        }
        public static string StructureWeaponProfile(int type)
        {
            return type >= 0 && type < Size ? _structureWeaponProfile[type] : null;
        }
        public static string StructureResearchRequirement(int type)
        {
            return type >= 0 && type < Size ? _structureResearchRequirement[type] : null;
        }

        // ---- finished per-rot data ----

        // Tower range rows.
        // True when the type carries a row.
        public static bool TowerRange(int type, out double maxTiles, out double minTiles, out int kind)
        {
            // Rows are four doubles wide, [type, kind, maxTiles, minTiles], and the scan stops at
            // the first row whose type matches. For example, type 21 gives kind 1, maxTiles 48 and
            // minTiles 8, and type 54 gives kind 3 with maxTiles 40.
            for (int i = 0; i < _towerRange.Length; i += 4)
            {
                // The type column is stored as a double and truncated to int before the
                // comparison, so ids in this table must be whole numbers.
                if ((int)_towerRange[i] == type)
                {
                    kind = (int)_towerRange[i + 1];
                    maxTiles = _towerRange[i + 2];
                    minTiles = _towerRange[i + 3];
                    return true;
                }
            }
            // The out parameters must be assigned on every path, so a type without a row gets
            // zeros together with the false result.
            maxTiles = 0d;
            minTiles = 0d;
            kind = 0;
            return false;
        }

        // Power link reach by link class — an absent class returns 0.
        public static double PowerLinkClassReach(int linkClass)
        {
            // The table has only classes 0 and 1, so any other class, including a negative one,
            // returns 0. Class 1 gives 30.
            return linkClass >= 0 && linkClass < _powerLinkClassReach.Length ? _powerLinkClassReach[linkClass] : 0d;
        }

        // Rot normalized to 0..3 quarter turns; NaN/Infinity -> 0.
        public static int NormalizeRotSteps(double rot)
        {
            // NaN and infinities would make the modulo below produce NaN, and converting that to
            // int has no meaningful result, so they are sent to 0 first.
            if (double.IsNaN(rot) || double.IsInfinity(rot))
            {
                return 0;
            }
            // Math.Floor(rot + 0.5) rounds to the nearest step, with halves rounding up. C# %
            // keeps the sign of the dividend, so the added 4 and second modulo bring negatives
            // into 0..3. For example, -1 goes Floor(-0.5) = -1, then -1 % 4 = -1, +4 = 3, 3 % 4 =
            // 3; and 5.6 gives Floor(6.1) = 6, then 2.
            return (int)((Math.Floor(rot + 0.5) % 4.0 + 4.0) % 4.0);
        }

        // Footprint rot: towers use their base rot, everything else its own rot.
        public static int FootprintRotOf(int type, double rot, double baseRot)
        {
            // For tower ids the result ignores rot and uses baseRot. For example, tower 21 (2x1 at
            // rot 0) stands 1x2 when baseRot rounds to an odd step, whatever its own rot is.
            return NormalizeRotSteps(IsTowerType(type) ? baseRot : rot);
        }

        // World footprint (width, height) in tiles. Types without a row
        // are 1x1; odd rot steps swap width and height.
        public static void StructureFootprint(int type, int rot, out int w, out int h)
        {
            // The 1x1 default is set before the scan, so a type without a row, or an out-of-range
            // id, keeps it.
            w = 1;
            h = 1;
            // Rows are [type, w, h] at rot 0, and the first match wins. This method reads
            // _footprint, not _rect; the two tables are separate, so editing one leaves the other
            // unchanged.
            for (int i = 0; i < _footprint.Length; i += 3)
            {
                if (_footprint[i] == type)
                {
                    w = _footprint[i + 1];
                    h = _footprint[i + 2];
                    break;
                }
            }
            // An odd quarter turn swaps width and height. For example, type 8 is 3x4 at rot 0 and
            // 4x3 at rot 1 or 3; negative rots are normalized first, so -1 also counts as odd.
            if ((NormalizeRotSteps(rot) & 1) == 1)
            {
                int t = w;
                w = h;
                h = t;
            }
        }

        // Footprint rect (inclusive tile bounds) of `type` placed at (x, y) with `rot`.
        public static void FootprintRect(
            int type, int x, int y, int rot,
            out int minX, out int maxX, out int minY, out int maxY)
        {
            // RectIndex sends an out-of-range type to slot 0, which holds all zeros because type 0
            // has no _rect row. The same all-zero slot is read for an in-range type without rows,
            // so both cases produce the single tile (x, y).
            int r = RectIndex(type, NormalizeRotSteps(rot));
            // Offsets are added to the placement cell, and the bounds are inclusive. For type 8 at
            // (10, 20) with rot 1, the row gives 0, 3, -1, 1, so the rect is x 10..13 and y
            // 19..21, four tiles wide and three tall.
            minX = x + _rectTable[r];
            maxX = x + _rectTable[r + 1];
            minY = y + _rectTable[r + 2];
            maxY = y + _rectTable[r + 3];
        }

        // Center of the footprint rect (half-unit values).
        public static void FootprintCenterCell(
            int type, int x, int y, int rot, out float cx, out float cy)
        {
            FootprintRect(
                type, x, y, rot,
                out int minX, out int maxX, out int minY, out int maxY);
            // Averaging the inclusive bounds gives a half-tile value when a side spans an even
            // number of tiles. For type 8 at (10, 20) with rot 1 the center is (11.5, 20), and
            // type 3 at (0, 0) gives (0.5, 0.5).
            cx = (minX + maxX) * 0.5f;
            cy = (minY + maxY) * 0.5f;
        }

        // Footprint center at the origin.
        public static void FootprintCenterOffset(
            int type, int rot, out float dx, out float dy)
        {
            // Placing the footprint at (0, 0) turns the center into an offset from the placement
            // cell. For type 8 at rot 0 the offset is (0, 1.5).
            FootprintCenterCell(type, 0, 0, rot, out dx, out dy);
        }

        /// <summary>
        /// Anchor cell of a footprint. Returns false for a type without
        /// an anchor row.
        /// </summary>
        public static bool FootprintAnchorCell(int type, out int col, out int row)
        {
            // Rows are [type, col, row], and the first match wins. A type without a row gets col 0
            // and row 0 together with false, so a caller has to check the result before trusting
            // the zeros.
            for (int i = 0; i < _anchorCell.Length; i += 3)
            {
                if (_anchorCell[i] == type)
                {
                    col = _anchorCell[i + 1];
                    row = _anchorCell[i + 2];
                    return true;
                }
            }
            col = 0;
            row = 0;
            return false;
        }

        // I/O ports of `type` at rot `rot`; an empty list for types
        // without ports.
        public static IoPort[] StructureIoPorts(int type, int rot)
        {
            // This explicit range check is needed because the index below is computed from type.
            // Without it a negative or too-large id would index outside _portTable.
            if (type < 0 || type >= Size)
            {
                return NoPorts;
            }
            // NormalizeRotSteps keeps the rot part in 0..3, so an in-range type always lands
            // inside its own four slots. For example, type 3 at rot 0 reads slot 12.
            IoPort[] r = _portTable[type * 4 + NormalizeRotSteps(rot)];
            // The array returned is the cached one held in _portTable, or the shared NoPorts, not
            // a copy. Callers should treat it as read-only, because writing into it would change
            // what every later call returns.
            return r != null ? r : NoPorts;
        }

        // Closed name dispatch over the number tables. Unknown name throws.
        public static double Number(string tsName, int type)
        {
            // Switching on a null string matches no case and falls through to default, so a null
            // name also throws ArgumentException. Each case forwards to the typed accessor, so the
            // absent value is that table's own, for example -1 for "beltStackSize".
            switch (tsName)
            {
                case "structureHp": return StructureHp(type);
                case "structureCost": return StructureCost(type);
                case "structureMassCost": return StructureMassCost(type);
                case "structureCrystaliteChargeCost": return StructureCrystaliteChargeCost(type);
                case "structureTotalCost": return StructureTotalCost(type);
                case "structureEnergyCost": return StructureEnergyCost(type);
                case "structurePowerDraw": return StructurePowerDraw(type);
                case "structurePowerSupply": return StructurePowerSupply(type);
                case "structurePowerCoverage": return StructurePowerCoverage(type);
                case "structurePowerLinkClass": return StructurePowerLinkClass(type);
                case "structureEnergyStorage": return StructureEnergyStorage(type);
                case "structureMassStorage": return StructureMassStorage(type);
                case "structureDepotReach": return StructureDepotReach(type);
                case "depotSlotSize": return DepotSlotSize(type);
                case "depotConstructionPayRadius": return DepotConstructionPayRadius(type);
                case "depotSupplyRadius": return DepotSupplyRadius(type);
                case "splitterOutputSides": return SplitterOutputSides(type);
                case "engineerRatingCost": return EngineerRatingCost(type);
                case "techTierForStructure": return TechTierForStructure(type);
                case "fusionFuelBurnTimeS": return FusionFuelBurnTimeS(type);
                case "fusionFuelCapacity": return FusionFuelCapacity(type);
                case "defaultTowerPriority": return DefaultTowerPriority(type);
                case "retrofitDurationSeconds": return RetrofitDurationSeconds(type);
                case "turretTraverseRate": return TurretTraverseRate(type);
                case "beltStackSize": return BeltStackSize(type);
                case "turretAmmoItem": return TurretAmmoItem(type);
                case "fusionFuelItem": return FusionFuelItem(type);
                case "unitMaxHp": return UnitMaxHp(type);
                case "unitProduceMassCost": return UnitProduceMassCost(type);
                case "unitProduceEnergyCost": return UnitProduceEnergyCost(type);
                case "unitProduceTicks": return UnitProduceTicks(type);
                case "unitSpeedTilesPerS": return UnitSpeedTilesPerS(type);
                case "unitBodyRadius": return UnitBodyRadius(type);
                case "enemyMaxHp": return EnemyMaxHp(type);
                case "enemyBodyRadiusOf": return EnemyBodyRadiusOf(type);
                case "enemyCombatType": return EnemyCombatType(type);
                case "corpseTypeFor": return CorpseTypeFor(type);
                case "factionOf": return FactionOf(type);
                case "corpseMassFor": return CorpseMassFor(type);
                case "sightRange": return SightRange(type);
                case "detectionRange": return DetectionRange(type);
                case "detectionRangeUnpowered": return DetectionRangeUnpowered(type);
                // Every name in NumberNames has a case here. Adding a table needs its accessor,
                // its case and its name in NumberNames, or this dispatch will reject the new name.
                default: throw new ArgumentException("no number table " + tsName);
            }
        }

        // Closed name dispatch over the boolean membership tables.
        public static bool Predicate(string tsName, int type)
        {
            // Like Number, a null or unknown name reaches default and throws ArgumentException. An
            // out-of-range type returns false through the accessor instead of throwing.
            switch (tsName)
            {
                case "isAirUnitType": return IsAirUnitType(type);
                case "isAircraftType": return IsAircraftType(type);
                case "isBeltTileType": return IsBeltTileType(type);
                case "isBossEnemyType": return IsBossEnemyType(type);
                case "isCitadelVariant": return IsCitadelVariant(type);
                case "isColossusType": return IsColossusType(type);
                case "isConverterType": return IsConverterType(type);
                case "isCorpseType": return IsCorpseType(type);
                case "isDepotType": return IsDepotType(type);
                case "isEnemyType": return IsEnemyType(type);
                case "isExtractorType": return IsExtractorType(type);
                case "isFactoryType": return IsFactoryType(type);
                case "isFixedWingType": return IsFixedWingType(type);
                case "isFusionReactorType": return IsFusionReactorType(type);
                case "isKnownStructureType": return IsKnownStructureType(type);
                case "isMachineType": return IsMachineType(type);
                case "isPlayerPlaceableType": return IsPlayerPlaceableType(type);
                case "isPowerNodeType": return IsPowerNodeType(type);
                case "isRetrofittableType": return IsRetrofittableType(type);
                case "isSplitterType": return IsSplitterType(type);
                case "isSquareFootprint": return IsSquareFootprint(type);
                case "isStrategicLauncherType": return IsStrategicLauncherType(type);
                case "isSubstrateCollector": return IsSubstrateCollector(type);
                case "isTowerType": return IsTowerType(type);
                case "isUndergroundBeltType": return IsUndergroundBeltType(type);
                case "isUnitType": return IsUnitType(type);
                case "isWallType": return IsWallType(type);
                case "isCoalSpotBound": return IsCoalSpotBound(type);
                case "hasIoPorts": return HasIoPorts(type);
                case "canTargetDetected": return CanTargetDetected(type);
                case "requiresFundedPlacement": return RequiresFundedPlacement(type);
                case "unitCanBuild": return UnitCanBuild(type);
                case "unitHasWeapon": return UnitHasWeapon(type);
                case "enemyLeavesWreck": return EnemyLeavesWreck(type);
                default: throw new ArgumentException("no predicate " + tsName);
            }
        }

        // Closed name dispatch over the four string tables; null = no row.
        public static string Text(string tsName, int type)
        {
            // Only the four names listed in TextNames are accepted here. The result can be null
            // for a type without a row, which is not the same as an unknown name, which throws.
            switch (tsName)
            {
                case "economyCapClass": return EconomyCapClass(type);
                case "nodeBoundResource": return NodeBoundResource(type);
                case "structureWeaponProfile": return StructureWeaponProfile(type);
                case "structureResearchRequirement": return StructureResearchRequirement(type);
                default: throw new ArgumentException("no string table " + tsName);
            }
        }

        // ---- table storage ----

        static int RectIndex(int type, int rot)
        {
            // An out-of-range type is sent to index 0, the all-zero slot for type 0 rot 0, instead
            // of reading outside _rectTable.
            if (type < 0 || type >= Size) return 0;
            // Each type owns four rot slots of four ints each: minX, maxX, minY, maxY. For type 8
            // at rot 1 this gives (8 * 4 + 1) * 4 = 132, the same offset BuildRects writes.
            return (type * 4 + rot) * 4;
        }

        /// <summary>
        /// Expands the six-int rows of _rect into a flat table that FootprintRect can read without
        /// a search. Slots with no row stay zero, which FootprintRect reads as a single tile.
        /// </summary>
        static int[] BuildRects()
        {
            int[] t = new int[Size * 4 * 4];
            for (int i = 0; i < _rect.Length; i += 6)
            {
                // This must use the same formula as RectIndex, (type * 4 + rot) * 4; if the two
                // differ, lookups read another type's bounds. A row with rot outside 0..3 would
                // also land in another type's slot.
                int b = (_rect[i] * 4 + _rect[i + 1]) * 4;
                t[b] = _rect[i + 2];
                t[b + 1] = _rect[i + 3];
                t[b + 2] = _rect[i + 4];
                t[b + 3] = _rect[i + 5];
            }
            return t;
        }

        // Types × 4 rots; each slot holds its port list in row order,
        // or null for no ports.
        static IoPort[][] BuildPorts()
        {
            // Lists are created only for keys that actually have rows, so most slots stay null
            // until the second pass turns them into arrays.
            List<IoPort>[] grouped = new List<IoPort>[Size * 4];
            for (int i = 0; i < _ioPorts.Length; i += 6)
            {
                // The key is type * 4 + rot, the same index StructureIoPorts computes. For
                // example, type 3 at rot 0 goes to slot 12.
                int key = _ioPorts[i] * 4 + _ioPorts[i + 1];
                // The ?? with an assignment creates the list the first time a key is seen. Later
                // rows append to it, so ports keep their order in _ioPorts.
                var list = grouped[key] ?? (grouped[key] = new List<IoPort>());
                // The last column becomes true only when it is exactly 1; any other value, not
                // just 0, gives false. The first four columns are passed through unchanged.
                list.Add(new IoPort(_ioPorts[i + 2], _ioPorts[i + 3], _ioPorts[i + 4], _ioPorts[i + 5] == 1));
            }
            IoPort[][] t = new IoPort[Size * 4][];
            for (int k = 0; k < grouped.Length; k++)
            {
                // Empty slots stay null in the finished table, and StructureIoPorts swaps null for
                // NoPorts, so callers never receive null.
                t[k] = grouped[k] != null ? grouped[k].ToArray() : null;
            }
            return t;
        }

        /// <summary>
        /// Pairs are [id, value]. Every slot gets the fallback first, then the listed ids are
        /// overwritten, so an id listed twice keeps its later value. An odd-length list or an id
        /// outside 0..Size-1 throws during type initialization, which makes every later use of
        /// TypeTables fail.
        /// </summary>
        static double[] Dense(double fallback, double[] pairs)
        {
            double[] t = new double[Size];
            for (int v = 0; v < Size; v++)
            {
                t[v] = fallback;
            }
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // The id is stored as a double and truncated when cast to int, so a fractional id
                // would land on the lower slot.
                t[(int)pairs[i]] = pairs[i + 1];
            }
            return t;
        }

        /// <summary>
        /// Lists may contain duplicates or be out of order without effect, as in the placeable list
        /// where 34 appears before 23. An id outside 0..Size-1 throws during type initialization.
        /// </summary>
        static bool[] Members(int[] types)
        {
            bool[] t = new bool[Size];
            foreach (int v in types) { t[v] = true; }
            return t;
        }

        /// <summary>
        /// Kinds are stored as bytes. Ids that are not listed default to 0, which KindOf reports as
        /// none.
        /// </summary>
        static byte[] Kinds(int[] pairs)
        {
            byte[] t = new byte[Size];
            for (int i = 0; i < pairs.Length; i += 2)
            {
                t[pairs[i]] = (byte)pairs[i + 1];
            }
            return t;
        }

        /// <summary>
        /// The fallback decides what an unlisted id returns: "" for _names and null for the four
        /// string tables.
        /// </summary>
        static string[] Names(object[] pairs, string fallback = "")
        {
            string[] t = new string[Size];
            for (int v = 0; v < Size; v++)
            {
                t[v] = fallback;
            }
            for (int i = 0; i < pairs.Length; i += 2)
            {
                // The id is unboxed with (int), so each id in the object array must be a boxed
                // int. A boxed long or double would throw InvalidCastException during type
                // initialization.
                t[(int)pairs[i]] = (string)pairs[i + 1];
            }
            return t;
        }

        // Table names accepted by Predicate / Number / Text.
        public static readonly string[] PredicateNames =
        {
            "isAirUnitType", "isAircraftType", "isBeltTileType", "isBossEnemyType", "isCitadelVariant", "isColossusType", "isConverterType", "isCorpseType",
            "isDepotType", "isEnemyType", "isExtractorType", "isFactoryType", "isFixedWingType", "isFusionReactorType", "isKnownStructureType", "isMachineType",
            "isPlayerPlaceableType", "isPowerNodeType", "isRetrofittableType", "isSplitterType", "isSquareFootprint", "isStrategicLauncherType", "isSubstrateCollector", "isTowerType",
            "isUndergroundBeltType", "isUnitType", "isWallType", "isCoalSpotBound", "hasIoPorts", "canTargetDetected", "requiresFundedPlacement", "unitCanBuild",
            "unitHasWeapon", "enemyLeavesWreck"
        };
        /// <summary>
        /// The order follows the switch in Number, and each entry has a matching case there, 42 in
        /// all. PredicateNames lists 34 names, matching the cases in Predicate.
        /// </summary>
        public static readonly string[] NumberNames =
        {
            "structureHp", "structureCost", "structureMassCost", "structureCrystaliteChargeCost", "structureTotalCost", "structureEnergyCost", "structurePowerDraw", "structurePowerSupply",
            "structurePowerCoverage", "structurePowerLinkClass", "structureEnergyStorage", "structureMassStorage", "structureDepotReach", "depotSlotSize", "depotConstructionPayRadius", "depotSupplyRadius",
            "splitterOutputSides", "engineerRatingCost", "techTierForStructure", "fusionFuelBurnTimeS", "fusionFuelCapacity", "defaultTowerPriority", "retrofitDurationSeconds", "turretTraverseRate",
            "beltStackSize", "turretAmmoItem", "fusionFuelItem", "unitMaxHp", "unitProduceMassCost", "unitProduceEnergyCost", "unitProduceTicks", "unitSpeedTilesPerS",
            "unitBodyRadius", "enemyMaxHp", "enemyBodyRadiusOf", "enemyCombatType", "corpseTypeFor", "factionOf", "corpseMassFor", "sightRange",
            "detectionRange", "detectionRangeUnpowered"
        };
        /// <summary>
        /// The four names match the four cases in Text.
        /// </summary>
        public static readonly string[] TextNames =
        {
            "economyCapClass", "nodeBoundResource", "structureWeaponProfile", "structureResearchRequirement"
        };

        /// <summary>
        /// A single zero-length array shared by every port lookup that finds nothing. It must stay
        /// empty for every caller, because they all receive the same instance.
        /// </summary>
        static readonly IoPort[] NoPorts = new IoPort[0];
        /// <summary>
        /// Enemy ids 200..235 and corpse ids 300..335 carry the same names at an offset of 100,
        /// which matches the 300 + (body - 200) rule in CorpseTypeFor.
        /// </summary>
        static readonly string[] _names = Names(new object[] { 1, "Placeable", 2, "Mine", 3, "Smelter", 4, "MunitionsPlant", 5, "Belt", 6, "Depot", 7, "GunTurret", 8, "HQ", 9, "Splitter", 10, "SolarGeneratorT1", 11, "Pylon", 12, "Wall", 14, "ReinforcedWall", 15, "MassFabricator", 16, "LightTurret", 17, "CrystalExtractor", 18, "Refinery", 20, "BeamTurret", 21, "Mortar", 22, "Radar", 23, "SolarGeneratorT2", 24, "FactoryT1", 25, "FactoryT2", 26, "ResearchLab", 27, "ExcavationHub", 28, "DigHead", 29, "AlloyFoundry", 30, "Assembler", 31, "FieldTap", 32, "Conduit", 33, "IsotopeCondenser", 34, "HeavyLaserTurret", 37, "MediumDepot", 38, "Press", 39, "LatticePress", 40, "MassFabricatorT2", 41, "EnergyStorageT1", 42, "EnergyStorageT2", 43, "MassStorageT1", 44, "MassStorageT2", 45, "MissileTower", 46, "AutocannonBattery", 47, "ShieldGeneratorT2", 48, "ShieldGeneratorT3", 49, "FactoryT3", 50, "SuperMortar", 51, "Railgun", 52, "StrategicMissileLauncher", 53, "NuclearMissileLauncher", 54, "AntiMissileBattery", 55, "BeltDive", 56, "BeltRise", 57, "BeltT2", 58, "Watchtower", 59, "LongRangePylon", 60, "Barrier", 61, "SplitterT2", 62, "GeothermalPlantT1", 63, "GeothermalPlantT2", 64, "SupplyDronePad", 65, "FusionReactorT2", 66, "FusionReactorT3", 67, "BastionSite", 68, "SubstrateCollector", 69, "SubstrateCollectorT2", 70, "SubstrateCollectorT3", 71, "SubstrateSubstation", 72, "HarvesterGarage", 73, "TitaniumRefinery", 74, "PlasmaT1", 75, "PlasmaT2", 76, "PlasmaT3", 150, "Commander", 151, "EngineerT1", 152, "EngineerT2", 153, "Picket", 154, "EngineerT3", 155, "Dragoon", 156, "Ranger", 157, "Warden", 158, "CargoDrone", 159, "Skyguard", 160, "Lancer", 161, "Aegis", 162, "Bastion", 163, "Harvester", 200, "Runner", 201, "Brute", 202, "Spitter", 203, "Burster", 204, "ColossusPyre", 205, "SpiderExperimental", 206, "Stinger", 207, "Lancer", 208, "ColossusHail", 209, "ColossusReaper", 220, "Ironclad", 221, "Howitzer", 222, "Salvo", 223, "Citadel", 224, "Outrider", 225, "Detonator", 226, "Harrier", 227, "CitadelPyre", 228, "CitadelHail", 229, "CitadelReaper", 230, "Dreadnought", 231, "Rivet", 232, "Bulwark", 233, "Razor", 234, "Anvil", 235, "Crucible", 300, "Runner", 301, "Brute", 302, "Spitter", 303, "Burster", 304, "ColossusPyre", 305, "SpiderExperimental", 306, "Stinger", 307, "Lancer", 308, "ColossusHail", 309, "ColossusReaper", 320, "Ironclad", 321, "Howitzer", 322, "Salvo", 323, "Citadel", 324, "Outrider", 325, "Detonator", 326, "Harrier", 327, "CitadelPyre", 328, "CitadelHail", 329, "CitadelReaper", 330, "Dreadnought", 331, "Rivet", 332, "Bulwark", 333, "Razor", 334, "Anvil", 335, "Crucible" }, "");
        /// <summary>
        /// This table and the membership sets below are filled from separate lists. When an id is
        /// added, its kind and its membership in IsKnownStructureType, IsUnitType, IsEnemyType or
        /// IsCorpseType all have to be added as well.
        /// </summary>
        static readonly byte[] _kind = Kinds(new int[] { 1, 1, 2, 1, 3, 1, 4, 1, 5, 1, 6, 1, 7, 1, 8, 1, 9, 1, 10, 1, 11, 1, 12, 1, 14, 1, 15, 1, 16, 1, 17, 1, 18, 1, 20, 1, 21, 1, 22, 1, 23, 1, 24, 1, 25, 1, 26, 1, 27, 1, 28, 1, 29, 1, 30, 1, 31, 1, 32, 1, 33, 1, 34, 1, 37, 1, 38, 1, 39, 1, 40, 1, 41, 1, 42, 1, 43, 1, 44, 1, 45, 1, 46, 1, 47, 1, 48, 1, 49, 1, 50, 1, 51, 1, 52, 1, 53, 1, 54, 1, 55, 1, 56, 1, 57, 1, 58, 1, 59, 1, 60, 1, 61, 1, 62, 1, 63, 1, 64, 1, 65, 1, 66, 1, 67, 1, 68, 1, 69, 1, 70, 1, 71, 1, 72, 1, 73, 1, 74, 1, 75, 1, 76, 1, 150, 2, 151, 2, 152, 2, 153, 2, 154, 2, 155, 2, 156, 2, 157, 2, 158, 2, 159, 2, 160, 2, 161, 2, 162, 2, 163, 2, 200, 3, 201, 3, 202, 3, 203, 3, 204, 3, 205, 3, 206, 3, 207, 3, 208, 3, 209, 3, 220, 3, 221, 3, 222, 3, 223, 3, 224, 3, 225, 3, 226, 3, 227, 3, 228, 3, 229, 3, 230, 3, 231, 3, 232, 3, 233, 3, 234, 3, 235, 3, 300, 4, 301, 4, 302, 4, 303, 4, 304, 4, 305, 4, 306, 4, 307, 4, 308, 4, 309, 4, 320, 4, 321, 4, 322, 4, 323, 4, 324, 4, 325, 4, 326, 4, 327, 4, 328, 4, 329, 4, 330, 4, 331, 4, 332, 4, 333, 4, 334, 4, 335, 4 });
        static readonly bool[] _isAirUnitType = Members(new int[] { 158, 206, 226, 231, 232, 233, 234, 235 });
        static readonly bool[] _isAircraftType = Members(new int[] { 231, 232, 233, 234, 235 });
        static readonly bool[] _isBeltTileType = Members(new int[] { 5, 55, 56, 57 });
        static readonly bool[] _isBossEnemyType = Members(new int[] { 204, 208, 209, 223, 227, 228, 229 });
        static readonly bool[] _isCitadelVariant = Members(new int[] { 227, 228, 229 });
        static readonly bool[] _isColossusType = Members(new int[] { 204, 208, 209 });
        static readonly bool[] _isConverterType = Members(new int[] { 15, 40 });
        static readonly bool[] _isCorpseType = Members(new int[] { 300, 301, 302, 303, 304, 305, 306, 307, 308, 309, 320, 321, 322, 323, 324, 325, 326, 327, 328, 329, 330, 331, 332, 333, 334, 335 });
        static readonly bool[] _isDepotType = Members(new int[] { 6, 8, 37 });
        static readonly bool[] _isEnemyType = Members(new int[] { 200, 201, 202, 203, 204, 205, 206, 207, 208, 209, 220, 221, 222, 223, 224, 225, 226, 227, 228, 229, 230, 231, 232, 233, 234, 235 });
        static readonly bool[] _isExtractorType = Members(new int[] { 2, 17 });
        static readonly bool[] _isFactoryType = Members(new int[] { 24, 25, 49 });
        static readonly bool[] _isFixedWingType = Members(new int[] { 233, 234 });
        static readonly bool[] _isFusionReactorType = Members(new int[] { 65, 66 });
        static readonly bool[] _isKnownStructureType = Members(new int[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 20, 21, 22, 23, 24, 25, 26, 27, 28, 29, 30, 31, 32, 33, 34, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76 });
        static readonly bool[] _isMachineType = Members(new int[] { 2, 3, 4, 17, 18, 27, 29, 30, 33, 38, 39, 73 });
        /// <summary>
        /// The ids appear out of order here, which Members ignores. Leaving an id out of this list
        /// is what marks a known structure as not player-placeable.
        /// </summary>
        static readonly bool[] _isPlayerPlaceableType = Members(new int[] { 1, 2, 3, 4, 5, 6, 7, 9, 10, 11, 12, 14, 15, 16, 17, 18, 20, 21, 22, 34, 23, 24, 25, 26, 29, 30, 31, 32, 33, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 71, 72, 73, 74, 75, 76 });
        static readonly bool[] _isPowerNodeType = Members(new int[] { 8, 10, 11, 23, 59, 62, 63, 65, 66 });
        static readonly bool[] _isRetrofittableType = Members(new int[] { 2, 17, 47 });
        static readonly bool[] _isSplitterType = Members(new int[] { 9, 61 });
        /// <summary>
        /// This flag is stored separately from the _footprint and _rect rows, and no shown method
        /// compares them.
        /// </summary>
        static readonly bool[] _isSquareFootprint = Members(new int[] { 1, 3, 4, 5, 7, 9, 11, 12, 14, 15, 16, 17, 18, 22, 34, 23, 24, 26, 27, 28, 30, 32, 37, 38, 39, 40, 41, 42, 45, 46, 47, 49, 50, 51, 52, 53, 54, 55, 56, 57, 58, 59, 60, 61, 62, 63, 64, 65, 66, 68, 69, 70, 73, 74, 76 });
        static readonly bool[] _isStrategicLauncherType = Members(new int[] { 52, 53 });
        static readonly bool[] _isSubstrateCollector = Members(new int[] { 68, 69, 70 });
        static readonly bool[] _isTowerType = Members(new int[] { 7, 16, 20, 21, 34, 45, 46, 50, 51, 74, 75, 76 });
        static readonly bool[] _isUndergroundBeltType = Members(new int[] { 55, 56 });
        static readonly bool[] _isUnitType = Members(new int[] { 150, 151, 152, 153, 154, 155, 156, 157, 158, 159, 160, 161, 162, 163 });
        static readonly bool[] _isWallType = Members(new int[] { 12, 14, 60 });
        static readonly bool[] _isCoalSpotBound = Members(new int[] { 62, 63 });
        static readonly bool[] _hasIoPorts = Members(new int[] { 2, 3, 4, 6, 8, 17, 18, 26, 27, 29, 30, 31, 33, 37, 38, 39, 48, 52, 53, 73 });
        static readonly bool[] _canTargetDetected = Members(new int[] { 21, 50 });
        static readonly bool[] _requiresFundedPlacement = Members(new int[] { 12, 14 });
        static readonly bool[] _unitCanBuild = Members(new int[] { 150, 151, 152, 154 });
        static readonly bool[] _unitHasWeapon = Members(new int[] { 150, 153, 155, 156, 157, 159, 160, 162 });
        static readonly bool[] _enemyLeavesWreck = Members(new int[] { 200, 201, 202, 203, 204, 205, 207, 208, 209, 220, 221, 222, 223, 224, 225, 227, 228, 229, 230 });
        /// <summary>
        /// Cost-sheet tables are keyed by structure id only. A unit or enemy id in range returns
        /// the 0 fallback, not an error.
        /// </summary>
        static readonly double[] _structureHp = Dense(0, new double[] { 1, 100, 2, 200, 3, 200, 4, 200, 5, 50, 6, 300, 7, 400, 8, 5000, 9, 80, 10, 200, 11, 50, 12, 500, 14, 1500, 15, 200, 16, 350, 17, 200, 18, 200, 20, 400, 21, 350, 22, 200, 34, 600, 23, 400, 24, 800, 25, 1200, 26, 200, 27, 200, 28, 180, 29, 200, 30, 200, 31, 220, 32, 50, 33, 200, 37, 600, 38, 200, 39, 200, 40, 450, 41, 300, 42, 600, 43, 300, 44, 600, 45, 280, 46, 500, 47, 900, 48, 1500, 49, 1800, 50, 1400, 51, 1200, 52, 1500, 53, 2500, 54, 900, 55, 50, 56, 50, 57, 50, 58, 300, 59, 200, 60, 200, 61, 80, 62, 800, 63, 1200, 64, 300, 65, 1200, 66, 1800, 67, 6000, 68, 600, 69, 1000, 70, 1600, 71, 350, 72, 1400, 73, 1600, 74, 260, 75, 450, 76, 1100 });
        static readonly double[] _structureCost = Dense(0, new double[] { 1, 1, 2, 10, 3, 10, 4, 15, 5, 1, 6, 15, 7, 10, 9, 3, 11, 5, 12, 4, 14, 10, 17, 15, 18, 15, 20, 15, 21, 20, 22, 25, 34, 25, 26, 20, 27, 30, 28, 5, 29, 25, 30, 20, 31, 10, 32, 1, 33, 25, 37, 40, 38, 20, 39, 30, 41, 10, 42, 60, 43, 10, 47, 30, 48, 60, 50, 60, 51, 50, 52, 150, 53, 300, 54, 30, 55, 8, 56, 8, 57, 2, 59, 10, 61, 6, 64, 30, 72, 60, 73, 80 });
        static readonly double[] _structureMassCost = Dense(0, new double[] { 7, 375, 10, 100, 15, 360, 16, 150, 20, 750, 21, 850, 34, 1500, 23, 250, 24, 250, 25, 1250, 40, 1125, 41, 50, 42, 375, 43, 150, 44, 500, 45, 100, 46, 250, 49, 3000, 50, 1875, 51, 2200, 52, 1900, 53, 6000, 54, 1400, 58, 200, 60, 15, 62, 300, 63, 560, 65, 1125, 66, 2500, 67, 7100, 68, 360, 69, 360, 70, 360, 71, 180, 74, 300, 75, 900, 76, 2200 });
        static readonly double[] _structureCrystaliteChargeCost = Dense(0, new double[] { 20, 5, 21, 2, 22, 10, 34, 12, 26, 5, 27, 10, 29, 5, 30, 5, 31, 5, 37, 10, 39, 5, 42, 15, 51, 20, 64, 10, 72, 20, 73, 30 });
        static readonly double[] _structureTotalCost = Dense(0, new double[] { 1, 1, 2, 10, 3, 10, 4, 15, 5, 1, 6, 15, 7, 385, 9, 3, 10, 100, 11, 5, 12, 4, 14, 10, 15, 360, 16, 150, 17, 15, 18, 15, 20, 770, 21, 872, 22, 35, 34, 1537, 23, 250, 24, 250, 25, 1260, 26, 25, 27, 40, 28, 5, 29, 30, 30, 25, 31, 15, 32, 1, 33, 35, 37, 50, 38, 20, 39, 35, 40, 1125, 41, 60, 42, 450, 43, 160, 44, 500, 45, 100, 46, 250, 47, 40, 48, 86, 49, 3035, 50, 1947, 51, 2285, 52, 2090, 53, 6400, 54, 1437, 55, 8, 56, 8, 57, 2, 58, 200, 59, 10, 60, 15, 61, 6, 62, 300, 63, 560, 64, 40, 65, 1125, 66, 2500, 67, 7100, 68, 360, 69, 360, 70, 360, 71, 180, 72, 80, 73, 110, 74, 300, 75, 900, 76, 2200 });
        static readonly double[] _structureEnergyCost = Dense(0, new double[] { 7, 1500, 10, 200, 15, 1800, 16, 300, 20, 3000, 21, 3400, 34, 6000, 23, 700, 24, 1200, 25, 9000, 40, 9000, 41, 600, 42, 3000, 43, 600, 44, 3500, 45, 450, 46, 350, 49, 25000, 50, 7500, 51, 8800, 52, 6000, 53, 20000, 54, 5600, 58, 800, 60, 60, 62, 840, 63, 1568, 65, 3150, 66, 7000, 67, 28625, 68, 840, 69, 840, 70, 840, 71, 420, 74, 1200, 75, 3600, 76, 8800 });
        /// <summary>
        /// Ids 3, 15, 18, 20 and others draw power without being power nodes, so draw and node
        /// membership are independent.
        /// </summary>
        static readonly double[] _structurePowerDraw = Dense(0, new double[] { 3, 2, 15, 50, 18, 4, 20, 4, 22, 3, 34, 9, 24, 5, 25, 8, 26, 3, 27, 4, 28, 1, 29, 3, 30, 3, 31, 2, 33, 4, 38, 3, 39, 5, 40, 200, 47, 12, 48, 25, 49, 16, 51, 20, 52, 12, 53, 25, 54, 8, 64, 4, 68, 2, 69, 4, 70, 8, 72, 12, 73, 8 });
        /// <summary>
        /// Id 65 supplies 168.75 and 66 supplies 500. Non-integer values are kept exactly because
        /// the tables are doubles.
        /// </summary>
        static readonly double[] _structurePowerSupply = Dense(0, new double[] { 8, 15, 10, 15, 23, 37.5, 62, 45, 63, 112.5, 65, 168.75, 66, 500 });
        static readonly double[] _structurePowerCoverage = Dense(0, new double[] { 8, 21, 11, 15, 59, 15 });
        static readonly double[] _structurePowerLinkClass = Dense(0, new double[] { 59, 1 });
        static readonly double[] _structureEnergyStorage = Dense(0, new double[] { 8, 1000, 41, 1500, 42, 5000 });
        static readonly double[] _structureMassStorage = Dense(0, new double[] { 43, 400, 44, 1200 });
        /// <summary>
        /// Every entry except 37 is 1, which also fills in ids such as 28 that are not
        /// player-placeable.
        /// </summary>
        static readonly double[] _structureDepotReach = Dense(0, new double[] { 1, 1, 2, 1, 3, 1, 4, 1, 5, 1, 6, 1, 7, 1, 8, 1, 9, 1, 10, 1, 11, 1, 12, 1, 14, 1, 15, 1, 16, 1, 17, 1, 18, 1, 20, 1, 21, 1, 22, 1, 34, 1, 23, 1, 24, 1, 25, 1, 26, 1, 27, 1, 28, 1, 29, 1, 30, 1, 31, 1, 32, 1, 33, 1, 37, 2, 38, 1, 39, 1, 40, 1, 41, 1, 42, 1, 43, 1, 44, 1, 45, 1, 46, 1, 47, 1, 48, 1, 49, 1, 50, 1, 51, 1, 52, 1, 53, 1, 54, 1, 55, 1, 56, 1, 57, 1, 58, 1, 59, 1, 60, 1, 61, 1, 62, 1, 63, 1, 64, 1, 65, 1, 66, 1, 67, 1, 68, 1, 69, 1, 70, 1, 71, 1, 72, 1, 73, 1, 74, 1, 75, 1, 76, 1 });
        static readonly double[] _depotSlotSize = Dense(0, new double[] { 1, 20, 2, 20, 3, 20, 4, 20, 5, 20, 6, 20, 7, 20, 8, 200, 9, 20, 10, 20, 11, 20, 12, 20, 14, 20, 15, 20, 16, 20, 17, 20, 18, 20, 20, 20, 21, 20, 22, 20, 34, 20, 23, 20, 24, 20, 25, 20, 26, 20, 27, 20, 28, 20, 29, 20, 30, 20, 31, 20, 32, 20, 33, 20, 37, 20, 38, 20, 39, 20, 40, 20, 41, 20, 42, 20, 43, 20, 44, 20, 45, 20, 46, 20, 47, 20, 48, 20, 49, 20, 50, 20, 51, 20, 52, 20, 53, 20, 54, 20, 55, 20, 56, 20, 57, 20, 58, 20, 59, 20, 60, 20, 61, 20, 62, 20, 63, 20, 64, 20, 65, 20, 66, 20, 67, 20, 68, 20, 69, 20, 70, 20, 71, 20, 72, 20, 73, 20, 74, 20, 75, 20, 76, 20 });
        static readonly double[] _depotConstructionPayRadius = Dense(0, new double[] { 1, 15, 2, 15, 3, 15, 4, 15, 5, 15, 6, 15, 7, 15, 8, 26, 9, 15, 10, 15, 11, 15, 12, 15, 14, 15, 15, 15, 16, 15, 17, 15, 18, 15, 20, 15, 21, 15, 22, 15, 34, 15, 23, 15, 24, 15, 25, 15, 26, 15, 27, 15, 28, 15, 29, 15, 30, 15, 31, 15, 32, 15, 33, 15, 37, 30, 38, 15, 39, 15, 40, 15, 41, 15, 42, 15, 43, 15, 44, 15, 45, 15, 46, 15, 47, 15, 48, 15, 49, 15, 50, 15, 51, 15, 52, 15, 53, 15, 54, 15, 55, 15, 56, 15, 57, 15, 58, 15, 59, 15, 60, 15, 61, 15, 62, 15, 63, 15, 64, 15, 65, 15, 66, 15, 67, 15, 68, 15, 69, 15, 70, 15, 71, 15, 72, 15, 73, 15, 74, 15, 75, 15, 76, 15 });
        static readonly double[] _depotSupplyRadius = Dense(0, new double[] { 1, 15, 2, 15, 3, 15, 4, 15, 5, 15, 6, 15, 7, 15, 8, 26, 9, 15, 10, 15, 11, 15, 12, 15, 14, 15, 15, 15, 16, 15, 17, 15, 18, 15, 20, 15, 21, 15, 22, 15, 34, 15, 23, 15, 24, 15, 25, 15, 26, 15, 27, 15, 28, 15, 29, 15, 30, 15, 31, 15, 32, 15, 33, 15, 37, 30, 38, 15, 39, 15, 40, 15, 41, 15, 42, 15, 43, 15, 44, 15, 45, 15, 46, 15, 47, 15, 48, 15, 49, 15, 50, 15, 51, 15, 52, 15, 53, 15, 54, 15, 55, 15, 56, 15, 57, 15, 58, 15, 59, 15, 60, 15, 61, 15, 62, 15, 63, 15, 64, 15, 65, 15, 66, 15, 67, 15, 68, 15, 69, 15, 70, 15, 71, 15, 72, 15, 73, 15, 74, 15, 75, 15, 76, 15 });
        static readonly double[] _splitterOutputSides = Dense(0, new double[] { 9, 2, 61, 3 });
        static readonly double[] _engineerRatingCost = Dense(0, new double[] { 151, 1, 152, 3, 154, 5 });
        /// <summary>
        /// Ids are listed out of their numeric order (34 before 23). Dense writes each pair to its
        /// own slot, so the order has no effect.
        /// </summary>
        static readonly double[] _techTierForStructure = Dense(0, new double[] { 1, 1, 2, 1, 3, 1, 4, 1, 5, 1, 6, 1, 7, 1, 8, 1, 9, 1, 10, 1, 11, 1, 12, 1, 14, 1, 15, 1, 16, 1, 17, 1, 18, 1, 20, 1, 21, 1, 22, 1, 34, 1, 23, 1, 24, 1, 25, 1, 26, 1, 27, 1, 28, 1, 29, 1, 30, 2, 31, 2, 32, 2, 33, 2, 37, 1, 38, 1, 39, 3, 40, 1, 41, 1, 42, 1, 43, 1, 44, 1, 45, 1, 46, 1, 47, 2, 48, 3, 49, 1, 50, 1, 51, 1, 52, 1, 53, 1, 54, 1, 55, 1, 56, 1, 57, 2, 58, 1, 59, 2, 60, 1, 61, 2, 62, 1, 63, 1, 64, 1, 65, 1, 66, 1, 67, 3, 68, 1, 69, 1, 70, 1, 71, 1, 72, 1, 73, 1, 74, 1, 75, 1, 76, 1 });
        static readonly double[] _fusionFuelBurnTimeS = Dense(0, new double[] { 1, 8, 2, 8, 3, 8, 4, 8, 5, 8, 6, 8, 7, 8, 8, 8, 9, 8, 10, 8, 11, 8, 12, 8, 14, 8, 15, 8, 16, 8, 17, 8, 18, 8, 20, 8, 21, 8, 22, 8, 34, 8, 23, 8, 24, 8, 25, 8, 26, 8, 27, 8, 28, 8, 29, 8, 30, 8, 31, 8, 32, 8, 33, 8, 37, 8, 38, 8, 39, 8, 40, 8, 41, 8, 42, 8, 43, 8, 44, 8, 45, 8, 46, 8, 47, 8, 48, 8, 49, 8, 50, 8, 51, 8, 52, 8, 53, 8, 54, 8, 55, 8, 56, 8, 57, 8, 58, 8, 59, 8, 60, 8, 61, 8, 62, 8, 63, 8, 64, 8, 65, 8, 66, 12, 67, 8, 68, 8, 69, 8, 70, 8, 71, 8, 72, 8, 73, 8, 74, 8, 75, 8, 76, 8 });
        static readonly double[] _fusionFuelCapacity = Dense(0, new double[] { 1, 10, 2, 10, 3, 10, 4, 10, 5, 10, 6, 10, 7, 10, 8, 10, 9, 10, 10, 10, 11, 10, 12, 10, 14, 10, 15, 10, 16, 10, 17, 10, 18, 10, 20, 10, 21, 10, 22, 10, 34, 10, 23, 10, 24, 10, 25, 10, 26, 10, 27, 10, 28, 10, 29, 10, 30, 10, 31, 10, 32, 10, 33, 10, 37, 10, 38, 10, 39, 10, 40, 10, 41, 10, 42, 10, 43, 10, 44, 10, 45, 10, 46, 10, 47, 10, 48, 10, 49, 10, 50, 10, 51, 10, 52, 10, 53, 10, 54, 10, 55, 10, 56, 10, 57, 10, 58, 10, 59, 10, 60, 10, 61, 10, 62, 10, 63, 10, 64, 10, 65, 10, 66, 6, 67, 10, 68, 10, 69, 10, 70, 10, 71, 10, 72, 10, 73, 10, 74, 10, 75, 10, 76, 10 });
        static readonly double[] _defaultTowerPriority = Dense(0, new double[] { 7, 4, 34, 3, 46, 4, 51, 3 });
        static readonly double[] _retrofitDurationSeconds = Dense(0, new double[] { 1, 10, 2, 10, 3, 10, 4, 10, 5, 10, 6, 10, 7, 10, 8, 10, 9, 10, 10, 10, 11, 10, 12, 10, 14, 10, 15, 10, 16, 10, 17, 10, 18, 10, 20, 10, 21, 10, 22, 10, 34, 10, 23, 10, 24, 10, 25, 10, 26, 10, 27, 10, 28, 10, 29, 10, 30, 10, 31, 10, 32, 10, 33, 10, 37, 10, 38, 10, 39, 10, 40, 10, 41, 10, 42, 10, 43, 10, 44, 10, 45, 10, 46, 10, 47, 20, 48, 10, 49, 10, 50, 10, 51, 10, 52, 10, 53, 10, 54, 10, 55, 10, 56, 10, 57, 10, 58, 10, 59, 10, 60, 10, 61, 10, 62, 10, 63, 10, 64, 10, 65, 10, 66, 10, 67, 10, 68, 10, 69, 10, 70, 10, 71, 10, 72, 10, 73, 10, 74, 10, 75, 10, 76, 10 });
        static readonly double[] _turretTraverseRate = Dense(0, new double[] { 1, 5, 2, 5, 3, 5, 4, 5, 5, 5, 6, 5, 7, 5, 8, 5, 9, 5, 10, 5, 11, 5, 12, 5, 14, 5, 15, 5, 16, 5, 17, 5, 18, 5, 20, 5, 21, 1.5, 22, 5, 34, 5, 23, 5, 24, 5, 25, 5, 26, 5, 27, 5, 28, 5, 29, 5, 30, 5, 31, 5, 32, 5, 33, 5, 37, 5, 38, 5, 39, 5, 40, 5, 41, 5, 42, 5, 43, 5, 44, 5, 45, 2, 46, 3, 47, 5, 48, 5, 49, 5, 50, 0.45, 51, 1.2, 52, 5, 53, 5, 54, 5, 55, 5, 56, 5, 57, 5, 58, 5, 59, 5, 60, 5, 61, 5, 62, 5, 63, 5, 64, 5, 65, 5, 66, 5, 67, 5, 68, 5, 69, 5, 70, 5, 71, 5, 72, 5, 73, 5, 74, 2.5, 75, 1.5, 76, 0.8 });
        /// <summary>
        /// This table is built with fallback -1, so its absent value differs from the 0 used by
        /// most other number tables.
        /// </summary>
        static readonly double[] _beltStackSize = Dense(-1, new double[] { 5, 1, 57, 5 });
        static readonly double[] _turretAmmoItem = Dense(-1, new double[] { 7, 3, 20, 4, 21, 6, 34, 4, 50, 6, 51, 4 });
        static readonly double[] _fusionFuelItem = Dense(-1, new double[] { 65, 18, 66, 16 });
        static readonly double[] _unitMaxHp = Dense(0, new double[] { 150, 1000, 151, 200, 152, 300, 153, 60, 154, 450, 155, 165, 156, 210, 157, 450, 158, 80, 159, 500, 160, 650, 161, 1000, 162, 6000, 163, 650 });
        static readonly double[] _unitProduceMassCost = Dense(0, new double[] { 151, 60, 152, 150, 153, 200, 154, 400, 155, 675, 156, 750, 157, 2250, 158, 180, 159, 2250, 160, 1625, 161, 3000, 162, 7100, 163, 240 });
        static readonly double[] _unitProduceEnergyCost = Dense(0, new double[] { 151, 250, 152, 900, 153, 750, 154, 3000, 155, 2600, 156, 3400, 157, 9000, 158, 900, 159, 9000, 160, 6500, 161, 15000, 162, 28625, 163, 600 });
        static readonly double[] _unitProduceTicks = Dense(0, new double[] { 151, 150, 152, 750, 153, 120, 154, 2700, 155, 180, 156, 240, 157, 750, 158, 1800, 159, 525, 160, 525, 161, 975, 162, 2700, 163, 900 });
        static readonly double[] _unitSpeedTilesPerS = Dense(0, new double[] { 150, 4, 151, 3.5, 152, 3.5, 153, 6, 154, 3.5, 155, 3.5, 156, 3.5, 157, 2.8, 158, 6, 159, 3.1, 160, 3, 161, 2.2, 162, 1.4, 163, 2.4 });
        static readonly double[] _unitBodyRadius = Dense(0, new double[] { 150, 0.4, 151, 0.4, 152, 0.4, 153, 0.4, 154, 0.4, 155, 0.4, 156, 0.4, 157, 0.4, 158, 0.4, 159, 0.6, 160, 0.63, 161, 0.75, 162, 1.55, 163, 0.76 });
        static readonly double[] _enemyMaxHp = Dense(0, new double[] { 200, 30, 201, 900, 202, 60, 203, 40, 204, 5000, 205, 15000, 206, 45, 207, 800, 208, 5000, 209, 5000, 220, 600, 221, 450, 222, 900, 223, 6000, 224, 120, 225, 40, 226, 45, 227, 5000, 228, 5000, 229, 5000, 230, 15000, 231, 90, 232, 240, 233, 160, 234, 300, 235, 12000 });
        static readonly double[] _enemyBodyRadiusOf = Dense(0, new double[] { 200, 0.42, 201, 0.8, 202, 0.55, 203, 0.45, 204, 1.9, 205, 3.2, 206, 0.38, 207, 0.8, 208, 1.9, 209, 1.9, 220, 0.85, 221, 0.85, 222, 1.1, 223, 2.1, 224, 0.7, 225, 0.4, 226, 0.38, 227, 0.9, 228, 0.9, 229, 0.9, 230, 1.25, 231, 0.42, 232, 0.42, 233, 0.42, 234, 0.42, 235, 0.42 });
        /// <summary>
        /// Each base enemy is stored mapping to itself, so this lookup returns 0 only for ids that
        /// are not enemies.
        /// </summary>
        static readonly double[] _enemyCombatType = Dense(0, new double[] { 200, 200, 201, 201, 202, 202, 203, 203, 204, 204, 205, 205, 206, 206, 207, 207, 208, 208, 209, 209, 220, 220, 221, 221, 222, 222, 223, 223, 224, 224, 225, 203, 226, 206, 227, 204, 228, 208, 229, 209, 230, 205, 231, 231, 232, 232, 233, 233, 234, 234, 235, 235 });
        static readonly double[] _corpseTypeFor = Dense(0, new double[] { 200, 300, 201, 301, 202, 302, 203, 303, 204, 304, 205, 305, 206, 306, 207, 307, 208, 308, 209, 309, 220, 320, 221, 321, 222, 322, 223, 323, 224, 324, 225, 325, 226, 326, 227, 327, 228, 328, 229, 329, 230, 330, 231, 331, 232, 332, 233, 333, 234, 334, 235, 335 });
        static readonly double[] _factionOf = Dense(0, new double[] { 220, 1, 221, 1, 222, 1, 223, 1, 224, 1, 225, 1, 226, 1, 227, 1, 228, 1, 229, 1, 230, 1, 231, 1, 232, 1, 233, 1, 234, 1, 235, 1 });
        /// <summary>
        /// Rows are keyed by corpse id. Corpses 306, 326 and 331..335 have none, so their mass
        /// reads 0.
        /// </summary>
        static readonly double[] _corpseMassFor = Dense(0, new double[] { 300, 25, 301, 90, 302, 30, 303, 35, 304, 550, 305, 1500, 307, 80, 308, 550, 309, 550, 320, 60, 321, 45, 322, 90, 323, 660, 324, 12, 325, 35, 327, 550, 328, 550, 329, 550, 330, 1500 });
        /// <summary>
        /// This is the only number table that spans all four id bands: structures, units, two
        /// enemies and every corpse id.
        /// </summary>
        static readonly double[] _sightRange = Dense(0, new double[] {
1, 6, 2, 6, 3, 6, 4, 6, 5, 1, 6, 6,
7, 19, 8, 20, 9, 1, 10, 6, 11, 1, 12, 6, 14, 6, 15, 6, 16, 16, 17, 6, 18, 6,
20, 15, 21, 24, 22, 3, 23, 6, 24, 6, 25, 6, 26, 6, 27, 6, 28, 6, 29, 6, 30, 6,
31, 6, 32, 1, 33, 6, 34, 23, 37, 6, 38, 6, 39, 6, 40, 6, 41, 6, 42, 6, 43, 6,
44, 6, 45, 25, 46, 17, 47, 6, 48, 6, 49, 6, 50, 24, 51, 23, 52, 6, 53, 6, 54,
6, 55, 1, 56, 1, 57, 1, 58, 51, 59, 6, 60, 6, 61, 1, 62, 6, 63, 6, 64, 6, 65, 6,
66, 6, 67, 6, 68, 6, 69, 6, 70, 6, 71, 6, 72, 6, 73, 6, 74, 23, 75, 31, 76, 39,
150, 12, 151, 8, 152, 8, 153, 18, 154, 8, 155, 13, 156, 14, 157, 17,
158, 6, 159, 26, 160, 12, 161, 12, 162, 26, 163, 6, 205, 11, 230, 11,
300, 6, 301, 6, 302, 6, 303, 6, 304, 6, 305, 6, 306, 6, 307, 6,
308, 6, 309, 6, 320, 6, 321, 6, 322, 6, 323, 6, 324, 6, 325, 6,
326, 6, 327, 6, 328, 6, 329, 6, 330, 6, 331, 6, 332, 6, 333, 6,
334, 6, 335, 6 });
        /// <summary>
        /// Only 22 and 150 have entries.
        /// </summary>
        static readonly double[] _detectionRange = Dense(0, new double[] { 22, 40, 150, 16 });
        static readonly double[] _detectionRangeUnpowered = Dense(0, new double[] { 150, 16 });
        /// <summary>
        /// Ids 10, 23, 62 and 63 are tagged "generator", and 15 and 40 are tagged "fabricator". All
        /// other ids return null.
        /// </summary>
        static readonly string[] _economyCapClass = Names(new object[] { 10, "generator", 15, "fabricator", 23, "generator", 40, "fabricator", 62, "generator", 63, "generator" }, null);
        static readonly string[] _nodeBoundResource = Names(new object[] { 2, "ore" }, null);
        static readonly string[] _structureWeaponProfile = Names(new object[] { 7, "gun", 16, "lightLaser", 34, "heavyLaser", 46, "lightLaser" }, null);
        static readonly string[] _structureResearchRequirement = Names(new object[] { 64, "supply-drones" }, null);
        // Rows of [type, kind, maxTiles, minTiles].
        static readonly double[] _towerRange = new double[] {
7, 1, 18, 0, 16, 1, 15, 0, 20, 1, 14, 0, 21, 1, 48, 8, 34, 1, 22, 0, 45, 1, 24, 0,
46, 1, 16, 0, 50, 1, 48, 8, 51, 1, 22, 0, 52, 2, 80, 0, 53, 2, 200, 0,
54, 3, 40, 0, 74, 1, 22, 4, 75, 1, 30, 6, 76, 1, 38, 8 };
        /// <summary>
        /// Indexed by link class: 0 reads 0 and 1 reads 30. PowerLinkClassReach bounds-checks the
        /// index against this array's length, so adding a class needs a new entry here.
        /// </summary>
        static readonly double[] _powerLinkClassReach = new double[] { 0, 30 };
        // Rows of [type, w, h] at rot 0.
        static readonly int[] _footprint = new int[] { 2, 3, 1, 3, 2, 2, 4, 2, 2, 6, 1, 2, 8, 3, 4, 10, 1, 2, 15, 2, 2, 17, 2, 2,
18, 2, 2, 20, 1, 2, 21, 2, 1, 23, 2, 2, 24, 3, 3, 25, 3, 4, 26, 2, 2, 27, 3, 3,
29, 2, 3, 30, 2, 2, 31, 1, 3, 33, 2, 3, 37, 2, 2, 38, 2, 2, 39, 3, 3, 40, 3, 3,
41, 2, 2, 42, 3, 3, 43, 4, 2, 44, 4, 3, 47, 2, 2, 48, 4, 3, 49, 4, 4, 50, 2, 2,
51, 2, 2, 52, 2, 2, 53, 3, 3, 54, 2, 2, 59, 2, 2, 62, 2, 2, 63, 2, 2, 64, 2, 2,
65, 2, 2, 66, 3, 3, 67, 4, 3, 68, 3, 3, 69, 3, 3, 70, 3, 3, 71, 3, 1, 72, 5, 3,
73, 5, 5, 75, 1, 2, 76, 2, 2 };
        // Rows of [type, rot, minX, maxX, minY, maxY].
        static readonly int[] _rect = new int[] {
2, 0, -1, 1, 0, 0, 2, 1, 0, 0, -1, 1, 2, 2, -1, 1, 0, 0, 2, 3, 0, 0, -1, 1,
3, 0, 0, 1, 0, 1, 3, 1, 0, 1, 0, 1, 3, 2, 0, 1, 0, 1, 3, 3, 0, 1, 0, 1,
4, 0, 0, 1, 0, 1, 4, 1, 0, 1, 0, 1, 4, 2, 0, 1, 0, 1, 4, 3, 0, 1, 0, 1,
6, 0, 0, 0, 0, 1, 6, 1, 0, 1, 0, 0, 6, 2, 0, 0, 0, 1, 6, 3, 0, 1, 0, 0,
8, 0, -1, 1, 0, 3, 8, 1, 0, 3, -1, 1, 8, 2, -1, 1, 0, 3, 8, 3, 0, 3, -1, 1,
10, 0, 0, 0, 0, 1, 10, 1, 0, 1, 0, 0, 10, 2, 0, 0, 0, 1, 10, 3, 0, 1, 0, 0,
15, 0, 0, 1, 0, 1, 15, 1, 0, 1, 0, 1, 15, 2, 0, 1, 0, 1, 15, 3, 0, 1, 0, 1,
17, 0, 0, 1, 0, 1, 17, 1, 0, 1, 0, 1, 17, 2, 0, 1, 0, 1, 17, 3, 0, 1, 0, 1,
18, 0, 0, 1, 0, 1, 18, 1, 0, 1, 0, 1, 18, 2, 0, 1, 0, 1, 18, 3, 0, 1, 0, 1,
20, 0, 0, 0, 0, 1, 20, 1, 0, 1, 0, 0, 20, 2, 0, 0, 0, 1, 20, 3, 0, 1, 0, 0,
21, 0, 0, 1, 0, 0, 21, 1, 0, 0, 0, 1, 21, 2, 0, 1, 0, 0, 21, 3, 0, 0, 0, 1,
23, 0, 0, 1, 0, 1, 23, 1, 0, 1, 0, 1, 23, 2, 0, 1, 0, 1, 23, 3, 0, 1, 0, 1,
24, 0, -1, 1, -1, 1, 24, 1, -1, 1, -1, 1, 24, 2, -1, 1, -1, 1, 24, 3, -1, 1, -1, 1,
25, 0, -1, 1, 0, 3, 25, 1, 0, 3, -1, 1, 25, 2, -1, 1, 0, 3, 25, 3, 0, 3, -1, 1,
26, 0, 0, 1, 0, 1, 26, 1, 0, 1, 0, 1, 26, 2, 0, 1, 0, 1, 26, 3, 0, 1, 0, 1,
27, 0, -1, 1, -1, 1, 27, 1, -1, 1, -1, 1, 27, 2, -1, 1, -1, 1, 27, 3, -1, 1, -1, 1,
29, 0, 0, 1, -1, 1, 29, 1, -1, 1, 0, 1, 29, 2, 0, 1, -1, 1, 29, 3, -1, 1, 0, 1,
30, 0, 0, 1, 0, 1, 30, 1, 0, 1, 0, 1, 30, 2, 0, 1, 0, 1, 30, 3, 0, 1, 0, 1,
31, 0, 0, 0, -1, 1, 31, 1, -1, 1, 0, 0, 31, 2, 0, 0, -1, 1, 31, 3, -1, 1, 0, 0,
33, 0, 0, 1, -1, 1, 33, 1, -1, 1, 0, 1, 33, 2, 0, 1, -1, 1, 33, 3, -1, 1, 0, 1,
37, 0, 0, 1, 0, 1, 37, 1, 0, 1, 0, 1, 37, 2, 0, 1, 0, 1, 37, 3, 0, 1, 0, 1,
38, 0, 0, 1, 0, 1, 38, 1, 0, 1, 0, 1, 38, 2, 0, 1, 0, 1, 38, 3, 0, 1, 0, 1,
39, 0, -1, 1, -1, 1, 39, 1, -1, 1, -1, 1, 39, 2, -1, 1, -1, 1, 39, 3, -1, 1, -1, 1,
40, 0, -1, 1, -1, 1, 40, 1, -1, 1, -1, 1, 40, 2, -1, 1, -1, 1, 40, 3, -1, 1, -1, 1,
41, 0, 0, 1, 0, 1, 41, 1, 0, 1, 0, 1, 41, 2, 0, 1, 0, 1, 41, 3, 0, 1, 0, 1,
42, 0, -1, 1, -1, 1, 42, 1, -1, 1, -1, 1, 42, 2, -1, 1, -1, 1, 42, 3, -1, 1, -1, 1,
43, 0, 0, 3, 0, 1, 43, 1, 0, 1, 0, 3, 43, 2, 0, 3, 0, 1, 43, 3, 0, 1, 0, 3,
44, 0, 0, 3, -1, 1, 44, 1, -1, 1, 0, 3, 44, 2, 0, 3, -1, 1, 44, 3, -1, 1, 0, 3,
47, 0, 0, 1, 0, 1, 47, 1, 0, 1, 0, 1, 47, 2, 0, 1, 0, 1, 47, 3, 0, 1, 0, 1,
48, 0, 0, 3, -1, 1, 48, 1, -1, 1, 0, 3, 48, 2, 0, 3, -1, 1, 48, 3, -1, 1, 0, 3,
49, 0, 0, 3, 0, 3, 49, 1, 0, 3, 0, 3, 49, 2, 0, 3, 0, 3, 49, 3, 0, 3, 0, 3,
50, 0, 0, 1, 0, 1, 50, 1, 0, 1, 0, 1, 50, 2, 0, 1, 0, 1, 50, 3, 0, 1, 0, 1,
51, 0, 0, 1, 0, 1, 51, 1, 0, 1, 0, 1, 51, 2, 0, 1, 0, 1, 51, 3, 0, 1, 0, 1,
52, 0, 0, 1, 0, 1, 52, 1, 0, 1, 0, 1, 52, 2, 0, 1, 0, 1, 52, 3, 0, 1, 0, 1,
53, 0, -1, 1, -1, 1, 53, 1, -1, 1, -1, 1, 53, 2, -1, 1, -1, 1, 53, 3, -1, 1, -1, 1,
54, 0, 0, 1, 0, 1, 54, 1, 0, 1, 0, 1, 54, 2, 0, 1, 0, 1, 54, 3, 0, 1, 0, 1,
59, 0, 0, 1, 0, 1, 59, 1, 0, 1, 0, 1, 59, 2, 0, 1, 0, 1, 59, 3, 0, 1, 0, 1,
62, 0, 0, 1, 0, 1, 62, 1, 0, 1, 0, 1, 62, 2, 0, 1, 0, 1, 62, 3, 0, 1, 0, 1,
63, 0, 0, 1, 0, 1, 63, 1, 0, 1, 0, 1, 63, 2, 0, 1, 0, 1, 63, 3, 0, 1, 0, 1,
64, 0, 0, 1, 0, 1, 64, 1, 0, 1, 0, 1, 64, 2, 0, 1, 0, 1, 64, 3, 0, 1, 0, 1,
65, 0, 0, 1, 0, 1, 65, 1, 0, 1, 0, 1, 65, 2, 0, 1, 0, 1, 65, 3, 0, 1, 0, 1,
66, 0, -1, 1, -1, 1, 66, 1, -1, 1, -1, 1, 66, 2, -1, 1, -1, 1, 66, 3, -1, 1, -1, 1,
67, 0, 0, 3, -1, 1, 67, 1, -1, 1, 0, 3, 67, 2, 0, 3, -1, 1, 67, 3, -1, 1, 0, 3,
68, 0, -1, 1, -1, 1, 68, 1, -1, 1, -1, 1, 68, 2, -1, 1, -1, 1, 68, 3, -1, 1, -1, 1,
69, 0, -1, 1, -1, 1, 69, 1, -1, 1, -1, 1, 69, 2, -1, 1, -1, 1, 69, 3, -1, 1, -1, 1,
70, 0, -1, 1, -1, 1, 70, 1, -1, 1, -1, 1, 70, 2, -1, 1, -1, 1, 70, 3, -1, 1, -1, 1,
71, 0, -1, 1, 0, 0, 71, 1, 0, 0, -1, 1, 71, 2, -1, 1, 0, 0, 71, 3, 0, 0, -1, 1,
72, 0, -2, 2, -1, 1, 72, 1, -1, 1, -2, 2, 72, 2, -2, 2, -1, 1, 72, 3, -1, 1, -2, 2,
73, 0, -2, 2, -2, 2, 73, 1, -2, 2, -2, 2, 73, 2, -2, 2, -2, 2, 73, 3, -2, 2, -2, 2,
75, 0, 0, 0, 0, 1, 75, 1, 0, 1, 0, 0, 75, 2, 0, 0, 0, 1, 75, 3, 0, 1, 0, 0,
76, 0, 0, 1, 0, 1, 76, 1, 0, 1, 0, 1, 76, 2, 0, 1, 0, 1, 76, 3, 0, 1, 0, 1 };
        /// <summary>
        /// With no rows in this table, the scan in FootprintAnchorCell returns false for every
        /// type.
        /// </summary>
        static readonly int[] _anchorCell = new int[0];
        // Rows of [type, rot, x, y, side, flag]; the last column is 0/1.
        static readonly int[] _ioPorts = new int[] {
2, 0, 1, 0, 0, 0, 2, 1, 0, 1, 1, 0, 2, 2, -1, 0, 2, 0, 2, 3, 0, -1, 3, 0,
3, 0, 1, 1, 1, 1, 3, 0, 1, 0, 3, 0, 3, 1, 0, 1, 2, 1, 3, 1, 1, 1, 0, 0,
3, 2, 0, 0, 3, 1, 3, 2, 0, 1, 1, 0, 3, 3, 1, 0, 0, 1, 3, 3, 0, 0, 2, 0,
4, 0, 1, 1, 1, 1, 4, 0, 1, 0, 3, 0, 4, 1, 0, 1, 2, 1, 4, 1, 1, 1, 0, 0,
4, 2, 0, 0, 3, 1, 4, 2, 0, 1, 1, 0, 4, 3, 1, 0, 0, 1, 4, 3, 0, 0, 2, 0,
6, 0, 0, 1, 1, 1, 6, 0, 0, 0, 3, 0, 6, 1, 0, 0, 2, 1, 6, 1, 1, 0, 0, 0,
6, 2, 0, 0, 3, 1, 6, 2, 0, 1, 1, 0, 6, 3, 1, 0, 0, 1, 6, 3, 0, 0, 2, 0,
8, 0, -1, 1, 2, 1, 8, 0, -1, 2, 2, 1, 8, 0, 1, 1, 0, 1, 8, 0, 1, 2, 0, 1,
8, 0, -1, 0, 3, 0, 8, 0, -1, 3, 1, 0, 8, 0, 1, 0, 3, 0, 8, 0, 1, 3, 1, 0,
8, 1, 2, -1, 3, 1, 8, 1, 1, -1, 3, 1, 8, 1, 2, 1, 1, 1, 8, 1, 1, 1, 1, 1,
8, 1, 3, -1, 0, 0, 8, 1, 0, -1, 2, 0, 8, 1, 3, 1, 0, 0, 8, 1, 0, 1, 2, 0,
8, 2, 1, 2, 0, 1, 8, 2, 1, 1, 0, 1, 8, 2, -1, 2, 2, 1, 8, 2, -1, 1, 2, 1,
8, 2, 1, 3, 1, 0, 8, 2, 1, 0, 3, 0, 8, 2, -1, 3, 1, 0, 8, 2, -1, 0, 3, 0,
8, 3, 1, 1, 1, 1, 8, 3, 2, 1, 1, 1, 8, 3, 1, -1, 3, 1, 8, 3, 2, -1, 3, 1,
8, 3, 0, 1, 2, 0, 8, 3, 3, 1, 0, 0, 8, 3, 0, -1, 2, 0, 8, 3, 3, -1, 0, 0,
17, 0, 0, 1, 2, 0, 17, 1, 0, 0, 3, 0, 17, 2, 1, 0, 0, 0, 17, 3, 1, 1, 1, 0,
18, 0, 1, 1, 1, 1, 18, 0, 1, 0, 3, 0, 18, 1, 0, 1, 2, 1, 18, 1, 1, 1, 0, 0,
18, 2, 0, 0, 3, 1, 18, 2, 0, 1, 1, 0, 18, 3, 1, 0, 0, 1, 18, 3, 0, 0, 2, 0,
26, 0, 0, 0, 2, 1, 26, 0, 0, 1, 1, 1, 26, 0, 1, 0, 0, 1, 26, 0, 1, 1, 1, 1,
26, 1, 1, 0, 3, 1, 26, 1, 0, 0, 2, 1, 26, 1, 1, 1, 1, 1, 26, 1, 0, 1, 2, 1,
26, 2, 1, 1, 0, 1, 26, 2, 1, 0, 3, 1, 26, 2, 0, 1, 2, 1, 26, 2, 0, 0, 3, 1,
26, 3, 0, 1, 1, 1, 26, 3, 1, 1, 0, 1, 26, 3, 0, 0, 3, 1, 26, 3, 1, 0, 0, 1,
27, 0, 0, -1, 3, 0, 27, 1, 1, 0, 0, 0, 27, 2, 0, 1, 1, 0, 27, 3, -1, 0, 2, 0,
29, 0, 0, 1, 1, 1, 29, 0, 1, 1, 1, 1, 29, 0, 1, -1, 3, 0,
29, 1, -1, 0, 2, 1, 29, 1, -1, 1, 2, 1, 29, 1, 1, 1, 0, 0,
29, 2, 1, -1, 3, 1, 29, 2, 0, -1, 3, 1, 29, 2, 0, 1, 1, 0,
29, 3, 1, 1, 0, 1, 29, 3, 1, 0, 0, 1, 29, 3, -1, 0, 2, 0,
30, 0, 0, 1, 1, 1, 30, 0, 1, 1, 1, 1, 30, 0, 1, 0, 3, 0,
30, 1, 0, 0, 2, 1, 30, 1, 0, 1, 2, 1, 30, 1, 1, 1, 0, 0,
30, 2, 1, 0, 3, 1, 30, 2, 0, 0, 3, 1, 30, 2, 0, 1, 1, 0,
30, 3, 1, 1, 0, 1, 30, 3, 1, 0, 0, 1, 30, 3, 0, 0, 2, 0,
31, 0, 0, -1, 3, 0, 31, 1, 1, 0, 0, 0, 31, 2, 0, 1, 1, 0, 31, 3, -1, 0, 2, 0,
33, 0, 0, 0, 2, 1, 33, 0, 1, 1, 1, 1, 33, 0, 1, -1, 3, 0,
33, 1, 0, 0, 3, 1, 33, 1, -1, 1, 2, 1, 33, 1, 1, 1, 0, 0,
33, 2, 1, 0, 0, 1, 33, 2, 0, -1, 3, 1, 33, 2, 0, 1, 1, 0,
33, 3, 0, 1, 1, 1, 33, 3, 1, 0, 0, 1, 33, 3, -1, 0, 2, 0,
37, 0, 0, 1, 1, 1, 37, 0, 1, 1, 1, 1, 37, 0, 0, 0, 3, 0, 37, 0, 1, 0, 3, 0,
37, 1, 0, 0, 2, 1, 37, 1, 0, 1, 2, 1, 37, 1, 1, 0, 0, 0, 37, 1, 1, 1, 0, 0,
37, 2, 1, 0, 3, 1, 37, 2, 0, 0, 3, 1, 37, 2, 1, 1, 1, 0, 37, 2, 0, 1, 1, 0,
37, 3, 1, 1, 0, 1, 37, 3, 1, 0, 0, 1, 37, 3, 0, 1, 2, 0, 37, 3, 0, 0, 2, 0,
38, 0, 0, 1, 1, 1, 38, 0, 1, 1, 1, 1, 38, 0, 1, 0, 3, 0,
38, 1, 0, 0, 2, 1, 38, 1, 0, 1, 2, 1, 38, 1, 1, 1, 0, 0,
38, 2, 1, 0, 3, 1, 38, 2, 0, 0, 3, 1, 38, 2, 0, 1, 1, 0,
38, 3, 1, 1, 0, 1, 38, 3, 1, 0, 0, 1, 38, 3, 0, 0, 2, 0,
39, 0, 0, 1, 1, 1, 39, 0, 0, -1, 3, 0, 39, 1, -1, 0, 2, 1, 39, 1, 1, 0, 0, 0,
39, 2, 0, -1, 3, 1, 39, 2, 0, 1, 1, 0, 39, 3, 1, 0, 0, 1, 39, 3, -1, 0, 2, 0,
48, 0, 1, -1, 3, 1, 48, 1, 1, 1, 0, 1, 48, 2, 2, 1, 1, 1, 48, 3, -1, 2, 2, 1,
52, 0, 1, 0, 3, 1, 52, 1, 1, 1, 0, 1, 52, 2, 0, 1, 1, 1, 52, 3, 0, 0, 2, 1,
53, 0, 0, -1, 3, 1, 53, 0, -1, 0, 2, 1, 53, 0, 1, 0, 0, 1,
53, 1, 1, 0, 0, 1, 53, 1, 0, -1, 3, 1, 53, 1, 0, 1, 1, 1,
53, 2, 0, 1, 1, 1, 53, 2, 1, 0, 0, 1, 53, 2, -1, 0, 2, 1,
53, 3, -1, 0, 2, 1, 53, 3, 0, 1, 1, 1, 53, 3, 0, -1, 3, 1,
73, 0, 2, -1, 0, 0, 73, 1, 1, 2, 1, 0, 73, 2, -2, 1, 2, 0, 73, 3, -1, -2, 3, 0 };
        /// <summary>
        /// C# runs static field initializers in the order they appear. BuildRects reads _rect, so
        /// this line must stay below that field; moved above it, BuildRects would see null and the
        /// type initializer would throw.
        /// </summary>
        static readonly int[] _rectTable = BuildRects();
        /// <summary>
        /// BuildPorts reads _ioPorts, so this line must stay below it for the same reason. NoPorts
        /// is initialized earlier, and all initializers finish before any accessor runs, so
        /// StructureIoPorts can always return it.
        /// </summary>
        static readonly IoPort[][] _portTable = BuildPorts();
    }
}
