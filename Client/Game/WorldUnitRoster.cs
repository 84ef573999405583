/*
 * Fills a caller-supplied list with RosterUnit snapshots of the local player's units from
 * World.Entities, which the ArmyRules predicates then read. Records that are not units, or are
 * owned by anyone else, are skipped.
 */
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>IUnitRoster over World.Entities: the local player's own units.</summary>
    public sealed class WorldUnitRoster : IUnitRoster
    {
        public void OwnUnits(string localPlayerId, List<RosterUnit> into)
        {
            into.Clear();
            // A null or empty player id yields an empty list, not every unowned unit.
            if (string.IsNullOrEmpty(localPlayerId))
            {
                return;
            }

            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord record = ref entities[i];
                if (record.Kind != EntityKind.Unit || record.Owner != localPlayerId)
                {
                    continue;
                }

                // HasOrders is true only when the raw record exists and its orders string is
                // non-empty; IsIdleEngineer relies on this flag.
                into.Add(new RosterUnit
                {
                    Id = record.Id,
                    Type = record.Type,
                    State = record.State,
                    HasOrders = record.Raw != null
                        && !string.IsNullOrEmpty(record.Raw.orders),
                    X = record.X,
                    Y = record.Y,
                });
            }
        }
    }
}
