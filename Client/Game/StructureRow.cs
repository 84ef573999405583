using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The session's mirror of one standing structure, read from the same server state the session is
    /// compared against; nothing here is predicted.
    /// </summary>
    public struct StructureRow
    {
        /// <summary>
        /// The feed tracks by this id. If the same id comes back with another type or cell, the
        /// feed treats it as a footprint change.
        /// </summary>
        public int Id;

        /// <summary>A <see cref="Perimeter.Generated.StructureType"/> wire index.</summary>
        public int Type;

        public int X;
        public int Y;

        public double Rot;
        public double BaseRot;

        /// <summary>The wire state.</summary>
        public int State;

        public double Hp;

        /// <summary>Null or empty on a neutral structure.</summary>
        public string Owner;

        /// <summary>Meaningful only on a resource point.</summary>
        public double Amount;

        /// <summary>The structure's stock, when it holds one.</summary>
        public string Contents;

        /// <summary>
        /// Operational unless the wire state is unbuilt (2) or constructing (3).
        /// </summary>
        public bool Operational => State != SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION && State != SimConstants.ENTITY_STATE_PLANNED;

        /// <summary>
        /// Hp of exactly zero counts as dead.
        /// </summary>
        public bool Alive => Hp > 0.0;
    }
}
