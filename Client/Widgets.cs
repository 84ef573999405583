/*
 * Declares the value types, enums, delegates and interfaces that the client's frame loop, entity
 * tracking, placement preview and script host pass between each other, with no logic of their own.
 * Frame systems expose an integer Order, a Stage string and Init, Frame(dt) and Shutdown members,
 * and FrameOrder supplies integer order constants. Entity data comes as events and is held as
 * records or rows. Placement previews are answered with a verdict, a reason and related ids.
 * Samplers map a simulation position to a height or a visibility flag.
 */
using System.Collections.Generic;
using Perimeter.Sim;
using Perimeter.Protocol;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using UIRectInt = UnityEngine.RectInt;

namespace Perimeter.Client {
    public enum BeltShape {
        Straight, Corner, CornerReverse, Merger, Tee, TeeReverse, Cross, Inlet, Outlet,
        Dive, Rise, DiveCorner, DiveCornerReverse, RiseCorner, RiseCornerReverse,
    }

    public struct ConduitFact {
        public int Id;
        public ConduitShape Shape;
        public int Steps;
    }

    public enum ConduitShape { Node, End, Straight, Corner, Tee, Cross }

    /// <summary>
    /// Valid is a separate flag, so a default DragTile at 0,0 with rotation 0 still reads as not
    /// valid.
    /// </summary>
    public struct DragTile {
        public int X, Y, Rot;
        public bool Valid;
    }

    /// <summary>
    /// Timings named in milliseconds: one preparation figure, an array of stage figures whose
    /// length the array itself gives, and one HUD figure.
    /// </summary>
    public delegate void EndOfFrameHandler(double prepMs, double[] stageMs, double hudMs);

    /// <summary>
    /// Carries MaxHp and a Resync flag that EntityRecord lacks; the record instead adds owner name,
    /// power, charge, weapon target, amount and the raw EntityState.
    /// </summary>
    public struct EntityEvent {
        public int Id;
        public int Type;
        public EntityKind Kind;
        public int OwnerSlot;
        public float X, Y, Rot;
        public float Hp, MaxHp;
        public int State;
        public bool Operational;
        public bool Resync;
    }

    /// <summary>
    /// Unknown is the zero value, so a default event or record has no kind set.
    /// </summary>
    public enum EntityKind { Unknown, Structure, Unit, Enemy, Corpse }

    public struct EntityRecord {
        public int Id;
        public int Type;
        public EntityKind Kind;
        public int OwnerSlot;
        public string Owner;
        public float X, Y, Rot, BaseRot;
        public float Hp;
        public int State;
        public bool Powered;
        public float Charge;
        public int WeaponTarget;
        public float Amount;
        public EntityState Raw;
        /// <summary>
        /// Internal access limits TrackSlot to this assembly, unlike the public fields around it.
        /// </summary>
        internal int TrackSlot;
    }

    /// <summary>
    /// Shares EntityRecord's fields except Kind, OwnerSlot and Raw, and adds a Mark value.
    /// </summary>
    public struct EntityRow {
        public int Id;
        public int Type;
        public string Owner;
        public float X, Y, Rot, BaseRot;
        public float Hp;
        public int State;
        public bool Powered;
        public float Charge;
        public int WeaponTarget;
        public float Amount;
        public float Mark;
    }

    /// <summary>
    /// Values are spaced with gaps (0, 50, 100, 1000, 1100, 1200) that leave room between them;
    /// PreMirrorEnd and Content both equal 100, so these two constants alone do not separate
    /// systems that use them.
    /// </summary>
    public static class FrameOrder {
        public const int Input = 0;
        public const int Game = 50;
        public const int PreMirrorEnd = 100;
        public const int Content = 100;
        public const int Hud = 1000;
        public const int Audio = 1100;
        public const int Uploads = 1200;
    }

    /// <summary>
    /// Verdict and Reason have Valid and None as zero values, so a default answer reads as valid
    /// with no reason.
    /// </summary>
    public struct GhostAnswer {
        public PlacementVerdict Verdict;
        public GhostReason Reason;
        public int Reject;
        public int MissingItem;
        public int FeederId;
    }

    public enum GhostReason {
        None, ExitOutOfReach, TapOffField, PlantOffCoal, SubstrateSubstation,
        SubstrateSource, OnWater, MissingItem,
    }

    /// <summary>
    /// Takes a position as two floats in sim coordinates and returns a height.
    /// </summary>
    public delegate float HeightSampler(float simX, float simY);

    public struct HqTransfer {
        public int Id;
    }

    public interface IFrameQueue {
        int Count { get; }
        void Clear();
    }

