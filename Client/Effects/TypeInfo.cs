/*
 * Gives effects code named type ids and per-type visual numbers, and forwards kind, footprint and
 * rotation questions to the sim's type tables. Enemy archetype ids fold onto a combat id through
 * CombatType before the height tables look them up.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    // The client's view of the sim's type tables. Type ids sit in a sparse
    // number space.
    public static class TypeInfo
    {
        /// <summary>
        /// Named ids in a sparse space; their order here doesn't follow their values.
        /// </summary>
        public const int GunTurret = 7;
        public const int HQ = 8;
        public const int LightTurret = 16;
        public const int BeamTurret = 20;
        public const int Mortar = 21;
        public const int HeavyLaserTurret = 34;
        public const int MissileTower = 45;
        public const int AutocannonBattery = 46;
        public const int SuperMortar = 50;
        public const int Railgun = 51;
        public const int PlasmaT1 = 74;
        public const int PlasmaT2 = 75;
        public const int PlasmaT3 = 76;
        public const int StrategicMissileLauncher = 52;
        public const int NuclearMissileLauncher = 53;
        public const int AntiMissileBattery = 54;
        public const int Commander = 150;
        public const int Picket = 153;
        public const int Dragoon = 155;

        public const int Ranger = 156;
        public const int Warden = 157;
        public const int Skyguard = 159;
        public const int UnitLancer = 160;
        public const int Aegis = 161;
        public const int Bastion = 162;
        public const int Runner = 200;

        public const int Brute = 201;
        public const int Spitter = 202;
        public const int Burster = 203;
        public const int ColossusPyre = 204;
        public const int ColossusReaper = 209;
        public const int SpiderExperimental = 205;
        public const int Stinger = 206;
        public const int EnemyLancer = 207;
        public const int Ironclad = 220;
        public const int Citadel = 223;
        public const int Detonator = 225;

        /// <summary>
        /// Shares the value 200 with Runner.
        /// </summary>
        public const int EnemyBase = 200; // generic unknown live enemy
        public const int CorpseBase = 300;

        public static bool IsPlasma(int type) =>
            type == PlasmaT1 || type == PlasmaT2 || type == PlasmaT3;

        /// <summary>
        /// Kind codes from the sim tables: 1 structure, 2 unit, 3 enemy, 4 corpse; any other code
        /// makes all four false.
        /// </summary>
        public static bool IsStructure(int type) => Perimeter.Sim.TypeTables.KindOf(type) == 1;
        public static bool IsUnit(int type) => Perimeter.Sim.TypeTables.KindOf(type) == 2;
        public static bool IsEnemy(int type) => Perimeter.Sim.TypeTables.KindOf(type) == 3;
        public static bool IsCorpse(int type) => Perimeter.Sim.TypeTables.KindOf(type) == 4;

        // Enemy archetypes fold onto their live combat id for anything
        // display-shaped.
        public static int CombatType(int type) => (int)Perimeter.Sim.TypeTables.EnemyCombatType(type);

        public static bool IsAir(int type) => Perimeter.Sim.TypeTables.IsAirUnitType(type);
        public static bool IsBoss(int type) => Perimeter.Sim.TypeTables.IsBossEnemyType(type);

        /// <summary>
        /// States 2 and 3 count as not operational; every other value, unknown ones included,
        /// counts as operational.
        /// </summary>
        public static bool IsOperational(int state) => state != 2 && state != 3;

        public static void Footprint(int type, int rot, out int w, out int h) =>
            Perimeter.Sim.TypeTables.StructureFootprint(type, rot, out w, out h);

        public static int FootprintRot(int type, float rot, float baseRot) =>
            Perimeter.Sim.TypeTables.FootprintRotOf(type, rot, baseRot);

        /// <summary>
        /// Offset of the footprint centre for the given rotation, packed into a Vector2 from the
        /// sim's two outputs.
        /// </summary>
        public static UnityEngine.Vector2 CentreOffset(int type, int rot)
        {
            Perimeter.Sim.TypeTables.FootprintCenterOffset(type, rot, out float ox, out float oy);
            return new UnityEngine.Vector2(ox, oy);
        }

        // Visual heights, not gameplay - the client's concern.
        public static float TowerMuzzleHeight(int type) => type switch
        {
            LightTurret => 0.85f,
            GunTurret => 0.9f,
            BeamTurret => 1.1f,
            HeavyLaserTurret => 1.2f,
            Mortar => 1.0f,
            SuperMortar => 1.6f,
            PlasmaT1 => 0.9f,
            PlasmaT2 => 1.0f,
            PlasmaT3 => 1.3f,
            MissileTower => 1.4f,
            AutocannonBattery => 1.0f,
            Railgun => 1.3f,
            StrategicMissileLauncher => 1.5f,
            NuclearMissileLauncher => 1.8f,
            AntiMissileBattery => 1.2f,
            _ => 0.9f,
        };

        public static float MoverMuzzleHeight(int type)
        {
            // Checked on the raw id before any folding, so this type keeps its own height.
            if (type == SpiderExperimental)
            {
                return 6.9f;
            }
            // Enemies are matched by combat id, everything else by its own id; unlisted types get
            // 0.6.
            return (IsEnemy(type) ? CombatType(type) : type) switch
            {
                Runner => 0.42f,
                Brute => 0.7f,
                Spitter => 1.2f,
                Stinger => 2.9f,
                EnemyLancer => 1.0f,
                ColossusPyre => 2.2f,
                Commander => 1.2f,
                Ranger => 0.7f,
                Warden => 0.8f,
                Skyguard => 0.8f,
                _ => 0.6f,
            };
        }

        // Where a damage effect renders: visual height above the rendered
        // target cell.
        public static float HitHeight(int type)
        {
            // Every structure uses one height, checked before enemy folding.
            if (IsStructure(type)) return 0.5f;
            if (IsEnemy(type))
            {
                int c = CombatType(type);
                if (c == Stinger) return 2.9f;
                if (c == Spitter) return 0.9f;
                if (c == Brute || c == EnemyLancer) return 0.6f;
            }
            // Covers units, corpses and enemies whose combat id isn't listed above.
            return 0.3f;
        }

        // An aerial death falls from the simulated height: 3.0 (Stinger 2.9).
        public static float AirDeathLift(int type) =>
            IsEnemy(type) && CombatType(type) == Stinger ? 2.9f : 3.0f;
    }
}
