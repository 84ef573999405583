using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Read predicates over the canonical <see cref="Selection"/>, resolving ids through
    /// the snapshot lookup.
    /// </summary>
    public sealed class SelectionQuery
    {
        private readonly GameUiState _ui;
        private readonly IEntityLookup _lookup;

        public SelectionQuery(GameUiState ui, IEntityLookup lookup)
        {
            _ui = ui;
            _lookup = lookup;
        }

        /// <summary>
        /// A null or empty owner is never local, so unowned entities never count as the player's
        /// own.
        /// </summary>
        public bool IsLocal(string owner) => !string.IsNullOrEmpty(owner) && owner == _ui.LocalPlayerId;

        /// <summary>Owned, live unit ids in the selection, selection order.</summary>
        public void OwnUnitIds(List<int> into)
        {
            into.Clear();
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                // Ids the lookup no longer resolves are skipped, so entities that are gone drop
                // out without error.
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && f.IsUnit && IsLocal(f.Owner))
                {
                    into.Add(f.Id);
                }
            }
        }

        /// <summary>Owned units narrowed to the focused unit type when the active panel
        /// filters.</summary>
        public void ActiveUnitIds(List<int> into)
        {
            OwnUnitIds(into);
            int active = _ui.ActiveUnitType;
            // A negative type means no type filter is active; every owned unit stays.
            if (active < 0)
            {
                return;
            }
            // Walks backwards so RemoveAt does not shift an unvisited element into the current
            // index.
            for (int i = into.Count - 1; i >= 0; i--)
            {
                if (!_lookup.TryGet(into[i], out EntityFacts f) || f.Type != active)
                {
                    into.RemoveAt(i);
                }
            }
        }

        /// <summary>Distinct owned unit types in the selection — the type-filter panel's rows
        /// without an allocating dictionary view.</summary>
        public void OwnUnitTypes(List<int> into)
        {
            into.Clear();
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                if (!_lookup.TryGet(sel[i].Id, out EntityFacts f) || !f.IsUnit || !IsLocal(f.Owner))
                {
                    continue;
                }
                // Keep ascending type order so the panel rows are stable frame to frame.
                bool present = false;
                for (int j = 0; j < into.Count; j++)
                {
                    if (into[j] == f.Type)
                    {
                        present = true;
                        break;
                    }
                }
                if (!present)
                {
                    int pos = into.Count;
                    // Insertion sort into the sorted list. With into [2, 5] and type 3, pos stops
                    // at 1, which gives [2, 3, 5].
                    while (pos > 0 && into[pos - 1] > f.Type)
                    {
                        pos--;
                    }
                    into.Insert(pos, f.Type);
                }
            }
        }

        /// <summary>True when the selection holds at least one owned unit.</summary>
        public bool HasOwnUnit()
        {
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && f.IsUnit && IsLocal(f.Owner))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The first owned unit id in the selection, or -1 — the harvester verbs act
        /// on one harvester.</summary>
        public int FirstOwnUnit()
        {
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && f.IsUnit && IsLocal(f.Owner))
                {
                    return f.Id;
                }
            }
            return -1;
        }

        /// <summary>Owned unit ids of one type in the selection — verbs target the selected
        /// units, not the nearest one on the map.</summary>
        public void OwnUnitsOfType(int unitType, List<int> into)
        {
            into.Clear();
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                // Matches on type and owner alone, with no IsUnit check.
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && f.Type == unitType
                    && IsLocal(f.Owner))
                {
                    into.Add(f.Id);
                }
            }
        }

        /// <summary>Owned, operational factory structures in the selection — the queue verbs
        /// route only to these, so a harvester inside a mixed unit+factory selection cannot
        /// swallow the amount or the batch flag.</summary>
        public void OwnFactories(List<int> into)
        {
            into.Clear();
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                // Factories must also be operational. OwnTowers below has no such check.
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && TypeTables.IsFactoryType(f.Type)
                    && IsLocal(f.Owner) && f.IsOperational)
                {
                    into.Add(f.Id);
                }
            }
        }

        /// <summary>Owned towers in the selection — the weapon-mode verb routes only to
        /// these.</summary>
        public void OwnTowers(List<int> into)
        {
            into.Clear();
            var sel = _ui.Selection.Entities;
            for (int i = 0; i < sel.Count; i++)
            {
                if (_lookup.TryGet(sel[i].Id, out EntityFacts f) && TypeTables.IsTowerType(f.Type)
                    && IsLocal(f.Owner))
                {
                    into.Add(f.Id);
                }
            }
        }
    }
}
