/*
 * Declares the read-only query surfaces that client tools use to reach world, structure, entity
 * and roster state, with no implementation here. Lookups return plain int ids or use the
 * bool-plus-out pattern. Collection queries fill a List the caller passes in instead of returning
 * a new one.
 */
namespace Perimeter.Client.Game
{
    using System;
    using System.Collections.Generic;
    using Perimeter.Protocol;
    using UnityEngine;

    /// Read-only view onto the structures, shared by every tool that wants structure
    /// rules without owning them: build clicks find what a building is.
    public interface IBuildMirror
    {
        int StructureAt(int x, int y);
        bool TryGetStructure(int id, out StructureRow row);
    }

    /// High-frequency descriptor reads for hover and render.
    public interface IEntityLookup
    {
        bool TryGet(int id, out EntityFacts facts);
    }

    public interface IGameDrag
    {
        bool Active { get; }
        void Abandon();
        bool TryRotate();
    }

    public interface IOrderWorld
    {
        /// <summary>
        /// Converts a screen position into a grid cell, and the bool result says whether the out
        /// coordinates are usable.
        /// </summary>
        bool CellAt(Vector2 screen, out int x, out int y);
        int MoverAt(Vector2 screen);
        int UnitAt(Vector2 screen);
        int StructureAt(int x, int y);
        int OwnUnitAt(int x, int y);
        int CorpseAt(int x, int y);
        void OwnUnitsInRect(Rect rect, List<int> into);
        void OwnUnitsOfTypeOnScreen(int type, List<int> into);
        bool NodeAt(int x, int y);
        int PoolAt(int x, int y);
        bool PoolExists(int fieldId);
        /// <summary>
        /// On success, the out pair gives the origin cell of the coal spot that covers the queried
        /// cell.
        /// </summary>
        bool CoalSpotAt(int x, int y, out int originX, out int originY);
        int TitaniumFieldCount { get; }
        int TitaniumFieldAt(int x, int y);
        bool TitaniumPrimary(int @field, out int x, out int y);
        void TitaniumCells(int @field, List<Vector2Int> into);
        void Structures(List<EntityFacts> into);
        string DronesOf(int padId);
    }

    public interface IUnitRoster
    {
        /// <summary>
        /// The roster is filtered by the player id passed in, and each RosterUnit carries a
        /// position and whether it has orders.
        /// </summary>
        void OwnUnits(string localPlayerId, List<RosterUnit> into);
    }

    public struct RosterUnit
    {
        public int Id, Type, State;
        public float X, Y;
        public bool HasOrders;
    }
}