    public interface IFrameSystem {
        int Order { get; }
        string Stage { get; }
        void Init();
        void Frame(float dt);
        void Shutdown();
    }

    public interface IFrameSystemLoad {
        bool Loaded { get; }
    }

    /// <summary>
    /// Extends IDisposable, so owners end its use through Dispose; evaluation returns a string, a
    /// double or a byte array depending on the method called.
    /// </summary>
    public interface IJsHost : System.IDisposable {
        string Name { get; }
        string BundleFile { get; }
        void Execute(string code, string documentName);
        string EvalString(string expression);
        double EvalNumber(string expression);
        byte[] EvalBytes(string expression);
        string HeapInfo();
        void CollectGarbage();
    }

    /// <summary>
    /// StructureCalls is a long counter while StructureCount is an int; Holds answers for a single
    /// id.
    /// </summary>
    public interface IPlacementFeedProbe {
        bool Active { get; }
        long StructureCalls { get; }
        int StructureCount { get; }
        bool Holds(int id);
    }

    /// <summary>
    /// Wraps a list reference, so a default batch has Launches null.
    /// </summary>
    public struct InterceptorLaunchBatch {
        public List<InterceptorLaunchMessage> Launches;
    }

    /// <summary>
    /// Other is the zero value, so an unset refusal reads as Other.
    /// </summary>
    public enum JoinRefusal { Other, ServerUpdated, RoomFull, AlreadyStarted, NoRoom, Rejected }

    /// <summary>
    /// Tick fields are doubles, while ids, items, recipe and stall code are ints.
    /// </summary>
    public struct MachineRow {
        public int Id;
        public int Type;
        public int State;
        public double Amount;
        public int Input;
        public int Input2;
        public int Output;
        public double CraftEndTick;
        public double ProductionEndTick;
        public double UpgradeEndTick;
        public int MachineRecipe;
        public bool MachineEnabled;
        public bool Powered;
        public int StallCode;
    }

    public struct MachineState {
        public int Id;
        public MachineStatus Status;
        public NeedCode Need;
        public int NeedItem;
        public NeedSeverity Severity;
    }

    public enum MachineStatus { None, Working, Starved, Blocked }

    public struct MoveSlot {
        public double X, Y;
    }

    public enum NeedCode {
        None, SwitchedOff, NoPower, OutOfMass, AmmoShort, OutputFull, InputShort,
        NoInput, NodeSpent, SiteNoBuilder, SiteNoPower, SiteNoDepot,
        SiteDepotsEmpty, SiteMassShort, SiteBrownout,
    }

    public enum NeedSeverity { None, Stop, Warn, Off }

    /// <summary>
    /// Count is stored apart from Values, so it need not equal the array length.
    /// </summary>
    public struct NumberFeed {
        public double[] Values;
        public int Count;
    }

    public enum PlacementVerdict { Valid, Invalid, StalledDepot, StalledStock, StalledPower }

    public struct ProjectileImpact {
        public ProjectileImpactKind Kind;
        public float X, Y;
        public float Height;
        public float Radius;
    }

    /// <summary>
    /// Backed by a byte, so at most 256 kinds fit; seven are declared.
    /// </summary>
    public enum ProjectileImpactKind : byte {
        SpitterShell, HowitzerShell, StingerMissile, LancerMissile, MissileTowerRocket,
        RangerRocket, AircraftBomb,
    }

    /// <summary>
    /// Takes a byte buffer together with an offset and a count, the usual slice convention, rather
    /// than a trimmed array.
    /// </summary>
    public delegate void RawHandler(byte[] buffer, int offset, int count);

    public struct RemovedFromGameEvent {
        public double ReceivedMs;
    }

    public struct RepairWeldBeam {
        public Vector3 From;
        public Vector3 To;
        public float Rate;
    }

    /// <summary>
    /// Verdict defaults to Valid, the zero value of PlacementVerdict.
    /// </summary>
    public struct RowSlot {
        public int X, Y;
        public PlacementVerdict Verdict;
    }

    public struct TrunkEdge {
        public int Id;
        public int ParentId;
        public bool Bridge;
    }

    /// <summary>
    /// Paired is kept apart from the two endpoints, so a span can hold both ends and still be
    /// marked unpaired.
    /// </summary>
    public struct UndergroundSpan {
        public int X0, Y0, X1, Y1;
        public bool Paired;
    }

    /// <summary>
    /// Takes the same sim-coordinate pair as HeightSampler but returns a bool.
    /// </summary>
    public delegate bool VisibilitySampler(float simX, float simY);
}
