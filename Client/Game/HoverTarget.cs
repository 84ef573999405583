using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>What the cursor is over.</summary>
    public struct HoverTarget
    {
        public HoverKind Kind;

        /// <summary>Entity id, node id, or field id depending on <see cref="Kind"/>.</summary>
        public int Id;

        /// <summary>Hovered cell (Entity/Node).</summary>
        public int X;
        public int Y;

        /// <summary>Hostile under perceived ownership — red ring, no tower readout.</summary>
        public bool Enemy;

        /// <summary>
        /// Compares every field, so a changed cell or Enemy flag under the same id counts as a new
        /// hover.
        /// </summary>
        public bool Same(in HoverTarget o) =>
            Kind == o.Kind && Id == o.Id && X == o.X && Y == o.Y && Enemy == o.Enemy;
    }
}
