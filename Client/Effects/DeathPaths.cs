using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Which presentation a dying entity gets: the enemies' one death path
    /// (Effects.js onRemove + buildDeathPath), the units' burst (Effects.js
    /// unit_death), and structures' detonation (Effects.js structure_death
    /// scale tiers). The cause picks the step: at light-kill cause the step
    /// is -1 and no burst sounds (bullet pops only); at explosive cause the
    /// burst is steps bosses fold the server's second onto (Transports.js
    /// folds the Extractor's seep the same way); at other causes the listed
    /// burst plays as is.
    /// </summary>
    public static class DeathPaths
    {
        public static void Effects(KillCause cause, out int burstStep,
                                   out bool debris, out bool scorch)
        {
            switch (cause)
            {
                // A light kill gets step -1, no debris and no scorch; only an explosive kill
                // scorches.
                case KillCause.Light: burstStep = -1; debris = false; scorch = false; break;
                case KillCause.Explosive: burstStep = 0; debris = true; scorch = true; break;
                default: burstStep = 0; debris = true; scorch = false; break;
            }
        }

        public const float MediumScorchRadius = 1.2f;
        public const float LargeScorchRadius = 2.5f;
        public const float BossScorchRadius = 2.0f;
        public const float ScorchPerBodyRadius = 0.5f;
        public const float CommanderScorchRadius = 2.4f;
        public const float HqScorchRadius = 3.0f;
        public const float SpitterScorchRadius = 0.8f;
        public const float DefaultBlastRadius = 1.5f;
        public const float MortarScorchPerBlastTile = 0.4f;
        public const float MeteorScorchRadius = 3f;

        /// <summary>
        /// A zero or negative blast radius falls back to 2, giving 0.8. A blast radius of 3 gives
        /// 1.2.
        /// </summary>
        public static float MortarScorchRadius(float blastRadius) =>
            (blastRadius > 0f ? blastRadius : 2f)
                * MortarScorchPerBlastTile;

        /// <summary>The death burst an enemy of the given config type plays by default.</summary>
        public static BlastKind EnemyDeath(int type)
        {
            switch ((EnemyType)TypeInfo.CombatType(type))
            {
                case EnemyType.Outrider: case EnemyType.Runner:
                    return BlastKind.EnemyDeathSmall;

                case EnemyType.Ironclad: case EnemyType.Burster:
                case EnemyType.Howitzer: case EnemyType.Brute:
                    return BlastKind.EnemyDeathMedium;

                case EnemyType.Salvo:
                case EnemyType.Spitter: case EnemyType.Lancer:
                    return BlastKind.EnemyDeathLarge;

                case EnemyType.ColossusPyre: case EnemyType.SpiderExperimental:
                    return BlastKind.EnemyDeathBoss;

                // Any enemy type not listed gets the swarm burst.
                default:
                    return BlastKind.EnemyDeathSwarm;
            }
        }

        /// <summary>The death burst a unit of the given type plays by default.</summary>
        public static BlastKind UnitDeath(int type)
        {
            switch ((UnitType)type)
            {
                case UnitType.Bastion:
                    return BlastKind.EnemyDeathLarge;

                case UnitType.Ranger: case UnitType.Lancer:
                case UnitType.Harvester: case UnitType.Skyguard:
                case UnitType.Aegis:
                    return BlastKind.EnemyDeathMedium;

                // Any unit type not listed keeps the plain unit burst.
                default:
                    return BlastKind.UnitDeath;
            }
        }

        /// <summary>
        /// A burst stepped by the cause's tier offset, clamped to the range the
        /// ladder spans (swarm .. boss). The steps name definition rungs, not a
        /// single burst: UNIT_DEATH sits with SMALL_ENEMY_DEATH
        /// (Effects.js UNIT_DEATH_BURST_STEP).
        /// </summary>
        public static BlastKind Stepped(BlastKind kind, int step)
        {
            int rung;
            switch (kind)
            {
                case BlastKind.EnemyDeathSwarm: rung = 0; break;
                // UnitDeath shares rung 1 with the small enemy burst, but it is only replaced when
                // the step is non-zero.
                case BlastKind.EnemyDeathSmall: case BlastKind.UnitDeath: rung = 1; break;
                case BlastKind.EnemyDeathMedium: rung = 2; break;
                case BlastKind.EnemyDeathLarge: rung = 3; break;
                case BlastKind.EnemyDeathBoss: rung = 4; break;
                // Bursts outside the ladder pass through unchanged for any step.
                default: return kind;
            }

            // With step 0 the kind is returned as given, so UnitDeath stays UnitDeath.
            if (step == 0) return kind;
            // The clamp holds the ends: Boss + 1 stays Boss and Swarm - 1 stays Swarm. UnitDeath -
            // 1 gives Swarm and UnitDeath + 1 gives Medium.
            switch (Mathf.Clamp(rung + step, 0, 4))
            {
                case 0: return BlastKind.EnemyDeathSwarm;
                case 1: return BlastKind.EnemyDeathSmall;
                case 2: return BlastKind.EnemyDeathMedium;
                case 3: return BlastKind.EnemyDeathLarge;
                default: return BlastKind.EnemyDeathBoss;
            }
        }

        /// <summary>Footprint area above which a structure's detonation uses the large tier.</summary>
        const int LargeFootprintArea = 4;

        /// <summary>
        /// Which burst tier a destroyed structure of the given type detonates
        /// with (the Effects.js structure_death scale tiers):
        /// 0 = single-cell structures (RESOURCE_MINE, RESOURCE_COLLECTOR,
        ///     SENTINEL, COMMAND_POST_GROUND);
        /// 1 = small footprints at or under <see cref="LargeFootprintArea"/>
        ///     cells (LASER .. ARTILLERY_GUN);
        /// 2 = large footprints above that (FACTORY, SECONDARY_FACTORY).
        /// </summary>
        public static int StructureDeathClass(int type)
        {
            // The footprint is read at rotation 0, so a rotated structure keeps the same tier.
            TypeInfo.Footprint(type, 0, out int fx, out int fy);
            int area = fx * fy;
            // An area of 0 or 1 gives tier 0. A 2×2 footprint (area 4) is tier 1; 3×2 (area 6) is
            // tier 2.
            if (area <= 1) return 0;
            return area <= LargeFootprintArea ? 1 : 2;
        }

        /// <summary>
        /// Whether a destroyed structure's tile detonates instead of merely
        /// blowing a crater: the turret mounts (GunTurret, MissileTower,
        /// AntiMissileBattery, BeamTurret) carry the blast.
        /// </summary>
        public static bool DetonatesOnDeath(int type)
        {
            var s = (StructureType)type;
            return s == StructureType.GunTurret || s == StructureType.MissileTower
                || s == StructureType.AntiMissileBattery || s == StructureType.BeamTurret;
        }

        /// <summary>
        /// The death scorch a defeated enemy leaves in a glowing mark
        /// (Effects.js death_scorch): half its body radius, two for a boss.
        /// </summary>
        public static float EnemyScorchRadius(int type) =>
            TypeInfo.IsBoss(type)
                ? BossScorchRadius
                : (float)TypeTables.EnemyBodyRadiusOf(type) * ScorchPerBodyRadius;

        /// <summary>The death scorch a defeated unit leaves (Effects.js death_scorch from body radius).</summary>
        public static float UnitScorchRadius(int type) =>
            (float)TypeTables.UnitBodyRadius(type) * ScorchPerBodyRadius;
    }
}
