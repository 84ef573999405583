/*
 * Reads the simulation's balance tables from JSON files on first use and keeps each one in memory
 * afterwards. Every public accessor passes its own private static cache field and a file stem to
 * Load, which reads Folder/stem.json once, deserializes it with Unity's JsonUtility into the
 * matching nested class, and stores the result in that field. JsonUtility cannot read dictionaries
 * or a bare top-level array, so keyed tables arrive as arrays of key/value Entry objects and lists
 * are wrapped in an object with an items field. Keyed tables build a private lookup map on their
 * first TryGet. Reset clears every cache, so the next access reads the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Perimeter.Sim
{
    /// <summary>
    /// Balance tables used by the simulation.
    ///
    /// Each table is a nested C# class holding its typed value, exposed through one named
    /// accessor (none returns a Dictionary). Keyed tables are read through TryGet/Get, and
    /// tables with numeric keys also accept an int through TryGet(int)/Get(int). Tables are
    /// loaded lazily from StreamingAssets/Perimeter/Tables/*.json.
    /// </summary>
    public static class SimTables
    {
        /// <summary>
        /// Resolved once, when the class is first used, from Unity's StreamingAssets path. The
        /// field is public and writable, but Load reads it only when a table is not yet cached, so
        /// a new value affects tables already loaded only after Reset.
        /// </summary>
        public static string Folder = Path.Combine(Application.streamingAssetsPath, "Perimeter", "Tables");
        /// <summary>
        /// Holds the same 26 stems that the accessors below pass to Load, with the same spelling
        /// and in the same alphabetical order. Each stem plus ".json" is a file name under Folder.
        /// </summary>
        public static readonly string[] Names = new string[] { "AEGIS_SHIELD", "AIRCRAFT_BALANCE", "COMMANDER_BAYS", "COMMANDER_MODULES", "ENEMY_FACTION_MODES", "ENEMY_KIND_BUDGET_COST", "ENEMY_KIND_ESCORT_DEBUT_WAVE", "ENEMY_KIND_FACTION", "ENEMY_KIND_TEMPLATE_WAVE", "ENEMY_KINDS", "ENEMY_PACKS", "FACTION_FILLER_KIND", "FACTIONS", "HARVESTER_BALANCE", "MACHINE_LEVEL_SPEED_MULTIPLIER", "PERSONAL_RESEARCH", "PROGRESSION_CARDS", "REFINERY_ENTRY", "SECTORS", "SHIELD_GENERATOR_LEVEL_MULTIPLIER", "SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES", "SUBSTRATE_BALANCE", "UNIT_MOTION", "WAVE_TEMPLATES", "WEAPON_PROFILES", "WEAPON_VISUALS" };

        /// <summary>
        /// Flat table: the JSON file holds one object whose field names must match these public
        /// fields exactly, because JsonUtility matches by name. Fields absent from the JSON keep
        /// their default of 0.
        /// </summary>
        [Serializable]
        public sealed class AegisShield
        {
            public double pool;
            public double radiusTiles;
            public double regenPerS;
            public double energyPerS;
        }

        /// <summary>
        /// Keyed table whose values are records. The shape is repeated in the other keyed tables: a
        /// serialized entries array, a lazily built private map, TryGet, and a throwing Get.
        /// </summary>
        [Serializable]
        public sealed class AircraftBalance
        {
            [Serializable]
            public sealed class AircraftBalanceValue
            {
                public double hp;
                public double cost;
                public double wave;
                public double speed;
                public double radius;
                public double altitude;
                public double muzzleHeight;
            }
            /// <summary>
            /// One key/value pair of the JSON entries array. This pair form is how a string-keyed
            /// map is stored, since JsonUtility does not deserialize Dictionary fields.
            /// </summary>
            [Serializable]
            public sealed class Entry { public string key; public AircraftBalanceValue value; }
            /// <summary>
            /// The raw rows as deserialized. TryGet reads this array only once, when it builds the
            /// map, so later edits to the array are not seen by lookups.
            /// </summary>
            public Entry[] entries;
            /// <summary>
            /// Lookup map built on demand. It is marked NonSerialized so JsonUtility neither writes
            /// nor expects it, and it stays null until the first TryGet.
            /// </summary>
            [NonSerialized] private Dictionary<string, AircraftBalanceValue> _byKey;
            /// <summary>
            /// Builds the map on the first call, then answers every call from the map. The out
            /// value is null when the key is absent.
            /// </summary>
            public bool TryGet(string key, out AircraftBalanceValue value)
            {
                // Fills the map with the indexer rather than Add, so duplicate keys do not throw
                // and the later row wins: entries ("a",x),("a",y) give "a"→y. If entries is null,
                // reading entries.Length throws here.
                if (_byKey == null) { _byKey = new Dictionary<string, AircraftBalanceValue>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            /// <summary>
            /// Unlike TryGet, a missing key raises KeyNotFoundException, and the message is the
            /// table name plus the key, for example "AircraftBalance: foo". A null key fails inside
            /// the dictionary lookup instead.
            /// </summary>
            public AircraftBalanceValue Get(string key) { AircraftBalanceValue value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("AircraftBalance: " + key); }
        }

        /// <summary>
        /// List table: the JSON is an object with an items array of records. No lookup helpers
        /// exist, so callers search items themselves.
        /// </summary>
        [Serializable]
        public sealed class CommanderBays
        {
            [Serializable]
            public sealed class CommanderBaysItem
            {
                public string id;
                public string name;
                public string fantasy;
                public bool exclusive;
            }
            public CommanderBaysItem[] items;
        }

        /// <summary>
        /// List table of module records. Optional values come as pairs: a has* bool plus the value
        /// or nested object it guards. JsonUtility gives a missing field its default, so the value
        /// alone cannot show whether the JSON set it.
        /// </summary>
        [Serializable]
        public sealed class CommanderModules
        {
            [Serializable]
            public sealed class CommanderModulesItem
            {
                /// <summary>
                /// Carries the same numeric and style fields as WeaponProfilesValue, plus a profile
                /// string. It has no blast-radius pair.
                /// </summary>
                [Serializable]
                public sealed class Weapon
                {
                    public double damage;
                    public double ratePerS;
                    public double rangeTiles;
                    public double shape;
                    public double color;
                    public string style;
                    public string profile;
                }
                [Serializable]
                public sealed class Overcharge
                {
                    public double damage;
                    public double rangeTiles;
                    public double widthTiles;
                    public double energyPerShot;
                    public double cooldownS;
                }
                [Serializable]
                public sealed class RepairLathe
                {
                    public double drones;
                    public double rangeTiles;
                    public double hpPerS;
                    public double massPerS;
                    public double energyPerS;
                }
                [Serializable]
                public sealed class ShieldDome
                {
                    public double pool;
                    public double radiusTiles;
                    public double regenPerS;
                    public double energyPerS;
                }
                /// <summary>
                /// Identity, cost, timing and tier fields. All numbers are read as double, even
                /// those that look like counts or tiers.
                /// </summary>
                public string id;
                public string bay;
                public string grade;
                public string name;
                public string effect;
                public double tier;
                public double massCost;
                public double energyCost;
                public double fitTimeS;
                public bool implemented;
                public bool hasBuildPower;
                public double buildPower;
                public bool hasMassStorage;
                public double massStorage;
                public bool hasEnergyStorage;
                public double energyStorage;
                public double techTier;
                public bool hasRequires;
                public string requires;
                public bool hasMassIncomePerS;
                public double massIncomePerS;
                public bool hasEnergySupplyPerS;
                public double energySupplyPerS;
                public bool hasBuildTier;
                public double buildTier;
                public bool hasWeapon;
                public Weapon weapon;
                public bool hasOvercharge;
                public Overcharge overcharge;
                public bool hasToggleable;
                public bool toggleable;
                public bool hasRepairLathe;
                public RepairLathe repairLathe;
                public bool hasSightTiles;
                public double sightTiles;
                public bool hasShieldDome;
                public ShieldDome shieldDome;
            }
            public CommanderModulesItem[] items;
        }

        /// <summary>
        /// Plain string list wrapped in an object, because JsonUtility cannot take a JSON array at
        /// the top level.
        /// </summary>
        [Serializable]
        public sealed class EnemyFactionModes
        {
            public string[] items;
        }

        /// <summary>
        /// Keyed table with a double value per key. Get throws for an unknown key instead of
        /// returning 0, so TryGet is the call for kinds that may be missing.
        /// </summary>
        [Serializable]
        public sealed class EnemyKindBudgetCost
        {
            [Serializable]
            public sealed class Entry { public string key; public double value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, double> _byKey;
            public bool TryGet(string key, out double value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, double>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public double Get(string key) { double value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("EnemyKindBudgetCost: " + key); }
        }

        /// <summary>
        /// Same keyed pattern as EnemyKindBudgetCost: string key to double value, with its own
        /// lazily built map.
        /// </summary>
        [Serializable]
        public sealed class EnemyKindEscortDebutWave
        {
            [Serializable]
            public sealed class Entry { public string key; public double value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, double> _byKey;
            public bool TryGet(string key, out double value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, double>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public double Get(string key) { double value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("EnemyKindEscortDebutWave: " + key); }
        }

        /// <summary>
        /// Same keyed pattern: string key to double value. Lookups go through the string key only;
        /// this table has no int overloads.
        /// </summary>
        [Serializable]
        public sealed class EnemyKindFaction
        {
            [Serializable]
            public sealed class Entry { public string key; public double value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, double> _byKey;
            public bool TryGet(string key, out double value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, double>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public double Get(string key) { double value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("EnemyKindFaction: " + key); }
        }

        /// <summary>
        /// Same keyed pattern: string key to double value, looked up by string only.
        /// </summary>
        [Serializable]
        public sealed class EnemyKindTemplateWave
        {
            [Serializable]
            public sealed class Entry { public string key; public double value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, double> _byKey;
            public bool TryGet(string key, out double value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, double>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public double Get(string key) { double value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("EnemyKindTemplateWave: " + key); }
        }

        /// <summary>
        /// Plain string list wrapped in an object, in the JSON order of the file.
        /// </summary>
        [Serializable]
        public sealed class EnemyKinds
        {
            public string[] items;
        }

        /// <summary>
        /// List table of pack records. Each record names a leader and a retinue array of kind/count
        /// rows.
        /// </summary>
        [Serializable]
        public sealed class EnemyPacks
        {
            [Serializable]
            public sealed class EnemyPacksItem
            {
                [Serializable]
                public sealed class RetinueItem
                {
                    public string kind;
                    /// <summary>
                    /// The count is stored as a double like every other number here, so a caller
                    /// needing a whole count must convert it.
                    /// </summary>
                    public double count;
                }
                public string leader;
                public RetinueItem[] retinue;
            }
            public EnemyPacksItem[] items;
        }

        /// <summary>
        /// Keyed table of string values. It also offers int overloads that turn the number into its
        /// string form before the lookup.
        /// </summary>
        [Serializable]
        public sealed class FactionFillerKind
        {
            [Serializable]
            public sealed class Entry { public string key; public string value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, string> _byKey;
            public bool TryGet(string key, out string value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, string>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public string Get(string key) { string value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("FactionFillerKind: " + key); }
            /// <summary>
            /// Formats with the invariant culture, so 3 always becomes "3" and -1 becomes "-1"
            /// whatever the current locale. The match is exact text, so 7 does not find a row keyed
            /// "07".
            /// </summary>
            public bool TryGet(int key, out string value) { return TryGet(key.ToString(System.Globalization.CultureInfo.InvariantCulture), out value); }
            /// <summary>
            /// Same conversion as TryGet(int), then the throwing Get, so the exception message
            /// shows the converted text, for example "FactionFillerKind: 7".
            /// </summary>
            public string Get(int key) { return Get(key.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// Wrapped numeric list. Indexing items out of range throws IndexOutOfRangeException.
        /// </summary>
        [Serializable]
        public sealed class Factions
        {
            public double[] items;
        }

        /// <summary>
        /// Flat table of harvester, garage and refinery numbers read from one JSON object. Any
        /// field missing from the file is 0, not an error.
        /// </summary>
        [Serializable]
        public sealed class HarvesterBalance
        {
            public double hp;
            public double mass;
            public double energy;
            public double buildTime;
            public double speed;
            public double radius;
            public double capacity;
            public double charge;
            public double travelChargePerTile;
            public double miningChargePerOre;
            public double returnDistanceMargin;
            public double returnChargeBuffer;
            public double chargePerSecond;
            public double orePerSecond;
            public double unloadPerSecond;
            public double dockSpeed;
            public double arrivalDistance;
            public double garageSlots;
            public double garageHp;
            public double garageIron;
            public double garageCharge;
            public double garagePower;
            public double refineryHp;
            public double refineryIron;
            public double refineryCharge;
            public double refineryPower;
            public double queueSpacing;
            public double mineReach;
        }

        /// <summary>
        /// Wrapped numeric list read from JSON. Callers index items directly, with no bounds check
        /// here.
        /// </summary>
        [Serializable]
        public sealed class MachineLevelSpeedMultiplier
        {
            public double[] items;
        }

        /// <summary>
        /// Keyed table of research records, looked up by string key through the lazily built map.
        /// </summary>
        [Serializable]
        public sealed class PersonalResearch
        {
            [Serializable]
            public sealed class PersonalResearchValue
            {
                public double rank;
                public string track;
                public string name;
                public string effect;
                public bool implemented;
                public double cost;
                public bool hasRequires;
                public string requires;
            }
            [Serializable]
            public sealed class Entry { public string key; public PersonalResearchValue value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, PersonalResearchValue> _byKey;
            public bool TryGet(string key, out PersonalResearchValue value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, PersonalResearchValue>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public PersonalResearchValue Get(string key) { PersonalResearchValue value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("PersonalResearch: " + key); }
        }

        /// <summary>
        /// Keyed table of card records, looked up by string key through the lazily built map.
        /// </summary>
        [Serializable]
        public sealed class ProgressionCards
        {
            [Serializable]
            public sealed class ProgressionCardsValue
            {
                public double challengeTier;
                public string summary;
                public double dps;
                public double airDps;
                public double rangeTiles;
                /// <summary>
                /// Nested arrays come from JSON arrays inside the record's value object. These are
                /// not top-level arrays, so JsonUtility can read them.
                /// </summary>
                public double[] structures;
                public double[] units;
                public string[] research;
                public string[] modules;
                public string id;
                public string role;
                public string kind;
                public string source;
                public string name;
                public string tag;
                public string effect;
            }
            [Serializable]
            public sealed class Entry { public string key; public ProgressionCardsValue value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, ProgressionCardsValue> _byKey;
            public bool TryGet(string key, out ProgressionCardsValue value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, ProgressionCardsValue>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public ProgressionCardsValue Get(string key) { ProgressionCardsValue value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("ProgressionCards: " + key); }
        }

        /// <summary>
        /// Flat table holding a single x/y pair of doubles.
        /// </summary>
        [Serializable]
        public sealed class RefineryEntry
        {
            public double x;
            public double y;
        }

        /// <summary>
        /// Plain string list wrapped in an object.
        /// </summary>
        [Serializable]
        public sealed class Sectors
        {
            public string[] items;
        }

        /// <summary>
        /// Wrapped numeric list, read and indexed like MachineLevelSpeedMultiplier.
        /// </summary>
        [Serializable]
        public sealed class ShieldGeneratorLevelMultiplier
        {
            public double[] items;
        }

        /// <summary>
        /// Wrapped numeric list with the same shape as ShieldGeneratorLevelMultiplier, kept in its
        /// own file.
        /// </summary>
        [Serializable]
        public sealed class ShieldGeneratorLevelRadiusBonusTiles
        {
            public double[] items;
        }

        /// <summary>
        /// Flat table with scalar cost and timing fields and one nested tiers array of records.
        /// </summary>
        [Serializable]
        public sealed class SubstrateBalance
        {
            [Serializable]
            public sealed class TiersItem
            {
                public double hp;
                public double income;
                public double subIncome;
                public double power;
                public double mass;
                public double energy;
                public double seconds;
            }
            public double collectorCost;
            public double collectorEnergy;
            public double collectorTime;
            public double substationCost;
            public double substationEnergy;
            public double substationTime;
            public double substationHp;
            /// <summary>
            /// Array of per-tier records in JSON order. Tier lookup is by array position, with no
            /// key.
            /// </summary>
            public TiersItem[] tiers;
            public double excavationTilesPerSecond;
            public double connectionSeconds;
        }

        /// <summary>
        /// Keyed string-to-string table with the same int overloads as FactionFillerKind. For
        /// example, Get(2) looks up the row keyed "2".
        /// </summary>
        [Serializable]
        public sealed class UnitMotion
        {
            [Serializable]
            public sealed class Entry { public string key; public string value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, string> _byKey;
            public bool TryGet(string key, out string value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, string>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public string Get(string key) { string value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("UnitMotion: " + key); }
            public bool TryGet(int key, out string value) { return TryGet(key.ToString(System.Globalization.CultureInfo.InvariantCulture), out value); }
            public string Get(int key) { return Get(key.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
        }

        /// <summary>
        /// List table of templates. Each template carries its own keyed Shares table instead of a
        /// flat map.
        /// </summary>
        [Serializable]
        public sealed class WaveTemplates
        {
            [Serializable]
            public sealed class WaveTemplatesItem
            {
                /// <summary>
                /// Keyed table nested inside each template. Every template's Shares instance builds
                /// and keeps its own private map on its first lookup.
                /// </summary>
                [Serializable]
                public sealed class Shares
                {
                    [Serializable]
                    public sealed class Entry { public string key; public double value; }
                    public Entry[] entries;
                    [NonSerialized] private Dictionary<string, double> _byKey;
                    public bool TryGet(string key, out double value)
                    {
                        // Same lazy build and last-duplicate-wins rule as the top-level keyed
                        // tables, applied per template. A null entries array in one template
                        // throws only when that template is looked up.
                        if (_byKey == null) { _byKey = new Dictionary<string, double>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                        return _byKey.TryGetValue(key, out value);
                    }
                    /// <summary>
                    /// The exception prefix is "Shares" for every template, so the message names
                    /// the missing key but not which template lacked it.
                    /// </summary>
                    public double Get(string key) { double value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("Shares: " + key); }
                }
                public string name;
                public double faction;
                public Shares shares;
            }
            public WaveTemplatesItem[] items;
        }

        /// <summary>
        /// Keyed table of weapon records, looked up by string key through the lazily built map.
        /// </summary>
        [Serializable]
        public sealed class WeaponProfiles
        {
            [Serializable]
            public sealed class WeaponProfilesValue
            {
                public double damage;
                public double ratePerS;
                public double rangeTiles;
                public double shape;
                public double color;
                public string style;
                /// <summary>
                /// Optional blast radius. blastRadius holds data only when hasBlastRadius is true;
                /// otherwise it is 0.
                /// </summary>
                public bool hasBlastRadius;
                public double blastRadius;
            }
            [Serializable]
            public sealed class Entry { public string key; public WeaponProfilesValue value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, WeaponProfilesValue> _byKey;
            public bool TryGet(string key, out WeaponProfilesValue value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, WeaponProfilesValue>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public WeaponProfilesValue Get(string key) { WeaponProfilesValue value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("WeaponProfiles: " + key); }
        }

        /// <summary>
        /// Keyed table of visual records. chargeStart is optional and guarded by hasChargeStart.
        /// </summary>
        [Serializable]
        public sealed class WeaponVisuals
        {
            [Serializable]
            public sealed class WeaponVisualsValue
            {
                public double color;
                public double core;
                public double glow;
                public double length;
                public bool hasChargeStart;
                public double chargeStart;
            }
            [Serializable]
            public sealed class Entry { public string key; public WeaponVisualsValue value; }
            public Entry[] entries;
            [NonSerialized] private Dictionary<string, WeaponVisualsValue> _byKey;
            public bool TryGet(string key, out WeaponVisualsValue value)
            {
                if (_byKey == null) { _byKey = new Dictionary<string, WeaponVisualsValue>(entries.Length); foreach (var e in entries) { _byKey[e.key] = e.value; } }
                return _byKey.TryGetValue(key, out value);
            }
            public WeaponVisualsValue Get(string key) { WeaponVisualsValue value; if (TryGet(key, out value)) return value; throw new KeyNotFoundException("WeaponVisuals: " + key); }
        }

        /// <summary>
        /// Backing cache for one table. The pattern repeats for each accessor below: the field is
        /// null until the first read, and Reset sets it back to null.
        /// </summary>
        private static AegisShield _AEGIS_SHIELD;
        /// <summary>
        /// Every read goes through Load. After the first success it returns the same instance each
        /// time, so changes made to that object are visible to all callers until Reset.
        /// </summary>
        public static AegisShield AEGIS_SHIELD { get { return Load<AegisShield>(ref _AEGIS_SHIELD, "AEGIS_SHIELD"); } }

        private static AircraftBalance _AIRCRAFT_BALANCE;
        public static AircraftBalance AIRCRAFT_BALANCE { get { return Load<AircraftBalance>(ref _AIRCRAFT_BALANCE, "AIRCRAFT_BALANCE"); } }

        private static CommanderBays _COMMANDER_BAYS;
        public static CommanderBays COMMANDER_BAYS { get { return Load<CommanderBays>(ref _COMMANDER_BAYS, "COMMANDER_BAYS"); } }

        private static CommanderModules _COMMANDER_MODULES;
        public static CommanderModules COMMANDER_MODULES { get { return Load<CommanderModules>(ref _COMMANDER_MODULES, "COMMANDER_MODULES"); } }

        private static EnemyFactionModes _ENEMY_FACTION_MODES;
        public static EnemyFactionModes ENEMY_FACTION_MODES { get { return Load<EnemyFactionModes>(ref _ENEMY_FACTION_MODES, "ENEMY_FACTION_MODES"); } }

        private static EnemyKindBudgetCost _ENEMY_KIND_BUDGET_COST;
        public static EnemyKindBudgetCost ENEMY_KIND_BUDGET_COST { get { return Load<EnemyKindBudgetCost>(ref _ENEMY_KIND_BUDGET_COST, "ENEMY_KIND_BUDGET_COST"); } }

        private static EnemyKindEscortDebutWave _ENEMY_KIND_ESCORT_DEBUT_WAVE;
        public static EnemyKindEscortDebutWave ENEMY_KIND_ESCORT_DEBUT_WAVE { get { return Load<EnemyKindEscortDebutWave>(ref _ENEMY_KIND_ESCORT_DEBUT_WAVE, "ENEMY_KIND_ESCORT_DEBUT_WAVE"); } }

        private static EnemyKindFaction _ENEMY_KIND_FACTION;
        public static EnemyKindFaction ENEMY_KIND_FACTION { get { return Load<EnemyKindFaction>(ref _ENEMY_KIND_FACTION, "ENEMY_KIND_FACTION"); } }

        private static EnemyKindTemplateWave _ENEMY_KIND_TEMPLATE_WAVE;
        public static EnemyKindTemplateWave ENEMY_KIND_TEMPLATE_WAVE { get { return Load<EnemyKindTemplateWave>(ref _ENEMY_KIND_TEMPLATE_WAVE, "ENEMY_KIND_TEMPLATE_WAVE"); } }

        private static EnemyKinds _ENEMY_KINDS;
        public static EnemyKinds ENEMY_KINDS { get { return Load<EnemyKinds>(ref _ENEMY_KINDS, "ENEMY_KINDS"); } }

        private static EnemyPacks _ENEMY_PACKS;
        public static EnemyPacks ENEMY_PACKS { get { return Load<EnemyPacks>(ref _ENEMY_PACKS, "ENEMY_PACKS"); } }

        private static FactionFillerKind _FACTION_FILLER_KIND;
        public static FactionFillerKind FACTION_FILLER_KIND { get { return Load<FactionFillerKind>(ref _FACTION_FILLER_KIND, "FACTION_FILLER_KIND"); } }

        private static Factions _FACTIONS;
        public static Factions FACTIONS { get { return Load<Factions>(ref _FACTIONS, "FACTIONS"); } }

        private static HarvesterBalance _HARVESTER_BALANCE;
        public static HarvesterBalance HARVESTER_BALANCE { get { return Load<HarvesterBalance>(ref _HARVESTER_BALANCE, "HARVESTER_BALANCE"); } }

        private static MachineLevelSpeedMultiplier _MACHINE_LEVEL_SPEED_MULTIPLIER;
        public static MachineLevelSpeedMultiplier MACHINE_LEVEL_SPEED_MULTIPLIER { get { return Load<MachineLevelSpeedMultiplier>(ref _MACHINE_LEVEL_SPEED_MULTIPLIER, "MACHINE_LEVEL_SPEED_MULTIPLIER"); } }

        private static PersonalResearch _PERSONAL_RESEARCH;
        public static PersonalResearch PERSONAL_RESEARCH { get { return Load<PersonalResearch>(ref _PERSONAL_RESEARCH, "PERSONAL_RESEARCH"); } }

        private static ProgressionCards _PROGRESSION_CARDS;
        public static ProgressionCards PROGRESSION_CARDS { get { return Load<ProgressionCards>(ref _PROGRESSION_CARDS, "PROGRESSION_CARDS"); } }

        private static RefineryEntry _REFINERY_ENTRY;
        public static RefineryEntry REFINERY_ENTRY { get { return Load<RefineryEntry>(ref _REFINERY_ENTRY, "REFINERY_ENTRY"); } }

        private static Sectors _SECTORS;
        public static Sectors SECTORS { get { return Load<Sectors>(ref _SECTORS, "SECTORS"); } }

        private static ShieldGeneratorLevelMultiplier _SHIELD_GENERATOR_LEVEL_MULTIPLIER;
        public static ShieldGeneratorLevelMultiplier SHIELD_GENERATOR_LEVEL_MULTIPLIER { get { return Load<ShieldGeneratorLevelMultiplier>(ref _SHIELD_GENERATOR_LEVEL_MULTIPLIER, "SHIELD_GENERATOR_LEVEL_MULTIPLIER"); } }

        private static ShieldGeneratorLevelRadiusBonusTiles _SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES;
        public static ShieldGeneratorLevelRadiusBonusTiles SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES { get { return Load<ShieldGeneratorLevelRadiusBonusTiles>(ref _SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES, "SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES"); } }

        private static SubstrateBalance _SUBSTRATE_BALANCE;
        public static SubstrateBalance SUBSTRATE_BALANCE { get { return Load<SubstrateBalance>(ref _SUBSTRATE_BALANCE, "SUBSTRATE_BALANCE"); } }

        private static UnitMotion _UNIT_MOTION;
        public static UnitMotion UNIT_MOTION { get { return Load<UnitMotion>(ref _UNIT_MOTION, "UNIT_MOTION"); } }

        private static WaveTemplates _WAVE_TEMPLATES;
        public static WaveTemplates WAVE_TEMPLATES { get { return Load<WaveTemplates>(ref _WAVE_TEMPLATES, "WAVE_TEMPLATES"); } }

        private static WeaponProfiles _WEAPON_PROFILES;
        public static WeaponProfiles WEAPON_PROFILES { get { return Load<WeaponProfiles>(ref _WEAPON_PROFILES, "WEAPON_PROFILES"); } }

        private static WeaponVisuals _WEAPON_VISUALS;
        public static WeaponVisuals WEAPON_VISUALS { get { return Load<WeaponVisuals>(ref _WEAPON_VISUALS, "WEAPON_VISUALS"); } }

        /// <summary>
        /// Takes the cache by ref so it can store the parsed table straight into the caller's
        /// static field. The class constraint allows the null check that decides whether to load.
        /// </summary>
        private static T Load<T>(ref T cache, string name) where T : class
        {
            // A non-null cache is returned without touching the disk, so file changes are ignored
            // until Reset.
            if (cache != null) return cache;
            // Path is Folder/name.json. A missing file or folder throws here, before the cache is
            // assigned, so the cache stays null and the next access tries again.
            var text = File.ReadAllText(Path.Combine(Folder, name + ".json"));
            // JsonUtility fills public fields by name and skips JSON keys it has no field for. If
            // the result is null, the cache stays null and the file is read again on every access.
            cache = JsonUtility.FromJson<T>(text);
            return cache;
        }

        /// <summary>Drop cached tables (tests / hot reload).</summary>
        public static void Reset()
        {
            // Each accessor has a matching field cleared here, and each table file is read again
            // on its next access. Objects already handed out keep their old values and their
            // already built lookup maps.
            _AEGIS_SHIELD = null;
            _AIRCRAFT_BALANCE = null;
            _COMMANDER_BAYS = null;
            _COMMANDER_MODULES = null;
            _ENEMY_FACTION_MODES = null;
            _ENEMY_KIND_BUDGET_COST = null;
            _ENEMY_KIND_ESCORT_DEBUT_WAVE = null;
            _ENEMY_KIND_FACTION = null;
            _ENEMY_KIND_TEMPLATE_WAVE = null;
            _ENEMY_KINDS = null;
            _ENEMY_PACKS = null;
            _FACTION_FILLER_KIND = null;
            _FACTIONS = null;
            _HARVESTER_BALANCE = null;
            _MACHINE_LEVEL_SPEED_MULTIPLIER = null;
            _PERSONAL_RESEARCH = null;
            _PROGRESSION_CARDS = null;
            _REFINERY_ENTRY = null;
            _SECTORS = null;
            _SHIELD_GENERATOR_LEVEL_MULTIPLIER = null;
            _SHIELD_GENERATOR_LEVEL_RADIUS_BONUS_TILES = null;
            _SUBSTRATE_BALANCE = null;
            _UNIT_MOTION = null;
            _WAVE_TEMPLATES = null;
            _WEAPON_PROFILES = null;
            _WEAPON_VISUALS = null;
        }
    }
}
