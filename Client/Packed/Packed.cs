/*
 * Plain value types and enums that carry unpacked view data, with no behavior of their own: drone
 * slots with leg endpoints and tick bounds, stop positions, factory queue runs, harvester routes,
 * parsed orders and repair figures.
 */
namespace Perimeter.Client.Packed {
    public struct DroneSlotView {
        public bool Present;
        public double Phase;
        public double Status;
        public double Item;
        public double Cargo;
        public double Limit;
        public int LimitMode;
        public double TargetId;
        public double SourceId;
        /// <summary>
        /// Each leg is stored as start and end coordinates plus the ticks bounding it, all doubles
        /// like most fields here; LimitMode is the only int.
        /// </summary>
        public double FromX, FromY;
        public double ToX, ToY;
        public double LegStartTick;
        public double LegEndTick;
    }

    /// <summary>
    /// Each side of the pair has its own Present flag, so the target and the source can be absent
    /// independently of each other.
    /// </summary>
    public struct DroneStopPair {
        public DroneStopView Target;
        public DroneStopView Source;
    }

    public struct DroneStopView {
        public bool Present;
        public double X, Y;
        public double Type;
    }

    public struct FactoryQueueRun {
        public int Type;
        public int Count;
    }

    public struct HarvesterRouteView {
        public double X, Y;
        public double Refinery;
        public double Serial;
    }

    /// <summary>
    /// None is the zero value, so a default-initialized JsonKind reads as no kind rather than
    /// Object.
    /// </summary>
    public enum JsonKind { None, Object, Array, String, Number, True, False, Null }

    public struct ParsedOrder {
        public int Kind;
        public double X, Y;
        public int TargetId;
    }

    public struct RepairLathe {
        public double Drones;
        public double RangeTiles;
        public double HpPerS;
        public double MassPerS;
        public double EnergyPerS;
    }

    public enum TutorialMarkerKind { Spot, Entity, Ring, Ghost }
}
