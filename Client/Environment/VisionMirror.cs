/*
 * Keeps a record of each sight source by id and forwards only real changes to the vision grid.
 * Offer looks up the source's kind in SightTable and drops corpses, enemies with no sight, and
 * structures that are planned or under construction. For the rest it works out the occupied cell,
 * compares it with the stored record, and calls Grid.SetSource only when cell, type, power or
 * fitted sight differ. Remove and RemoveMissing keep the dictionary and the grid in step, and
 * Clear resets both. RotSteps and CommanderSight are pure helpers for structure centres and
 * commander sight.
 */
using System;
using System.Collections.Generic;

namespace Perimeter.Client.Environment
{
    // Every sight source the view can see, mirrored into a vision grid.
    public sealed class VisionMirror
    {
        private struct Source
        {
            public int CellX, CellY;
            public int Type;
            public bool Powered;
            public int FittedSight;
            public string Contents;
        }

        public readonly VisionGrid Grid;
        /// <summary>
        /// Keyed by source id, each entry holds the last state sent to Grid, so a repeated offer
        /// with nothing new does no grid work.
        /// </summary>
        private readonly Dictionary<int, Source> _sources = new Dictionary<int, Source>(4096);
        /// <summary>
        /// RemoveMissing collects ids here first because removing from _sources while enumerating
        /// it would throw.
        /// </summary>
        private readonly List<int> _scratch = new List<int>(64);

        public VisionMirror(int size)
        {
            Grid = new VisionGrid(size);
        }

        public int Count => _sources.Count;

        /// <summary>
        /// A type outside SightTable.Rows is treated as a structure with no centre offset, so it
        /// still reaches the grid at its floored raw position.
        /// </summary>
        public void Offer(int id, int type, double x, double y, double rot, double baseRot,
            int state, bool powered, string contents)
        {
            var rows = SightTable.Rows;
            bool known = type >= 0 && type < rows.Length;
            var kind = known ? rows[type].Kind : SourceKind.Structure;

            if (kind == SourceKind.Corpse) { Remove(id); return; }

            int cx, cy;
            if (kind == SourceKind.Enemy)
            {
                // An enemy type with zero or negative sight is dropped and never stored.
                if (rows[type].Sight <= 0) { Remove(id); return; }
                // Math.Floor rather than a plain cast, so -0.3 lands in cell -1 instead of 0.
                cx = (int)Math.Floor(x);
                cy = (int)Math.Floor(y);
            }
            else if (kind == SourceKind.Unit)
            {
                cx = (int)Math.Floor(x);
                cy = (int)Math.Floor(y);
            }
            else
            {
                // Structures in state 2 or 3 contribute nothing.
                if (state == SightTable.StateUnderConstruction || state == SightTable.StatePlanned) { Remove(id); return; }
                int steps = 0;
                double px = x, py = y;
                if (known)
                {
                    // A tower's centre offset follows its base rotation.
                    steps = RotSteps(rows[type].Tower ? baseRot : rot);
                    // Centre holds one x,y pair per rotation step, so step 2 reads indices 4 and
                    // 5.
                    px += rows[type].Centre[steps * 2];
                    py += rows[type].Centre[steps * 2 + 1];
                }
                cx = (int)Math.Floor(px);
                cy = (int)Math.Floor(py);
            }

            // Only the radar type is gated on powered state.
            bool gated = type == SightTable.Radar;
            // Non-radar sources always count as powered, so their power flag changing never forces
            // a grid update.
            bool livePower = !gated || powered;

            bool wasKnown = _sources.TryGetValue(id, out var prev);

            // Only a commander's content string is decoded, and only when the
            // string or the type actually changed.
            int fitted;
            if (type != SightTable.Commander) fitted = 0;
            else if (wasKnown && prev.Type == type && string.Equals(prev.Contents, contents, StringComparison.Ordinal))
                fitted = prev.FittedSight;
            else fitted = CommanderSight(contents);

            if (wasKnown && prev.CellX == cx && prev.CellY == cy && prev.Type == type &&
                prev.Powered == livePower && prev.FittedSight == fitted)
            {
                // The grid sees no change, but the newest string is still stored so the commander
                // cache check compares against it next time.
                if (!ReferenceEquals(prev.Contents, contents))
                {
                    prev.Contents = contents;
                    _sources[id] = prev;
                }
                return;
            }

            var src = new Source
            {
                CellX = cx, CellY = cy, Type = type,
                Powered = livePower, FittedSight = fitted, Contents = contents,
            };
            _sources[id] = src;
            // Remove is the only place the grid is told to forget a source.
            Grid.SetSource(id, cx, cy, type, livePower, fitted);
        }

