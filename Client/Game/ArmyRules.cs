/*
 * Classifies roster units by type and state, and walks a roster list to count idle engineers, step
 * through them one at a time, or collect army unit ids. IsBusyState is shared by both groups, so a
 * unit that is under construction, planned or upgrading counts as neither an idle engineer nor an
 * army unit. NextIdleEngineer steps by unit id rather than list position, so the order of the list
 * does not matter.
 */
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>Pure selection predicates and traversal helpers.</summary>
    public static class ArmyRules
    {
        public static bool IsEngineer(int type)
        {
            return type == (int)UnitType.EngineerT1 || type == (int)UnitType.EngineerT2 || type == (int)UnitType.EngineerT3;
        }

        public static bool IsBusyState(int state)
        {
            return state == SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION
                || state == SimConstants.ENTITY_STATE_PLANNED || state == SimConstants.ENTITY_STATE_UPGRADING;
        }

        public static bool IsIdleEngineer(in RosterUnit unit)
        {
            return IsEngineer(unit.Type) && !unit.HasOrders && !IsBusyState(unit.State);
        }

        public static bool IsArmyType(int type)
        {
            return TypeTables.IsUnitType(type) && !IsEngineer(type)
                && type != (int)UnitType.Commander && type != (int)UnitType.CargoDrone && type != (int)UnitType.Harvester;
        }

        public static bool IsArmyUnit(in RosterUnit unit)
        {
            return IsArmyType(unit.Type) && !IsBusyState(unit.State);
        }

        public static int CountIdleEngineers(List<RosterUnit> units)
        {
            int count = 0;
            for (int i = 0; i < units.Count; i++)
            {
                RosterUnit unit = units[i];
                if (IsIdleEngineer(in unit))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>Return the smallest idle-engineer id above <paramref name="previous"/>;
        /// wraps to the overall smallest when none exists.</summary>
        public static int NextIdleEngineer(List<RosterUnit> units, int previous,
            out RosterUnit picked)
        {
            // One pass tracks two candidates: the smallest idle id overall (the wrap target) and
            // the smallest idle id strictly above previous.
            int wrapId = -1;
            int greaterId = -1;
            int wrapIndex = -1;
            int greaterIndex = -1;
            for (int i = 0; i < units.Count; i++)
            {
                RosterUnit unit = units[i];
                if (!IsIdleEngineer(in unit))
                {
                    continue;
                }
                if (wrapId < 0 || unit.Id < wrapId)
                {
                    wrapId = unit.Id;
                    wrapIndex = i;
                }
                // Because the test is strict, the previously picked engineer is skipped even if it
                // is still idle. Example: idle ids 3, 7 and 12 with previous 7 give 12; with
                // previous 12 no id is greater, so the result wraps to 3.
                if (unit.Id > previous && (greaterId < 0 || unit.Id < greaterId))
                {
                    greaterId = unit.Id;
                    greaterIndex = i;
                }
            }

            // With no idle engineers both indices stay -1, so picked is the default RosterUnit and
            // -1 is returned.
            int best = greaterIndex >= 0 ? greaterIndex : wrapIndex;
            picked = best < 0 ? default(RosterUnit) : units[best];
            return best < 0 ? -1 : units[best].Id;
        }

        public static void ArmyIds(List<RosterUnit> units, List<int> into)
        {
            // The caller's list is emptied first, so the same buffer can be reused on every call.
            into.Clear();
            for (int i = 0; i < units.Count; i++)
            {
                RosterUnit unit = units[i];
                if (IsArmyUnit(in unit))
                {
                    into.Add(units[i].Id);
                }
            }
        }
    }
}
