#pragma warning disable 1591
namespace Perimeter.Sim
{
    /// <summary>
    /// Every member is a compile-time constant. C# copies a const value into each assembly that
    /// reads it when that assembly is compiled, so code built against an older copy of this class
    /// keeps the old numbers until it is rebuilt. Derived members are evaluated at compile time
    /// too. An int expression that overflows is a compile error here, not a wrap.
    /// </summary>
    public static class Balance
    {
        /// <summary>
        /// Several intervals below are counted in ticks and so depend on this rate. At 15 Hz, 15
        /// ticks is one second, 5 ticks is a third of a second and 30 ticks is two seconds.
        /// </summary>
        public const int TICK_RATE_HZ = 15;
        /// <summary>
        /// This is 1000 / TICK_RATE_HZ written out as a literal: 1000 / 15 = 66.666… ms per tick.
        /// It does not follow TICK_RATE_HZ, so a change to the tick rate needs this value
        /// recomputed by hand.
        /// </summary>
        public const double TICK_MS = 66.66666666666667;
        /// <summary>
        /// This is 10, the same figure as FACTORY_T1_BUILD_POWER and COMMANDER_BUILD_POWER. The T2
        /// and T3 factory build powers, 20 and 40, are 2 and 4 times it, the same factors as
        /// FACTORY_TIER_TIME_SCALE_T2 and _T3. None of those members refers to this one, so
        /// changing it moves nothing else.
        /// </summary>
        public const int BUILD_POWER_REFERENCE = 10;
        /// <summary>
        /// 512 × 512 is 262 144 cells. HQ_CELL_X, HQ_CELL_Y and DEBUG_CONSTRUCTION_PAY_RADIUS are
        /// written against this size as literals, so a different grid size means revisiting each of
        /// them by hand.
        /// </summary>
        public const int GRID_SIZE = 512;
        /// <summary>
        /// Footprints given as a _W and _H pair can be rectangular: this one is 3 cells by 1, three
        /// cells in all. Members with a single FOOTPRINT value carry one number only, so any
        /// building whose two sides differ has to be written as a pair.
        /// </summary>
        public const int MINE_FOOTPRINT_W = 3;
        public const int MINE_FOOTPRINT_H = 1;
        public const int SMELTER_FOOTPRINT = 2;
        public const int MUNITIONS_PLANT_FOOTPRINT = 2;
        /// <summary>
        /// Both sides are 2, so this pair describes the same square that a single value of 2 would.
        /// </summary>
        public const int EXTRACTOR_FOOTPRINT_W = 2;
        public const int EXTRACTOR_FOOTPRINT_H = 2;
        public const int REFINERY_FOOTPRINT = 2;
        public const int PRESS_FOOTPRINT = 2;
        public const int LATTICE_PRESS_FOOTPRINT = 3;
        public const int RESEARCH_LAB_FOOTPRINT = 2;
        public const int ASSEMBLER_FOOTPRINT = 2;
        /// <summary>
        /// 2 by 3 is six cells, the same shape as the isotope condenser below.
        /// </summary>
        public const int ALLOY_FOUNDRY_FOOTPRINT_W = 2;
        public const int ALLOY_FOUNDRY_FOOTPRINT_H = 3;
        public const int ISOTOPE_CONDENSER_FOOTPRINT_W = 2;
        public const int ISOTOPE_CONDENSER_FOOTPRINT_H = 3;
        /// <summary>
        /// A square 3 cells wide is nine cells, against one cell for a dig head.
        /// </summary>
        public const int EXCAVATION_HUB_FOOTPRINT = 3;
        public const int DIG_HEAD_FOOTPRINT = 1;
        /// <summary>
        /// A column one cell wide and three tall, the mine's 3 × 1 shape turned on its side.
        /// </summary>
        public const int FIELD_TAP_FOOTPRINT_W = 1;
        public const int FIELD_TAP_FOOTPRINT_H = 3;
        public const int CONDUIT_FOOTPRINT = 1;
        public const int SHIELD_GENERATOR_T2_FOOTPRINT = 2;
        /// <summary>
        /// The T3 generator covers 4 × 3 = 12 cells, three times the T2's 2 × 2 = 4.
        /// </summary>
        public const int SHIELD_GENERATOR_T3_FOOTPRINT_W = 4;
        public const int SHIELD_GENERATOR_T3_FOOTPRINT_H = 3;
        public const int DEPOT_FOOTPRINT_W = 1;
        public const int DEPOT_FOOTPRINT_H = 2;
        public const int MEDIUM_DEPOT_FOOTPRINT = 2;
        /// <summary>
        /// 3 × 4 is twelve cells, the same size as the T2 factory footprint.
        /// </summary>
        public const int HQ_FOOTPRINT_W = 3;
        public const int HQ_FOOTPRINT_H = 4;
        /// <summary>
        /// 1 × 2, the same shape as the depot; the medium generator below is a 2 × 2 square.
        /// </summary>
        public const int GENERATOR_FOOTPRINT_W = 1;
        public const int GENERATOR_FOOTPRINT_H = 2;
        public const int MEDIUM_GENERATOR_FOOTPRINT = 2;
        public const int PYLON_FOOTPRINT = 1;
        /// <summary>
        /// This is GRID_SIZE / 2 written as a literal, the centre of the 512-cell grid. It does not
        /// move if GRID_SIZE changes.
        /// </summary>
        public const int HQ_CELL_X = 256;
        /// <summary>
        /// Like HQ_CELL_X this is a literal 256, so the HQ sits at the grid centre only while
        /// GRID_SIZE is 512.
        /// </summary>
        public const int HQ_CELL_Y = 256;
        /// <summary>
        /// Eight nodes on a ring of radius 14 share a circumference of 2π × 14 ≈ 88 cells, about 11
        /// cells per node if they are spread evenly.
        /// </summary>
        public const int ORE_NODE_COUNT = 8;
        public const int ORE_NODE_RING_RADIUS = 14;
        /// <summary>
        /// At MINE_IRON_ORE_PER_S = 1, one mine takes 3000 s, 50 minutes, to empty a node of this
        /// size. Multiplied by RICH_NODE_MULTIPLIER the capacity becomes 6000.
        /// EFFICIENT_EXTRACTION_RATE_MULTIPLIER at 1.5 would cut the 3000 s to 2000 s.
        /// </summary>
        public const int ORE_NODE_CAPACITY = 3000;
        /// <summary>
        /// At EXTRACTOR_CRYSTALITE_ORE_PER_S = 0.5, one extractor empties a 200-unit crystal node
        /// in 400 s.
        /// </summary>
        public const int CRYSTAL_NODE_CAPACITY = 200;
        public const int CRYSTAL_EXTRACTOR_LASER_RANGE_TILES = 4;
        /// <summary>
        /// An int, so only whole multiples can be set here.
        /// </summary>
        public const int RICH_NODE_MULTIPLIER = 2;
        /// <summary>
        /// Against a 1 ore per second mine, this leaves 0.25 ore per second once a node is
        /// depleted, or 0.75 with the upgraded value.
        /// </summary>
        public const double DEPLETED_NODE_TRICKLE_MULTIPLIER = 0.25;
        public const double DEPLETED_NODE_TRICKLE_UPGRADED = 0.75;
        /// <summary>
        /// 1.5 × 1 ore per second is 1.5 ore per second. That is 0.5 more than one smelter's iron
        /// intake of 1 ore per second, so one mine then supplies one and a half smelters.
        /// </summary>
        public const double EFFICIENT_EXTRACTION_RATE_MULTIPLIER = 1.5;
        public const int MINE_IRON_ORE_PER_S = 1;
        public const int SMELTER_INPUT_IRON_ORE = 2;
        /// <summary>
        /// Two ore in, one bar out. At one craft per SMELTER_CRAFT_TIME_S of 2 s, a smelter makes
        /// 0.5 bars per second.
        /// </summary>
        public const int SMELTER_OUTPUT_IRON_BARS = 1;
        /// <summary>
        /// With MINE_IRON_ORE_PER_S = 1, one mine's output exactly matches one smelter's intake on
        /// iron: 2 ore every 2 s is 1 ore per second. The titanium and crystalite recipes below use
        /// the same 2-for-1 in 2 s ratio.
        /// </summary>
        public const int SMELTER_CRAFT_TIME_S = 2;
        public const int SMELTER_INPUT_TITANITE_ORE = 2;
        public const int SMELTER_OUTPUT_TITANIUM_BARS = 1;
        public const int SMELTER_TITANIUM_CRAFT_TIME_S = 2;
        public const int SMELTER_INPUT_CRYSTALITE_ORE = 2;
        public const int SMELTER_OUTPUT_CRYSTALITE_BARS = 1;
        public const int SMELTER_CRYSTAL_CRAFT_TIME_S = 2;
        /// <summary>
        /// An int of 2. Applied to the 2-ore, 1-bar recipe, it would make a batch of 4 ore in and 2
        /// bars out.
        /// </summary>
        public const int SMELTER_BATCH_MODE_MULTIPLIER = 2;
        public const int MUNITIONS_PLANT_INPUT_IRON_BARS = 1;
        public const int MUNITIONS_PLANT_OUTPUT_AMMO = 4;
        /// <summary>
        /// One plant turns 1 bar into 4 ammo every 2 s, which is 2 ammo per second. At 80 / 300
        /// ammo per second per gun turret, that keeps 7.5 turrets firing without pause.
        /// </summary>
        public const int MUNITIONS_PLANT_CRAFT_TIME_S = 2;
        /// <summary>
        /// A double, since half an ore per second cannot be written as an int rate.
        /// </summary>
        public const double EXTRACTOR_CRYSTALITE_ORE_PER_S = 0.5;
        public const int REFINERY_INPUT_CRYSTALITE_ORE = 1;
        public const int REFINERY_OUTPUT_CHARGE = 1;
        /// <summary>
        /// The refinery takes 1 crystalite ore per 2 s, which is 0.5 per second. That equals
        /// EXTRACTOR_CRYSTALITE_ORE_PER_S, so one extractor feeds one refinery with nothing left
        /// over.
        /// </summary>
        public const int REFINERY_CRAFT_TIME_S = 2;
        public const int PRESS_SHELL_INPUT_IRON_BARS = 2;
        public const int PRESS_SHELL_INPUT_CRYSTALITE_BARS = 1;
        public const int PRESS_SHELL_OUTPUT = 1;
        /// <summary>
        /// One shell uses 2 iron bars and 1 crystalite bar every 4 s, which is 0.5 iron bars and
        /// 0.25 crystalite bars per second. The 0.5 iron bars per second is exactly one smelter's
        /// iron output.
        /// </summary>
        public const int PRESS_SHELL_CRAFT_TIME_S = 4;
        public const int PRESS_CORE_I_INPUT_IRON_PLATES = 2;
        public const int PRESS_CORE_I_INPUT_CHARGE = 1;
        public const int PRESS_CORE_I_OUTPUT = 1;
        /// <summary>
        /// Two iron plates and one charge every 4 s is 0.5 plates and 0.25 charge per second. One
        /// iron press makes 0.5 plates per second, and one refinery makes 0.5 charge per second,
        /// enough charge for two of these recipes running at once.
        /// </summary>
        public const int PRESS_CORE_I_CRAFT_TIME_S = 4;
        public const int ALLOY_FOUNDRY_INPUT_TITANITE_ORE = 1;
        public const int ALLOY_FOUNDRY_INPUT_IRON_ORE = 1;
        public const int ALLOY_FOUNDRY_OUTPUT_ALLOY_BARS = 1;
        /// <summary>
        /// Unlike the smelter, this recipe takes raw ore, one titanite and one iron. It returns one
        /// alloy bar every 3 s, a third of an ore of each kind per second.
        /// </summary>
        public const int ALLOY_FOUNDRY_CRAFT_TIME_S = 3;
        public const int ASSEMBLER_INPUT_ALLOY_PLATES = 1;
        public const int ASSEMBLER_INPUT_CHARGE = 1;
        public const int ASSEMBLER_OUTPUT_CONTROL_MODULES = 1;
        /// <summary>
        /// One alloy plate and one charge per 4 s is 0.25 of each per second.
        /// </summary>
        public const int ASSEMBLER_CRAFT_TIME_S = 4;
        public const int ASSEMBLER_SHIELD_CORE_INPUT_ALLOY_PLATES = 2;
        public const int ASSEMBLER_SHIELD_CORE_INPUT_TITANIUM_LATTICE = 1;
        public const int ASSEMBLER_SHIELD_CORE_OUTPUT = 1;
        /// <summary>
        /// Two alloy plates and one titanium lattice every 6 s is about 0.33 plates and 0.17
        /// lattices per second.
        /// </summary>
        public const int ASSEMBLER_SHIELD_CORE_CRAFT_TIME_S = 6;
        public const int ASSEMBLER_CORE_II_INPUT_CORE_I = 1;
        public const int ASSEMBLER_CORE_II_INPUT_TITANIUM_PLATES = 1;
        public const int ASSEMBLER_CORE_II_OUTPUT = 1;
        public const int ASSEMBLER_CORE_II_CRAFT_TIME_S = 6;
        public const int ASSEMBLER_CORE_III_INPUT_CORE_II = 1;
        public const int ASSEMBLER_CORE_III_INPUT_TITANIUM_LATTICE = 1;
        public const int ASSEMBLER_CORE_III_OUTPUT = 1;
        public const int ASSEMBLER_CORE_III_CRAFT_TIME_S = 8;
        public const int PRESS_INPUT_IRON_BARS = 1;
        public const int PRESS_OUTPUT_IRON_PLATES = 1;
        public const int PRESS_IRON_CRAFT_TIME_S = 2;
        public const int PRESS_INPUT_ALLOY_BARS = 1;
        public const int PRESS_OUTPUT_ALLOY_PLATES = 1;
        public const int PRESS_ALLOY_CRAFT_TIME_S = 2;
        public const int PRESS_INPUT_TITANIUM_BARS = 1;
        public const int PRESS_OUTPUT_TITANIUM_PLATES = 1;
        /// <summary>
        /// The iron, alloy and titanium press recipes share one shape: 1 bar in, 1 plate out every
        /// 2 s, 0.5 plates per second. They are separate literals, so each can be retuned on its
        /// own.
        /// </summary>
        public const int PRESS_TITANIUM_CRAFT_TIME_S = 2;
        public const int FOUNDRY_FERROLITE_INPUT_IRON_BARS = 1;
        public const int FOUNDRY_FERROLITE_INPUT_CRYSTALITE_BARS = 1;
        public const int FOUNDRY_FERROLITE_OUTPUT = 1;
        /// <summary>
        /// One iron bar and one crystalite bar become one ferrolite every 4 s, 0.25 of each bar per
        /// second. FACTORY_T2_COST_FERROLITE = 10 is therefore 40 s of output from one foundry.
        /// </summary>
        public const int FOUNDRY_FERROLITE_CRAFT_TIME_S = 4;
        public const int LATTICE_PRESS_INPUT_TITANIUM_PLATES = 1;
        public const int LATTICE_PRESS_INPUT_FLUX_CELLS = 1;
        public const int LATTICE_PRESS_OUTPUT_TITANIUM_LATTICE = 1;
        /// <summary>
        /// One titanium plate and one flux cell make one lattice every 6 s. A nuclear round's 8
        /// lattices are 48 s of output from one lattice press.
        /// </summary>
        public const int LATTICE_PRESS_CRAFT_TIME_S = 6;
        public const int MACHINE_INPUT_BUFFER_CAP = 10;
        /// <summary>
        /// Input and output caps are both 10. For the 2-ore smelter recipe, a full input buffer
        /// holds 5 crafts, 10 s of work at 2 s each.
        /// </summary>
        public const int MACHINE_OUTPUT_BUFFER_CAP = 10;
        public const int MACHINE_UPGRADE_L2_IRON_BAR_COST = 15;
        public const int MACHINE_UPGRADE_L2_CHARGE_COST = 5;
        public const int MACHINE_UPGRADE_L3_ALLOY_COST = 10;
        public const int MACHINE_UPGRADE_L3_CONTROL_MODULE_COST = 5;
        /// <summary>
        /// The level 2 upgrade asks for iron bars and charge, level 3 for alloy and control
        /// modules. Both take the same 10 s.
        /// </summary>
        public const int MACHINE_UPGRADE_DURATION_S = 10;
        /// <summary>
        /// An int exponent, so it can only express whole powers. With 2, a factor of 1.5 raised to
        /// it is 2.25 and a factor of 2 is 4.
        /// </summary>
        public const int MACHINE_OVERCLOCK_POWER_EXPONENT = 2;
        /// <summary>
        /// An int. Times the double BELT_MK2_SPEED_MULTIPLIER, 1 × 1.25 gives 1.25 tiles per second
        /// for Mk2.
        /// </summary>
        public const int BELT_SPEED_TILES_PER_S = 1;
        /// <summary>
        /// At BELT_SPEED_TILES_PER_S = 1, this spacing passes 1 / 0.32 = 3.125 items per second per
        /// lane. The Mk2 multiplier raises that to about 3.9.
        /// </summary>
        public const double BELT_ITEM_SPACING_TILES = 0.32;
        public const double BELT_MK2_SPEED_MULTIPLIER = 1.25;
        public const int BELT_T1_STACK_SIZE = 1;
        /// <summary>
        /// If every spaced position on a lane holds a full stack, 5 items at 3.125 positions per
        /// second move 15.625 items per second. At the T1 size of 1 the same lane moves 3.125.
        /// </summary>
        public const int BELT_T2_STACK_SIZE = 5;
        /// <summary>
        /// This is the same value as BELT_T2_STACK_SIZE.
        /// </summary>
        public const int BELT_MAX_STACK_SIZE = 5;
        /// <summary>
        /// With DEPOT_SLOT_SIZE at 20, this is 10 slots' worth. HQ_DEPOT_CAPACITY /
        /// HQ_DEPOT_SLOT_SIZE is also 10.
        /// </summary>
        public const int DEPOT_CAPACITY = 200;
        /// <summary>
        /// Twice DEPOT_CAPACITY, matching MEDIUM_DEPOT_REACH_MULTIPLIER = 2. At DEPOT_SLOT_SIZE =
        /// 20 it is 20 slots.
        /// </summary>
        public const int MEDIUM_DEPOT_CAPACITY = 400;
        public const int MEDIUM_DEPOT_REACH_MULTIPLIER = 2;
        public const int MEDIUM_DEPOT_COST_IRON_BARS = 40;
        public const int MEDIUM_DEPOT_COST_CHARGE = 10;
        public const int MEDIUM_DEPOT_HP = 600;
        public const int DEPOT_SLOT_SIZE = 20;
        /// <summary>
        /// 200 / 30 is 6 with 20 left over, and 400 / 30 is 13 with 10 left over. At this size the
        /// depot capacities do not divide into whole slots, and integer division would drop the
        /// remainder.
        /// </summary>
        public const int EXPANDED_DEPOTS_SLOT_SIZE = 30;
        public const int DEPOT_SUPPLY_RADIUS = 15;
        public const int DRONE_PAD_COST_IRON_BARS = 30;
        public const int DRONE_PAD_COST_CHARGE = 10;
        public const int DRONE_PAD_HP = 300;
        public const int DRONE_PAD_FOOTPRINT = 2;
        public const int DRONE_PAD_SLOTS = 4;
        public const int DRONE_PAD_RANGE_TILES = 20;
        public const int CARGO_DRONE_CAPACITY = 5;
        public const int CARGO_DRONE_CAPACITY_UPGRADED = 10;
        /// <summary>
        /// Over the full 20-tile pad range at 6 tiles per second, one leg takes about 3.33 s. A
        /// round trip with the 1 s load and 1 s unload takes about 8.67 s. One drone carrying 5
        /// items thus moves about 0.58 items per second, or about 1.15 with the upgraded capacity
        /// of 10.
        /// </summary>
        public const int CARGO_DRONE_SPEED_TILES_PER_S = 6;
        public const int CARGO_DRONE_LOAD_S = 1;
        public const int CARGO_DRONE_UNLOAD_S = 1;
        /// <summary>
        /// 9999 is far inside the int range, so arithmetic on it does not come near overflow.
        /// </summary>
        public const int DRONE_ROUTE_LIMIT_MAX = 9999;
        public const int SPLITTER_BUFFER_CAP = 2;
        public const int SPLITTER_T2_EMIT_ITEMS_PER_TICK = 5;
        /// <summary>
        /// At 5 items per tick and 15 ticks per second, a T2 splitter can emit 75 items per second.
        /// Its buffer of 10 holds two ticks of that output, against 2 items for the T1 splitter.
        /// </summary>
        public const int SPLITTER_T2_BUFFER_CAP = 10;
        public const int WALL_HP = 500;
        public const int WALL_COST_IRON_BARS = 4;
        public const int REINFORCED_WALL_HP = 1500;
        /// <summary>
        /// Plain walls give 500 / 4 = 125 HP per iron bar and reinforced walls 1500 / 10 = 150, so
        /// the reinforced wall gives more HP per bar.
        /// </summary>
        public const int REINFORCED_WALL_COST_IRON_BARS = 10;
        public const int BARRIER_HP = 200;
        /// <summary>
        /// 200 HP for 15 mass is about 13.3 HP per mass.
        /// </summary>
        public const int BARRIER_MASS_COST = 15;
        public const int UNIT_LIGHT_LASER_DAMAGE = 6;
        public const double UNIT_LIGHT_LASER_RATE_PER_S = 1.5;
        public const int UNIT_LIGHT_LASER_RANGE_TILES = 12;
        /// <summary>
        /// 6 damage at 1.5 shots per second is 9 damage per second.
        /// </summary>
        public const int UNIT_LIGHT_LASER_MASS_ANCHOR = 75;
        public const int UNIT_GUN_DAMAGE = 2;
        public const int UNIT_GUN_RATE_PER_S = 10;
        /// <summary>
        /// 2 damage at 10 rounds per second is 20 damage per second. The ironclad gun and the
        /// dragoon bullets use the same numbers, each as its own literal.
        /// </summary>
        public const int UNIT_GUN_RANGE_TILES = 12;
        /// <summary>
        /// 55, the same as WARDEN_DPS, but not linked to it.
        /// </summary>
        public const int UNIT_HEAVY_LASER_DPS = 55;
        public const int UNIT_HEAVY_LASER_RANGE_TILES = 16;
        public const int UNIT_AA_MISSILE_DAMAGE = 40;
        /// <summary>
        /// 40 damage at 0.4 shots per second is 16 damage per second, one missile every 2.5 s.
        /// </summary>
        public const double UNIT_AA_MISSILE_RATE_PER_S = 0.4;
        public const int UNIT_DRAGOON_TOWER_HP = 220;
        public const int GUN_TURRET_RANGE = 18;
        public const int GUN_TURRET_DAMAGE = 8;
        /// <summary>
        /// 8 damage at 10 shots per second is 80 damage per second out to 18 tiles.
        /// </summary>
        public const int GUN_TURRET_RATE_PER_S = 10;
        /// <summary>
        /// This is GUN_TURRET_AMMO_PER_SHOT × GUN_TURRET_RATE_PER_S: (8 / 300) × 10 = 80 / 300 ≈
        /// 0.267 ammo per second. The two values are kept in that ratio by hand.
        /// </summary>
        public const double GUN_TURRET_AMMO_PER_S = 80.0 / 300.0;
        /// <summary>
        /// Thirty shots use 8 × 30 / 300 = 0.8 ammo, so one ammo item lasts 37.5 shots, or 3.75 s
        /// of continuous fire at 10 shots per second.
        /// </summary>
        public const double GUN_TURRET_AMMO_PER_SHOT = 8.0 / 300.0;
        public const int GUN_TURRET_AMMO_MAGAZINE = 1;
        public const int LIGHT_TURRET_RANGE = 15;
        public const int LIGHT_TURRET_DAMAGE = 12;
        /// <summary>
        /// An int rate of 2 shots per second: 12 × 2 = 24 damage per second. Each shot's 12 damage
        /// for 0.4 mass is 30 damage per mass.
        /// </summary>
        public const int LIGHT_TURRET_FIRE_RATE = 2;
        public const double LIGHT_TURRET_MASS_PER_SHOT = 0.4;
        /// <summary>
        /// This is LIGHT_TURRET_MASS_PER_SHOT × LIGHT_TURRET_FIRE_RATE = 0.4 × 2, kept as a
        /// literal.
        /// </summary>
        public const double LIGHT_TURRET_MASS_PER_S = 0.8;
        /// <summary>
        /// At LIGHT_TURRET_MASS_PER_S = 0.8, the 150-mass build cost equals 187.5 s of continuous
        /// fire.
        /// </summary>
        public const int LIGHT_TURRET_MASS_COST = 150;
        public const int LIGHT_TURRET_HP = 350;
        public const int MISSILE_TOWER_RANGE = 24;
        public const int MISSILE_TOWER_DAMAGE = 50;
        public const int MISSILE_TOWER_AIR_ONLY = 1;
        /// <summary>
        /// 50 damage every 2 s is 25 damage per second. At 2.6 mass per shot that is about 19.2
        /// damage per mass, below the light turret's 30.
        /// </summary>
        public const double MISSILE_TOWER_FIRE_RATE = 0.5;
        public const double MISSILE_TOWER_MASS_PER_SHOT = 2.6;
        /// <summary>
        /// This is MISSILE_TOWER_MASS_PER_SHOT × MISSILE_TOWER_FIRE_RATE = 2.6 × 0.5, kept as a
        /// literal.
        /// </summary>
        public const double MISSILE_TOWER_MASS_PER_S = 1.3;
        public const int MISSILE_TOWER_BLAST_RADIUS_TILES = 0;
        public const int MISSILE_TOWER_SCATTER_RADIUS_TILES = 0;
        public const double MISSILE_TOWER_FLIGHT_BASE_S = 0.3;
        /// <summary>
        /// Read as a base plus a per-tile time, a missile at the full 24-tile range flies 0.3 + 24
        /// × 0.05 = 1.5 s. The other FLIGHT_BASE and FLIGHT_PER_TILE pairs in this class have the
        /// same two-part form.
        /// </summary>
        public const double MISSILE_TOWER_FLIGHT_PER_TILE_S = 0.05;
        /// <summary>
        /// An int of 2 radians per second, so a half turn of π radians takes about 1.57 s.
        /// </summary>
        public const int MISSILE_TOWER_TRAVERSE_RAD_PER_S = 2;
        /// <summary>
        /// 0.05 radians is about 2.9°. The autocannon's 0.12 is about 6.9°, a wider cone.
        /// </summary>
        public const double MISSILE_TOWER_FIRE_ARC_RAD = 0.05;
        public const int MISSILE_TOWER_MASS_COST = 100;
        public const int MISSILE_TOWER_HP = 280;
        public const int AUTOCANNON_RANGE = 16;
        public const int AUTOCANNON_DAMAGE = 24;
        public const int AUTOCANNON_BURST_SHOTS = 4;
        /// <summary>
        /// 5 shots per second puts 0.2 s between shots inside a burst.
        /// </summary>
        public const int AUTOCANNON_BURST_RATE = 5;
        public const double AUTOCANNON_RELOAD_S = 1.5;
        /// <summary>
        /// This is four shots per 2.1 s cycle, about 1.905 shots per second. A burst of
        /// AUTOCANNON_BURST_SHOTS at AUTOCANNON_BURST_RATE spans 3 gaps of 0.2 s, which is 0.6 s,
        /// and AUTOCANNON_RELOAD_S adds 1.5 s. The 4 and the 2.1 are literals, not references to
        /// those members.
        /// </summary>
        public const double AUTOCANNON_FIRE_RATE = 4.0 / 2.1;
        /// <summary>
        /// Each shot's 24 damage for 0.22 mass is about 109 damage per mass. 24 × 4 / 2.1 is about
        /// 45.7 damage per second, averaged over bursts and reloads.
        /// </summary>
        public const double AUTOCANNON_MASS_PER_SHOT = 0.22;
        /// <summary>
        /// This is AUTOCANNON_MASS_PER_SHOT × AUTOCANNON_FIRE_RATE: 0.22 × 4 / 2.1 = 0.88 / 2.1 ≈
        /// 0.4190. It is stored as a literal, so it must be recomputed if either factor changes.
        /// </summary>
        public const double AUTOCANNON_MASS_PER_S = 0.419047619047619;
        /// <summary>
        /// Four barrels, equal to AUTOCANNON_BURST_SHOTS; the two are separate literals.
        /// </summary>
        public const int AUTOCANNON_BARRELS = 4;
        public const int AUTOCANNON_TRAVERSE_RAD_PER_S = 3;
        public const double AUTOCANNON_FIRE_ARC_RAD = 0.12;
        public const int AUTOCANNON_MASS_COST = 250;
        public const int AUTOCANNON_HP = 500;
        public const int COMMANDER_T2_MASS_PER_ITEM_UNIT = 5;
        public const int COMMANDER_T3_MASS_PER_ITEM_UNIT = 10;
        /// <summary>
        /// The mass per item rises in steps of 5: 5, 10 and 15 for T2, T3 and experimental.
        /// </summary>
        public const int COMMANDER_EXPERIMENTAL_MASS_PER_ITEM_UNIT = 15;
        public const int BEAM_TURRET_RANGE = 14;
        public const int BEAM_TURRET_DPS = 30;
        /// <summary>
        /// An int, so the ramp length can only be whole seconds.
        /// </summary>
        public const int BEAM_RAMP_SECONDS = 3;
        /// <summary>
        /// At BEAM_TURRET_DPS = 30, a beam starts at 7.5 damage per second and reaches 30 after
        /// BEAM_RAMP_SECONDS. On a retarget, 75% of the ramp is retained.
        /// </summary>
        public const double BEAM_START_DAMAGE_FRACTION = 0.25;
        public const double BEAM_RETARGET_RETAIN = 0.75;
        public const double BEAM_TURRET_WIDTH = 0.8;
        /// <summary>
        /// The 1.0 makes the division floating-point, giving 0.1. Written as 1 / 10 it would be
        /// integer division and the double would hold 0. At 0.1 per second, a full unit takes 10 s.
        /// </summary>
        public const double BEAM_CHARGE_PER_S = 1.0 / 10;
        /// <summary>
        /// 60 energy per second is 3600 energy per minute.
        /// </summary>
        public const int BEAM_TURRET_ENERGY_PER_S = 60;
        public const int BEAM_TURRET_CHARGE_MAGAZINE = 1;
        public const int BEAM_TURRET_HP = 400;
        public const int HEAVY_LASER_RANGE = 22;
        public const int HEAVY_LASER_DPS = 90;
        /// <summary>
        /// An int of 3 s. HEAVY_LASER_SHOT_DAMAGE and HEAVY_LASER_ENERGY_PER_CHARGE both equal 3
        /// times a per-second figure, but as literals that do not follow this member.
        /// </summary>
        public const int HEAVY_LASER_CHARGE_TIME_S = 3;
        /// <summary>
        /// This equals HEAVY_LASER_DPS × HEAVY_LASER_CHARGE_TIME_S = 90 × 3. It is a literal, so a
        /// change to either factor leaves the shot damage where it is.
        /// </summary>
        public const int HEAVY_LASER_SHOT_DAMAGE = 270;
        public const double HEAVY_LASER_CHARGE_PER_S = 1.0 / 10;
        /// <summary>
        /// This is HEAVY_LASER_CHARGE_PER_S × HEAVY_LASER_CHARGE_TIME_S. 0.1 × 3 in double
        /// arithmetic gives 0.30000000000000004, not 0.3. Comparisons against it should allow for
        /// that last digit.
        /// </summary>
        public const double HEAVY_LASER_CHARGE_PER_SHOT = 0.30000000000000004;
        public const int HEAVY_LASER_ENERGY_PER_S = 120;
        /// <summary>
        /// This equals HEAVY_LASER_ENERGY_PER_S × HEAVY_LASER_CHARGE_TIME_S = 120 × 3. It is
        /// written out rather than derived.
        /// </summary>
        public const int HEAVY_LASER_ENERGY_PER_CHARGE = 360;
        public const int HEAVY_LASER_CHARGE_MAGAZINE = 1;
        public const int HEAVY_LASER_HP = 600;
        public const int MORTAR_RANGE = 48;
        /// <summary>
        /// With a minimum of 8 and a maximum of 48 tiles, the usable band is a ring 40 tiles deep.
        /// </summary>
        public const int MORTAR_MIN_RANGE = 8;
        public const int MORTAR_AOE_RADIUS = 2;
        public const int MORTAR_DAMAGE = 60;
        /// <summary>
        /// 1.0 / 3 is 0.333… per second, one shot every 3 s; 1 / 3 in integers would be 0. At 60
        /// damage a shot, that averages 20 damage per second.
        /// </summary>
        public const double MORTAR_FIRE_RATE_PER_S = 1.0 / 3;
        public const int MORTAR_SHELL_PER_SHOT = 1;
        /// <summary>
        /// At one shell per shot and a third of a shot per second, a full magazine lasts 10 shots,
        /// or 30 s of fire.
        /// </summary>
        public const int MORTAR_SHELL_MAGAZINE = 10;
        public const double MORTAR_FLIGHT_BASE_S = 0.35;
        /// <summary>
        /// At the full 48 tiles, flight takes 0.35 + 48 × 0.05 = 2.75 s.
        /// </summary>
        public const double MORTAR_FLIGHT_PER_TILE_S = 0.05;
        /// <summary>
        /// A double of 1.5 rad/s, while the missile tower and autocannon use int traverse rates. A
        /// half turn takes about 2.1 s.
        /// </summary>
        public const double MORTAR_TRAVERSE_RAD_PER_S = 1.5;
        public const double MORTAR_FIRE_ARC_RAD = 0.05;
        public const int MORTAR_HP = 350;
        public const int WATCHTOWER_FOOTPRINT = 1;
        public const int WATCHTOWER_HP = 300;
        public const int WATCHTOWER_MASS_COST = 200;
        public const int WATCHTOWER_ENERGY_COST = 800;
        public const int WATCHTOWER_BUILD_TIME_S = 15;
        public const int TURRET_IDLE_RETURN_S = 5;
        /// <summary>
        /// 1.2 rad/s covers a half turn of π radians in about 2.6 s.
        /// </summary>
        public const double TURRET_REST_SLEW_RAD_PER_S = 1.2;
        public const int MASS_FABRICATOR_MASS_COST = 360;
        public const int MASS_FABRICATOR_FOOTPRINT_W = 2;
        public const int MASS_FABRICATOR_FOOTPRINT_H = 2;
        public const int MASS_FABRICATOR_HP = 200;
        /// <summary>
        /// Powered income of 5 mass per second repays the 360-mass cost in 72 s. Against the draw
        /// of 50 that is 0.1 mass per second per unit of power.
        /// </summary>
        public const int MASS_FABRICATOR_POWER_DRAW = 50;
        public const int MASS_FABRICATOR_T2_FOOTPRINT = 3;
        public const int MASS_FABRICATOR_T2_MASS_COST = 1125;
        public const int MASS_FABRICATOR_T2_HP = 450;
        public const int MASS_FABRICATOR_T2_POWER_DRAW = 200;
        /// <summary>
        /// 24 mass per second repays the 1125 cost in about 47 s. 24 / 200 is 0.12 mass per second
        /// per unit of power, a little above T1's 0.1.
        /// </summary>
        public const int MASS_FABRICATOR_T2_POWERED_INCOME_PER_S = 24;
        public const int MASS_BASE_INCOME_PER_S = 2;
        /// <summary>
        /// If base income and ACU income are summed, one ACU brings the total to 3 mass per second
        /// before any fabricator.
        /// </summary>
        public const int MASS_ACU_INCOME_PER_S = 1;
        public const int MASS_FABRICATOR_POWERED_INCOME_PER_S = 5;
        public const int MASS_BUFFER_MAX = 300;
        public const int MASS_STORAGE_PER_ACU = 500;
        public const int MASS_START = 800;
        public const double MASS_EXPENSE_SMOOTHING = 0.2;
        public const double ENERGY_EXPENSE_SMOOTHING = 0.35;
        public const int ENERGY_STORAGE_BASE_HQ = 1000;
        public const int ENERGY_STORAGE_BASE_PER_ACU = 1500;
        /// <summary>
        /// The starting 200 energy is a fifth of the 1000 HQ base storage.
        /// </summary>
        public const int ENERGY_START = 200;
        public const int ACU_POWER_SUPPLY = 10;
        public const int ENERGY_STORAGE_T1_FOOTPRINT = 2;
        public const int ENERGY_STORAGE_T1_COST_IRON_BARS = 10;
        public const int ENERGY_STORAGE_T1_COST_CHARGE = 0;
        public const int ENERGY_STORAGE_T1_MASS_COST = 50;
        /// <summary>
        /// 1500, the same as ENERGY_STORAGE_BASE_PER_ACU. At 50 mass that is 30 energy of storage
        /// per mass, against 5000 / 375 ≈ 13.3 for T2.
        /// </summary>
        public const int ENERGY_STORAGE_T1_CAPACITY = 1500;
        public const int ENERGY_STORAGE_T1_HP = 300;
        public const int ENERGY_STORAGE_T2_FOOTPRINT = 3;
        public const int ENERGY_STORAGE_T2_COST_IRON_BARS = 60;
        public const int ENERGY_STORAGE_T2_COST_CHARGE = 15;
        public const int ENERGY_STORAGE_T2_MASS_COST = 375;
        public const int ENERGY_STORAGE_T2_CAPACITY = 5000;
        public const int ENERGY_STORAGE_T2_HP = 600;
        public const int MASS_STORAGE_T1_FOOTPRINT_W = 4;
        public const int MASS_STORAGE_T1_FOOTPRINT_H = 2;
        public const int MASS_STORAGE_T1_MASS_COST = 150;
        public const int MASS_STORAGE_T1_COST_IRON_BARS = 10;
        /// <summary>
        /// 400 capacity for 150 mass is about 2.7 per mass; T2 gives 1200 for 500, 2.4 per mass.
        /// </summary>
        public const int MASS_STORAGE_T1_CAPACITY = 400;
        public const int MASS_STORAGE_T1_HP = 300;
        public const int MASS_STORAGE_T2_FOOTPRINT_W = 4;
        public const int MASS_STORAGE_T2_FOOTPRINT_H = 3;
        public const int MASS_STORAGE_T2_MASS_COST = 500;
        public const int MASS_STORAGE_T2_CAPACITY = 1200;
        public const int MASS_STORAGE_T2_HP = 600;
        public const int COMMANDER_UNIT_HP = 1000;
        public const int COMMANDER_UNIT_SPEED_TILES_PER_S = 4;
        /// <summary>
        /// From rest, accelerating at 8 tiles/s² to the top speed of 4 tiles/s takes 0.5 s and
        /// covers 1 tile.
        /// </summary>
        public const int COMMANDER_UNIT_ACCEL_TILES_PER_S2 = 8;
        /// <summary>
        /// 2π radians per second, one full turn per second.
        /// </summary>
        public const double COMMANDER_UNIT_TURN_RATE_RAD_PER_S = 2 * System.Math.PI;
        public const double COMMANDER_UNIT_ARRIVAL_TILES = 0.15;
        /// <summary>
        /// Intermediate waypoints count as reached at 0.5 tiles, the final stop at the tighter
        /// 0.15.
        /// </summary>
        public const double COMMANDER_UNIT_WAYPOINT_ARRIVAL_TILES = 0.5;
        public const int MEDIUM_LASER_DAMAGE = 12;
        public const int MEDIUM_LASER_RATE_PER_S = 2;
        public const int MEDIUM_LASER_RANGE_TILES = 7;
        public const int COMMANDER_WEAPON_RANGE_TILES = 7;
        public const int COMMANDER_WEAPON_DAMAGE = 12;
        /// <summary>
        /// These three match MEDIUM_LASER_DAMAGE, _RATE_PER_S and _RANGE_TILES (12, 2, 7), giving
        /// 24 damage per second, but each is its own literal.
        /// </summary>
        public const int COMMANDER_WEAPON_RATE_PER_S = 2;
        public const int COMMANDER_ATTACK_REPATH_CELLS = 2;
        public const int COMMANDER_REPAIR_RANGE_TILES = 3;
        /// <summary>
        /// Repair here gives 10 HP per bar, while HQ auto-repair spends one bar per HP.
        /// </summary>
        public const int COMMANDER_REPAIR_HP_PER_IRON_BAR = 10;
        /// <summary>
        /// At 10 HP per bar, this gives 2 × 10 = 20 HP per second while bars are available.
        /// </summary>
        public const int COMMANDER_REPAIR_IRON_BARS_PER_S = 2;
        public const int COMMANDER_BUILD_RANGE_TILES = 3;
        public const int COMMANDER_BUILD_QUEUE_MAX = 32;
        /// <summary>
        /// 16 is half of COMMANDER_BUILD_QUEUE_MAX (32).
        /// </summary>
        public const int COMMANDER_ORDER_VIEW_CAP = 16;
        public const int FACTORY_T1_HP = 800;
        public const int FACTORY_T2_HP = 1200;
        public const int FACTORY_T1_MASS_COST = 250;
        /// <summary>
        /// T2 costs 1250 mass, five times T1's 250. Its energy cost of 9000 is 7.5 times T1's 1200,
        /// and its 120 s build time is 4.8 times T1's 25 s.
        /// </summary>
        public const int FACTORY_T2_MASS_COST = 1250;
        public const int FACTORY_T1_POWER_DRAW = 5;
        public const int FACTORY_T2_POWER_DRAW = 8;
        public const int FACTORY_T1_FOOTPRINT = 3;
        public const int FACTORY_QUEUE_CAP = 20;
        public const int FACTORY_T2_FOOTPRINT_W = 3;
        public const int FACTORY_T2_FOOTPRINT_H = 4;
        public const int FACTORY_T1_BUILD_POWER = 10;
        public const int FACTORY_T2_BUILD_POWER = 20;
        public const int FACTORY_T3_BUILD_POWER = 40;
        public const int FACTORY_TIER_TIME_SCALE_T2 = 2;
        /// <summary>
        /// The time scales 2 and 4 equal the ratios of T2 and T3 factory build power to T1, 20 / 10
        /// and 40 / 10.
        /// </summary>
        public const int FACTORY_TIER_TIME_SCALE_T3 = 4;
        public const int PICKET_HP = 60;
        public const int ENGINEER_T1_HP = 200;
        public const int ENGINEER_T2_HP = 300;
        public const int PICKET_SPEED_TILES_PER_S = 6;
        /// <summary>
        /// The 4.0 makes this floating-point division: 14 / 4.0 = 3.5. Writing 14 / 4 would give
        /// the integer 3.
        /// </summary>
        public const double ENGINEER_SPEED_TILES_PER_S = 14 / 4.0;
        public const int ENGINEER_T1_MASS_COST = 60;
        public const int ENGINEER_T1_BUILD_TIME_S = 10;
        public const int ENGINEER_T2_MASS_COST = 150;
        /// <summary>
        /// T2 costs 2.5 times the mass of T1 and takes 5 times as long to build, 50 s against 10 s.
        /// </summary>
        public const int ENGINEER_T2_BUILD_TIME_S = 50;
        public const int PICKET_MASS_COST = 200;
        public const int PICKET_BUILD_TIME_S = 8;
        public const int CARGO_DRONE_MASS_COST = 180;
        public const int CARGO_DRONE_ENERGY_COST = 900;
        /// <summary>
        /// 120 s, the same number as WAVE_INTERVAL_S, but as a literal.
        /// </summary>
        public const int CARGO_DRONE_BUILD_TIME_S = 120;
        public const int CARGO_DRONE_HP = 80;
        public const int PICKET_WEAPON_DAMAGE = 6;
        public const double PICKET_WEAPON_RATE_PER_S = 1.5;
        /// <summary>
        /// The same three values as UNIT_LIGHT_LASER_DAMAGE, _RATE_PER_S and _RANGE_TILES: 6 × 1.5
        /// = 9 damage per second at 12 tiles.
        /// </summary>
        public const int PICKET_WEAPON_RANGE_TILES = 12;
        public const int SUPER_MORTAR_RANGE = 48;
        public const int SUPER_MORTAR_MIN_RANGE = 8;
        public const double SUPER_MORTAR_AOE_RADIUS = 4.5;
        public const int SUPER_MORTAR_DAMAGE = 260;
        /// <summary>
        /// 1.0 / 8 is 0.125, one shot every 8 s, and 260 damage per 8 s is 32.5 damage per second.
        /// The 4.5-tile radius covers (4.5 / 2)² ≈ 5.1 times the area of the plain mortar's 2-tile
        /// radius.
        /// </summary>
        public const double SUPER_MORTAR_FIRE_RATE_PER_S = 1.0 / 8;
        public const int SUPER_MORTAR_SHELL_PER_SHOT = 3;
        /// <summary>
        /// At 3 shells per shot, 18 shells is 6 shots. At one shot per 8 s, that is 48 s of fire.
        /// </summary>
        public const int SUPER_MORTAR_SHELL_MAGAZINE = 18;
        public const double SUPER_MORTAR_FLIGHT_BASE_S = 0.8;
        /// <summary>
        /// At the full 48 tiles, flight takes 0.8 + 48 × 0.07 = 4.16 s.
        /// </summary>
        public const double SUPER_MORTAR_FLIGHT_PER_TILE_S = 0.07;
        /// <summary>
        /// At 0.45 rad/s a half turn of π radians takes about 7 s.
        /// </summary>
        public const double SUPER_MORTAR_TRAVERSE_RAD_PER_S = 0.45;
        public const double SUPER_MORTAR_FIRE_ARC_RAD = 0.02;
        public const int SUPER_MORTAR_HP = 1400;
        public const int SUPER_MORTAR_FOOTPRINT = 2;
        public const int SUPER_MORTAR_COST_IRON_BARS = 60;
        public const int SUPER_MORTAR_COST_ALLOY_PLATES = 12;
        public const int SUPER_MORTAR_MASS_COST = 1875;
        public const int SUPER_MORTAR_ENERGY_COST = 7500;
        /// <summary>
        /// Energy cost is 4 times mass cost here, 1875 × 4 = 7500, as with the railgun's 2200 and
        /// 8800.
        /// </summary>
        public const int SUPER_MORTAR_BUILD_TIME_S = 45;
        public const int RAILGUN_RANGE = 22;
        public const int RAILGUN_DAMAGE = 250;
        public const int RAILGUN_BURST_SHOTS = 2;
        public const double RAILGUN_CHARGE_TIME_S = 8.6;
        /// <summary>
        /// A burst of 2 shots spans one 0.4 s gap. At 250 damage each, a burst deals 500.
        /// </summary>
        public const double RAILGUN_BURST_INTERVAL_S = 0.4;
        public const double RAILGUN_PIERCE_HALF_WIDTH_TILES = 0.45;
        public const int RAILGUN_CHARGE_PER_SHOT = 1;
        /// <summary>
        /// At one charge per shot, a full magazine covers two bursts of RAILGUN_BURST_SHOTS.
        /// Refilling it costs 4 × 800 = 3200 energy.
        /// </summary>
        public const int RAILGUN_CHARGE_MAGAZINE = 4;
        /// <summary>
        /// 250 damage for one charge of 800 energy is about 0.31 damage per energy.
        /// </summary>
        public const int RAILGUN_ENERGY_PER_CHARGE = 800;
        public const int RAILGUN_POWER_DRAW = 20;
        public const double RAILGUN_TRAVERSE_RAD_PER_S = 1.2;
        /// <summary>
        /// 1.2 rad/s turns half a circle in about 2.6 s.
        /// </summary>
        public const double RAILGUN_FIRE_ARC_RAD = 0.05;
        public const int RAILGUN_HP = 1200;
        public const int RAILGUN_FOOTPRINT = 2;
        public const int RAILGUN_COST_IRON_BARS = 50;
        public const int RAILGUN_COST_ALLOY_PLATES = 15;
        public const int RAILGUN_COST_CHARGE = 20;
        public const int RAILGUN_MASS_COST = 2200;
        public const int RAILGUN_ENERGY_COST = 8800;
        public const int RAILGUN_BUILD_TIME_S = 50;
        /// <summary>
        /// These multipliers are ints, so they can only hold whole factors. Each is 1, which leaves
        /// the base fire rate as it is.
        /// </summary>
        public const int HEAVY_LASER_FIRE_RATE_MULT = 1;
        public const int MORTAR_FIRE_RATE_MULT = 1;
        public const int SUPER_MORTAR_FIRE_RATE_MULT = 1;
        public const int RAILGUN_FIRE_RATE_MULT = 1;
        public const double HEAVY_LASER_SPLASH_RADIUS = 2.5;
        public const double HEAVY_LASER_SPLASH_CENTRE_FRACTION = 0.6;
        /// <summary>
        /// At HEAVY_LASER_SHOT_DAMAGE = 270, the centre fraction gives 162 and the edge fraction
        /// 54, over a 2.5-tile radius.
        /// </summary>
        public const double HEAVY_LASER_SPLASH_EDGE_FRACTION = 0.2;
        public const int HEAVY_LASER_CHAIN_JUMPS = 3;
        public const int HEAVY_LASER_CHAIN_RANGE = 5;
        /// <summary>
        /// A fraction of 0.5 applied once to the 270-damage shot gives 135. By these numbers a
        /// chain has at most 3 jumps of up to 5 tiles each.
        /// </summary>
        public const double HEAVY_LASER_CHAIN_FRACTION = 0.5;
        public const int RAILGUN_PIERCE_MAX_TARGETS = 0;
        public const int PLASMA_T1_RANGE = 22;
        public const int PLASMA_T1_MIN_RANGE = 4;
        public const int PLASMA_T1_DAMAGE = 30;
        public const double PLASMA_T1_AOE_RADIUS = 1.2;
        /// <summary>
        /// 2.0 / 3 forces double division, 0.666… shots per second or one every 1.5 s. 30 damage at
        /// that rate is 20 damage per second, and 15 energy per shot is 10 energy per second.
        /// </summary>
        public const double PLASMA_T1_FIRE_RATE_PER_S = 2.0 / 3;
        public const int PLASMA_T1_ENERGY_PER_SHOT = 15;
        public const int PLASMA_T1_BARRELS = 1;
        public const int PLASMA_T1_MASS_COST = 300;
        /// <summary>
        /// The energy cost here is four times the mass cost, and the other plasma tiers follow the
        /// same ratio (3600 / 900 and 8800 / 2200). That ratio is kept by hand, not derived.
        /// </summary>
        public const int PLASMA_T1_ENERGY_COST = 1200;
        public const int PLASMA_T1_BUILD_TIME_S = 14;
        public const int PLASMA_T1_HP = 260;
        public const double PLASMA_T1_TRAVERSE_RAD_PER_S = 2.5;
        public const int PLASMA_T2_RANGE = 30;
        public const int PLASMA_T2_MIN_RANGE = 6;
        public const int PLASMA_T2_DAMAGE = 70;
        public const double PLASMA_T2_AOE_RADIUS = 1.8;
        /// <summary>
        /// An int rate of 1 shot per second, giving 70 damage and 35 energy per second.
        /// </summary>
        public const int PLASMA_T2_FIRE_RATE_PER_S = 1;
        public const int PLASMA_T2_ENERGY_PER_SHOT = 35;
        public const int PLASMA_T2_BARRELS = 2;
        public const int PLASMA_T2_MASS_COST = 900;
        public const int PLASMA_T2_ENERGY_COST = 3600;
        public const int PLASMA_T2_BUILD_TIME_S = 20;
        public const int PLASMA_T2_HP = 450;
        public const double PLASMA_T2_TRAVERSE_RAD_PER_S = 1.5;
        public const int PLASMA_T3_RANGE = 38;
        public const int PLASMA_T3_MIN_RANGE = 8;
        public const int PLASMA_T3_DAMAGE = 180;
        public const double PLASMA_T3_AOE_RADIUS = 2.5;
        public const double PLASMA_T3_FIRE_RATE_PER_S = 0.8;
        /// <summary>
        /// 180 damage at 0.8 shots per second is 144 damage per second for 72 energy per second.
        /// Every plasma tier returns 2 damage per energy: 30 / 15, 70 / 35 and 180 / 90.
        /// </summary>
        public const int PLASMA_T3_ENERGY_PER_SHOT = 90;
        public const int PLASMA_T3_BARRELS = 3;
        public const int PLASMA_T3_MASS_COST = 2200;
        public const int PLASMA_T3_ENERGY_COST = 8800;
        public const int PLASMA_T3_BUILD_TIME_S = 40;
        public const int PLASMA_T3_HP = 1100;
        public const double PLASMA_T3_TRAVERSE_RAD_PER_S = 0.8;
        public const double PLASMA_FLIGHT_BASE_S = 0.3;
        /// <summary>
        /// With a 0.3 s base and 0.04 s per tile, full-range flight is 0.3 + 22 × 0.04 = 1.18 s for
        /// T1, 1.5 s for T2 at 30 tiles and 1.82 s for T3 at 38.
        /// </summary>
        public const double PLASMA_FLIGHT_PER_TILE_S = 0.04;
        public const double PLASMA_FIRE_ARC_RAD = 0.05;
        public const double PLASMA_LOB_MIN_ELEVATION_RAD = 0.21;
        /// <summary>
        /// 0.21 to 0.66 radians is roughly 12° to 38° of elevation.
        /// </summary>
        public const double PLASMA_LOB_MAX_ELEVATION_RAD = 0.66;
        /// <summary>
        /// This equals PLASMA_T3_RANGE as a literal. It does not follow a change to the T3 range.
        /// </summary>
        public const int PLASMA_LOB_FULL_RANGE = 38;
        public const double PLASMA_ELEVATION_SLEW_RAD_PER_S = 1.5;
        public const double PLASMA_ELEVATION_ARC_RAD = 0.05;
        public const int STRATEGIC_LAUNCHER_FOOTPRINT = 2;
        public const int STRATEGIC_LAUNCHER_HP = 1500;
        public const int STRATEGIC_LAUNCHER_COST_IRON_BARS = 150;
        public const int STRATEGIC_LAUNCHER_COST_ALLOY_PLATES = 40;
        public const int STRATEGIC_LAUNCHER_MASS_COST = 1900;
        public const int STRATEGIC_LAUNCHER_ENERGY_COST = 6000;
        public const int STRATEGIC_LAUNCHER_BUILD_TIME_S = 60;
        public const int STRATEGIC_LAUNCHER_POWER_DRAW = 12;
        /// <summary>
        /// Four stored rounds at 400 mass and 22 500 energy each come to 1600 mass and 90 000
        /// energy for a full store.
        /// </summary>
        public const int STRATEGIC_ROUND_STORE = 4;
        public const int STRATEGIC_ROUND_MASS = 400;
        public const int STRATEGIC_ROUND_BUILD_TIME_S = 45;
        public const int STRATEGIC_ROUND_ENERGY_PER_S = 500;
        /// <summary>
        /// 45 × 500 = 22 500. The 45 equals STRATEGIC_ROUND_BUILD_TIME_S but is written as a
        /// literal, so changing the build time leaves this total unchanged.
        /// </summary>
        public const int STRATEGIC_ROUND_ENERGY = 45 * STRATEGIC_ROUND_ENERGY_PER_S;
        public const int STRATEGIC_ROUND_FLUX_CELLS = 6;
        public const int STRATEGIC_ROUND_ALLOY_PLATES = 4;
        public const int STRATEGIC_ROUND_CONTROL_MODULES = 2;
        public const int STRATEGIC_LAUNCH_RANGE = 80;
        public const int STRATEGIC_FLIGHT_BASE_S = 5;
        /// <summary>
        /// At the 80-tile launch range, flight takes 5 + 80 × 0.1 = 13 s.
        /// </summary>
        public const double STRATEGIC_FLIGHT_PER_TILE_S = 0.1;
        public const int STRATEGIC_BLAST_DAMAGE = 1800;
        public const int STRATEGIC_BLAST_RADIUS_TILES = 5;
        /// <summary>
        /// Sight 6 is one tile more than the 5-tile blast radius; the nuclear pair is 10 against 8.
        /// </summary>
        public const int STRATEGIC_FLIGHT_SIGHT = 6;
        public const int NUCLEAR_LAUNCHER_FOOTPRINT = 3;
        public const int NUCLEAR_LAUNCHER_HP = 2500;
        public const int NUCLEAR_LAUNCHER_COST_IRON_BARS = 300;
        public const int NUCLEAR_LAUNCHER_COST_ALLOY_PLATES = 80;
        public const int NUCLEAR_LAUNCHER_COST_CONTROL_MODULES = 20;
        public const int NUCLEAR_LAUNCHER_MASS_COST = 6000;
        public const int NUCLEAR_LAUNCHER_ENERGY_COST = 20000;
        public const int NUCLEAR_LAUNCHER_BUILD_TIME_S = 120;
        public const int NUCLEAR_LAUNCHER_POWER_DRAW = 25;
        public const int NUCLEAR_ROUND_STORE = 2;
        public const int NUCLEAR_ROUND_MASS = 1500;
        public const int NUCLEAR_ROUND_BUILD_TIME_S = 120;
        /// <summary>
        /// 800 energy per second over the 120 s round build is 96 000 energy, plus 1500 mass, for
        /// each of the 2 stored rounds.
        /// </summary>
        public const int NUCLEAR_ROUND_ENERGY_PER_S = 800;
        /// <summary>
        /// 120 × 800 = 96 000. The 120 equals NUCLEAR_ROUND_BUILD_TIME_S but is a literal and does
        /// not follow it.
        /// </summary>
        public const int NUCLEAR_ROUND_ENERGY = 120 * NUCLEAR_ROUND_ENERGY_PER_S;
        public const int NUCLEAR_ROUND_FLUX_CELLS = 20;
        public const int NUCLEAR_ROUND_TITANIUM_LATTICES = 8;
        public const int NUCLEAR_ROUND_CONTROL_MODULES = 4;
        public const int NUCLEAR_LAUNCH_RANGE = 200;
        public const int NUCLEAR_FLIGHT_BASE_S = 8;
        /// <summary>
        /// At 200 tiles, flight takes 8 + 200 × 0.12 = 32 s.
        /// </summary>
        public const double NUCLEAR_FLIGHT_PER_TILE_S = 0.12;
        public const int NUCLEAR_BLAST_DAMAGE = 6000;
        /// <summary>
        /// 6000 damage over 8 tiles, against the strategic round's 1800 over 5, is 3.33 times the
        /// damage over 2.56 times the area.
        /// </summary>
        public const int NUCLEAR_BLAST_RADIUS_TILES = 8;
        public const int NUCLEAR_FLIGHT_SIGHT = 10;
        public const int STRATEGIC_IMPACT_REVEAL_S = 5;
        public const int ANTI_MISSILE_FOOTPRINT = 2;
        public const int ANTI_MISSILE_HP = 900;
        public const int ANTI_MISSILE_COST_IRON_BARS = 30;
        public const int ANTI_MISSILE_COST_ALLOY_PLATES = 7;
        public const int ANTI_MISSILE_MASS_COST = 1400;
        public const int ANTI_MISSILE_ENERGY_COST = 5600;
        public const int ANTI_MISSILE_BUILD_TIME_S = 30;
        public const int ANTI_MISSILE_POWER_DRAW = 8;
        /// <summary>
        /// Six interceptors at 60 mass and 500 energy each are 360 mass and 3000 energy. Built one
        /// after another at 12 s each, a full store takes 72 s.
        /// </summary>
        public const int ANTI_MISSILE_STORE = 6;
        public const int ANTI_MISSILE_INTERCEPTOR_MASS = 60;
        public const int ANTI_MISSILE_INTERCEPTOR_ENERGY = 500;
        public const int ANTI_MISSILE_INTERCEPTOR_BUILD_TIME_S = 12;
        public const int ANTI_MISSILE_RANGE = 40;
        public const double ANTI_MISSILE_FLIGHT_BASE_S = 0.5;
        /// <summary>
        /// Over its 40-tile range an interceptor flies 0.5 + 40 × 0.06 = 2.9 s. That is far shorter
        /// than the 13 s strategic or 32 s nuclear flights at full range.
        /// </summary>
        public const double ANTI_MISSILE_FLIGHT_PER_TILE_S = 0.06;
        public const int RUNNER_HP = 30;
        public const int RUNNER_SPEED_TILES_PER_S = 3;
        public const int RUNNER_BUDGET_COST = 1;
        public const int RUNNER_PULSE_RANGE_TILES = 8;
        public const double RUNNER_PULSE_RATE_HZ = 1.6;
        /// <summary>
        /// 3 damage at 1.6 pulses per second is 4.8 damage per second. At 40 tiles per second, a
        /// pulse crosses the 8-tile range in 0.2 s.
        /// </summary>
        public const int RUNNER_PULSE_DAMAGE = 3;
        public const int RUNNER_PULSE_SPEED_TILES_PER_S = 40;
        public const double RUNNER_PULSE_HIT_RADIUS_TILES = 0.8;
        public const int BRUTE_HP = 900;
        public const int BRUTE_BUDGET_COST = 5;
        public const double BRUTE_SPEED_TILES_PER_S = 1.2;
        public const int BRUTE_GATLING_RANGE_TILES = 10;
        public const int BRUTE_GATLING_DAMAGE = 5;
        public const int BRUTE_GATLING_RATE_HZ = 7;
        public const int BRUTE_GATLING_BURST_SHOTS = 14;
        /// <summary>
        /// 5 damage at 7 Hz is 35 damage per second during a burst. A 14-shot burst spans 13 gaps
        /// of 1/7 s, about 1.86 s. With the 1.8 s spin-down, the 70-damage cycle takes about 3.66
        /// s, about 19 damage per second on average.
        /// </summary>
        public const double BRUTE_GATLING_SPINDOWN_S = 1.8;
        public const int SPITTER_HP = 60;
        public const int SPITTER_SHELL_DAMAGE = 15;
        public const int SPITTER_RANGE_TILES = 20;
        public const int SPITTER_BUDGET_COST = 3;
        public const int SPITTER_SPEED_TILES_PER_S = 2;
        public const double SPITTER_SHELL_RATE_PER_S = 1.0 / 2;
        public const double SPITTER_SHELL_FLIGHT_BASE_S = 0.5;
        /// <summary>
        /// 15 damage every 2 s is 7.5 damage per second. At 20 tiles a shell flies 0.5 + 20 × 0.06
        /// = 1.7 s.
        /// </summary>
        public const double SPITTER_SHELL_FLIGHT_PER_TILE_S = 0.06;
        public const int STINGER_HP = 45;
        public const double STINGER_SPEED_TILES_PER_S = 2.4;
        public const int STINGER_MISSILE_RANGE_TILES = 22;
        public const int STINGER_BUDGET_COST = 4;
        public const int STINGER_MISSILE_DAMAGE = 20;
        public const int STINGER_SALVO_SIZE = 4;
        public const double STINGER_SALVO_INTERVAL_S = 0.35;
        /// <summary>
        /// A salvo of 4 × 20 = 80 damage spans 3 gaps of 0.35 s, 1.05 s, and then an 8 s reload.
        /// That is about 8.8 damage per second over a 9.05 s cycle. A full-range missile flies 1.1
        /// + 22 × 0.075 = 2.75 s.
        /// </summary>
        public const int STINGER_SALVO_RELOAD_S = 8;
        public const double STINGER_SCATTER_RADIUS_TILES = 1.5;
        public const double STINGER_MISSILE_BLAST_RADIUS_TILES = 0.9;
        public const double STINGER_MISSILE_FLIGHT_BASE_S = 1.1;
        public const double STINGER_MISSILE_FLIGHT_PER_TILE_S = 0.075;
        public const int STINGER_PROWL_MIN_TILES = 3;
        public const int STINGER_PROWL_MAX_TILES = 5;
        /// <summary>
        /// Prowl distances run from 3 to 5 tiles.
        /// </summary>
        public const int STINGER_PROWL_ARC_CLAMP_STEPS = 3;
        public const int LANCER_HP = 800;
        public const double LANCER_SPEED_TILES_PER_S = 1.2;
        public const int LANCER_MISSILE_RANGE_TILES = 15;
        public const int LANCER_BUDGET_COST = 6;
        public const int LANCER_MISSILE_DAMAGE = 18;
        public const int LANCER_SALVO_SIZE = 3;
        public const double LANCER_SALVO_INTERVAL_S = 0.4;
        /// <summary>
        /// 3 × 18 = 54 damage per salvo over 2 gaps of 0.4 s, 0.8 s, then a 6 s reload. That is
        /// about 7.9 damage per second over a 6.8 s cycle.
        /// </summary>
        public const int LANCER_SALVO_RELOAD_S = 6;
        public const double LANCER_SCATTER_RADIUS_TILES = 0.8;
        public const double LANCER_MISSILE_BLAST_RADIUS_TILES = 0.8;
        public const double LANCER_MISSILE_FLIGHT_BASE_S = 0.35;
        public const double LANCER_MISSILE_FLIGHT_PER_TILE_S = 0.05;
        public const int BURSTER_HP = 40;
        public const int BURSTER_SPEED_TILES_PER_S = 2;
        public const int BURSTER_DETONATE_DAMAGE = 80;
        public const int BURSTER_DETONATE_RADIUS_TILES = 2;
        /// <summary>
        /// 80 damage in a 2-tile radius for 2 budget on a 40-HP body, against a runner's 1 budget
        /// for 30 HP.
        /// </summary>
        public const int BURSTER_BUDGET_COST = 2;
        public const int COLOSSUS_HP = 5000;
        /// <summary>
        /// At 0.6 tiles per second, 100 tiles takes about 167 s, longer than one 120 s wave
        /// interval.
        /// </summary>
        public const double COLOSSUS_SPEED_TILES_PER_S = 0.6;
        /// <summary>
        /// With a debut at wave 8 and a step of 4, the recurring colossus waves are 8, 12 and 16.
        /// So the finale wave also falls on a recurrence wave.
        /// </summary>
        public const int COLOSSUS_FINALE_WAVE = 16;
        public const int COLOSSUS_DEBUT_WAVE = 8;
        public const int COLOSSUS_RECUR_EVERY_WAVES = 4;
        public const int COLOSSUS_WAVE_COUNT = 1;
        /// <summary>
        /// Finale waves bring 2 colossi, the other recurring colossus waves 1.
        /// </summary>
        public const int COLOSSUS_FINALE_COUNT = 2;
        public const int COLOSSUS_LIGHT_LASER_RANGE_TILES = 8;
        public const int COLOSSUS_LIGHT_LASER_DAMAGE = 6;
        public const int COLOSSUS_LIGHT_LASER_RATE_HZ = 2;
        public const double COLOSSUS_LIGHT_LASER_FORWARD_TILES = 0.6;
        /// <summary>
        /// Two light laser mounts at 6 damage and 2 Hz give 24 damage per second together.
        /// </summary>
        public const int COLOSSUS_LIGHT_LASER_MOUNTS = 2;
        public const int COLOSSUS_REAPER_MOUNT_BASE = 2;
        public const double COLOSSUS_LIGHT_LASER_SIDE_TILES = 0.4;
        public const int COLOSSUS_PYRE_LASER_RANGE_TILES = 17;
        public const double COLOSSUS_PYRE_CHARGE_S = 2.5;
        public const int COLOSSUS_PYRE_RECOVER_S = 1;
        /// <summary>
        /// A 2.5 s charge plus a 1 s recovery allows at most one 300-damage shot per 3.5 s, about
        /// 86 damage per second.
        /// </summary>
        public const int COLOSSUS_PYRE_LASER_DAMAGE = 300;
        public const int COLOSSUS_HAIL_MISSILE_RANGE_TILES = 16;
        public const int COLOSSUS_HAIL_SALVO_SIZE = 6;
        public const double COLOSSUS_HAIL_SALVO_INTERVAL_S = 0.3;
        public const double COLOSSUS_HAIL_SALVO_RELOAD_S = 4.5;
        public const int COLOSSUS_HAIL_MISSILE_DAMAGE = 50;
        public const double COLOSSUS_HAIL_MISSILE_BLAST_RADIUS_TILES = 1.2;
        public const double COLOSSUS_HAIL_SCATTER_RADIUS_TILES = 1.2;
        public const double COLOSSUS_HAIL_MISSILE_FLIGHT_BASE_S = 0.45;
        /// <summary>
        /// A 6-missile salvo of 300 damage spans 5 gaps of 0.3 s, 1.5 s, then 4.5 s of reload: 50
        /// damage per second over a 6 s cycle. A full-range missile flies 0.45 + 16 × 0.06 = 1.41
        /// s.
        /// </summary>
        public const double COLOSSUS_HAIL_MISSILE_FLIGHT_PER_TILE_S = 0.06;
        public const int COLOSSUS_REAPER_GATLING_RANGE_TILES = 12;
        public const int COLOSSUS_REAPER_GATLING_DAMAGE = 12;
        public const int COLOSSUS_REAPER_GATLING_RATE_HZ = 6;
        public const int COLOSSUS_REAPER_GATLING_BURST_SHOTS = 12;
        /// <summary>
        /// 12 × 6 = 72 damage per second while firing. Twelve shots span 11 gaps of 1/6 s, about
        /// 1.83 s, and the 1.5 s spin-down makes a 3.33 s cycle. That cycle deals 144 damage, about
        /// 43 damage per second.
        /// </summary>
        public const double COLOSSUS_REAPER_GATLING_SPINDOWN_S = 1.5;
        public const double COLOSSUS_REAPER_GATLING_BACK_TILES = 0.4;
        public const double COLOSSUS_REAPER_GATLING_SIDE_TILES = 0.34;
        public const int SPIDER_EXPERIMENTAL_HP = 15000;
        public const double SPIDER_EXPERIMENTAL_SPEED_TILES_PER_S = 0.4;
        public const int SPIDER_EXPERIMENTAL_BEAM_RANGE_TILES = 32;
        public const int SPIDER_EXPERIMENTAL_BEAM_CHARGE_S = 5;
        public const int SPIDER_EXPERIMENTAL_BEAM_FIRE_S = 7;
        public const int SPIDER_EXPERIMENTAL_BEAM_COOLDOWN_S = 8;
        /// <summary>
        /// Charge 5 s, fire 7 s and cool 8 s make a 20 s cycle. 400 damage per second for 7 s is
        /// 2800 per cycle, 140 damage per second on average.
        /// </summary>
        public const int SPIDER_EXPERIMENTAL_BEAM_DPS = 400;
        public const double SPIDER_EXPERIMENTAL_BEAM_SWATH_RADIUS_TILES = 1.5;
        public const double SPIDER_EXPERIMENTAL_LASER_MUZZLE_HEIGHT_TILES = 6.9;
        /// <summary>
        /// This is π / 4, a 45° downward limit.
        /// </summary>
        public const double SPIDER_EXPERIMENTAL_LASER_MAX_DEPRESSION_RAD = 2 * System.Math.PI / 8;
        /// <summary>
        /// This matches the muzzle height divided by the tangent of the maximum depression. At π /
        /// 4 the two lengths are equal, and tan(π / 4) rounds to just under 1 in double, which
        /// gives 6.900000000000001 instead of 6.9. It is a literal and does not follow either
        /// input.
        /// </summary>
        public const double SPIDER_EXPERIMENTAL_LASER_MIN_RANGE_TILES = 6.900000000000001;
        public const int SPIDER_EXPERIMENTAL_BEAM_SWEEP_WIDTH_TILES = 12;
        public const int SPIDER_EXPERIMENTAL_BEAM_SWEEP_DEPTH_TILES = 3;
        public const double SPIDER_EXPERIMENTAL_BEAM_SWEEP_CYCLES = 1.5;
        public const int SPIDER_EXPERIMENTAL_HARDPOINT_RANGE_TILES = 20;
        public const double SPIDER_EXPERIMENTAL_BELLY_RANGE_TILES = 7.5;
        public const int SPIDER_EXPERIMENTAL_HARDPOINT_DAMAGE = 5;
        /// <summary>
        /// 5 damage at 1.5 Hz is 7.5 damage per second per hardpoint.
        /// </summary>
        public const double SPIDER_EXPERIMENTAL_HARDPOINT_RATE_HZ = 1.5;
        public const double SPIDER_EXPERIMENTAL_HARDPOINT_BACK_TILES = 1.35;
        public const double SPIDER_EXPERIMENTAL_HARDPOINT_SIDE_TILES = 1.74;
        public const double SPIDER_EXPERIMENTAL_BELLY_LONG_TILES = 1.35;
        public const int SPIDER_EXPERIMENTAL_SELF_REVEAL_RADIUS_TILES = 11;
        public const double FOUNDRY_COLUMN_SPEED_TILES_PER_S = 1.4;
        public const int OUTRIDER_HP = 120;
        public const int OUTRIDER_BUDGET_COST = 4;
        public const double OUTRIDER_SPEED_TILES_PER_S = 2.2;
        public const int OUTRIDER_LASER_RANGE_TILES = 9;
        public const int OUTRIDER_LASER_DAMAGE = 8;
        /// <summary>
        /// 8 damage at 1 Hz is 8 damage per second at 9 tiles.
        /// </summary>
        public const int OUTRIDER_LASER_RATE_HZ = 1;
        public const int IRONCLAD_HP = 600;
        public const int IRONCLAD_GUN_RANGE_TILES = 11;
        public const int IRONCLAD_GUN_DAMAGE = 2;
        public const int IRONCLAD_GUN_RATE_HZ = 10;
        public const int IRONCLAD_BUDGET_COST = 20;
        public const int HOWITZER_HP = 450;
        public const int HOWITZER_MORTAR_RANGE_TILES = 28;
        public const int HOWITZER_SHELL_DAMAGE = 70;
        public const double HOWITZER_SHELL_BLAST_RADIUS_TILES = 2.5;
        public const double HOWITZER_SHELL_RATE_PER_S = 1.0 / 5;
        public const int HOWITZER_SCATTER_RADIUS_TILES = 1;
        public const double HOWITZER_SHELL_FLIGHT_BASE_S = 0.8;
        /// <summary>
        /// 70 damage every 5 s is 14 damage per second. At the full 28 tiles a shell flies 0.8 + 28
        /// × 0.09 = 3.32 s.
        /// </summary>
        public const double HOWITZER_SHELL_FLIGHT_PER_TILE_S = 0.09;
        public const int HOWITZER_BUDGET_COST = 15;
        public const int SALVO_HP = 900;
        public const int SALVO_MISSILE_RANGE_TILES = 18;
        public const int SALVO_SIZE = 3;
        public const int SALVO_MISSILE_DAMAGE = 35;
        public const double SALVO_INTERVAL_S = 0.3;
        /// <summary>
        /// 10 / 3.0 is 3.333… s as a double; 10 / 3 would be the integer 3. A 3-missile salvo of
        /// 105 damage spans 2 gaps of 0.3 s, then this reload. That is about 26.7 damage per second
        /// over a 3.93 s cycle.
        /// </summary>
        public const double SALVO_RELOAD_S = 10 / 3.0;
        public const int SALVO_MISSILE_BLAST_RADIUS_TILES = 1;
        public const int SALVO_SCATTER_RADIUS_TILES = 1;
        public const double SALVO_MISSILE_FLIGHT_BASE_S = 0.4;
        public const double SALVO_MISSILE_FLIGHT_PER_TILE_S = 0.055;
        public const int SALVO_BUDGET_COST = 30;
        public const int CITADEL_HP = 6000;
        public const int CITADEL_TURRET_RANGE_TILES = 18;
        public const int CITADEL_TURRET_DAMAGE = 22;
        public const double CITADEL_TURRET_RATE_HZ = 1.5;
        /// <summary>
        /// Two mounts at 22 damage and 1.5 Hz give 66 damage per second together.
        /// </summary>
        public const int CITADEL_TURRET_MOUNTS = 2;
        public const int CITADEL_AA_RACK_RANGE_TILES = 22;
        public const int CITADEL_AA_SALVO_SIZE = 4;
        public const int CITADEL_AA_MISSILE_DAMAGE = 30;
        public const double CITADEL_AA_SALVO_INTERVAL_S = 0.35;
        /// <summary>
        /// 4 × 30 = 120 damage over 3 gaps of 0.35 s, 1.05 s, then 5 s of reload: about 19.8 damage
        /// per second over a 6.05 s cycle.
        /// </summary>
        public const int CITADEL_AA_SALVO_RELOAD_S = 5;
        public const double CITADEL_AA_MISSILE_BLAST_RADIUS_TILES = 1.1;
        public const double CITADEL_AA_SCATTER_RADIUS_TILES = 1.1;
        public const double CITADEL_AA_MISSILE_FLIGHT_BASE_S = 0.45;
        public const double CITADEL_AA_MISSILE_FLIGHT_PER_TILE_S = 0.06;
        public const double CITADEL_SPEED_TILES_PER_S = 0.5;
        public const double IRONCLAD_BODY_RADIUS_TILES = 0.85;
        public const double HOWITZER_BODY_RADIUS_TILES = 0.85;
        public const double SALVO_BODY_RADIUS_TILES = 1.1;
        public const double OUTRIDER_BODY_RADIUS_TILES = 0.7;
        /// <summary>
        /// 2.1 tiles is the largest of the ironclad, howitzer, salvo, outrider and citadel radii
        /// here, 4.2 tiles across.
        /// </summary>
        public const double CITADEL_BODY_RADIUS_TILES = 2.1;
        public const int CORPSE_MASS_OUTRIDER = 12;
        public const int CORPSE_MASS_IRONCLAD = 60;
        public const int CORPSE_MASS_HOWITZER = 45;
        public const int CORPSE_MASS_SALVO = 90;
        public const int CORPSE_MASS_CITADEL = 660;
        public const int CORPSE_DROP_INTERVAL = 3;
        public const int CORPSE_MASS_RUNNER = 25;
        public const int CORPSE_MASS_SPITTER = 30;
        public const int CORPSE_MASS_BURSTER = 35;
        public const int CORPSE_MASS_BRUTE = 90;
        public const int CORPSE_MASS_LANCER = 80;
        public const int CORPSE_MASS_COLOSSUS = 550;
        public const int CORPSE_MASS_SPIDER_EXPERIMENTAL = 1500;
        public const int CORPSE_MASS_STINGER = 0;
        /// <summary>
        /// At 25 mass per second, a 550-mass colossus corpse takes 22 s to reclaim and a 1500-mass
        /// spider corpse 60 s.
        /// </summary>
        public const int RECLAIM_RATE_MASS_PER_S = 25;
        public const int CORPSE_CAP = 40;
        /// <summary>
        /// Many members are computed from this interval: straggler grace 3/8, first-wave warm-up
        /// and final preparation 3/2, radar lead 3/4 and 1/2, waypoint timeout × 5, meteor warning
        /// 3/8 and final cleanup 1/4. Changing it moves all of them at once. Same-valued literals
        /// elsewhere, such as the 120 s cargo drone build time, do not move.
        /// </summary>
        public const int WAVE_INTERVAL_S = 120;
        public const int WAVE_STRAGGLER_MAX_COUNT = 3;
        /// <summary>
        /// 3 × 120 / 8 = 360 / 8 = 45 s. Integer division drops any remainder if WAVE_INTERVAL_S is
        /// changed to a value where 3 × interval is not a multiple of 8.
        /// </summary>
        public const int WAVE_STRAGGLER_GRACE_S = 3 * WAVE_INTERVAL_S / 8;
        public const int WAVE_BUDGET_BASE = 75;
        /// <summary>
        /// If the budget is BASE × wave^EXPONENT, wave 1 gets 75 and wave 10 gets 75 × 10^1.4 ≈ 75
        /// × 25.1 ≈ 1884.
        /// </summary>
        public const double WAVE_BUDGET_EXPONENT = 1.4;
        /// <summary>
        /// P_MULT_BASE + P_MULT_SPAN = 1.0. The span is the room between the base value and a
        /// multiplier of one.
        /// </summary>
        public const double P_MULT_BASE = 0.7;
        public const double P_MULT_SPAN = 0.3;
        /// <summary>
        /// If the multiplier is BASE + SPAN × players / REFERENCE, then 4 players give 1.0 and 2
        /// players give 0.85.
        /// </summary>
        public const int P_MULT_REFERENCE_PLAYERS = 4;
        public const int E_MULT_M1 = 1;
        public const int WAVE_SPAWN_CLUSTER_COUNT_MIN = 2;
        public const int WAVE_SPAWN_CLUSTER_COUNT_MAX = 4;
        public const int WAVE_SPAWN_WINDOW_S = 4;
        /// <summary>
        /// Over WAVE_SPAWN_WINDOW_S = 4 s, one cluster can emit up to 24 enemies at this rate.
        /// </summary>
        public const int WAVE_SPAWN_CLUSTER_RATE_PER_S = 6;
        /// <summary>
        /// The multiply comes before the divide, so the integer result is exact for even intervals:
        /// 120 × 3 / 2 = 180 s before the first wave.
        /// </summary>
        public const int FIRST_WAVE_WARMUP_S = WAVE_INTERVAL_S * 3 / 2;
        public const int WAVE_ARC_LENGTH_CELLS = 32;
        public const double WAVE_ARC_HEAT_DECAY = 0.5;
        public const int WAVE_TWO_ARC_MIN_WAVE = 5;
        /// <summary>
        /// A probability between 0 and 1, roughly one wave in three from WAVE_TWO_ARC_MIN_WAVE on.
        /// </summary>
        public const double WAVE_TWO_ARC_CHANCE = 0.35;
        /// <summary>
        /// Each template wave sits exactly 4 waves after its debut wave, equal to
        /// WAVE_ESCORT_LEAD_WAVES: brute 2 → 6, spitter 4 → 8, burster 7 → 11, ironclad 2 → 6,
        /// howitzer 6 → 10, salvo 9 → 13. All are literals, so that spacing is kept by hand.
        /// Stinger and lancer have template waves but no debut member.
        /// </summary>
        public const int BRUTE_TEMPLATE_WAVE = 6;
        public const int SPITTER_TEMPLATE_WAVE = 8;
        public const int BURSTER_TEMPLATE_WAVE = 11;
        public const int STINGER_TEMPLATE_WAVE = 7;
        public const int LANCER_TEMPLATE_WAVE = 9;
        public const int WAVE_ESCORT_LEAD_WAVES = 4;
        public const int BRUTE_DEBUT_WAVE = 2;
        public const int SPITTER_DEBUT_WAVE = 4;
        public const int BURSTER_DEBUT_WAVE = 7;
        /// <summary>
        /// This is negative, while every wave number set in this class is positive.
        /// </summary>
        public const int WAVE_FACTION_WITHHELD = -1;
        /// <summary>
        /// C# string == compares by value, so a mode string from elsewhere matches these when its
        /// characters and case agree.
        /// </summary>
        public const string ENEMY_FACTION_MODE_WEAVE = "weave";
        public const string ENEMY_FACTION_MODE_FOUNDRY = "foundry";
        public const string ENEMY_FACTION_MODE_RANDOM = "random";
        /// <summary>
        /// This refers to the "random" mode string, so changing ENEMY_FACTION_MODE_RANDOM also
        /// changes the default.
        /// </summary>
        public const string ENEMY_FACTION_MODE_DEFAULT = ENEMY_FACTION_MODE_RANDOM;
        public const double WAVE_FACTION_HEAT_DECAY = 0.5;
        public const int IRONCLAD_TEMPLATE_WAVE = 6;
        public const int HOWITZER_TEMPLATE_WAVE = 10;
        public const int SALVO_TEMPLATE_WAVE = 13;
        public const int IRONCLAD_DEBUT_WAVE = 2;
        public const int HOWITZER_DEBUT_WAVE = 6;
        public const int SALVO_DEBUT_WAVE = 9;
        public const int WAVE_ESCORT_BASE_COUNT = 2;
        public const int WAVE_ESCORT_COUNT_PER_WAVE = 2;
        public const double WAVE_ESCORT_MAX_BUDGET_FRACTION = 0.5;
        public const int WAVE_ESCORT_SUBSTITUTE_MIN_WAVE = 4;
        public const double WAVE_ESCORT_STINGER_SUBSTITUTE_CHANCE = 0.2;
        public const double WAVE_ESCORT_LANCER_SUBSTITUTE_CHANCE = 0.2;
        public const int AI_DIRECTOR_HISTORY_WAVES = 4;
        public const int AI_DIRECTOR_MAX_REPEAT = 2;
        public const int AI_DIRECTOR_WARMUP_LEAD_S = 30;
        /// <summary>
        /// 15 s observation steps give 8 observations per 120 s wave interval, and the 30 s warm-up
        /// lead spans two of them.
        /// </summary>
        public const int AI_DIRECTOR_OBSERVATION_INTERVAL_S = 15;
        public const double WAVE_HEAVY_SHARE_MIN = 0.15;
        /// <summary>
        /// 16, the same number as COLOSSUS_FINALE_WAVE; both are literals.
        /// </summary>
        public const int WAVE_HEAVY_SHARE_FULL_WAVE = 16;
        public const int WAVE_SUBWAVE_COUNT_BASE = 3;
        public const int WAVE_SUBWAVE_COUNT_MAX = 5;
        /// <summary>
        /// If the count rises by one every 4 waves from 3, it reaches the maximum of 5 after two
        /// steps, 8 waves in. Five subwaves with 12 s gaps spread over 48 s.
        /// </summary>
        public const int WAVE_SUBWAVE_COUNT_WAVES_PER_STEP = 4;
        public const double WAVE_SUBWAVE_ESCALATION = 0.5;
        public const int WAVE_SUBWAVE_GAP_S = 12;
        public const double WAVE_SUBWAVE_SECONDARY_ARC_CHANCE = 0.3;
        public const double WAVE_SUBWAVE_HEAVY_SKEW_FROM_FRACTION = 0.5;
        public const double WAVE_SUBWAVE_HEAVY_TEMPLATE_MIN_FRACTION = 0.5;
        public const double WAVE_THEME_HEAT_DECAY = 0.5;
        public const int WAVE_PULSE_BODY_TARGET = 70;
        public const int WAVE_ENEMY_MARK_MAX = 6;
        public const int WAVE_ENEMY_MARK_MIN_WAVE = 4;
        public const int WAVE_ENEMY_MARK_WAVES_PER_STEP = 2;
        public const int ECONOMY_CAP_GENERATORS_DEFAULT = 12;
        public const int ECONOMY_CAP_FABRICATORS_DEFAULT = 2;
        public const int ENGINEER_RATING_T1 = 1;
        public const int ENGINEER_RATING_T2 = 3;
        /// <summary>
        /// Ratings rise 1, 3, 5 by tier. If they are summed against ENGINEER_RATING_MAX_DEFAULT =
        /// 20, that fits twenty T1, six T2 with 2 to spare, or four T3.
        /// </summary>
        public const int ENGINEER_RATING_T3 = 5;
        /// <summary>
        /// This default sits inside ENGINEER_RATING_MAX (100).
        /// </summary>
        public const int ENGINEER_RATING_MAX_DEFAULT = 20;
        public const int ENGINEER_RATING_MAX = 100;
        public const int ECONOMY_CAP_UNLIMITED = 0;
        /// <summary>
        /// 0 for unlimited sits apart from every real cap from 1 up to this maximum. The generator
        /// default of 12 and fabricator default of 2 both lie within the 50.
        /// </summary>
        public const int ECONOMY_CAP_MAX = 50;
        public const int WAVE_CORRIDOR_SATURATION_BASE = 12;
        /// <summary>
        /// If saturation grows linearly by wave, wave 10 reaches 12 + 10 × 1.5 = 27.
        /// </summary>
        public const double WAVE_CORRIDOR_SATURATION_PER_WAVE = 1.5;
        public const double WAVE_CORRIDOR_THREAT_HEAVY = 0.5;
        /// <summary>
        /// 15 ticks at TICK_RATE_HZ = 15 is one second. A change to the tick rate changes the real
        /// interval.
        /// </summary>
        public const int WAVE_CORRIDOR_THREAT_INTERVAL_TICKS = 15;
        public const int HQ_HP = 5000;
        public const int HQ_DEPOT_SLOT_SIZE = 200;
        /// <summary>
        /// 2000 is ten times DEPOT_CAPACITY and five times MEDIUM_DEPOT_CAPACITY.
        /// </summary>
        public const int HQ_DEPOT_CAPACITY = 2000;
        /// <summary>
        /// This radius matches HQ_CONSTRUCTION_PAY_RADIUS (26), just as DEPOT_SUPPLY_RADIUS matches
        /// CONSTRUCTION_PAY_RADIUS (15). The pairs are kept equal by hand.
        /// </summary>
        public const int HQ_DEPOT_SUPPLY_RADIUS = 26;
        /// <summary>
        /// 60 starting bars pay for six mines at 10 bars each, or fifteen plain walls at 4.
        /// </summary>
        public const int STARTING_IRON_BARS_PER_PLAYER = 60;
        public const int CONSTRUCTION_PAY_RADIUS = 15;
        public const int HQ_CONSTRUCTION_PAY_RADIUS = 26;
        /// <summary>
        /// Applied to costs, 0.75 would cut a 20-bar press to 15 bars and a 1500-energy cost to
        /// 1125.
        /// </summary>
        public const double OUTPOST_ENGINEERING_COST_MULTIPLIER = 0.75;
        public const int OUTPOST_ENGINEERING_RANGE_TILES = 60;
        /// <summary>
        /// At 2 HP per second, repairing the 5000-HP HQ from near zero takes 2500 s and 5000 iron
        /// bars.
        /// </summary>
        public const int HQ_AUTO_REPAIR_HP_PER_S = 2;
        /// <summary>
        /// At 2 HP per second, HQ auto-repair uses 2 iron bars per second.
        /// </summary>
        public const int HQ_AUTO_REPAIR_IRON_BARS_PER_HP = 1;
        public const int COMMANDER_BUILD_POWER = 10;
        public const int ENGINEER_T1_BUILD_POWER = 5;
        public const int ENGINEER_T2_BUILD_POWER = 13;
        /// <summary>
        /// Build powers in this class: commander 10, engineers 5, 13 and 22 for T1 to T3, and the
        /// engineering suites 16 and 25.
        /// </summary>
        public const int DEFAULT_BUILD_UNITS_PER_S = 2;
        public const int CONSTRUCTION_ABANDON_GRACE_S = 30;
        public const double CONSTRUCTION_DECAY_SPEED = 0.1;
        public const double CONSTRUCTION_SITE_START_HP_FRACTION = 0.1;
        /// <summary>
        /// This is an int, so it can only express no refund or a full one. DEMOLISH_REFUND_FRACTION
        /// below is a double because it needs 0.5.
        /// </summary>
        public const int CONSTRUCTION_CANCEL_REFUND_FRACTION = 1;
        /// <summary>
        /// 0.5 of a 20-bar cost is 10 bars, but of an odd cost such as 15 it is 7.5.
        /// </summary>
        public const double DEMOLISH_REFUND_FRACTION = 0.5;
        public const int BARRIER_BUILD_TIME_S = 2;
        /// <summary>
        /// 2 s and 60 energy make the barrier the fastest and cheapest build in this group.
        /// </summary>
        public const int BARRIER_ENERGY_COST = 60;
        public const int REINFORCED_WALL_BUILD_TIME_S = 8;
        public const int LIGHT_TURRET_BUILD_TIME_S = 10;
        public const int LIGHT_TURRET_ENERGY_COST = 300;
        public const int AUTOCANNON_BUILD_TIME_S = 12;
        public const int AUTOCANNON_ENERGY_COST = 350;
        public const int MISSILE_TOWER_BUILD_TIME_S = 16;
        public const int MISSILE_TOWER_ENERGY_COST = 450;
        public const int SOLAR_T1_BUILD_TIME_S = 12;
        public const int SOLAR_T1_ENERGY_COST = 200;
        public const int SOLAR_T2_BUILD_TIME_S = 25;
        public const int SOLAR_T2_ENERGY_COST = 700;
        public const int MASS_FABRICATOR_BUILD_TIME_S = 36;
        public const int MASS_FABRICATOR_ENERGY_COST = 1800;
        public const int MASS_FABRICATOR_T2_BUILD_TIME_S = 100;
        public const int MASS_FABRICATOR_T2_ENERGY_COST = 9000;
        public const int MASS_STORAGE_T1_BUILD_TIME_S = 20;
        public const int MASS_STORAGE_T1_ENERGY_COST = 600;
        public const int MASS_STORAGE_T2_BUILD_TIME_S = 45;
        public const int MASS_STORAGE_T2_ENERGY_COST = 3500;
        public const int ENERGY_STORAGE_T1_BUILD_TIME_S = 18;
        public const int ENERGY_STORAGE_T1_ENERGY_COST = 600;
        public const int ENERGY_STORAGE_T2_BUILD_TIME_S = 40;
        public const int ENERGY_STORAGE_T2_ENERGY_COST = 3000;
        public const int FACTORY_T1_BUILD_TIME_S = 25;
        public const int FACTORY_T1_ENERGY_COST = 1200;
        public const int FACTORY_T2_BUILD_TIME_S = 120;
        public const int FACTORY_T2_ENERGY_COST = 9000;
        public const int GUN_TURRET_BUILD_TIME_S = 12;
        public const int GUN_TURRET_ENERGY_COST = 1500;
        public const int BEAM_TURRET_BUILD_TIME_S = 18;
        public const int BEAM_TURRET_ENERGY_COST = 3000;
        public const int MORTAR_BUILD_TIME_S = 18;
        /// <summary>
        /// Spread evenly over the build, the energy cost per second is about 189 for the mortar
        /// (3400 / 18), 240 for the heavy laser (6000 / 25) and 125 for the gun turret (1500 / 12).
        /// </summary>
        public const int MORTAR_ENERGY_COST = 3400;
        public const int HEAVY_LASER_BUILD_TIME_S = 25;
        public const int HEAVY_LASER_ENERGY_COST = 6000;
        public const int PICKET_ENERGY_COST = 750;
        public const int ENGINEER_T1_ENERGY_COST = 250;
        public const int ENGINEER_T2_ENERGY_COST = 900;
        /// <summary>
        /// A 20× speed turns a 120 s build into 6 s and a 10 s build into 0.5 s.
        /// </summary>
        public const int SANDBOX_BUILD_SPEED_MULTIPLIER = 20;
        /// <summary>
        /// One tick at 15 Hz, so a top-up every tick runs 15 times per second.
        /// </summary>
        public const int DEBUG_TOPUP_INTERVAL_TICKS = 1;
        public const int DEBUG_DEPOT_STOCK_PER_ITEM = 20;
        public const int DEBUG_DEPOT_SLOTS = 28;
        /// <summary>
        /// This equals DEBUG_DEPOT_SLOTS × DEBUG_DEPOT_STOCK_PER_ITEM = 28 × 20. It is written out
        /// and must be updated with either factor.
        /// </summary>
        public const int DEBUG_DEPOT_CAPACITY = 560;
        /// <summary>
        /// Twice GRID_SIZE. Any two cells on a 512 × 512 grid are at most about 724 cells apart, so
        /// this radius reaches the whole grid from any point.
        /// </summary>
        public const int DEBUG_CONSTRUCTION_PAY_RADIUS = 1024;
        /// <summary>
        /// 100 000, a hundred times ENERGY_STORAGE_BASE_HQ and well within the int range.
        /// </summary>
        public const int DEBUG_ENERGY_BANK = 100000;
        public const double DRONE_DOCK_RANGE_TILES = 2.2;
        public const int MINE_COST_IRON_BARS = 10;
        public const int SMELTER_COST_IRON_BARS = 10;
        public const int MUNITIONS_PLANT_COST_IRON_BARS = 15;
        public const int EXTRACTOR_COST_IRON_BARS = 15;
        public const int REFINERY_COST_IRON_BARS = 15;
        public const int PRESS_COST_IRON_BARS = 20;
        public const int LATTICE_PRESS_COST_IRON_BARS = 30;
        public const int LATTICE_PRESS_COST_CHARGE = 5;
        public const int BEAM_TURRET_COST_IRON_BARS = 15;
        public const int BEAM_TURRET_COST_CHARGE = 5;
        public const int HEAVY_LASER_COST_IRON_BARS = 25;
        public const int HEAVY_LASER_COST_CHARGE = 12;
        public const int MORTAR_COST_IRON_BARS = 20;
        public const int MORTAR_COST_CHARGE = 2;
        public const int BELT_COST_IRON_BARS = 1;
        public const int BELT_T2_COST_IRON_BARS = 2;
        public const int DEPOT_COST_IRON_BARS = 15;
        public const int GUN_TURRET_COST_IRON_BARS = 10;
        public const int SPLITTER_COST_IRON_BARS = 3;
        public const int SPLITTER_T2_COST_IRON_BARS = 6;
        /// <summary>
        /// Turret mass costs are each their own literal: gun 375, beam 750, mortar 850, heavy laser
        /// 1500.
        /// </summary>
        public const int GUN_TURRET_MASS_COST = 375;
        public const int BEAM_TURRET_MASS_COST = 750;
        public const int HEAVY_LASER_MASS_COST = 1500;
        public const int MORTAR_MASS_COST = 850;
        public const int FACTORY_T2_COST_FERROLITE = 10;
        public const int GENERATOR_MASS_COST = 100;
        public const int MEDIUM_GENERATOR_MASS_COST = 250;
        public const int PYLON_COST_IRON_BARS = 5;
        public const int PLACEABLE_COST_IRON_BARS = 1;
        public const int PRODUCTION_STRUCTURE_HP = 200;
        public const int DEPOT_HP = 300;
        public const int BELT_HP = 50;
        public const int SPLITTER_HP = 80;
        public const int STRUCTURE_DEATH_BLAST_MIN_DAMAGE = 1;
        /// <summary>
        /// A gap of up to 10 tiles for 8 bars, where ten plain belt tiles at 1 bar each would cost
        /// 10.
        /// </summary>
        public const int UNDERGROUND_MAX_GAP_TILES = 10;
        public const int UNDERGROUND_BELT_COST_IRON_BARS = 8;
        public const int UNDERGROUND_BELT_HP = 50;
        public const int GUN_TURRET_HP = 400;
        public const int PLACEABLE_HP = 100;
        public const int GENERATOR_HP = 200;
        public const int MEDIUM_GENERATOR_HP = 400;
        public const int PYLON_HP = 50;
        /// <summary>
        /// 15, the same as HQ_POWER_SUPPLY, against ACU_POWER_SUPPLY of 10. One generator covers
        /// three beam turrets at 4 each with 3 to spare.
        /// </summary>
        public const int GENERATOR_POWER_SUPPLY = 15;
        /// <summary>
        /// This is 2.5 times GENERATOR_POWER_SUPPLY (15). It is a double because the value is
        /// fractional.
        /// </summary>
        public const double MEDIUM_GENERATOR_POWER_SUPPLY = 37.5;
        /// <summary>
        /// Applied to supply, 1.25 lifts the generator to 18.75 and the medium generator to 46.875.
        /// </summary>
        public const double GENERATOR_OPTIMIZATION_SUPPLY_MULTIPLIER = 1.25;
        public const int GEOTHERMAL_PLANT_T1_FOOTPRINT = 2;
        public const int GEOTHERMAL_PLANT_T2_FOOTPRINT = 2;
        /// <summary>
        /// 45 is three times GENERATOR_POWER_SUPPLY, but as a literal.
        /// </summary>
        public const int GEOTHERMAL_PLANT_T1_POWER_SUPPLY = 45;
        /// <summary>
        /// The cast to double comes before the multiply and divide, so the result keeps its
        /// fraction: 45 × 5 / 2 = 112.5. In integer arithmetic 225 / 2 would give 112.
        /// </summary>
        public const double GEOTHERMAL_PLANT_T2_POWER_SUPPLY = (double)GEOTHERMAL_PLANT_T1_POWER_SUPPLY * 5 / 2;
        public const int GEOTHERMAL_PLANT_T1_MASS_COST = 300;
        public const int GEOTHERMAL_PLANT_T2_MASS_COST = 560;
        public const int GEOTHERMAL_PLANT_T1_ENERGY_COST = 840;
        /// <summary>
        /// Both geothermal tiers have energy cost 2.8 times mass cost: 300 × 2.8 = 840 and 560 ×
        /// 2.8 = 1568. The fusion reactors below keep the same ratio, 1125 × 2.8 = 3150 and 2500 ×
        /// 2.8 = 7000.
        /// </summary>
        public const int GEOTHERMAL_PLANT_T2_ENERGY_COST = 1568;
        public const int GEOTHERMAL_PLANT_T1_BUILD_TIME_S = 20;
        public const int GEOTHERMAL_PLANT_T2_BUILD_TIME_S = 40;
        public const int GEOTHERMAL_PLANT_T1_HP = 800;
        public const int GEOTHERMAL_PLANT_T2_HP = 1200;
        public const int GEOTHERMAL_PLANT_T1_DEATH_BLAST_DAMAGE = 150;
        public const int GEOTHERMAL_PLANT_T2_DEATH_BLAST_DAMAGE = 500;
        public const int GEOTHERMAL_PLANT_T1_DEATH_BLAST_RADIUS_TILES = 4;
        public const int GEOTHERMAL_PLANT_T2_DEATH_BLAST_RADIUS_TILES = 6;
        public const int FUSION_REACTOR_T2_FOOTPRINT = 2;
        public const int FUSION_REACTOR_T3_FOOTPRINT = 3;
        /// <summary>
        /// Derived from the geothermal T2 value, so 112.5 × 3 / 2 = 168.75. Changing
        /// GEOTHERMAL_PLANT_T1_POWER_SUPPLY moves both this and the T2 geothermal supply.
        /// </summary>
        public const double FUSION_REACTOR_T2_POWER_SUPPLY = GEOTHERMAL_PLANT_T2_POWER_SUPPLY * 3 / 2;
        /// <summary>
        /// 500 is an int, while T2's 168.75 is a double; T3 gives about 2.96 times the T2 supply.
        /// </summary>
        public const int FUSION_REACTOR_T3_POWER_SUPPLY = 500;
        public const int FUSION_REACTOR_T2_MASS_COST = 1125;
        public const int FUSION_REACTOR_T3_MASS_COST = 2500;
        public const int FUSION_REACTOR_T2_ENERGY_COST = 3150;
        public const int FUSION_REACTOR_T3_ENERGY_COST = 7000;
        public const int FUSION_REACTOR_T2_BUILD_TIME_S = 75;
        public const int FUSION_REACTOR_T3_BUILD_TIME_S = 170;
        public const int FUSION_REACTOR_T2_HP = 1200;
        public const int FUSION_REACTOR_T3_HP = 1800;
        public const int FUSION_REACTOR_T2_FUEL_BURN_TIME_S = 8;
        public const int FUSION_REACTOR_T3_FUEL_BURN_TIME_S = 12;
        public const int FUSION_REACTOR_T2_FUEL_CAPACITY = 10;
        /// <summary>
        /// A full fuel store lasts 10 × 8 = 80 s for T2 and 6 × 12 = 72 s for T3 if one unit burns
        /// per burn time.
        /// </summary>
        public const int FUSION_REACTOR_T3_FUEL_CAPACITY = 6;
        /// <summary>
        /// This takes the T2 reactor's power supply, 168.75, as its value. It is a double, unlike
        /// the integer T3 death blast damage next to it.
        /// </summary>
        public const double FUSION_REACTOR_T2_DEATH_BLAST_DAMAGE = FUSION_REACTOR_T2_POWER_SUPPLY;
        public const int FUSION_REACTOR_T3_DEATH_BLAST_DAMAGE = 500;
        public const int FUSION_REACTOR_T2_DEATH_BLAST_RADIUS_TILES = 4;
        public const int FUSION_REACTOR_T3_DEATH_BLAST_RADIUS_TILES = 6;
        /// <summary>
        /// 19 tiles, four beyond PYLON_COVERAGE_RADIUS of 15.
        /// </summary>
        public const int STARTING_PYLON_RING_RANGE = 19;
        /// <summary>
        /// C# constants may refer to members declared further down, such as PYLON_COVERAGE_RADIUS,
        /// as long as no cycle forms. This resolves to 15.
        /// </summary>
        public const int COMMANDER_SPAWN_RING_RADIUS = PYLON_COVERAGE_RADIUS;
        /// <summary>
        /// PYLON_FOOTPRINT + 2 = 3 cells.
        /// </summary>
        public const int COMMANDER_SPAWN_RING_LAP_STEP = PYLON_FOOTPRINT + 2;
        public const int PYLON_COVERAGE_RADIUS = 15;
        /// <summary>
        /// Coverage and connect radii are both 15 but separate literals. The long-range pylon's
        /// coverage follows the coverage member and its connect radius follows this one.
        /// </summary>
        public const int PYLON_CONNECT_RADIUS = 15;
        public const int LONG_RANGE_PYLON_REACH_MULTIPLE = 2;
        public const int LONG_RANGE_PYLON_COVERAGE_RADIUS = PYLON_COVERAGE_RADIUS;
        /// <summary>
        /// 15 × 2 = 30. Only the connect radius is multiplied; LONG_RANGE_PYLON_COVERAGE_RADIUS
        /// stays at the plain pylon's 15.
        /// </summary>
        public const int LONG_RANGE_PYLON_CONNECT_RADIUS = PYLON_CONNECT_RADIUS * LONG_RANGE_PYLON_REACH_MULTIPLE;
        public const int LONG_RANGE_PYLON_FOOTPRINT = 2;
        public const int LONG_RANGE_PYLON_COST_IRON_BARS = 10;
        public const int LONG_RANGE_PYLON_HP = 200;
        public const int HQ_POWER_SUPPLY = 15;
        /// <summary>
        /// 21 tiles, 6 more than a pylon's 15.
        /// </summary>
        public const int HQ_POWER_COVERAGE_RADIUS = 21;
        public const int BEAM_TURRET_POWER_DRAW = 4;
        public const int HEAVY_LASER_POWER_DRAW = 9;
        public const int STASIS_EMITTER_POWER_DRAW = 2;
        /// <summary>
        /// Power draws here are small next to a 15-supply generator: beam 4, heavy laser 9, stasis
        /// 2, radar 3.
        /// </summary>
        public const int RADAR_POWER_DRAW = 3;
        public const int SHIELD_GENERATOR_T2_HP = 900;
        public const int SHIELD_GENERATOR_T3_HP = 1500;
        public const int SHIELD_GENERATOR_T2_RADIUS_TILES = 7;
        public const int SHIELD_GENERATOR_T3_RADIUS_TILES = 11;
        public const int SHIELD_GENERATOR_T2_POOL = 1500;
        public const int SHIELD_GENERATOR_T3_POOL = 10000;
        public const int SHIELD_GENERATOR_T2_REGEN_PER_S = 25;
        /// <summary>
        /// Regenerating a full pool from empty takes 1500 / 25 = 60 s for T2 and 10 000 / 130 ≈ 77
        /// s for T3.
        /// </summary>
        public const int SHIELD_GENERATOR_T3_REGEN_PER_S = 130;
        public const int SHIELD_GENERATOR_REGEN_DELAY_S = 5;
        public const int SHIELD_GENERATOR_DOWN_TIME_S = 20;
        public const int SHIELD_GENERATOR_T2_POWER_DRAW = 12;
        public const int SHIELD_GENERATOR_T3_POWER_DRAW = 25;
        public const int SHIELD_GENERATOR_T2_BUILD_TIME_S = 40;
        public const int SHIELD_GENERATOR_T3_BUILD_TIME_S = 70;
        public const int SHIELD_GENERATOR_T2_COST_IRON_BARS = 30;
        public const int SHIELD_GENERATOR_T3_COST_IRON_BARS = 60;
        public const int SHIELD_GENERATOR_T2_COST_ALLOY_BARS = 10;
        public const int SHIELD_GENERATOR_T3_COST_ALLOY_BARS = 22;
        public const int SHIELD_GENERATOR_T3_COST_SHIELD_CORES = 4;
        public const int SHIELD_GENERATOR_T2_FLUX_CELL_CAPACITY = 6;
        /// <summary>
        /// At SHIELD_GENERATOR_FLUX_CELL_BURN_TIME_S of 4 s per cell, a full flux store lasts 24 s
        /// for T2 and 40 s for T3.
        /// </summary>
        public const int SHIELD_GENERATOR_T3_FLUX_CELL_CAPACITY = 10;
        /// <summary>
        /// A third of the pool: about 495 of 1500 for T2 and 3300 of 10 000 for T3.
        /// </summary>
        public const double SHIELD_GENERATOR_FLUX_CELL_POOL_FRACTION = 0.33;
        public const int SHIELD_GENERATOR_FLUX_CELL_BURN_TIME_S = 4;
        public const double SHIELD_GENERATOR_FLUX_MIN_POWER_LEVEL = 0.5;
        public const int SHIELD_GENERATOR_RETROFIT_IRON_BAR_COST = 45;
        public const int SHIELD_GENERATOR_RETROFIT_ALLOY_BAR_COST = 15;
        /// <summary>
        /// A retrofit costs 45 iron and 15 alloy bars over 20 s. Building a T3 outright costs 60
        /// iron and 22 alloy bars plus 4 shield cores.
        /// </summary>
        public const int SHIELD_GENERATOR_RETROFIT_DURATION_S = 20;
        public const int DRONE_PAD_POWER_DRAW = 4;
        public const int LATTICE_PRESS_POWER_DRAW = 5;
        public const int REFINERY_POWER_DRAW = 4;
        public const int PRESS_POWER_DRAW = 3;
        public const int SMELTER_POWER_DRAW = 2;
        /// <summary>
        /// 40 tiles. DETECTION_RADAR refers to this member, while
        /// RADAR_METEOR_FORECAST_RADIUS_TILES is a separate literal 40.
        /// </summary>
        public const int RADAR_COVERAGE_RADIUS = 40;
        public const int RADAR_COST_IRON_BARS = 25;
        public const int RADAR_COST_CHARGE = 10;
        public const int RADAR_FOOTPRINT = 1;
        public const int RADAR_HP = 200;
        /// <summary>
        /// 120 × 3 / 4 = 90 s of warning.
        /// </summary>
        public const int RADAR_LEAD_TIME_S_4_5 = WAVE_INTERVAL_S * 3 / 4;
        /// <summary>
        /// 120 / 2 = 60 s. This is the shorter warning paired with RADAR_SIX_PLAYER_THRESHOLD.
        /// </summary>
        public const int RADAR_LEAD_TIME_S_6 = WAVE_INTERVAL_S / 2;
        public const int RADAR_SIX_PLAYER_THRESHOLD = 6;
        public const int RADAR_UNCOVERED_WARNING_S = 15;
        public const int WAVE_DIRECTION_REVEAL_S = 60;
        public const double HQ_ENGAGE_RADIUS_TILES = 1.2;
        public const double BLOCKING_LOOKAHEAD_TILES = 0.7;
        /// <summary>
        /// The release radius below is 2 tiles larger than this acquire radius. That gap means a
        /// target sitting right at the edge is not dropped and picked up again.
        /// </summary>
        public const int ENEMY_AGGRO_RADIUS_TILES = 4;
        public const int ENEMY_AGGRO_RELEASE_RADIUS_TILES = 6;
        /// <summary>
        /// 5 ticks is a third of a second at 15 Hz.
        /// </summary>
        public const int ENEMY_AGGRO_SCAN_INTERVAL_TICKS = 5;
        public const int ENEMY_ENGAGE_RADIUS_TILES = 6;
        public const int ENEMY_UNIT_RELEASE_RADIUS_TILES = 11;
        public const int ENEMY_UNIT_RELEASE_MARGIN_TILES = 2;
        public const int ENEMY_STRUCTURE_RELEASE_MARGIN_TILES = 2;
        public const double ENEMY_MELEE_REACH_TILES = 0.6;
        public const int ENEMY_RETALIATION_RANGE_TILES = 16;
        public const int ENEMY_RETALIATION_MEMORY_S = 4;
        public const int ENEMY_ASSIST_WARN_RADIUS_TILES = 4;
        public const int ENEMY_ASSIST_CHAIN_DEPTH = 3;
        public const double HQ_APPROACH_RADIUS_TILES = 1.5;
        /// <summary>
        /// Keep this at or below ENEMY_SPEED_SCALE_MAX. Together they span ±10% around nominal
        /// speed.
        /// </summary>
        public const double ENEMY_SPEED_SCALE_MIN = 0.9;
        public const double ENEMY_SPEED_SCALE_MAX = 1.1;
        /// <summary>
        /// 0.18 radians is about 10.3°.
        /// </summary>
        public const double ENEMY_LANE_BIAS_MAX_RAD = 0.18;
        public const int ENEMY_WAYPOINT_COUNT = 12;
        public const int ENEMY_WAYPOINT_DISC_RADIUS_TILES = 32;
        public const int ENEMY_WAYPOINT_ARRIVAL_TILES = 2;
        /// <summary>
        /// 120 × 5 = 600 s, five wave intervals.
        /// </summary>
        public const int ENEMY_WAYPOINT_TIMEOUT_S = WAVE_INTERVAL_S * 5;
        public const int ENEMY_PATH_OFFSET_MAX_TILES = 8;
        public const int ENEMY_PATH_OFFSET_TAPER_TILES = 16;
        public const double ENEMY_PACK_MAX_RETINUE_FRACTION = 0.5;
        public const int ENEMY_PACK_MIN_LEAD_TILES = 3;
        public const int ENEMY_PACK_LEASH_TAPER_TILES = 2;
        public const double ENEMY_SEPARATION_RADIUS_TILES = 0.9;
        public const double ENEMY_SEPARATION_LONGITUDINAL_WEIGHT = 0.4;
        public const int ENEMY_SEPARATION_LATERAL_WEIGHT = 1;
        /// <summary>
        /// 2.5 tiles per second, the same as COMMANDER_UNIT_MAX_PUSH_TILES_PER_S but written
        /// separately.
        /// </summary>
        public const double ENEMY_SEPARATION_MAX_PUSH_TILES_PER_S = 2.5;
        public const double COMMANDER_UNIT_RADIUS_TILES = 0.4;
        /// <summary>
        /// Twice the unit radius, 0.8 tiles, so the distance is measured between centres of two
        /// touching units.
        /// </summary>
        public const double COMMANDER_UNIT_SEPARATION_RADIUS_TILES = COMMANDER_UNIT_RADIUS_TILES * 2;
        public const double COMMANDER_UNIT_MAX_PUSH_TILES_PER_S = 2.5;
        public const int COMMANDER_GROUP_MOVE_SLOT_RADIUS_TILES = 2;
        public const double COMMANDER_BUILD_SPOT_EDGE_MARGIN_TILES = 0.5;
        /// <summary>
        /// A 512-cell grid divided into cells of 8 gives 64 hash cells per side.
        /// </summary>
        public const int SPATIAL_HASH_CELL_SIZE = 8;
        public const int TITANIUM_PRIMARY_SIZE = 2;
        public const int TITANIUM_REGROWTH_INTERVAL_S = 5;
        /// <summary>
        /// One ore per 5 s pulse is 0.2 ore per second.
        /// </summary>
        public const int TITANIUM_REGROWTH_ORE_PER_PULSE = 1;
        public const int EXCAVATION_HUB_LINK_RADIUS_TILES = 12;
        public const double DIG_HEAD_CELL_RANGE_TILES = 2.5;
        public const double DIG_HEAD_TITANITE_ORE_PER_S = 0.5;
        public const int EXCAVATION_HUB_HEAD_CAPACITY = 3;
        public const int EXCAVATION_ROBOTICS_HEAD_CAPACITY = 4;
        /// <summary>
        /// At 0.5 ore per second per head, a hub with 3 heads yields 1.5. With robotics, 4 heads at
        /// 1.25 times speed yield 2.5 per second.
        /// </summary>
        public const double EXCAVATION_ROBOTICS_SPEED_MULTIPLIER = 1.25;
        public const int DIG_HEAD_RELOCATION_S = 5;
        public const int EXCAVATION_HUB_OUTPUT_BUFFER_CAP = 10;
        public const int METEOR_FIELD_RESERVE = 600;
        /// <summary>
        /// 120 × 3 / 8 = 45 s.
        /// </summary>
        public const int METEOR_WARNING_S = WAVE_INTERVAL_S * 3 / 8;
        public const int METEOR_UNSCOUTED_WARNING_S = 15;
        public const int RADAR_METEOR_FORECAST_RADIUS_TILES = 40;
        public const int METEOR_MILESTONE_WAVE_INTERVAL = 3;
        public const double METEOR_FIELD_DECAY_PER_S = 0.4;
        public const double FIELD_TAP_FLOW_PER_S = 0.375;
        /// <summary>
        /// The field tap's 0.375 per second is 1.5 times the condenser's 0.25.
        /// </summary>
        public const double ISOTOPE_CONDENSER_FLOW_PER_S = 0.25;
        public const double CONDUIT_ADJACENCY_RANGE_TILES = 2.5;
        public const int ISOTOPE_TARGET_AGGRO_RADIUS_TILES = 16;
        public const int RESEARCH_UPGRADE_CORES = 20;
        public const int RESEARCH_TIER_2_CORES = 60;
        public const int RESEARCH_TIER_3_CORES = 60;
        /// <summary>
        /// Upgrades at 20 cores and tiers 2 and 3 at 60 each come to 140 cores in all.
        /// </summary>
        public const int RESEARCH_LAB_SPARE_CORES = 10;
        public const int SIGHT_STRUCTURE_DEFAULT = 6;
        public const int SIGHT_LOGISTICS = 1;
        public const int SIGHT_HQ = 20;
        /// <summary>
        /// Each SIGHT_ member built from it is its weapon range plus this margin. For example, the
        /// light turret sees 15 + 1 = 16 and the plasma T3 sees 38 + 1 = 39.
        /// </summary>
        public const int TURRET_SIGHT_MARGIN = 1;
        public const int SIGHT_LIGHT_TURRET = LIGHT_TURRET_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_MISSILE_TOWER = MISSILE_TOWER_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_AUTOCANNON = AUTOCANNON_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_GUN_TURRET = GUN_TURRET_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_BEAM_TURRET = BEAM_TURRET_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_HEAVY_LASER = HEAVY_LASER_RANGE + TURRET_SIGHT_MARGIN;
        public const double MORTAR_SIGHT_FRACTION = 0.5;
        /// <summary>
        /// The cast truncates toward zero, and here 48 × 0.5 = 24 exactly. With an odd range such
        /// as 47, the sight would drop to 23, not round up to 24.
        /// </summary>
        public const int SIGHT_MORTAR = (int)(MORTAR_RANGE * MORTAR_SIGHT_FRACTION);
        /// <summary>
        /// This uses integer division and does not read MORTAR_SIGHT_FRACTION, so a change to that
        /// fraction affects only the regular mortar. Here 48 / 2 = 24.
        /// </summary>
        public const int SIGHT_SUPER_MORTAR = SUPER_MORTAR_RANGE / 2;
        public const int SIGHT_PLASMA_T1 = PLASMA_T1_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_PLASMA_T2 = PLASMA_T2_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_PLASMA_T3 = PLASMA_T3_RANGE + TURRET_SIGHT_MARGIN;
        public const int SIGHT_RAILGUN = RAILGUN_RANGE + TURRET_SIGHT_MARGIN;
        /// <summary>
        /// This is a literal, not a reference. It equals MORTAR_RANGE and SUPER_MORTAR_RANGE (both
        /// 48) and does not move if those do.
        /// </summary>
        public const int LONGEST_T2_TURRET_RANGE = 48;
        public const int WATCHTOWER_SIGHT_MARGIN = 3;
        /// <summary>
        /// 48 + 3 = 51 tiles.
        /// </summary>
        public const int SIGHT_WATCHTOWER = LONGEST_T2_TURRET_RANGE + WATCHTOWER_SIGHT_MARGIN;
        public const int SIGHT_RADAR = 3;
        public const int SIGHT_COMMANDER = 12;
        public const int SIGHT_ENGINEER = 8;
        /// <summary>
        /// Picket sight 18 is 6 tiles beyond its 12-tile weapon. Commander sight is 12 and
        /// commander detection 16.
        /// </summary>
        public const int SIGHT_PICKET = 18;
        public const int DETECTION_RADAR = RADAR_COVERAGE_RADIUS;
        public const int DETECTION_COMMANDER = 16;
        public const bool MORTAR_CAN_TARGET_DETECTED = true;
        public const bool SUPER_MORTAR_CAN_TARGET_DETECTED = true;
        /// <summary>
        /// The plasma family is the one set to false among these three flags.
        /// </summary>
        public const bool PLASMA_CAN_TARGET_DETECTED = false;
        public const double ENEMY_AIM_TURN_RATE_RAD_PER_S = 2.4;
        public const double RUNNER_BODY_RADIUS_TILES = 0.42;
        public const double BRUTE_BODY_RADIUS_TILES = 0.8;
        public const double LANCER_BODY_RADIUS_TILES = 0.8;
        public const double SPITTER_BODY_RADIUS_TILES = 0.55;
        public const double BURSTER_BODY_RADIUS_TILES = 0.45;
        public const double COLOSSUS_BODY_RADIUS_TILES = 1.9;
        public const double SPIDER_EXPERIMENTAL_BODY_RADIUS_TILES = 3.2;
        public const double STINGER_BODY_RADIUS_TILES = 0.38;
        public const double ENEMY_SEPARATION_SLACK = 1.25;
        public const double RUNNER_PULSE_SCATTER_TILES = 0.9;
        public const int FACTORY_T3_FOOTPRINT = 4;
        public const int FACTORY_T3_HP = 1800;
        public const int FACTORY_T3_MASS_COST = 3000;
        public const int FACTORY_T3_COST_ALLOY_PLATES = 25;
        public const int FACTORY_T3_COST_CONTROL_MODULES = 10;
        public const int FACTORY_T3_ENERGY_COST = 25000;
        public const int FACTORY_T3_BUILD_TIME_S = 200;
        public const int FACTORY_T3_POWER_DRAW = 16;
        public const int ENGINEER_T3_HP = 450;
        public const int ENGINEER_T3_MASS_COST = 400;
        public const int ENGINEER_T3_ENERGY_COST = 3000;
        public const int ENGINEER_T3_BUILD_TIME_S = 180;
        public const int ENGINEER_T3_BUILD_POWER = 22;
        public const double COMBAT_UNIT_COST_PREMIUM = 1.5;
        /// <summary>
        /// Applied together, 0.5 × 1.5 gives 0.75 of the base HP.
        /// </summary>
        public const double COMBAT_UNIT_HP_FRACTION = 0.5;
        public const double COMBAT_UNIT_HP_UPLIFT = 1.5;
        /// <summary>
        /// 3.5, the same value as ENGINEER_SPEED_TILES_PER_S (14 / 4.0) but written separately. The
        /// dragoon and ranger speeds refer to this member; the warden's 2.8 does not.
        /// </summary>
        public const double COMBAT_UNIT_SPEED_TILES_PER_S = 3.5;
        public const int DRAGOON_RANGE_TILES = 12;
        public const int DRAGOON_BULLET_DAMAGE = 2;
        public const int DRAGOON_BULLET_RATE_HZ = 10;
        public const int DRAGOON_BURST_SHOTS = 14;
        public const int DRAGOON_SUSTAINED_DPS = 20;
        /// <summary>
        /// This is the pause that makes a 14-shot burst average DRAGOON_SUSTAINED_DPS. 14 × 2 = 28
        /// damage at 20 per second gives a 1.4 s cycle, and the burst itself spans 13 gaps of 0.1
        /// s, which is 1.3 s. 1.4 − 1.3 in double arithmetic yields this value rather than exactly
        /// 0.1. It is a literal, so editing the shot count, damage, rate or sustained DPS leaves it
        /// unchanged.
        /// </summary>
        public const double DRAGOON_BURST_SPINDOWN_S = 0.09999999999999987;
        public const int DRAGOON_HP = 165;
        public const int DRAGOON_MASS_COST = 675;
        public const int DRAGOON_ENERGY_COST = 2600;
        public const int DRAGOON_BUILD_TIME_S = 12;
        public const double DRAGOON_SPEED_TILES_PER_S = COMBAT_UNIT_SPEED_TILES_PER_S;
        public const int RANGER_RANGE_TILES = 13;
        public const int RANGER_SALVO_SIZE = 4;
        public const int RANGER_MISSILE_DAMAGE = 20;
        public const double RANGER_SALVO_INTERVAL_S = 0.2;
        public const int RANGER_SUSTAINED_DPS = 16;
        /// <summary>
        /// This reload matches RANGER_SUSTAINED_DPS. A salvo of 4 × 20 = 80 damage at 16 per second
        /// is a 5 s cycle, and the salvo spans 3 gaps of 0.2 s, which is 0.6 s. That leaves 5 − 0.6
        /// = 4.4 s. It does not update if the salvo size, damage, interval or sustained DPS change.
        /// </summary>
        public const double RANGER_SALVO_RELOAD_S = 4.4;
        public const int RANGER_MISSILE_BLAST_RADIUS_TILES = 0;
        public const int RANGER_MISSILE_SCATTER_RADIUS_TILES = 0;
        public const double RANGER_MISSILE_FLIGHT_BASE_S = 0.3;
        /// <summary>
        /// At 13 tiles, flight takes 0.3 + 13 × 0.05 = 0.95 s.
        /// </summary>
        public const double RANGER_MISSILE_FLIGHT_PER_TILE_S = 0.05;
        public const int RANGER_HP = 210;
        public const int RANGER_MASS_COST = 750;
        public const int RANGER_ENERGY_COST = 3400;
        public const int RANGER_BUILD_TIME_S = 16;
        public const double RANGER_SPEED_TILES_PER_S = COMBAT_UNIT_SPEED_TILES_PER_S;
        public const int WARDEN_CHARGE_TIME_S = 3;
        public const int WARDEN_DPS = 55;
        /// <summary>
        /// This is derived, so it tracks both factors: 55 × 3 = 165 damage per charged shot.
        /// </summary>
        public const int WARDEN_SHOT_DAMAGE = WARDEN_DPS * WARDEN_CHARGE_TIME_S;
        public const int WARDEN_RANGE_TILES = 16;
        public const int WARDEN_HP = 450;
        public const int WARDEN_MASS_COST = 2250;
        public const int WARDEN_ENERGY_COST = 9000;
        public const int WARDEN_BUILD_TIME_S = 50;
        /// <summary>
        /// 2.8 is 80% of the 3.5 combat unit speed, as its own literal.
        /// </summary>
        public const double WARDEN_SPEED_TILES_PER_S = 2.8;
        public const int UNIT_AUTO_ACQUIRE_MARGIN_TILES = 1;
        /// <summary>
        /// This is one tile wider than UNIT_AUTO_ACQUIRE_MARGIN_TILES, the same pattern as the
        /// enemy acquire and release pair.
        /// </summary>
        public const int UNIT_AUTO_RELEASE_MARGIN_TILES = 2;
        public const int UNIT_AUTO_ACQUIRE_LEASH_TILES = 1;
        public const int UNIT_AUTO_ACQUIRE_SCAN_INTERVAL_TICKS = 5;
        public const int UNIT_RETALIATION_MEMORY_S = 4;
        public const int UNIT_RETALIATION_RANGE_TILES = 22;
        /// <summary>
        /// Retaliation and attack-move leashes are 6 tiles, against the 1-tile auto-acquire leash.
        /// </summary>
        public const int UNIT_RETALIATE_LEASH_TILES = 6;
        public const int UNIT_ATTACK_MOVE_LEASH_TILES = 6;
        /// <summary>
        /// π / 4 each side gives a 90° total arc.
        /// </summary>
        public const double UNIT_TURRET_ARC_HALF_RAD = System.Math.PI / 4;
        public const int UNIT_ASSIST_WARN_RADIUS_TILES = 2;
        public const int UNIT_ASSIST_CHAIN_DEPTH = 3;
        public const int DRAGOON_SIGHT = DRAGOON_RANGE_TILES + TURRET_SIGHT_MARGIN;
        public const int RANGER_SIGHT = RANGER_RANGE_TILES + TURRET_SIGHT_MARGIN;
        /// <summary>
        /// 13, 14 and 17 tiles: each weapon range plus TURRET_SIGHT_MARGIN.
        /// </summary>
        public const int WARDEN_SIGHT = WARDEN_RANGE_TILES + TURRET_SIGHT_MARGIN;
        public const int COMMANDER_MODULE_ENGINEERING_SUITE_MASS = 100;
        public const int COMMANDER_MODULE_ENGINEERING_SUITE_ENERGY = 400;
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_MASS = 250;
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_ENERGY = 2000;
        public const int COMMANDER_MODULE_HEAVY_CANNON_MASS = 40;
        public const int COMMANDER_MODULE_HEAVY_CANNON_ENERGY = 150;
        public const int COMMANDER_MODULE_OVERCHARGE_PROJECTOR_MASS = 50;
        public const int COMMANDER_MODULE_OVERCHARGE_PROJECTOR_ENERGY = 300;
        public const int COMMANDER_MODULE_RAPID_CANNON_MASS = 100;
        public const int COMMANDER_MODULE_RAPID_CANNON_ENERGY = 900;
        public const int COMMANDER_MODULE_REPAIR_LATHE_MASS = 90;
        public const int COMMANDER_MODULE_REPAIR_LATHE_ENERGY = 400;
        public const int COMMANDER_MODULE_OMNI_SENSOR_MASS = 70;
        public const int COMMANDER_MODULE_OMNI_SENSOR_ENERGY = 350;
        public const int COMMANDER_MODULE_SHIELD_BUBBLE_MASS = 110;
        public const int COMMANDER_MODULE_SHIELD_BUBBLE_ENERGY = 1000;
        public const int COMMANDER_MODULE_TIER_2_BLUEPRINTS_MASS = 500;
        public const int COMMANDER_MODULE_TIER_2_BLUEPRINTS_ENERGY = 4000;
        public const int COMMANDER_MODULE_TIER_3_BLUEPRINTS_MASS = 1000;
        /// <summary>
        /// T3 blueprints cost twice the T2 blueprints: 1000 mass and 8000 energy against 500 and
        /// 4000.
        /// </summary>
        public const int COMMANDER_MODULE_TIER_3_BLUEPRINTS_ENERGY = 8000;
        public const int COMMANDER_ADVANCED_MODULE_TECH_TIER = 2;
        public const int COMMANDER_TIER_3_BLUEPRINTS_TECH_TIER = 3;
        public const int COMMANDER_REFIT_BASIC_TIME_S = 30;
        /// <summary>
        /// Advanced refits take 60 s, twice the basic 30.
        /// </summary>
        public const int COMMANDER_REFIT_ADVANCED_TIME_S = 60;
        public const int COMMANDER_HEAVY_CANNON_DAMAGE = 25;
        public const int COMMANDER_HEAVY_CANNON_RANGE_TILES = 8;
        public const int COMMANDER_RAPID_CANNON_DAMAGE = 45;
        public const int COMMANDER_RAPID_CANNON_RANGE_TILES = 10;
        public const int COMMANDER_OVERCHARGE_DAMAGE = 1000;
        public const int COMMANDER_OVERCHARGE_ENERGY_PER_SHOT = 500;
        public const int COMMANDER_OVERCHARGE_COOLDOWN_S = 20;
        public const int COMMANDER_OVERCHARGE_RANGE_TILES = 12;
        public const double COMMANDER_OVERCHARGE_WIDTH_TILES = 1.5;
        /// <summary>
        /// At 60 tiles per second a bolt crosses the 12-tile range in 0.2 s. 1000 damage for 500
        /// energy is 2 damage per energy. With the 20 s cooldown, the average is at most 50 damage
        /// per second.
        /// </summary>
        public const int COMMANDER_OVERCHARGE_BOLT_SPEED_TILES_PER_S = 60;
        public const int COMMANDER_MODULE_ENGINEERING_SUITE_BUILD_POWER = 16;
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_BUILD_POWER = 25;
        public const int COMMANDER_MODULE_ENGINEERING_SUITE_MASS_STORAGE = 50;
        public const int COMMANDER_MODULE_ENGINEERING_SUITE_ENERGY_STORAGE = 100;
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_MASS_STORAGE = 150;
        /// <summary>
        /// The field suite stores 150 mass and 400 energy, three and four times the basic suite's
        /// 50 and 100.
        /// </summary>
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_ENERGY_STORAGE = 400;
        public const double COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_INCOME_FRACTION = 0.5;
        /// <summary>
        /// 0.5 × 1 = 0.5 mass per second. It follows MASS_ACU_INCOME_PER_S.
        /// </summary>
        public const double COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_MASS_INCOME_PER_S = COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_INCOME_FRACTION * MASS_ACU_INCOME_PER_S;
        public const int COMMANDER_MODULE_FIELD_ENGINEERING_SUITE_ENERGY_SUPPLY = 5;
        public const int COMMANDER_MODULE_OMNI_SENSOR_SIGHT_TILES = 35;
        public const int COMMANDER_REPAIR_LATHE_DRONES = 4;
        public const int COMMANDER_REPAIR_LATHE_RANGE_TILES = 8;
        public const int COMMANDER_REPAIR_LATHE_HP_PER_S = 20;
        public const int COMMANDER_REPAIR_LATHE_MASS_PER_S = 1;
        /// <summary>
        /// 20 HP per second for 1 mass per second is 20 HP per mass, twice the commander's 10 HP
        /// per iron bar, plus 4 energy per second.
        /// </summary>
        public const int COMMANDER_REPAIR_LATHE_ENERGY_PER_S = 4;
        public const int COMMANDER_SHIELD_BUBBLE_RADIUS_TILES = 6;
        public const int COMMANDER_SHIELD_BUBBLE_POOL = 800;
        public const int COMMANDER_SHIELD_BUBBLE_REGEN_PER_S = 13;
        /// <summary>
        /// An 800 pool at 13 per second refills in about 61.5 s, drawing 25 energy per second
        /// meanwhile.
        /// </summary>
        public const int COMMANDER_SHIELD_BUBBLE_ENERGY_PER_S = 25;
        public const int AIR_WAVE_MIN_WAVE = 4;
        public const double AIR_WAVE_CHANCE = 0.38;
        public const double AIR_WAVE_BUDGET_SHARE = 0.3;
        public const int AIR_WAVE_LOOKAHEAD = 2;
        public const double AIR_WAVE_CRUCIBLE_CHANCE = 0.22;
        public const int AIR_WAVE_MAX_CRUCIBLES = 2;
        /// <summary>
        /// This is also one second at 15 Hz.
        /// </summary>
        public const int AIR_TARGET_RESCAN_TICKS = 15;
        /// <summary>
        /// π / 6 is 30°.
        /// </summary>
        public const double AIR_ATTACK_CONE_RAD = System.Math.PI / 6;
        public const double AIR_RUN_EGRESS_RADII = 2.2;
        public const double AIR_RUN_APPROACH_RADII = 2.8;
        public const int AIR_RUN_RETURN_TIMEOUT_S = 16;
        public const double AIR_BANK_MAX_RAD = 0.5;
        public const int AIR_FIGHTER_GUNS = 4;
        public const int AIR_BULLET_SPEED = 32;
        public const int AIR_BOMBS_PER_RUN = 6;
        public const double AIR_BOMB_GAP_S = 0.12;
        public const double AIR_BOMB_FALL_S = 0.8;
        public const int AIR_BOMB_DAMAGE = 45;
        /// <summary>
        /// Six bombs of 45 damage make 270 per run, released over 5 gaps of 0.12 s, 0.6 s.
        /// </summary>
        public const double AIR_BOMB_RADIUS = 1.65;
        public const double AIR_VTOL_ARRIVAL_TILES = 0.35;
        public const double AIR_VTOL_ENGAGE_MULTIPLIER = 1.4;
        public const int BULWARK_SHIELD_POOL = 700;
        public const int BULWARK_SHIELD_RADIUS = 5;
        public const int BULWARK_SHIELD_RECHARGE_PER_S = 30;
        /// <summary>
        /// A 700 pool at 30 per second refills in about 23.3 s, after a 10 s restart.
        /// </summary>
        public const int BULWARK_SHIELD_RESTART_S = 10;
        public const double BULWARK_ESCORT_DISTANCE = 2.8;
        /// <summary>
        /// 30 ticks is two seconds at 15 Hz.
        /// </summary>
        public const int BULWARK_ESCORT_SCAN_TICKS = 30;
        public const int BULWARK_ESCORT_RELEASE_TILES = 18;
        public const int CRUCIBLE_CHARGE_S = 6;
        public const int CRUCIBLE_BEAM_S = 3;
        public const int CRUCIBLE_COOLDOWN_S = 10;
        public const int CRUCIBLE_BEAM_DPS = 240;
        /// <summary>
        /// Charge 6 s, beam 3 s and cooldown 10 s make a 19 s cycle. 240 × 3 = 720 damage per beam,
        /// about 37.9 per second averaged.
        /// </summary>
        public const double CRUCIBLE_BEAM_RADIUS = 2.5;
        public const double AIR_UNFINISHED_TARGET_WEIGHT = 0.5;
        public const double AIR_VTOL_RANGE_FRACTION = 0.85;
        /// <summary>
        /// 120 × 3 / 2 = 180 s, the same value as FIRST_WAVE_WARMUP_S.
        /// </summary>
        public const int FINAL_PREPARATION_S = WAVE_INTERVAL_S * 3 / 2;
        /// <summary>
        /// 120 / 4 = 30 s.
        /// </summary>
        public const int FINAL_CLEANUP_REVEAL_S = WAVE_INTERVAL_S / 4;
        public const int SUPPLY_FORECAST_HORIZON_S = 120;
        public const int SUPPLY_FLOW_WINDOW_S = 15;
        public const int SUPPLY_FORECAST_MAX_CONSUMERS = 128;
        public const int FINAL_CLEANUP_MAX_ENEMIES = 3;
        public const int AI_TACTICS_GROUP_LIMIT = 3;
        public const int AI_TACTICS_MEMBER_LIMIT = 32;
        public const int AI_TACTICS_TARGET_LIMIT = 3;
        public const int AI_TACTICS_INTERVAL_S = 8;
        public const int AI_TACTICS_OBSERVE_RADIUS = 20;
        public const int AI_TACTICS_COMMIT_S = 4;
        public const int AI_TACTICS_ORDER_S = 10;
        public const int AI_TACTICS_REPLY_MAX_AGE_S = 3;
        public const int AI_TACTICS_REGROUP_S = 2;
        public const int AI_TACTICS_REGROUP_GAP = 6;
        public const int AI_TACTICS_REGROUP_COOLDOWN_S = 32;
        public const int TUTORIAL_WAVE1_RUNNERS = 12;
        public const int TUTORIAL_FINAL_NORTH_RUNNERS = 14;
        public const int TUTORIAL_FINAL_EAST_RUNNERS = 10;
        public const int TUTORIAL_FINAL_EAST_DELAY_S = 25;
        public const int TUTORIAL_FIRST_DEPOT_BARS = 10;
        public const int TUTORIAL_FORWARD_AMMO = 20;
        public const int TUTORIAL_WALL_COUNT = 6;
        public const int TUTORIAL_TITANIUM_BARS = 5;
        public const int TUTORIAL_DRONE_ROUTE_LIMIT = 30;
        public const int TUTORIAL_MINE_WATCH_MAX_S = 20;
        public const int TUTORIAL_PARTNER_MASS_FLOOR = 1500;
        public const int TUTORIAL_HQ_IRON_BAR_FLOOR = 40;
        public const int TUTORIAL_RESEARCH_CORES = 4;
        public const double TUTORIAL_REPAIR_DAMAGE_FRACTION = 0.5;
        public const int LOADOUT_COMMANDER_TOWER_SLOTS = 6;
        public const int LOADOUT_COMMANDER_UNIT_SLOTS = 4;
        public const int LOADOUT_BUILDER_TECHNIQUE_SLOTS = 6;
        public const int PROGRESSION_PICK_OFFER_SIZE = 3;
        public const int PROGRESSION_PICKS_PER_FINISH = 1;
        /// <summary>
        /// A finish grants 1 pick and a win 1 more, each drawn from offers of 3.
        /// </summary>
        public const int PROGRESSION_PICKS_WIN_BONUS = 1;
        /// <summary>
        /// The _FROM tiers below each lie between 1 and this maximum and step up by one: budget at
        /// 1, radar cut at 2, two arcs at 3, surges at 4, research at 5. If the budget and surge
        /// multipliers stack, a surge wave at tier 4 or above gets 1.1 × 1.5 = 1.65 times the
        /// budget.
        /// </summary>
        public const int THREAT_TIER_MAX = 5;
        public const int THREAT_TIER_BUDGET_FROM = 1;
        public const double THREAT_TIER_BUDGET_MULT = 1.1;
        public const int THREAT_TIER_RADAR_FROM = 2;
        public const int THREAT_TIER_RADAR_CUT_S = 30;
        public const int THREAT_TIER_TWO_ARC_FROM = 3;
        public const int THREAT_TIER_TWO_ARC_MIN_WAVE = 3;
        public const int THREAT_TIER_SURGE_FROM = 4;
        public const int THREAT_TIER_SURGE_EVERY_WAVES = 3;
        public const double THREAT_TIER_SURGE_BUDGET_MULT = 1.5;
        public const int THREAT_TIER_RESEARCH_FROM = 5;
        public const double THREAT_TIER_RESEARCH_MULT = 1.5;
    }
}
