/*
 * Declares a three-value cell classification and a static table of map-generation tuning values:
 * sizes, radii, counts, clearances, tile ranges and a default map type name. Every member of the
 * table is a const, so C# copies its value into each assembly that uses it at compile time, and a
 * changed value only takes effect once those assemblies are rebuilt.
 */
namespace Perimeter.Mapgen
{
    /// <summary>
    /// Plain, Ridge and Cliff are 0, 1 and 2 in declaration order, so reordering them changes any
    /// integer that is stored or compared.
    /// </summary>
    public enum CellClass { Plain, Ridge, Cliff }

    public static class MapgenConstants
    {
        public const int BOOTSTRAP_NODE_RADIUS = 16;
        public const int CLUSTER_LINK_DISTANCE = 3;
        public const int CLUSTER_SPREAD_RADIUS = 2;
        public const int COAL_SPOT_RADIUS = 40;
        public const int COAL_SPOT_SIZE = 2;
        public const int COMMANDER_ZONE_LATERAL = 24;
        public const int COMMANDER_ZONE_MIN_HQ_DISTANCE = 24;
        public const int COMMANDER_ZONE_RADIAL = 18;
        public const int CRYSTAL_CLUSTER_MAX_TILES = 12;
        public const int CRYSTAL_CLUSTER_MIN_TILES = 10;
        public const int CRYSTAL_CLUSTER_SPREAD_RADIUS = 3;
        public const string DEFAULT_MAP_TYPE = "circle-defense";
        public const int EDGE_ARC_COUNT = 8;
        public const int LANE_CLUSTERS_PER_ARM_BASE = 2;
        public const int LANE_CLUSTERS_PER_ARM_PER_EXTRA_PAIR = 1;
        /// <summary>
        /// 85.333... equals MAP_SIZE / 6 (512 / 6) and is exactly half of NOMINAL_CORRIDOR_WIDTH.
        /// It is written as a literal, so it does not follow a change to MAP_SIZE.
        /// </summary>
        public const double LANE_MAX_AXIS_OFFSET = 85.33333333333333;
        public const int LANE_NODE_MAX_RADIUS = 160;
        /// <summary>
        /// The shown radii rise in order: START_NODE_MAX_RADIUS 64, SAFE_NODE_RADIUS 112, this lane
        /// range of 124 to 160, then RICH_NODE_MIN_RADIUS 170.
        /// </summary>
        public const int LANE_NODE_MIN_RADIUS = 124;
        public const int MAP_SIZE = 512;
        public const int MIN_CORRIDOR_WIDTH = 48;
        /// <summary>
        /// 170.666... equals MAP_SIZE / 3 (512 / 3). Like LANE_MAX_AXIS_OFFSET it is a literal and
        /// does not track MAP_SIZE.
        /// </summary>
        public const double NOMINAL_CORRIDOR_WIDTH = 170.66666666666666;
        public const int OPENING_CRYSTAL_CLUSTERS = 1;
        public const int OPENING_ORE_CLUSTERS = 2;
        public const int ORE_CLUSTER_MAX_TILES = 4;
        public const int ORE_CLUSTER_MIN_TILES = 3;
        public const int POND_EDGE_CLEARANCE = 8;
        public const int POND_HQ_CLEARANCE = 34;
        public const int POND_MASS_CLEARANCE = 6;
        public const int POND_MAX_COUNT = 10;
        public const double POND_MAX_DEPTH = 0.9;
        /// <summary>
        /// The pond radius range runs from 3.2 to 6.4, so the largest radius is twice the smallest.
        /// </summary>
        public const double POND_MAX_RADIUS = 6.4;
        public const double POND_MIN_DEPTH = 0.55;
        public const double POND_MIN_RADIUS = 3.2;
        public const int POND_SITE_CLEARANCE = 6;
        public const int POND_SPACING = 10;
        public const int RICH_BANDS = 2;
        public const int RICH_CLUSTERS_PER_ARM_MAX = 2;
        public const int RICH_CLUSTERS_PER_ARM_MIN = 1;
        public const int RICH_NODE_MIN_RADIUS = 170;
        public const int SAFE_CRYSTAL_CLUSTERS_PER_EXTRA_PAIR = 1;
        public const int SAFE_NODE_RADIUS = 112;
        public const int SAFE_ORE_CLUSTERS_PER_EXTRA_PAIR = 1;
        public const int START_CRYSTAL_CLUSTERS = 2;
        public const int START_NODE_MAX_RADIUS = 64;
        public const int START_ORE_CLUSTERS = 4;
        public const int SUBSTRATE_GEO_CLEARANCE = 3;
        public const int SUBSTRATE_SOURCE_SIZE = 3;
        public const int TUTORIAL_SEED = 1;
    }
}
