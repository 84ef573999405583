using System.Collections.Generic;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The one canonical selection record: a set of entity ids plus ground cells. Owned unit
    /// ids, type filters and commander capabilities are questions asked of THIS record
    /// through <see cref="SelectionQuery"/>, not re-derived lists.
    /// </summary>
    public sealed class Selection
    {
        private readonly List<SelectedEntity> _entities = new List<SelectedEntity>(64);
        /// <summary>
        /// Mirrors _entities for constant-time Contains and to drop duplicate ids. Every change
        /// must update both collections together.
        /// </summary>
        private readonly HashSet<int> _ids = new HashSet<int>();

        /// <summary>Current kind. A cell selection REPLACES an entity selection.</summary>
        public SelectionKind Kind { get; private set; }

        /// <summary>Bumps on every change; surfaces dirty on this.</summary>
        public int Version { get; private set; }

        public IReadOnlyList<SelectedEntity> Entities => _entities;
        public int Count => _entities.Count;
        public bool Contains(int id) => _ids.Contains(id);

        /// <summary>The first selected entity — the bottom panel and context orders read
        /// it as the focus.</summary>
        public bool TryPrimary(out SelectedEntity primary)
        {
            if (_entities.Count > 0)
            {
                primary = _entities[0];
                return true;
            }
            primary = default;
            return false;
        }

        /// <summary>
        /// Returns -1 for an empty selection, so callers must check for it before a lookup.
        /// </summary>
        public int PrimaryId => _entities.Count > 0 ? _entities[0].Id : -1;

        public int NodeX { get; private set; }
        public int NodeY { get; private set; }
        public int PoolId { get; private set; }
        public int CoalX { get; private set; }
        public int CoalY { get; private set; }

        internal void SetEntities(List<SelectedEntity> entities)
        {
            // Always starts from an empty record. An entity selection never merges with a cell
            // selection or with earlier entities.
            ClearAll();
            for (int i = 0; i < entities.Count; i++)
            {
                int id = entities[i].Id;
                // A repeated id keeps its first position. The selection order is the order in
                // which each id first appears.
                if (_ids.Add(id))
                {
                    _entities.Add(entities[i]);
                }
            }
            // An empty input leaves Kind None, but Version still bumps so surfaces redraw as
            // cleared.
            Kind = _entities.Count > 0 ? SelectionKind.Entities : SelectionKind.None;
            Version++;
        }

        internal void SetNode(int x, int y)
        {
            ClearAll();
            Kind = SelectionKind.Node;
            NodeX = x;
            NodeY = y;
            Version++;
        }

        internal void SetPool(int fieldId)
        {
            ClearAll();
            Kind = SelectionKind.Pool;
            PoolId = fieldId;
            Version++;
        }

        internal void SetCoalSpot(int x, int y)
        {
            ClearAll();
            Kind = SelectionKind.CoalSpot;
            CoalX = x;
            CoalY = y;
            Version++;
        }

        /// <summary>Copy for panel rows; the overlay must not iterate the live set across a
        /// possible mutation.</summary>
        public void CopyEntities(List<SelectedEntity> into)
        {
            into.Clear();
            into.AddRange(_entities);
        }

        /// <summary>
        /// Zeroes every cell field so coordinates from an earlier kind never carry over. It does
        /// not bump Version; each setter bumps once after it.
        /// </summary>
        private void ClearAll()
        {
            _entities.Clear();
            _ids.Clear();
            Kind = SelectionKind.None;
            NodeX = NodeY = PoolId = CoalX = CoalY = 0;
        }
    }
}
