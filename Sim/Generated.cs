#pragma warning disable CS1591
#region GENERATED CODE -- DO NOT EDIT

namespace Perimeter.Sim {
    public static class SimConstants {
        public const int TERRAIN_PLAIN = 0;
        public const int TERRAIN_RIDGE = 1;
        public const int TERRAIN_CLIFF = 2;
        public const int SPLITTER_SIDE_OFF = -1;
        public const int ENTITY_STATE_NORMAL = 0;
        public const int ENTITY_STATE_OUT_OF_AMMO = 1;
        public const int ENTITY_STATE_UNDER_CONSTRUCTION = 2;
        public const int ENTITY_STATE_PLANNED = 3;
        public const int ENTITY_STATE_UPGRADING = 4;
        public const int ENTITY_MOTION_STRIDE = 6;
        public const int WAVE_RNG_SEED_DEFAULT = 1370193409;
        public const int BENCH_MAP_SEED = 1;
        public const int ROTATION_STEPS = 4;
        public const int RETROFIT_MAX_LEVEL = 3;
        public const string TUTORIAL_PARTNER_ID = "tutorial-partner";
        public const int NO_WAYPOINT = -1;
        public const string RESEARCH_TIER_2 = "tier-2";
        public const string RESEARCH_TIER_3 = "tier-3";
        public const int COMMANDER_BASE_BUILD_TIER = 1;
        public const int ENEMY_TYPE_BASE = 200;
        public const int CORPSE_TYPE_BASE = 300;
        public const int UNIT_TYPE_BASE = 150;
        public const int FOUNDRY_TYPE_BASE = 220;
        public static class AircraftPhase {
            public const int Approach = 0;
            public const int Attack = 1;
            public const int Egress = 2;
            public const int Return = 3;
            public const int Charge = 4;
            public const int Beam = 5;
            public const int Cooldown = 6;
            public const int Escort = 7;
        }
        public static class ConstructionStall {
            public const int None = 0;
            public const int NoBuilder = 1;
            public const int NoPower = 2;
            public const int NoDepot = 3;
            public const int DepotEmpty = 4;
            public const int MassShort = 5;
            public const int EnergyThrottled = 6;
        }
        public static class DroneLimitMode {
            public const int Target = 0;
            public const int Source = 1;
        }
        public static class DronePhase {
            public const int Parked = 0;
            public const int ToSource = 1;
            public const int Loading = 2;
            public const int ToTarget = 3;
            public const int Unloading = 4;
            public const int ToPad = 5;
        }
        public static class DroneStatus {
            public const int Incomplete = 0;
            public const int Active = 1;
            public const int TargetFull = 2;
            public const int SourceEmpty = 3;
            public const int DepotLost = 4;
            public const int NoPower = 5;
            public const int AtLimit = 6;
        }
    }

    #region enums
    public enum CommanderOrderKind {
        Move = 1,
        Attack = 2,
        Repair = 3,
        Build = 4,
        Reclaim = 5,
        AttackMove = 6,
        HoldPosition = 7,
        Overcharge = 8,
    }

    public enum CorpseType {
        Runner = 300,
        Brute = 301,
        Spitter = 302,
        Burster = 303,
        ColossusPyre = 304,
        SpiderExperimental = 305,
        Stinger = 306,
        Lancer = 307,
        ColossusHail = 308,
        ColossusReaper = 309,
        Ironclad = 320,
        Howitzer = 321,
        Salvo = 322,
        Citadel = 323,
        Outrider = 324,
        Detonator = 325,
        Harrier = 326,
        CitadelPyre = 327,
        CitadelHail = 328,
        CitadelReaper = 329,
        Dreadnought = 330,
        Rivet = 331,
        Bulwark = 332,
        Razor = 333,
        Anvil = 334,
        Crucible = 335,
    }

    public enum DepotClaimTier {
        Build = 0,
        Combat = 1,
    }

    public enum EnemyType {
        Runner = 200,
        Brute = 201,
        Spitter = 202,
        Burster = 203,
        ColossusPyre = 204,
        SpiderExperimental = 205,
        Stinger = 206,
        Lancer = 207,
        ColossusHail = 208,
        ColossusReaper = 209,
        Ironclad = 220,
        Howitzer = 221,
        Salvo = 222,
        Citadel = 223,
        Outrider = 224,
        Detonator = 225,
        Harrier = 226,
        CitadelPyre = 227,
        CitadelHail = 228,
        CitadelReaper = 229,
        Dreadnought = 230,
        Rivet = 231,
        Bulwark = 232,
        Razor = 233,
        Anvil = 234,
        Crucible = 235,
    }

    public enum Faction {
        Weave = 0,
        Foundry = 1,
    }

    public enum ItemType {
        IronOre = 1,
        IronBar = 2,
        Ammo = 3,
        CrystaliteCharge = 4,
        CrystaliteOre = 5,
        Shell = 6,
        TitaniteOre = 7,
        AlloyBar = 8,
        ControlModule = 9,
        FluxCell = 10,
        ShieldCore = 11,
        IronPlate = 12,
        TitaniumBar = 13,
        TitaniumPlate = 14,
        AlloyPlate = 15,
        TitaniumLattice = 16,
        CrystaliteBar = 17,
        Ferrolite = 18,
        ResearchCoreI = 19,
        ResearchCoreII = 20,
        ResearchCoreIII = 21,
    }

    public enum PowerLinkClass {
        Ordinary = 0,
        LongReach = 1,
    }

