using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// One commander zone of the map: its rectangle, the axis it faces, the commander's spawn, and per cell
    /// what lies there. The map's floor string holds one digit per cell, row by row: 0 off the zone's floor,
    /// 1 floor plate, 2 the geothermal vent (cut out of the floor), 3 the source (on the floor). The vent and
    /// the source are read at their lowest corner.
    /// </summary>
    public sealed class CommanderZone
    {
        const char Off = '0', Plate = '1', Vent = '2', Source = '3';

        public int Axis, X, Y, W, H;
        public int SpawnX, SpawnY;
        public bool HasVent, HasSource;
        public int VentX, VentY, SourceX, SourceY;
        readonly string _floor;

        public CommanderZone(int axis, int x, int y, int w, int h, int spawnX, int spawnY, string floor)
        {
            Axis = axis; X = x; Y = y; W = w; H = h;
            SpawnX = spawnX; SpawnY = spawnY;
            _floor = floor ?? "";
            HasVent = Corner(Vent, out VentX, out VentY);
            HasSource = Corner(Source, out SourceX, out SourceY);
        }

        char At(int x, int y)
        {
            int i = (y - Y) * W + (x - X);
            return x < X || y < Y || x >= X + W || y >= Y + H || i >= _floor.Length ? Off : _floor[i];
        }

        public bool IsFloor(int x, int y)
        {
            char c = At(x, y);
            return c == Plate || c == Source;
        }

        public bool InVentCutOut(int x, int y) => At(x, y) == Vent;

        bool Corner(char code, out int x, out int y)
        {
            x = y = 0;
            bool found = false;
            for (int i = 0; i < _floor.Length && W > 0; i++)
            {
                if (_floor[i] != code) continue;
                int cx = X + i % W, cy = Y + i / W;
                if (!found || cy < y || (cy == y && cx < x)) { x = cx; y = cy; }
                found = true;
            }
            return found;
        }
    }

    /// <summary>The commander zones of the loaded map, from its extra data; read again when the map changes.</summary>
    public static class CommanderZones
    {
        static MapInfo _parsedFor;
        static readonly List<CommanderZone> _all = new List<CommanderZone>();
        static readonly List<(int, int)> _vents = new List<(int, int)>();

        public static IReadOnlyList<CommanderZone> All { get { Refresh(); return _all; } }

        /// <summary>The lowest corner of every zone's geothermal vent.</summary>
        public static IReadOnlyList<(int, int)> GeothermalVents { get { Refresh(); return _vents; } }

        public static bool IsFloor(int x, int y)
        {
            foreach (CommanderZone z in All) if (z.IsFloor(x, y)) return true;
            return false;
        }

        public static bool IsVentCutOut(int x, int y)
        {
            foreach (CommanderZone z in All) if (z.InVentCutOut(x, y)) return true;
            return false;
        }

        /// <summary>The trim of a zone that nobody holds.</summary>
        public static readonly Color NeutralTrim = new Color(0.55f, 0.57f, 0.6f, 1f);

        /// <summary>
        /// One trim colour per axis, trim[axis &amp; 3]: the owner colour of a structure standing on that
        /// axis's zone floor, or the neutral trim where none does.
        /// </summary>
        public static void TrimColors(Color[] trim)
        {
            for (int i = 0; i < trim.Length; i++) trim[i] = NeutralTrim;
            var zones = All;
            if (zones.Count == 0) return;
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord e = ref entities[i];
                if (e.Kind != EntityKind.Structure || e.OwnerSlot < 0) continue;
                int x = Mathf.FloorToInt(e.X), y = Mathf.FloorToInt(e.Y);
                foreach (CommanderZone z in zones)
                    if (z.IsFloor(x, y) && (z.Axis & 3) < trim.Length) trim[z.Axis & 3] = World.OwnerColor(e.OwnerSlot);
            }
        }

        static void Refresh()
        {
            MapInfo map = World.Map;
            if (ReferenceEquals(map, _parsedFor)) return;
            _parsedFor = map;
            _all.Clear();
            _vents.Clear();
            if (string.IsNullOrEmpty(map?.ExtraJson)) return;
            ExtraJson extra;
            try { extra = JsonUtility.FromJson<ExtraJson>(map.ExtraJson); }
            catch (ArgumentException e) { Debug.LogWarning("[perimeter] commander zones did not parse: " + e.Message); return; }
            if (extra?.commanderZones == null) return;
            foreach (ZoneJson z in extra.commanderZones)
            {
                if (z == null) continue;
                var zone = new CommanderZone(z.axis, z.x, z.y, z.w, z.h, z.spawn?.x ?? z.x, z.spawn?.y ?? z.y, z.floor);
                _all.Add(zone);
                if (zone.HasVent) _vents.Add((zone.VentX, zone.VentY));
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            _parsedFor = null;
            _all.Clear();
            _vents.Clear();
        }

        [Serializable] sealed class CellJson { public int x; public int y; }
        [Serializable] sealed class ZoneJson { public int axis; public int x; public int y; public int w; public int h; public CellJson spawn; public string floor; }
        [Serializable] sealed class ExtraJson { public ZoneJson[] commanderZones; }
    }
}
