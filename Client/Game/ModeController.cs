/*
 * Declares the plain enums and data structs that describe modes, orders, selection, previews and
 * rejections for the client game layer. None of them hold behaviour. TypeSelectRules reads
 * SelectClick and ScreenUnit directly.
 */
namespace Perimeter.Client.Game
{
    using System;
    using Perimeter.Protocol;
    using UnityEngine;

    /// <summary>
    /// Unlike UnitCommand, this enum starts with None, so a default value means no command is
    /// armed. It has no HoldPosition or Stop.
    /// </summary>
    public enum ArmedUnitCommand
    {
        None,
        Move,
        AttackMove,
        Repair,
        Reclaim,
        Overcharge,
    }

    /// The orders a click can mint: the movement commands and the tools on one unit or a hulk.
    public enum UnitCommand
    {
        Move, AttackMove, HoldPosition, Stop, Repair, Reclaim, Overcharge,
    }

    public enum ContextAction { Move, Attack, Build, Repair, Reclaim, Dock }

    /// <summary>
    /// Pairs the chosen action with the id of the entity it targets.
    /// </summary>
    public struct ContextOrder
    {
        public ContextAction Action;
        public int TargetId;
    }

    public enum ControlGroupAction { Replace, Add, Recall, Focus, Clear }

    /// <summary>
    /// Has the same three fields as SelectedEntity: Id, Serial and Type.
    /// </summary>
    public struct GroupMember
    {
        public int Id;
        public int Serial;
        public int Type;
    }

    /// <summary>
    /// Each Has flag guards the fields that follow it, so PrimaryX/Y and the three Refinery fields
    /// mean nothing while their flag is false.
    /// </summary>
    public struct HarvesterRouteDraft
    {
        public bool HasPrimary;
        public int PrimaryX;
        public int PrimaryY;
        public bool HasRefinery;
        public int RefineryId;
        public int RefineryX;
        public int RefineryY;
    }

    public enum HarvesterStop { Primary, Refinery }

    public enum HoverKind { None, Entity, Corpse, Node }

    /// <summary>
    /// Carries the command id with the structure type, cell and rotation that were sent for a
    /// placement.
    /// </summary>
    public struct InFlightPlacement
    {
        public int CommandId;
        public int StructureType;
        public int X;
        public int Y;
        public int Rot;
    }

    /// <summary>
    /// None is the first member, so an unset LocalReject reads as no rejection.
    /// </summary>
    public enum LocalReject
    {
        None,
        SelectTitaniumField,
        SelectCompletedRefinery,
        SelectCompletedDepot,
        DroneStopOutOfRange,
        DroneStopSameDepot,
        ExitOutOfReach,
    }

    /// <summary>
    /// Idle is the first member, so default(ModeKind) is Idle.
    /// </summary>
    public enum ModeKind
    {
        Idle,
        Build,
        Demolish,
        UnitOrder,
        Relocate,
        Launch,
        PickHarvesterRoute,
        PickDroneStop,
        DebugSpawnEnemy,
        DebugSpawnDrone,
        DebugSpawnHarvester,
        Rally,
    }

    public enum PingKind { Attention, Danger, Resources, OnMyWay }

    public enum PreviewKind { None, BeltRun, Underground, WallRun, StructureRow }

    /// <summary>
    /// Carries a PlacementVerdict for each previewed cell and rotation.
    /// </summary>
    public struct PreviewTile
    {
        public int X;
        public int Y;
        public int Rot;
        public PlacementVerdict Verdict;
    }

    /// <summary>
    /// Exposes only three of ModeKind's states.
    /// </summary>
    public enum PublishedMode { Idle, Build, Demolish }

    /// <summary>
    /// Holds a numeric Reason, a LocalReject and a Seq counter side by side.
    /// </summary>
    public struct RejectNote
    {
        public int Reason;
        public LocalReject Local;
        public int Seq;
    }

    public enum RouteHoverKind { None, Entity, Titanium }

    /// <summary>
    /// TypeSelectRules.UnitsOfTypeOnScreen filters these by Type, Owner and BehindCamera, and then
    /// by ScreenX and ScreenY.
    /// </summary>
    public struct ScreenUnit
    {
        public int Id;
        public int Type;
        public string Owner;
        public float ScreenX;
        public float ScreenY;
        public bool BehindCamera;
    }

    /// <summary>
    /// TimeMs is in milliseconds, and TypeSelectRules.IsDoubleClick compares it against a 350 ms
    /// window.
    /// </summary>
    public struct SelectClick
    {
        public int EntityId;
        public float X;
        public float Y;
        public double TimeMs;
    }

    public struct SelectedEntity
    {
        public int Id;
        public int Serial;
        public int Type;
    }

    public struct SelectedUnit
    {
        public int Id;
        public int Type;
    }

    public enum SelectionKind { None, Entities, Node, Pool, CoalSpot }
}
