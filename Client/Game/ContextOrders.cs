using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Classifies the context order for a ground cell clicked with units selected — priority
    /// attack > dock > reclaim > build > repair > plain move — and ISSUES it, because the
    /// dock, reclaim and build verbs are real server verbs and must not be downgraded to
    /// move-to-cell.
    /// </summary>
    public sealed class ContextOrders
    {
        private readonly GameController _game;
        /// <summary>
        /// Scratch list shared by Classify and Issue. Each query call clears it, so its contents
        /// are valid only until the next call.
        /// </summary>
        private readonly List<int> _ids = new List<int>(64);

        public ContextOrders(GameController game)
        {
            _game = game;
        }

        /// <summary>Classify the click (pure; no wire).</summary>
        public ContextOrder Classify(int targetId)
        {
            // A negative id or an id the lookup cannot resolve falls through to a plain move.
            if (targetId >= 0 && _game.Lookup.TryGet(targetId, out EntityFacts t))
            {
                // Checked first so an enemy is always attacked, whatever its type or state.
                if (t.IsEnemy)
                {
                    return new ContextOrder { Action = ContextAction.Attack, TargetId = t.Id };
                }
                // Completed dock towers: dock verb when matching owned units are selected.
                if (t.Type == (int)StructureType.SupplyDronePad || t.Type == (int)StructureType.HarvesterGarage)
                {
                    // An unbuilt dock tower, or a built one with no matching owned units, falls
                    // through to the reclaim, build and repair checks.
                    if (!t.IsUnbuilt)
                    {
                        int matching = t.Type == (int)StructureType.HarvesterGarage ? (int)UnitType.Harvester : (int)UnitType.CargoDrone;
                        _game.Query.OwnUnitsOfType(matching, _ids);
                        if (_ids.Count > 0)
                        {
                            return new ContextOrder { Action = ContextAction.Dock, TargetId = t.Id };
                        }
                    }
                }
                if (t.IsCorpse)
                {
                    return new ContextOrder { Action = ContextAction.Reclaim, TargetId = t.Id };
                }
                if (!t.IsUnit && t.Type != 8) // not a field
                {
                    if (t.IsUnbuilt)
                    {
                        return new ContextOrder { Action = ContextAction.Build, TargetId = t.Id };
                    }
                    // Repair applies only below the type's full structure hp. A structure at full
                    // hp gives a move.
                    if (t.Hp < TypeTables.StructureHp(t.Type))
                    {
                        return new ContextOrder { Action = ContextAction.Repair, TargetId = t.Id };
                    }
                }
            }
            // A move carries no target; the cell goes in through Issue.
            return new ContextOrder { Action = ContextAction.Move, TargetId = 0 };
        }

        /// <summary>Classify then issue to <paramref name="targetId"/> (a move/dock/reclaim/
        /// attack/build/repair the server arbitrates). Returns false when nothing was
        /// issued.</summary>
        public bool Issue(bool hasCell, int x, int y, int targetId, bool queue)
        {
            ContextOrder order = Classify(targetId);
            GameCommands c = _game.Commands;
            if (order.Action == ContextAction.Dock)
            {
                // Type 72 tower -> each owned harvester is assigned; otherwise each owned
                // cargo drone docks. Must precede move fallback.
                _game.Lookup.TryGet(order.TargetId, out EntityFacts dt);
                // Classify has just resolved this id, so dt holds the tower the dock order was
                // made for.
                if (dt.Type == (int)StructureType.HarvesterGarage)
                {
                    _game.Query.OwnUnitsOfType((int)UnitType.Harvester, _ids);
                    for (int i = 0; i < _ids.Count; i++)
                    {
                        c.HarvesterAssign(_ids[i], order.TargetId);
                    }
                    // This branch returns without raising a cell press.
                    return _ids.Count > 0;
                }
                _game.Query.OwnUnitsOfType((int)UnitType.CargoDrone, _ids);
                for (int i = 0; i < _ids.Count; i++)
                {
                    c.DockCargoDrone(_ids[i], order.TargetId);
                }
                if (hasCell)
                {
                    _game.State.RaiseCellPressed(x, y);
                }
                return _ids.Count > 0;
            }
            bool issued;
            if (order.Action == ContextAction.Move)
            {
                // A move needs a cell and aims at its centre: cell (3, 7) is sent as (3.5, 7.5).
                // With no cell, nothing is sent and the result is false.
                issued = hasCell && c.IssueCommanderOrder((int)CommanderOrderKind.Move, x + 0.5, y + 0.5, 0, queue, false);
            }
            else
            {
                // Targeted orders send zero coordinates; the target id alone locates them.
                issued = c.IssueCommanderOrder(KindOf(order.Action), 0, 0, order.TargetId, queue, false);
            }
            // A cell press is raised only when an order actually went out.
            if (issued)
            {
                if (hasCell)
                {
                    _game.State.RaiseCellPressed(x, y);
                }
            }
            return issued;
        }

        /// <summary>
        /// Dock never reaches this mapping because Issue handles it first. Move and any unlisted
        /// action fall to 1.
        /// </summary>
        public static int KindOf(ContextAction action)
        {
            switch (action)
            {
                case ContextAction.Attack: return (int)CommanderOrderKind.Attack;
                case ContextAction.Build: return (int)CommanderOrderKind.Build;
                case ContextAction.Repair: return (int)CommanderOrderKind.Repair;
                case ContextAction.Reclaim: return (int)CommanderOrderKind.Reclaim;
                default: return (int)CommanderOrderKind.Move;
            }
        }
    }
}
