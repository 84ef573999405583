using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The client sim's answer to required target facts.
    ///
    /// ALLOCATES: None.
    /// </summary>
    public struct EntityFacts
    {
        /// <summary>
        /// Server identity.
        /// </summary>
        public int Id;

        /// <summary>
        /// Incarnation key used by issued target references.
        /// </summary>
        public int Serial;

        /// <summary>
        /// Native kind id.
        /// </summary>
        public int Type;

        /// <summary>
        /// Owning player, empty for world-owned entities.
        /// </summary>
        public string Owner;

        /// <summary>
        /// Snapshot lifecycle state.
        /// </summary>
        public int State;

        /// <summary>
        /// Snapshot health.
        /// </summary>
        public float Hp;

        /// <summary>
        /// Snapshot position.
        /// </summary>
        public float X;

        /// <summary>
        /// Snapshot position.
        /// </summary>
        public float Y;

        /// <summary>
        /// Snapshot rotation.
        /// </summary>
        public float Rot;

        /// <summary>
        /// Whether this kind is a unit.
        /// </summary>
        public bool IsUnit => TypeTables.IsUnitType(Type);

        /// <summary>
        /// Whether this kind is an enemy race unit.
        /// </summary>
        public bool IsEnemy => TypeTables.IsEnemyType(Type);

        /// <summary>
        /// Whether this kind is a corpse.
        /// </summary>
        public bool IsCorpse => TypeTables.IsCorpseType(Type);

        /// <summary>
        /// Whether this entity is unbuilt (2) or constructing (3).
        /// </summary>
        public bool IsUnbuilt => State == SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION || State == SimConstants.ENTITY_STATE_PLANNED;

        /// <summary>
        /// Whether this entity is a standing structure rather than unbuilt construction.
        /// </summary>
        public bool IsOperational => !IsUnbuilt;
    }

    /// <summary>
    /// Resolves selected wire ids against the current client world.
    ///
    /// ALLOCATES: None.
    /// </summary>
    public sealed class WorldEntityLookup : IEntityLookup
    {
        /// <summary>
        /// Looks up current world facts for one id.
        ///
        /// ALLOCATES: None.
        /// </summary>
        public bool TryGet(int id, out EntityFacts facts)
        {
            // An unknown id leaves facts at default: numbers zero and Owner null.
            if (!World.Entities.TryGetIndex(id, out int row))
            {
                facts = default;
                return false;
            }

            // Read through a ref so the record is not copied.
            ref EntityRecord record = ref World.Entities[row];
            // May be null. Serial and Owner are the only facts taken from it, and they become 0
            // and null when it is absent.
            EntityState state = record.Raw;
            facts = new EntityFacts
            {
                Id = record.Id,
                Serial = state != null ? (int)state.serial : 0,
                Type = record.Type,
                Owner = state != null ? state.owner : null,
                State = record.State,
                Hp = record.Hp,
                X = record.X,
                Y = record.Y,
                Rot = record.Rot
            };
            return true;
        }
    }
}
