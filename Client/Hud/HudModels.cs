/*
 * Plain data shapes and small interfaces shared across the HUD: cost parts, research and team
 * rows, the match result, supply events, tech tree enums and node state, and wave notice enums.
 * Panels expose Mount, which takes a HudContext, and Frame, which takes elapsed seconds.
 */
using System;

namespace Perimeter.Client.Hud
{
    public struct CostPart
    {
        public int Item;
        public bool Mass;
        public bool Energy;
        public int Qty;
    }

    public enum FactPurse { None, Mass, Energy }

    public interface IHudPanel
    {
        void Mount(HudContext context);
        void Frame(float deltaSeconds);
    }

    /// <summary>
    /// Declared contravariant (in T), so an implementation written for a base type can be used
    /// where one for a derived type is expected.
    /// </summary>
    public interface IHudSliceData<in T>
    {
        void CopyFrom(T other);
    }

    public interface ISupplyActions
    {
        /// <summary>
        /// The event is passed by readonly reference, so the struct is not copied per call and the
        /// callee cannot change it.
        /// </summary>
        void Locate(in SupplyEvent e);
    }

    public enum InboundRole { None, Main, Secondary }

    public struct MatchResultModel
    {
        public bool Show;
        public bool Victory;
        public int Tick;
        public int WavesCleared;
        public int WaveReached;
        public double HqHp;
        public double Seed;
        public string Faction;
        public bool Participant;
    }

    public struct NoticeIntel
    {
        public string Theme;
        public string Composition;
        public string Edges;
    }

    public struct RefitRowState
    {
        public string State;
        public string Kind;
        public string Title;
        public bool Live;
    }

    public struct ResearchItemRow
    {
        public int Item;
        public double Required;
        public double Delivered;
    }

    public enum SelectionKind { None, Entity, Node, Field, Coal }

    public struct SupplyEvent
    {
        public string Key;
        public double Tick;
        public int Id;
        public int Serial;
        public int Type;
        public int Sector;
        public double X;
        public double Y;
        public string Message;
        public bool Recovered;
    }

    public struct TeamResearchRow
    {
        public string PlayerId;
        public int Role;
        public string Unlocks;
    }

    public enum TechEdgeKind { Resource, Build }
    public enum TechLane { Builder, Shared, Commander, Unaligned }
    public enum TechNodeKind { Structure, Unit }
    public enum TileLock { None, Tier, Research, Cap, Tutorial }
    public enum TreeNodeKind { Owned, Active, Queued, Available, Locked, RoleLocked }

    public struct TreeNodeState
    {
        public TreeNodeKind Kind;
        public bool CanBuy;
        public string Status;
    }

    /// <summary>
    /// A wave notice pairs a Next or Start kind with a special marker of None, Boss or Final.
    /// </summary>
    public enum WaveNoticeKind { Next, Start }
    public enum WaveSpecial { None, Boss, Final }
}
