/*
 * Decides a module row's label, style kind, tooltip and whether it is clickable. It tests a fixed
 * sequence of cases and returns at the first match. Only the ABORT, SWITCH ON and BUILD outcomes
 * are live.
 */
using Perimeter.Client.Packed;
using CM = Perimeter.Sim.SimTables.CommanderModules;

namespace Perimeter.Client.Hud
{
    // What a row should say, whatever the shell draws it with. Some modules have
    // no effect yet, and that has to be a statement, not a locked button.
    public static class RefitRules
    {
        public static RefitRowState For(int module, CommanderLoadout loadout, string fittingId, int techTier)
        {
            // This is checked before the active test, so the module under construction reads
            // ABORT.
            if (CommanderModuleTable.Id(module) == fittingId)
                return Row("ABORT", "fitting", "Cancel this fit. Mass and Energy already spent are lost.", true);
            if (loadout.IsActive(module))
            {
                int bay = CommanderModuleTable.BayOf(module);
                return Row("ACTIVE", "active",
                           CommanderModuleTable.BayIsExclusive(bay)
                               ? "Built and running. Switch another module on to swap it out."
                               : "Built and running.", false);
            }
            // While another module is fitting, every module that is neither the fitting one nor
            // active reads ACU BUSY, even if it is owned or tier-locked.
            if (!string.IsNullOrEmpty(fittingId))
                return Row("ACU BUSY", "busy", Copy.RefitBusyTip(Copy.SimName(fittingId)), false);
            if (loadout.Owned.Contains(module))
                return Row("SWITCH ON", "owned", "Already built. Switching costs nothing and takes no time.", true);
            // Unimplemented modules are caught before the tier and prerequisite checks, so they
            // read NO EFFECT YET rather than showing a lock.
            if (!CommanderModuleTable.Implemented(module))
                return Row("NO EFFECT YET", "unbuilt", "Does nothing yet.", false);

            CM.CommanderModulesItem rules = Perimeter.Sim.SimTables.COMMANDER_MODULES.items[module];
            int need = (int)rules.techTier;
            // Example: a module with techTier 2 while the team is at tier 1 gets the tier-needed
            // label and tooltip.
            if (need > techTier)
                return Row(Copy.RefitNeedsTier(need), "locked", Copy.RefitNeedsTierTip(need), false);
            // The prerequisite id is turned into a table index and looked up in the owned set.
            if (rules.hasRequires && !string.IsNullOrEmpty(rules.requires)
                && !loadout.Owned.Contains(CommanderModuleTable.IndexOf(rules.requires)))
            {
                string name = Copy.SimName(rules.requires);
                return Row(Copy.RefitNeeds(name), "locked", Copy.RefitNeedsTip(name), false);
            }
            return Row("BUILD", "next",
                       "Builds this module onto the ACU, which stops while fitting. Engineers speed it up.", true);
        }

        private static RefitRowState Row(string state, string kind, string title, bool live)
        {
            return new RefitRowState { State = state, Kind = kind, Title = title, Live = live };
        }
    }
}