        public void Remove(int id)
        {
            // Unknown ids return early, so Grid.ClearSource is called only for held ids.
            if (!_sources.Remove(id)) return;
            Grid.ClearSource(id);
        }

        /// <summary>
        /// Drop sources the latest snapshot stopped sending.
        /// </summary>
        public void RemoveMissing(Func<int, bool> live)
        {
            _scratch.Clear();
            foreach (var pair in _sources)
                if (!live(pair.Key)) _scratch.Add(pair.Key);
            for (int i = 0; i < _scratch.Count; i++) Remove(_scratch[i]);
        }

        public void Clear()
        {
            _sources.Clear();
            Grid.Clear();
        }

        /// <summary>Fitted sight of a held source; 0 when unknown.</summary>
        public int FittedSightOf(int id)
        {
            return _sources.TryGetValue(id, out var src) ? src.FittedSight : 0;
        }

        // Half-up rounding, then wrapped into 0..3.
        public static int RotSteps(double rot)
        {
            // Non-finite rotations give step 0 instead of reaching the modulo and cast below.
            if (double.IsNaN(rot) || double.IsInfinity(rot)) return 0;
            double n = Math.Floor(rot);
            // For example, 2.5 rounds to 3, -0.5 rounds to 0, and 5.4 rounds to 5, which wraps to
            // 1.
            if (rot - n >= 0.5) n += 1;
            double m = n % 4;
            // C# % keeps the dividend's sign, so -1 % 4 is -1 and is lifted to 3.
            if (m < 0) m += 4;
            return (int)m & 3;
        }

        /// <summary>
        /// Largest sight a commander's content string grants: a '-' entry
        /// cancels its module, and among the prefixed exclusives of a bay the
        /// last one wins.
        /// </summary>
        public static int CommanderSight(string packed)
        {
            if (string.IsNullOrEmpty(packed)) return 0;
            var mods = SightTable.Modules;
            var wanted = new bool[mods.Length];
            var removed = new bool[mods.Length];
            var winner = new Dictionary<string, int>(4, StringComparer.Ordinal);
            // For example, with "*a,*b" where a and b are exclusives of one bay, b is recorded
            // last and is the only one of the two counted.
            var parts = packed.Split(',');
            for (int f = 0; f < parts.Length; f++)
            {
                string tag = parts[f];
                bool starred = tag.StartsWith("*", StringComparison.Ordinal);
                bool cancel = tag.StartsWith("-", StringComparison.Ordinal);
                // Only one leading '*' or '-' is stripped, so a second prefix stays part of the
                // looked-up id.
                int at = ModuleIndex(starred || cancel ? tag.Substring(1) : tag);
                if (at < 0) continue; // unknown id: inert

                wanted[at] = true;
                // A cancel also claims its bay, so "*a,-b" for two exclusives of one bay leaves
                // neither of them counted.
                if ((starred || cancel) && mods[at].Exclusive) winner[mods[at].Bay] = at;
                if (cancel) removed[at] = true;
            }
            int best = 0;
            for (int i = 0; i < mods.Length; i++)
            {
                if (!wanted[i] || removed[i]) continue;
                // An exclusive counts only as its bay's recorded winner, so one listed without a
                // prefix is never counted.
                if (mods[i].Exclusive &&
                    (!winner.TryGetValue(mods[i].Bay, out int w) || w != i))
                    continue;
                if (mods[i].Sight > best) best = mods[i].Sight;
            }
            return best;
        }

        /// <summary>
        /// Linear ordinal search that returns the first match, or -1 when there is none.
        /// </summary>
        private static int ModuleIndex(string id)
        {
            var mods = SightTable.Modules;
            for (int i = 0; i < mods.Length; i++)
                if (string.Equals(mods[i].Id, id, StringComparison.Ordinal)) return i;
            return -1;
        }
    }
}
