/*
 * Holds the wire name of every message type as a string constant and groups the same names into
 * two arrays, Client and Server. Each constant's value is its own name in lower camel case, except
 * StructureDestroyed, whose value is "structure_destroyed". Client repeats the constants from
 * StartGame through ChatHistoryRequest in declaration order, and Server repeats those from
 * CommandResult through BenchStatus, so each name appears in exactly one array. The arrays hold
 * literal strings, not references to the constants, so a changed value must be edited in both
 * places.
 */
namespace Perimeter.Protocol
{
    public static class MessageTypes
    {
        /// <summary>
        /// Changing a value here does not update the matching literal in Client or Server below.
        /// </summary>
        public const string StartGame = "startGame";
        /// <summary>
        /// The lobby names from LobbyRole to LobbyThreatTier form one run and appear in the same
        /// order in Client.
        /// </summary>
        public const string LobbyRole = "lobbyRole";
        public const string LobbyReady = "lobbyReady";
        public const string LobbyColor = "lobbyColor";
        public const string LobbyUnitModel = "lobbyUnitModel";
        public const string LobbyVisibility = "lobbyVisibility";
        public const string LobbyFirstWave = "lobbyFirstWave";
        public const string LobbyEconomyCaps = "lobbyEconomyCaps";
        public const string LobbyEnemyFaction = "lobbyEnemyFaction";
        public const string LobbyLoadout = "lobbyLoadout";
        public const string LobbyThreatTier = "lobbyThreatTier";
        public const string ClientLoaded = "clientLoaded";
        public const string ClientLoadProgress = "clientLoadProgress";
        public const string Pause = "pause";
        public const string Resume = "resume";
        public const string DropPlayer = "dropPlayer";
        public const string PlaceStructure = "placeStructure";
        public const string Demolish = "demolish";
        public const string RoleSelect = "roleSelect";
        public const string Restart = "restart";
        public const string CallWaveEarly = "callWaveEarly";
        public const string TutorialAck = "tutorialAck";
        /// <summary>
        /// The five debug names sit in Client alongside the other client names; nothing in this
        /// class sets them apart.
        /// </summary>
        public const string DebugMode = "debugMode";
        public const string DebugSpawnMeteor = "debugSpawnMeteor";
        public const string DebugSpawnEnemy = "debugSpawnEnemy";
        public const string DebugSpawnCargoDrone = "debugSpawnCargoDrone";
        public const string DebugSpawnHarvester = "debugSpawnHarvester";
        public const string CommanderOrder = "commanderOrder";
        public const string StopUnit = "stopUnit";
        public const string FitModule = "fitModule";
        public const string SetModuleEnabled = "setModuleEnabled";
        public const string TowerOrder = "towerOrder";
        public const string LaunchMissile = "launchMissile";
        public const string ProduceUnit = "produceUnit";
        public const string CancelProduceUnit = "cancelProduceUnit";
        public const string SetRally = "setRally";
        public const string SetResearch = "setResearch";
        public const string UpgradeStructure = "upgradeStructure";
        public const string SetMachineMode = "setMachineMode";
        public const string SetTowerPriority = "setTowerPriority";
        public const string SetMachineRecipe = "setMachineRecipe";
        public const string SetMachineEnabled = "setMachineEnabled";
        public const string SetDepotReservation = "setDepotReservation";
        public const string SetDepotExport = "setDepotExport";
        public const string SetSplitterFilter = "setSplitterFilter";
        public const string Harvester = "harvester";
        public const string DockDrone = "dockDrone";
        public const string UnassignDrone = "unassignDrone";
        public const string SetDroneRouteStop = "setDroneRouteStop";
        public const string SetDroneRouteItem = "setDroneRouteItem";
        public const string SetDroneRouteLimit = "setDroneRouteLimit";
        public const string ClearDroneRoute = "clearDroneRoute";
        public const string RelocateDigHead = "relocateDigHead";
        /// <summary>
        /// Ping and Chat belong to Client, while the similar PingPlaced and ChatPosted belong to
        /// Server. Likewise ChatHistoryRequest is in Client and ChatHistory is in Server.
        /// </summary>
        public const string Ping = "ping";
        public const string Chat = "chat";
        public const string ChatHistoryRequest = "chatHistoryRequest";
        /// <summary>
        /// From here to BenchStatus the constants are the ones repeated in the Server array,
        /// starting with CommandResult.
        /// </summary>
        public const string CommandResult = "commandResult";
        public const string RemovedFromGame = "removedFromGame";
        public const string PingPlaced = "pingPlaced";
        public const string ChatPosted = "chatPosted";
        public const string ChatHistory = "chatHistory";
        public const string BeltItems = "beltItems";
        public const string SplitterTransits = "splitterTransits";
        public const string CommanderBuildBeams = "commanderBuildBeams";
        public const string ReclaimBeams = "reclaimBeams";
        public const string RepairLatheBeams = "repairLatheBeams";
        public const string RepairBeams = "repairBeams";
        public const string BeamFire = "beamFire";
        /// <summary>
        /// Several Server names share a stem with decoder structs in this namespace, for example
        /// interceptorLaunch with InterceptorLaunchMessage and howitzerShells with
        /// HowitzerShellsMessage.
        /// </summary>
        public const string InterceptorLaunch = "interceptorLaunch";
        public const string SpitterShells = "spitterShells";
        public const string HowitzerShells = "howitzerShells";
        public const string StingerMissiles = "stingerMissiles";
        public const string LancerMissiles = "lancerMissiles";
        public const string RunnerPulses = "runnerPulses";
        public const string RunnerPulseImpacts = "runnerPulseImpacts";
        public const string ColossusCharges = "colossusCharges";
        public const string SpiderExperimentalCharges = "spiderExperimentalCharges";
        public const string SpiderExperimentalBeams = "spiderExperimentalBeams";
        public const string MortarShots = "mortarShots";
        public const string PrismHits = "prismHits";
        public const string MortarImpacts = "mortarImpacts";
        /// <summary>
        /// This is the only value not in lower camel case. Deriving it from the constant's name
        /// would give a different string, so refer to StructureDestroyed directly.
        /// </summary>
        public const string StructureDestroyed = "structure_destroyed";
        public const string StructureDeathBlasts = "structureDeathBlasts";
        public const string StrategicLaunches = "strategicLaunches";
        public const string StrategicImpacts = "strategicImpacts";
        public const string ShieldHits = "shieldHits";
        public const string TurretShots = "turretShots";
        public const string MissileTowerShots = "missileTowerShots";
        public const string AutocannonShots = "autocannonShots";
        public const string RailgunShots = "railgunShots";
        public const string OverchargeShots = "overchargeShots";
        public const string UnitShots = "unitShots";
        public const string AircraftShots = "aircraftShots";
        public const string WaveAnnounce = "waveAnnounce";
        public const string MeteorAnnounce = "meteorAnnounce";
        public const string MeteorImpact = "meteorImpact";
        public const string ServerStats = "serverStats";
        public const string BenchStatus = "benchStatus";
        /// <summary>
        /// Holds fifty-six names in the same order as the constants StartGame to
        /// ChatHistoryRequest. readonly fixes the array reference but not its elements.
        /// </summary>
        public static readonly string[] Client = new string[] {
            "startGame",
            "lobbyRole",
            "lobbyReady",
            "lobbyColor",
            "lobbyUnitModel",
            "lobbyVisibility",
            "lobbyFirstWave",
            "lobbyEconomyCaps",
            "lobbyEnemyFaction",
            "lobbyLoadout",
            "lobbyThreatTier",
            "clientLoaded",
            "clientLoadProgress",
            "pause",
            "resume",
            "dropPlayer",
            "placeStructure",
            "demolish",
            "roleSelect",
            "restart",
            "callWaveEarly",
            "tutorialAck",
            "debugMode",
            "debugSpawnMeteor",
            "debugSpawnEnemy",
            "debugSpawnCargoDrone",
            "debugSpawnHarvester",
            "commanderOrder",
            "stopUnit",
            "fitModule",
            "setModuleEnabled",
            "towerOrder",
            "launchMissile",
            "produceUnit",
            "cancelProduceUnit",
            "setRally",
            "setResearch",
            "upgradeStructure",
            "setMachineMode",
            "setTowerPriority",
            "setMachineRecipe",
            "setMachineEnabled",
            "setDepotReservation",
            "setDepotExport",
            "setSplitterFilter",
            "harvester",
            "dockDrone",
            "unassignDrone",
            "setDroneRouteStop",
            "setDroneRouteItem",
            "setDroneRouteLimit",
            "clearDroneRoute",
            "relocateDigHead",
            "ping",
            "chat",
            "chatHistoryRequest"
        };
        /// <summary>
        /// Holds forty-two names matching CommandResult to BenchStatus in order, including
        /// "structure_destroyed" spelled exactly as in its constant.
        /// </summary>
        public static readonly string[] Server = new string[] {
            "commandResult",
            "removedFromGame",
            "pingPlaced",
            "chatPosted",
            "chatHistory",
            "beltItems",
            "splitterTransits",
            "commanderBuildBeams",
            "reclaimBeams",
            "repairLatheBeams",
            "repairBeams",
            "beamFire",
            "interceptorLaunch",
            "spitterShells",
            "howitzerShells",
            "stingerMissiles",
            "lancerMissiles",
            "runnerPulses",
            "runnerPulseImpacts",
            "colossusCharges",
            "spiderExperimentalCharges",
            "spiderExperimentalBeams",
            "mortarShots",
            "prismHits",
            "mortarImpacts",
            "structure_destroyed",
            "structureDeathBlasts",
            "strategicLaunches",
            "strategicImpacts",
            "shieldHits",
            "turretShots",
            "missileTowerShots",
            "autocannonShots",
            "railgunShots",
            "overchargeShots",
            "unitShots",
            "aircraftShots",
            "waveAnnounce",
            "meteorAnnounce",
            "meteorImpact",
            "serverStats",
            "benchStatus"
        };
    }
}
