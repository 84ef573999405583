/*
 * Answers the order input's questions about the running game from three sources: screen picks
 * through the active camera rig and the entity picker, map features (nodes, coal spots, titanium
 * fields) parsed from the map's extra JSON and cached per map instance, and isotope pools and pad
 * drone strings from the synced game state reached through StateSource. Screen-point picks give
 * -1, false or nothing when no camera rig is active. Ownership tests compare each entity's owner
 * with the UI state's local player id, read at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Colyseus.Schema;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The order input's view of the running game: picks through the camera rig and the entity picker over
    /// <see cref="World"/>, the map's features from its extra data, and the pools and drone routes from the
    /// synced game state. Ownership is the local player of the UI state.
    /// </summary>
    public sealed class WorldOrderWorld : IOrderWorld
    {
        readonly GameUiState _state;
        readonly WorldEntityLookup _lookup = new WorldEntityLookup();
        /// <summary>
        /// A reusable buffer that OwnUnitsOfTypeOnScreen clears and refills on each call.
        /// </summary>
        readonly List<ScreenUnit> _screenUnits = new List<ScreenUnit>(64);
        /// <summary>
        /// Built once in the constructor and reused on every pick, instead of converting the method
        /// group on each call.
        /// </summary>
        readonly EntityFilter _isMover, _isOwnUnit;
        /// <summary>
        /// The cache key for _features: the parsed features stay valid while World.Map is this same
        /// reference.
        /// </summary>
        MapInfo _parsedFor;
        Features _features;

        /// <summary>
        /// Can be replaced; the default yields null without a current session, and the pool queries
        /// then answer -1 or false.
        /// </summary>
        public Func<GameState> StateSource = () => GameSession.Current?.State;

        public WorldOrderWorld(GameUiState state)
        {
            _state = state ?? throw new ArgumentNullException(nameof(state));
            _isMover = IsMover;
            _isOwnUnit = IsOwnUnit;
        }

        static bool IsMover(in EntityRecord e) => e.Kind == EntityKind.Unit || e.Kind == EntityKind.Enemy;
        /// <summary>
        /// A null or empty owner never matches, so an unset owner cannot equal an unset local
        /// player id.
        /// </summary>
        bool IsOwnUnit(in EntityRecord e) => e.Kind == EntityKind.Unit && !string.IsNullOrEmpty(e.Owner) && e.Owner == _state.LocalPlayerId;

        public bool CellAt(Vector2 screen, out int x, out int y)
        {
            x = y = 0;
            CameraRig rig = CameraRig.Active;
            // On a miss, x and y stay 0 and the result is false.
            if (rig == null || !GroundPicker.PickCell(rig, screen, out Vector2Int cell)) return false;
            x = cell.x;
            y = cell.y;
            return true;
        }

        /// <summary>The unit or enemy the ray through the screen point meets first.</summary>
        public int MoverAt(Vector2 screen) => CameraRig.Active == null ? -1 : EntityPicker.RayPick(CameraRig.Active, screen, _isMover);

        /// <summary>
        /// Same as MoverAt, so it can return an enemy as well as a unit.
        /// </summary>
        public int UnitAt(Vector2 screen) => MoverAt(screen);

        public int StructureAt(int x, int y) => EntityPicker.StructureAt(x, y);

        public int OwnUnitAt(int x, int y) => EntityPicker.UnitAt(x, y, _isOwnUnit);

        /// <summary>
        /// The corpse nearest the cell within the pick radius, with no extra filter.
        /// </summary>
        public int CorpseAt(int x, int y) => EntityPicker.Nearest(EntityKind.Corpse, x, y, EntityPicker.CorpsePickRadius, null);

        public void OwnUnitsInRect(Rect rect, List<int> into)
        {
            if (CameraRig.Active != null) EntityPicker.InScreenRect(CameraRig.Active, rect, _isOwnUnit, into);
        }

        public void OwnUnitsOfTypeOnScreen(int type, List<int> into)
        {
            CameraRig rig = CameraRig.Active;
            if (rig == null) return;
            _screenUnits.Clear();
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref EntityRecord e = ref table[i];
                if (!IsOwnUnit(in e)) continue;
                // Projects the cell centre (+0.5 on both axes) at ground height; a negative z
                // means the unit is behind the camera.
                Vector3 p = rig.WorldToScreen(new Vector3(e.X + 0.5f, World.HeightAt(e.X, e.Y), e.Y + 0.5f));
                _screenUnits.Add(new ScreenUnit { Id = e.Id, Type = e.Type, Owner = e.Owner, ScreenX = p.x, ScreenY = p.y, BehindCamera = p.z < 0f });
            }
            // The shared rule applies the type, owner and screen-bounds filtering to the projected
            // units.
            TypeSelectRules.UnitsOfTypeOnScreen(_screenUnits, type, _state.LocalPlayerId, Screen.width, Screen.height, into);
        }

        public bool NodeAt(int x, int y) => Map().Nodes.Contains(new Vector2Int(x, y));

        /// <summary>The isotope pool whose footprint, with the pick slack, covers the cell.</summary>
        public int PoolAt(int x, int y)
        {
            MapSchema<MeteorFieldState> pools = StateSource?.Invoke()?.meteorFields;
            if (pools == null) return -1;
            // Each pool covers a square around its cell: with a radius of 2, a pool at (10, 10)
            // covers x and y from 8 to 12. Where squares overlap, the first in dictionary order
            // wins.
            int r = OrderInput.IsotopePoolPickRadiusTiles;
            foreach (System.Collections.DictionaryEntry entry in pools.items)
            {
                // Skips entries that are not pools or whose key does not parse as an integer id.
                if (!(entry.Value is MeteorFieldState pool)
                    || !int.TryParse(entry.Key as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id)) continue;
                if (Math.Abs(x - (int)pool.x) <= r && Math.Abs(y - (int)pool.y) <= r) return id;
            }
            return -1;
        }

        public bool PoolExists(int fieldId)
        {
            MapSchema<MeteorFieldState> pools = StateSource?.Invoke()?.meteorFields;
            // Formats the id in the invariant culture so it matches the integer keys that PoolAt
            // parses.
            return pools != null && pools.TryGetValue(fieldId.ToString(CultureInfo.InvariantCulture), out MeteorFieldState pool) && pool != null;
        }

        /// <summary>A coal spot is the 2x2 block at its stored corner.</summary>
        public bool CoalSpotAt(int x, int y, out int originX, out int originY)
        {
            // For example, a corner at (4, 7) covers x 4 to 5 and y 7 to 8.
            foreach (Vector2Int c in Map().CoalSpots)
                if (x >= c.x && x <= c.x + 1 && y >= c.y && y <= c.y + 1)
                {
                    originX = c.x;
                    originY = c.y;
                    return true;
                }
            originX = originY = 0;
            return false;
        }

        public int TitaniumFieldCount => Map().Fields.Count;

        /// <summary>
        /// The field index is the field's position in the parsed list; this is a linear scan of
        /// every field's cells.
        /// </summary>
        public int TitaniumFieldAt(int x, int y)
        {
            List<TitaniumField> fields = Map().Fields;
            for (int f = 0; f < fields.Count; f++)
                if (fields[f].Cells.Contains(new Vector2Int(x, y))) return f;
            return -1;
        }

        public bool TitaniumPrimary(int field, out int x, out int y)
        {
            List<TitaniumField> fields = Map().Fields;
            x = y = 0;
            // An index out of range, or a field with no primary, gives false with x and y at 0.
            if (field < 0 || field >= fields.Count || !fields[field].HasPrimary) return false;
            x = fields[field].Primary.x;
            y = fields[field].Primary.y;
            return true;
        }

        public void TitaniumCells(int field, List<Vector2Int> into)
        {
            List<TitaniumField> fields = Map().Fields;
            // Appends without clearing, unlike Structures, which clears first.
            if (field >= 0 && field < fields.Count) into.AddRange(fields[field].Cells);
        }

        public void Structures(List<EntityFacts> into)
        {
            into.Clear();
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
                if (table[i].Kind == EntityKind.Structure && _lookup.TryGet(table[i].Id, out EntityFacts f)) into.Add(f);
        }

        /// <summary>
        /// Gives an empty string when the pad is missing or its raw state or drone string is null.
        /// </summary>
        public string DronesOf(int padId) =>
            World.Entities.TryGetIndex(padId, out int i) ? World.Entities[i].Raw?.drones ?? "" : "";

        /// <summary>The map's features, read again when the map changes.</summary>
        Features Map()
        {
            MapInfo map = World.Map;
            // Compares by reference, so a new MapInfo object is parsed again even if its content
            // is the same.
            if (_features != null && ReferenceEquals(map, _parsedFor)) return _features;
            _parsedFor = map;
            // A fresh Features object is cached before parsing, so an empty or unparseable map
            // stays empty for that map and is not retried.
            _features = new Features();
            if (string.IsNullOrEmpty(map?.ExtraJson)) return _features;
            ExtraJson extra;
            // JsonUtility throws ArgumentException on malformed JSON; the warning keeps the empty
            // features.
            try { extra = JsonUtility.FromJson<ExtraJson>(map.ExtraJson); }
            catch (ArgumentException e) { Debug.LogWarning("[game] map features did not parse: " + e.Message); return _features; }
            if (extra?.nodes != null) foreach (CellJson n in extra.nodes) _features.Nodes.Add(new Vector2Int(n.x, n.y));
            if (extra?.coalSpots != null) foreach (CellJson c in extra.coalSpots) _features.CoalSpots.Add(new Vector2Int(c.x, c.y));
            if (extra?.titaniumFields != null)
                foreach (FieldJson f in extra.titaniumFields)
                {
                    // A null entry still adds an empty field with no primary, so list indices keep
                    // matching the JSON order.
                    var field = new TitaniumField { HasPrimary = f?.primary != null };
                    if (field.HasPrimary) field.Primary = new Vector2Int(f.primary.x, f.primary.y);
                    if (f?.cells != null) foreach (CellJson c in f.cells) field.Cells.Add(new Vector2Int(c.x, c.y));
                    _features.Fields.Add(field);
                }
            return _features;
        }

        sealed class Features
        {
            public readonly HashSet<Vector2Int> Nodes = new HashSet<Vector2Int>();
            public readonly List<Vector2Int> CoalSpots = new List<Vector2Int>();
            public readonly List<TitaniumField> Fields = new List<TitaniumField>();
        }

        sealed class TitaniumField
        {
            public readonly List<Vector2Int> Cells = new List<Vector2Int>();
            public bool HasPrimary;
            public Vector2Int Primary;
        }

        /// <summary>
        /// JsonUtility maps JSON keys to these field names, so the names must match the extra
        /// data's keys.
        /// </summary>
        [Serializable] sealed class CellJson { public int x; public int y; }
        [Serializable] sealed class FieldJson { public CellJson[] cells; public CellJson primary; }
        [Serializable] sealed class ExtraJson { public CellJson[] nodes; public FieldJson[] titaniumFields; public CellJson[] coalSpots; }
    }
}
