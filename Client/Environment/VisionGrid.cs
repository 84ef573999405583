/*
 * Keeps reference-counted vision and detection coverage over a Size×Size tile grid. Each source id
 * keeps the stamp it last applied (position and two ranges). SetSource subtracts the old stamp
 * before adding the new one, so counts stay balanced while changes go through SetSource,
 * ClearSource or Clear. Ranges come from SightTable by unit type, and a fitted sight can lengthen
 * sight. HasVision and HasDetection test for a count above zero and report tiles outside the grid
 * as unseen.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Per-tile counts of the sources that see and detect each tile, not booleans: a tile covered by two
    /// sources only goes dark when both have moved on.
    /// </summary>
    public sealed class VisionGrid
    {
        public readonly int Size;
        /// <summary>
        /// Row-major counts (index y*Size+x) of sources whose sight circle covers each tile.
        /// </summary>
        public readonly ushort[] Vision;
        public readonly ushort[] Detection;
        /// <summary>
        /// The stamp each id last applied, kept so a later change subtracts exactly what was added.
        /// </summary>
        readonly Dictionary<int, Stamp> _sources = new Dictionary<int, Stamp>(4096);

        public VisionGrid(int size)
        {
            Size = size;
            Vision = new ushort[size * size];
            Detection = new ushort[size * size];
        }

        public int SourceCount => _sources.Count;

        public static int SightRange(int type)
        {
            var rows = SightTable.Rows;
            // A type outside the table gets the default sight.
            return type >= 0 && type < rows.Length ? rows[type].Sight : SightTable.DefaultSight;
        }

        public static int DetectionRange(int type, bool powered)
        {
            var rows = SightTable.Rows;
            // A type outside the table detects nothing.
            if (type < 0 || type >= rows.Length) return 0;
            return powered ? rows[type].Detection : rows[type].DetectionUnpowered;
        }

        public void SetSource(int id, int x, int y, int type, bool powered, int fittedSight)
        {
            // The sight range is the longer of the table's and the fitted piece's.
            int sight = SightRange(type);
            int sightRange = fittedSight > sight ? fittedSight : sight;
            int detection = DetectionRange(type, powered);
            // An unchanged source returns early without touching the grids.
            if (_sources.TryGetValue(id, out var old) && old.X == x && old.Y == y
                && old.Sight == sightRange && old.Detection == detection) return;

            // old was filled by the TryGetValue above whenever the id is present.
            if (_sources.ContainsKey(id)) Apply(old, -1);
            // A source with no sight and no detection is dropped rather than stored.
            if (sightRange <= 0 && detection <= 0)
            {
                _sources.Remove(id);
                return;
            }
            var next = new Stamp { X = x, Y = y, Sight = sightRange, Detection = detection };
            _sources[id] = next;
            Apply(next, +1);
        }

        public void ClearSource(int id)
        {
            if (!_sources.TryGetValue(id, out var old)) return;
            Apply(old, -1);
            _sources.Remove(id);
        }

        public void Clear()
        {
            _sources.Clear();
            Array.Clear(Vision, 0, Vision.Length);
            Array.Clear(Detection, 0, Detection.Length);
        }

        public bool HasVision(int x, int y) =>
            x >= 0 && y >= 0 && x < Size && y < Size && Vision[y * Size + x] > 0;

        public bool HasDetection(int x, int y) =>
            x >= 0 && y >= 0 && x < Size && y < Size && Detection[y * Size + x] > 0;

        struct Stamp { public int X, Y, Sight, Detection; }

        /// <summary>
        /// Adds sign to every tile within each range of the stamp's centre. One pass covers both grids,
        /// over the larger of the two circles; a range of zero covers nothing.
        /// </summary>
        void Apply(Stamp stamp, int sign)
        {
            // The larger range bounds the square that is scanned.
            int max = Math.Max(stamp.Sight, stamp.Detection);
            if (max <= 0) return;
            // A range of zero stores -1, so no tile passes, since squared distances are never
            // negative.
            int sightSquared = stamp.Sight > 0 ? stamp.Sight * stamp.Sight : -1;
            int detectionSquared = stamp.Detection > 0 ? stamp.Detection * stamp.Detection : -1;

            int size = Size;
            // The scan square is clipped to the grid; tiles outside it are not counted.
            int yMin = stamp.Y - max < 0 ? 0 : stamp.Y - max;
            int yMax = stamp.Y + max > size - 1 ? size - 1 : stamp.Y + max;
            int xMin = stamp.X - max < 0 ? 0 : stamp.X - max;
            int xMax = stamp.X + max > size - 1 ? size - 1 : stamp.X + max;
            var vision = Vision;
            var detection = Detection;
            for (int y = yMin; y <= yMax; y++)
            {
                int dy = y - stamp.Y;
                int dy2 = dy * dy;
                int row = y * size;
                for (int x = xMin; x <= xMax; x++)
                {
                    int dx = x - stamp.X;
                    // A squared-distance circle test: with range 3, offset (2,2) is covered
                    // because 8≤9, but (3,1) is not because 10>9.
                    int d2 = dx * dx + dy2;
                    if (d2 <= sightSquared) vision[row + x] = (ushort)(vision[row + x] + sign);
                    if (d2 <= detectionSquared) detection[row + x] = (ushort)(detection[row + x] + sign);
                }
            }
        }
    }
}