    public enum RejectReason {
        OutOfBounds = 1,
        Occupied = 2,
        UnknownStructure = 3,
        NotEnoughIronBars = 4,
        NeedsOreNode = 5,
        NotDemolishable = 6,
        NoSuchEntity = 7,
        GameOver = 8,
        NotBuildable = 9,
        NoWavePending = 10,
        InvalidRole = 11,
        RoleLocked = 12,
        WrongRole = 13,
        NeedsCrystalNode = 14,
        InvalidDebugMode = 15,
        NoCommanderUnit = 16,
        InvalidCommanderOrder = 17,
        InvalidCommanderTarget = 18,
        WrongBuildUnit = 19,
        InvalidUnitProduction = 20,
        TechLocked = 21,
        InvalidResearch = 22,
        NotEnoughResearchPoints = 23,
        InvalidUpgrade = 24,
        InvalidMachineMode = 25,
        InvalidRelocation = 26,
        DebugModeRequired = 27,
        MeteorUnavailable = 28,
        NoHubInRange = 29,
        NoLobbySeat = 30,
        InvalidReadyState = 31,
        InvalidDepotReservation = 32,
        InvalidMachineRecipe = 33,
        MachineOutputNotEmpty = 34,
        InvalidMachineToggle = 35,
        FactoryQueueFull = 36,
        InvalidFactoryQueueIndex = 37,
        InvalidDepotExport = 38,
        InvalidLaunch = 39,
        InvalidRallyPoint = 40,
        SandboxSoloOnly = 41,
        InvalidSplitterFilter = 42,
        DepotNotEmpty = 43,
        InvalidTowerPriority = 44,
        NeedsMeteorField = 45,
        NeedsCoalSpot = 46,
        InvalidModuleFit = 47,
        InvalidModuleToggle = 50,
        ResearchLocked = 51,
        InvalidDroneAssignment = 52,
        InvalidDroneRoute = 53,
        EconomyCapReached = 54,
        EngineerRatingReached = 55,
        InvalidHarvesterAssignment = 56,
        InvalidHarvesterRoute = 57,
        GamePaused = 58,
        OnWater = 59,
        NeedsSubstrateSpot = 60,
        OverchargeNotFitted = 61,
        OverchargeCoolingDown = 62,
        NotEnoughEnergy = 63,
        TutorialLocked = 64,
        NotInLoadout = 65,
    }

    public enum Role {
        Unassigned = 0,
        Builder = 1,
        Commander = 2,
    }

    public enum StructureType {
        Placeable = 1,
        Mine = 2,
        Smelter = 3,
        MunitionsPlant = 4,
        Belt = 5,
        Depot = 6,
        GunTurret = 7,
        HQ = 8,
        Splitter = 9,
        SolarGeneratorT1 = 10,
        Pylon = 11,
        Wall = 12,
        ReinforcedWall = 14,
        MassFabricator = 15,
        LightTurret = 16,
        CrystalExtractor = 17,
        Refinery = 18,
        BeamTurret = 20,
        Mortar = 21,
        Radar = 22,
        HeavyLaserTurret = 34,
        SolarGeneratorT2 = 23,
        FactoryT1 = 24,
        FactoryT2 = 25,
        ResearchLab = 26,
        ExcavationHub = 27,
        DigHead = 28,
        AlloyFoundry = 29,
        Assembler = 30,
        FieldTap = 31,
        Conduit = 32,
        IsotopeCondenser = 33,
        MediumDepot = 37,
        Press = 38,
        LatticePress = 39,
        MassFabricatorT2 = 40,
        EnergyStorageT1 = 41,
        EnergyStorageT2 = 42,
        MassStorageT1 = 43,
        MassStorageT2 = 44,
        MissileTower = 45,
        AutocannonBattery = 46,
        ShieldGeneratorT2 = 47,
        ShieldGeneratorT3 = 48,
        FactoryT3 = 49,
        SuperMortar = 50,
        Railgun = 51,
        StrategicMissileLauncher = 52,
        NuclearMissileLauncher = 53,
        AntiMissileBattery = 54,
        BeltDive = 55,
        BeltRise = 56,
        BeltT2 = 57,
        Watchtower = 58,
        LongRangePylon = 59,
        Barrier = 60,
        SplitterT2 = 61,
        GeothermalPlantT1 = 62,
        GeothermalPlantT2 = 63,
        SupplyDronePad = 64,
        FusionReactorT2 = 65,
        FusionReactorT3 = 66,
        BastionSite = 67,
        SubstrateCollector = 68,
        SubstrateCollectorT2 = 69,
        SubstrateCollectorT3 = 70,
        SubstrateSubstation = 71,
        HarvesterGarage = 72,
        TitaniumRefinery = 73,
        PlasmaT1 = 74,
        PlasmaT2 = 75,
        PlasmaT3 = 76,
    }

    public enum TowerPriority {
        Closest = 0,
        Furthest = 1,
        First = 2,
        Strongest = 3,
        Weakest = 4,
    }

    public enum UnitType {
        Commander = 150,
        EngineerT1 = 151,
        EngineerT2 = 152,
        Picket = 153,
        EngineerT3 = 154,
        Dragoon = 155,
        Ranger = 156,
        Warden = 157,
        CargoDrone = 158,
        Skyguard = 159,
        Lancer = 160,
        Aegis = 161,
        Bastion = 162,
        Harvester = 163,
    }
    #endregion
}
#endregion
#pragma warning restore CS1591
