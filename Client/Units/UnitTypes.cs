/*
 * Turns integer unit-type ids into the strings and numbers the piece pipeline uses: enum-based
 * unit names, model pool keys and icon frame and pip counts. Kind checks pass straight to
 * TypeTables, and UnitName uses them so that only unit types get a name. UnitModelKey builds on
 * UnitName and adds a hull and weapon suffix only for the Commander id. The icon lookups are fixed
 * switch tables with no shared state.
 */
using System;
using Perimeter.Client.Packed;
using Perimeter.Sim;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Unit-type→name helpers for the piece pipeline. Kind checks and unit names delegate
    /// to the generated Sim.TypeTables.
    /// </summary>
    public static class UnitTypes
    {
        public const int Commander = 150;
        public const int Ranger = 156;
        public const int CargoDrone = 158;
        public const int Harvester = 163;
        /// <summary>
        /// EnemyBase and CorpseBase are offsets that line up corpse ids with enemy ids in
        /// EnemyOfCorpse.
        /// </summary>
        public const int EnemyBase = 200;
        public const int CorpseBase = 300;

        /// <summary>Kind checks backed by the generated type tables.</summary>
        public static bool IsUnit(int type)   => TypeTables.IsUnitType(type);
        public static bool IsEnemy(int type)  => TypeTables.IsEnemyType(type);
        public static bool IsCorpse(int type) => TypeTables.IsCorpseType(type);
        /// <summary>
        /// Shifts a corpse id into the enemy range, e.g. 305 gives 200 + (305 - 300) = 205; the
        /// input is not range-checked, so a non-corpse id still yields a number.
        /// </summary>
        public static int EnemyOfCorpse(int corpseType) => EnemyBase + (corpseType - CorpseBase);

        /// <summary>Commander hull keys, indexed by hull.</summary>
        static readonly string[] CommanderHulls =
        {
            "Commander",
            "Commander-gunship",
            "Commander-platform",
        };

        /// <summary>ModelPool key for a walker.</summary>
        public static string WalkerModelKey(WalkerSpec spec)
        {
            return "Walker-" + spec.name;
        }

        /// <summary>DB name / prefab name for an item, or null for non-units.</summary>
        public static string UnitName(int type)
        {
            // Enum.IsDefined keeps ToString from returning a bare number for an id with no
            // UnitType member, so callers get null instead.
            if (!IsUnit(type) || !Enum.IsDefined(typeof(UnitType), type))
                return null;
            return ((UnitType)type).ToString();
        }

        /// <summary>ModelPool key for a unit. Commander rows name the hull
        /// (Commander, Commander-gunship, or Commander-platform) with an optional
        /// `__<weapon>` suffix; other rows pass through unchanged.</summary>
        public static string UnitModelKey(int type, int hull, int weapon)
        {
            string baseKey = UnitName(type);
            if (baseKey == null)
                return null;
            // Non-Commander types ignore hull and weapon and use the plain enum name.
            if (type != Commander)
                return baseKey;

            // Out-of-range hull or weapon indices fall back to 0 instead of throwing, e.g. hull 5
            // becomes "Commander".
            if (hull < 0 || hull >= CommanderHulls.Length) hull = 0;
            if (weapon < 0 || weapon >= CommanderContents.AcuWeaponVariants.Length) weapon = 0;
            string hullKey = CommanderHulls[hull];

            // Weapon index 0 means no suffix, so AcuWeaponVariants[0] never appears in a key; hull
            // 1 with weapon 0 gives "Commander-gunship".
            if (weapon == 0)
                return hullKey;
            // For weapon w > 0 the key is the hull key, two underscores, then
            // AcuWeaponVariants[w].
            return hullKey + "__" + CommanderContents.AcuWeaponVariants[weapon];
        }

        /// <summary>ICONS.DB frame for a unit type.</summary>
        public static int IconFrame(int type)
        {
            // Frame 1 and frame 2 are given only to the ids listed here; every other id, including
            // non-units, gets frame 0.
            switch (type)
            {
                case CargoDrone:
                case (int)EnemyType.Stinger:
                case (int)EnemyType.Harrier:
                case (int)EnemyType.Rivet:
                case (int)EnemyType.Bulwark:
                case (int)EnemyType.Razor:
                case (int)EnemyType.Anvil:
                    return 1;
                case (int)UnitType.Bastion:
                case (int)EnemyType.ColossusPyre:
                case (int)EnemyType.SpiderExperimental:
                case (int)EnemyType.ColossusHail:
                case (int)EnemyType.ColossusReaper:
                case (int)EnemyType.Citadel:
                case (int)EnemyType.CitadelPyre:
                case (int)EnemyType.CitadelHail:
                case (int)EnemyType.CitadelReaper:
                case (int)EnemyType.Dreadnought:
                case (int)EnemyType.Crucible:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>ICONS.DB stat pip count, 0..3.</summary>
        public static int IconPips(int type)
        {
            // Ids are grouped into 1, 2 or 3 pips; any id not listed falls through to the 0 below,
            // so the result stays in 0..3.
            switch (type)
            {
                case (int)UnitType.EngineerT1:
                case (int)UnitType.Picket:
                case (int)UnitType.Dragoon:
                case Ranger:
                case (int)EnemyType.Runner:
                case (int)EnemyType.Burster:
                case (int)EnemyType.Outrider:
                case (int)EnemyType.Detonator:
                case (int)EnemyType.Rivet:
                    return 1;
                case (int)UnitType.EngineerT2:
                case (int)UnitType.Warden:
                case CargoDrone:
                case (int)UnitType.Skyguard:
                case (int)UnitType.Lancer:
                case Harvester:
                case (int)EnemyType.Brute:
                case (int)EnemyType.Spitter:
                case (int)EnemyType.Stinger:
                case (int)EnemyType.Lancer:
                case (int)EnemyType.Ironclad:
                case (int)EnemyType.Howitzer:
                case (int)EnemyType.Harrier:
                case (int)EnemyType.Bulwark:
                case (int)EnemyType.Razor:
                    return 2;
                case (int)UnitType.EngineerT3:
                case (int)UnitType.Aegis:
                case (int)EnemyType.Salvo:
                case (int)EnemyType.Anvil:
                    return 3;
            }
            return 0;
        }
    }
}
