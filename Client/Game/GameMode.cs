/*
 * Holds the player's current input mode as one immutable value: factory methods fill only the
 * fields their variant needs, and the constructor's defaults supply the rest. Equality compares
 * all ten fields, so two modes match only when kind and payload agree. Published and
 * TryDebugSpawnChip reduce a mode to the smaller codes a snapshot carries, and ToString prints
 * only the fields that matter for the kind.
 */
namespace Perimeter.Client.Game
{
    /// <summary>
    /// Mode variant as a typed discriminated union: fields a variant does not declare keep
    /// their defaults. Construct only via the factory methods.
    /// </summary>
    public readonly struct GameMode : System.IEquatable<GameMode>
    {
        /// <summary>
        /// Chip codes for the two non-enemy debug spawns. They are negative, while DebugSpawnEnemy
        /// passes the enemy type code through as its chip.
        /// </summary>
        public const int DebugSpawnDroneChip = -1;
        public const int DebugSpawnHarvesterChip = -2;

        public readonly ModeKind Kind;
        public readonly int StructureType;
        public readonly int Rot;
        public readonly int ExitFor;
        public readonly ArmedUnitCommand UnitCommand;
        public readonly int EntityId;
        public readonly int Slot;
        public readonly int StopRole;
        public readonly HarvesterStop HarvesterStop;
        public readonly int EnemyType;

        /// <summary>
        /// Private so that every mode comes from a factory. default(GameMode) skips this
        /// constructor and leaves ExitFor and EntityId at 0 rather than -1, so it does not equal
        /// Idle.
        /// </summary>
        GameMode(
            ModeKind kind,
            int structureType = 0,
            int rot = 0,
            int exitFor = -1,
            ArmedUnitCommand unitCommand = ArmedUnitCommand.None,
            int entityId = -1,
            int slot = 0,
            int stopRole = 0,
            HarvesterStop harvesterStop = HarvesterStop.Primary,
            int enemyType = 0)
        {
            Kind = kind;
            StructureType = structureType;
            Rot = rot;
            ExitFor = exitFor;
            UnitCommand = unitCommand;
            EntityId = entityId;
            Slot = slot;
            StopRole = stopRole;
            HarvesterStop = harvesterStop;
            EnemyType = enemyType;
        }

        /// <summary>Canonical unarmed default.</summary>
        public static GameMode Idle => new GameMode(ModeKind.Idle);

        /// <summary>
        /// Rotation is wrapped into 0..3 so equal headings compare equal: rot -1 gives ((-1 % 4) +
        /// 4) % 4 = 3, and rot 5 gives 1. An exitFor of -1 means no exit command is carried.
        /// </summary>
        public static GameMode Build(int structureType, int rot, int exitFor = -1) =>
            new GameMode(
                ModeKind.Build,
                structureType: structureType,
                rot: ((rot % 4) + 4) % 4,
                exitFor: exitFor);

        public static GameMode Demolish => new GameMode(ModeKind.Demolish);

        public static GameMode UnitOrder(ArmedUnitCommand command) =>
            new GameMode(ModeKind.UnitOrder, unitCommand: command);

        public static GameMode Relocate(int entityId) => new GameMode(ModeKind.Relocate, entityId: entityId);

        public static GameMode Rally => new GameMode(ModeKind.Rally);

        public static GameMode Launch(int entityId) => new GameMode(ModeKind.Launch, entityId: entityId);

        /// <summary>
        /// The unit id goes into EntityId, and the stop goes into HarvesterStop.
        /// </summary>
        public static GameMode PickHarvesterRoute(int unitId, HarvesterStop stop) =>
            new GameMode(ModeKind.PickHarvesterRoute, entityId: unitId, harvesterStop: stop);

        /// <summary>
        /// The pad id goes into EntityId. Slot and role keep their own fields, so picks that differ
        /// only in slot are not equal.
        /// </summary>
        public static GameMode PickDroneStop(int padId, int slot, int role) =>
            new GameMode(ModeKind.PickDroneStop, entityId: padId, slot: slot, stopRole: role);

        /// <summary>
        /// Dev-harness debug spawn of the given enemy type.
        /// </summary>
        public static GameMode DebugSpawnEnemy(int enemyType) =>
            new GameMode(ModeKind.DebugSpawnEnemy, enemyType: enemyType);

        public static GameMode DebugSpawnDrone => new GameMode(ModeKind.DebugSpawnDrone);

        public static GameMode DebugSpawnHarvester => new GameMode(ModeKind.DebugSpawnHarvester);

        /// <summary>
        /// Every kind except Idle counts as armed, including the debug-spawn kinds.
        /// </summary>
        public bool IsArmed => Kind != ModeKind.Idle;

        /// <summary>
        /// Only a Build mode can carry an exit. Other kinds keep the default -1 anyway, so this
        /// test only matters for Build.
        /// </summary>
        public bool HasExitFor => Kind == ModeKind.Build && ExitFor >= 0;

        /// <summary>The snapshot-published subset this variant maps to (mode publish).</summary>
        public PublishedMode Published
        {
            get
            {
                // Only Build and Demolish have a published form. UnitOrder, Relocate, Rally,
                // Launch, the pick modes and the debug spawns all publish as Idle.
                switch (Kind)
                {
                    case ModeKind.Build:
                        return PublishedMode.Build;
                    case ModeKind.Demolish:
                        return PublishedMode.Demolish;
                    default:
                        return PublishedMode.Idle;
                }
            }
        }

        /// <summary>
        /// Maps a debug-spawn variant to its snapshot debugSpawn chip (-1 drone, -2
        /// harvester, else enemy type code); false for every non-debug variant.
        /// </summary>
        public bool TryDebugSpawnChip(out int chip)
        {
            switch (Kind)
            {
                case ModeKind.DebugSpawnEnemy:
                    chip = EnemyType;
                    return true;
                case ModeKind.DebugSpawnDrone:
                    chip = DebugSpawnDroneChip;
                    return true;
                case ModeKind.DebugSpawnHarvester:
                    chip = DebugSpawnHarvesterChip;
                    return true;
                default:
                    chip = 0;
                    return false;
            }
        }

        /// <summary>
        /// Compares every field, including the ones a variant does not use. Those stay at their
        /// constructor defaults, so two modes from the same factory with the same arguments compare
        /// equal.
        /// </summary>
        public bool Equals(GameMode other) =>
            Kind == other.Kind
            && StructureType == other.StructureType
            && Rot == other.Rot
            && ExitFor == other.ExitFor
            && UnitCommand == other.UnitCommand
            && EntityId == other.EntityId
            && Slot == other.Slot
            && StopRole == other.StopRole
            && HarvesterStop == other.HarvesterStop
            && EnemyType == other.EnemyType;

        public override bool Equals(object obj) => obj is GameMode other && Equals(other);

        /// <summary>
        /// Mixes only five fields. Modes that are equal still hash the same, because Equals checks
        /// a superset of these fields, but modes that differ only in ExitFor, Slot or StopRole land
        /// in the same bucket.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return ((int)Kind * 397)
                    ^ (StructureType * 31)
                    ^ (Rot * 7)
                    ^ EntityId
                    ^ EnemyType;
            }
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case ModeKind.Build:
                    return HasExitFor
                        ? $"Build({StructureType}, rot {Rot}, exitFor {ExitFor})"
                        : $"Build({StructureType}, rot {Rot})";
                case ModeKind.UnitOrder:
                    return $"UnitOrder({UnitCommand})";
                case ModeKind.Relocate:
                case ModeKind.Launch:
                    return $"{Kind}({EntityId})";
                case ModeKind.PickHarvesterRoute:
                    return $"PickHarvesterRoute({EntityId}, {HarvesterStop})";
                case ModeKind.PickDroneStop:
                    return $"PickDroneStop({EntityId}, slot {Slot}, role {StopRole})";
                case ModeKind.DebugSpawnEnemy:
                    return $"DebugSpawnEnemy({EnemyType})";
                // Demolish, Rally, Idle and the drone and harvester debug spawns have no payload,
                // so printing just the kind name is enough.
                default:
                    return Kind.ToString();
            }
        }
    }
}
