using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>Which structures a route pick may take: completed titanium refineries for a harvester's
    /// refinery stop, completed depots within a pad's drone range for a drone stop.</summary>
    public static class RouteRules
    {
        public static bool EligibleHarvesterRefinery(in EntityFacts e) =>
            e.Type == (int)StructureType.TitaniumRefinery && e.IsOperational;

        /// <summary>A depot stop: built, in drone range of the anchor, and not the slot's other stop.</summary>
        public static bool EligibleDroneStop(in EntityFacts e, Vector2 anchor, int paired)
        {
            if (!TypeTables.IsDepotType(e.Type) || e.IsUnbuilt || e.Id == paired) return false;
            Vector2 c = Center(in e);
            return WithinDroneRange(anchor.x, anchor.y, c.x, c.y);
        }

        /// <summary>The footprint centre of a structure, in cells.</summary>
        public static Vector2 Center(in EntityFacts e) =>
            Center(e.Type, Mathf.RoundToInt(e.X), Mathf.RoundToInt(e.Y), Mathf.RoundToInt(e.Rot), 0);

        public static Vector2 Center(int type, int x, int y, int rot, int baseRot)
        {
            TypeTables.FootprintCenterCell(type, x, y, TypeTables.FootprintRotOf(type, rot, baseRot), out float cx, out float cy);
            return new Vector2(cx, cy);
        }

        public static bool WithinDroneRange(float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            return dx * dx + dy * dy <= Balance.DRONE_PAD_RANGE_TILES * Balance.DRONE_PAD_RANGE_TILES;
        }

        /// <summary>The depot id at the other end of a pad slot's route (role 0: the target), 0 for none.</summary>
        public static int OppositeDroneStop(string drones, int slot, int role)
        {
            DroneSlotView[] slots = PackedDrones.NewSlots();
            PackedDrones.ParseSlots(drones, slots);
            return (int)PackedDrones.OppositeStop(slots, slot, role);
        }
    }

    /// <summary>The highlighted candidates of a route pick (structures, titanium fields and their tiles)
    /// and what the pointer is over; Version moves when the candidates change.</summary>
    public sealed class RouteTargetState
    {
        readonly List<int> _ids = new List<int>();
        readonly List<int> _fields = new List<int>();
        readonly List<Vector2Int> _tiles = new List<Vector2Int>();

        public IReadOnlyList<int> EntityIds => _ids;
        public IReadOnlyList<int> FieldIds => _fields;
        public IReadOnlyList<Vector2Int> Tiles => _tiles;
        public bool Empty => _ids.Count == 0 && _fields.Count == 0 && _tiles.Count == 0;
        public int Version { get; private set; }
        public RouteHoverKind HoverKind { get; private set; }
        public int HoverId { get; private set; } = -1;

        public bool IsCandidate(int id) => _ids.Contains(id);

        public void Set(List<int> ids, List<int> fields, List<Vector2Int> tiles)
        {
            if (Same(_ids, ids) && Same(_fields, fields) && Same(_tiles, tiles)) return;
            _ids.Clear(); _ids.AddRange(ids);
            _fields.Clear(); _fields.AddRange(fields);
            _tiles.Clear(); _tiles.AddRange(tiles);
            Version++;
        }

        public void SetHover(RouteHoverKind kind, int id)
        {
            HoverKind = kind;
            HoverId = kind == RouteHoverKind.None ? -1 : id;
        }

        static bool Same<T>(List<T> a, List<T> b)
        {
            if (a.Count != b.Count) return false;
            var eq = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Count; i++) if (!eq.Equals(a[i], b[i])) return false;
            return true;
        }
    }

    /// <summary>Harvester route drafts per harvester, filled by the map picks and the logistics panel
    /// until the route is sent; Version moves on every change.</summary>
    public sealed class HarvesterRouteDrafts
    {
        readonly Dictionary<int, HarvesterRouteDraft> _drafts = new Dictionary<int, HarvesterRouteDraft>();

        public int Version { get; private set; }

        public bool TryGet(int unitId, out HarvesterRouteDraft draft) => _drafts.TryGetValue(unitId, out draft);

        public void Set(int unitId, in HarvesterRouteDraft draft)
        {
            _drafts[unitId] = draft;
            Version++;
        }

        public void Remove(int unitId)
        {
            if (_drafts.Remove(unitId)) Version++;
        }

        public void Clear()
        {
            if (_drafts.Count == 0) return;
            _drafts.Clear();
            Version++;
        }
    }
}
