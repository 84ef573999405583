using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Client.Packed;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The command grid: the selected group's orders, fittings and actions in one 5x3 grid.
    /// One view instance the panel owner keeps and rebinds, state in, cells out.
    /// </summary>
    public sealed class CommandCard
    {
        public readonly CommandGrid Grid;
        private readonly HudContext context;
        private readonly GridSelection selection = new GridSelection();
        /// <summary>
        /// Scratch buffers are reused by RefitWaiting on every Bind instead of allocating.
        /// </summary>
        private readonly List<string> licensed = new List<string>(16);
        private readonly CommanderLoadout loadout = new CommanderLoadout();
        /// <summary>
        /// 0 means the primary is not an entity. An unarmed Launch then does nothing.
        /// </summary>
        private int primaryId;

        // The last bind's inputs, so a bare Refresh() can recompute the inputs that move without
        // changing any of them — the refit panel state and the cooldown.
        private InspectorUnitSource lastUnits;
        private SelectionSlice lastPrimary;
        private LocalSlice lastLocal;

        /// <summary>When set, receives grid presses instead of <see cref="Execute"/>.</summary>
        public Action<GridCommand> Dispatch;

        public CommandCard(VisualElement side, HudContext ctx)
        {
            context = ctx;
            Grid = new CommandGrid();
            side.Add(Grid.Root);
            // The open tooltip is hidden before the press is handled. When Dispatch is set,
            // Execute is never called.
            Grid.Pressed += command =>
            {
                TooltipTarget.Current?.HideNow();
                if (Dispatch != null) Dispatch(command); else Execute(command);
            };
        }

        public GridSelection Selection => selection;

        /// <summary>
        /// Binds the grid to one owner group with the primary and commander-local slices. Pure
        /// derivation lives in <see cref="Fill"/>; this wrapper adds the Aegis toggle state, the
        /// refit panel's open state and the overcharge cooldown.
        /// </summary>
        public void Bind(InspectorUnitSource units, SelectionSlice primary, LocalSlice local)
        {
            lastUnits = units;
            lastPrimary = primary;
            lastLocal = local;
            primaryId = primary != null && primary.Kind == SelectionKind.Entity ? primary.Id : 0;
            // Fill clears the selection first, so the three extra fields below must be set after
            // it.
            Fill(selection, units, primary, local, licensed, loadout);

            // The per-unit toggle rides in machine_enabled; the cell reads the selected Aegis's own state.
            if (selection.ActiveType == (int)UnitType.Aegis) selection.AegisShieldOn = AegisOn(units, primary);

            // Refit state and cooldown are only read for your own commander. Refresh compares
            // against these same expressions.
            selection.RefitOpen = selection.OwnCommander && RefitOpenNow();
            selection.OverchargeCooldownS = selection.OwnCommander ? OverchargeLeftNow(local) : 0;
            Grid.Bind(selection);
        }

        /// <summary>
        /// Re-reads the two derived inputs that can change without any bound input object changing — the
        /// refit panel's open state and the overcharge cooldown — and rebinds only if either actually moved.
        /// </summary>
        public void Refresh()
        {
            // Refresh never rebinds before a first Bind, or for a selection that is not your own
            // commander.
            if (lastUnits == null || !selection.OwnCommander) return;
            if (selection.RefitOpen != RefitOpenNow() || selection.OverchargeCooldownS != OverchargeLeftNow(lastLocal))
                Bind(lastUnits, lastPrimary, lastLocal);
        }

        private bool RefitOpenNow() => context.Ui != null && context.Ui.RefitOpen;

        private int OverchargeLeftNow(LocalSlice local)
        {
            // A ready tick of 0 or less means no cooldown is pending.
            if (local == null || local.OverchargeReadyTick <= 0 || context.Bridge == null) return 0;
            // Without a session clock, real time since startup stands in, in milliseconds.
            double nowMs = context.Clock != null ? context.Clock.NowMs : Time.realtimeSinceStartupAsDouble * 1000.0;
            return OverchargeSecondsLeft(local.OverchargeReadyTick, context.Bridge.TickClock.EstimatedTick(nowMs));
        }

        /// <summary>
        /// Whole simulation seconds left until the overcharge is ready: a ready tick at or before the
        /// estimate is zero, otherwise the ceil of ticks over 15 Hz.
        /// </summary>
        public static int OverchargeSecondsLeft(double readyTick, double tick)
        {
            // Example: ready tick 1000 against estimate 970 is 30 ticks, so 2 s. Against 969 it is
            // 31 ticks, ceil 2.07, so 3 s. A NaN estimate gives 0.
            if (double.IsNaN(tick) || readyTick <= tick) return 0;
            return (int)Math.Ceiling((readyTick - tick) / Balance.TICK_RATE_HZ);
        }

        /// <summary>
        /// Derives the grid inputs from a selection. Your selected units own the grid, else a factory or
        /// launcher you have selected (the two kinds never mix). Pure and sessionless;
        /// <paramref name="local"/> may be null.
        /// </summary>
        public static void Fill(GridSelection g, InspectorUnitSource units, SelectionSlice s, LocalSlice local,
                                List<string> licensedScratch, CommanderLoadout loadoutScratch)
        {
            g.Clear();
            // Role 2 counts as the commander; a null local never does.
            bool commander = local != null && local.Role == (int)Role.Commander;
            // Your selected units own the grid, a factory or launcher you have selected does not.
            if (units.Types.Count > 0)
            {
                // An ActiveType below 0 falls back to the first selected type.
                g.ActiveType = units.ActiveType >= 0 ? units.ActiveType : units.Types[0];
                g.Armed = (int)units.Armed;
                g.Holding = units.Holding;
                // Type 150 opens commander cells only when the local role is commander. This also
                // keeps local non-null for RefitWaiting.
                g.OwnCommander = g.ActiveType == (int)UnitType.Commander && commander;
                if (g.OwnCommander)
                {
                    g.Loadout = local.RefitModules ?? "";
                    g.RefitWaiting = RefitWaiting(local, licensedScratch, loadoutScratch);
                }
                // The early return is what keeps unit and structure commands from mixing.
                return;
            }
            // An unbuilt or another player's structure owns no commands here.
            if (s == null || s.Kind != SelectionKind.Entity || !s.Own || s.Id == 0 || InspectorRules.IsUnbuilt(s.State)) return;
            // Production is a Commander gate: only the local commander gets Produce and rally controls.
            g.Factory = commander && units.FactoryId >= 0 && TypeTables.IsFactoryType(s.Type);
            g.RallyArmed = units.RallyArmed;
            BodiesBLauncherProfile profile;
            g.Launcher = BodiesBRules.TryLauncher(s.Type, out profile);
            // Rounds are the amount truncated toward zero.
            g.LauncherRounds = (int)s.Amount;
            g.LaunchArmed = units.LaunchArmed;
        }

        /// <summary>
        /// The number of licensed refit modules the commander does not own yet.
        /// </summary>
        public static int RefitWaiting(LocalSlice local, List<string> licensed, CommanderLoadout loadout)
        {
            // local must be non-null. Both scratch lists are refilled here, so earlier contents
            // are lost.
            PackedUnlocks.ParseSet(local.Unlocks, licensed);
            loadout.Parse(local.RefitModules);
            int n = 0;
            for (int i = 0; i < licensed.Count; i++)
            {
                // Licence names with no module table entry (index -1) are not counted.
                int type = CommanderModuleTable.IndexOf(licensed[i]);
                if (type >= 0 && !loadout.Owned.Contains(type)) n++;
            }
            return n;
        }

        /// <summary>Takes unconsumed grid hotkeys off the queue and presses the matching live cell.</summary>
        public void TakeKeys(GameEventQueue<HotkeyEvent> hotkeys, bool blocked)
        {
            // While blocked, events stay unconsumed for other handlers.
            if (blocked) return;
            for (int i = 0; i < hotkeys.Count; i++)
            {
                ref HotkeyEvent e = ref hotkeys[i];
                // The uint cast rejects negative slots and slots past the last command in one
                // test.
                if (e.Consumed || e.Id != HotkeyId.Command || (uint)e.Slot >= CommandGridLayout.CommandCount) continue;
                GridCommand command = (GridCommand)e.Slot;
                // When the grid refuses the key, the event stays unconsumed.
                if (!Grid.TryKey(command)) continue;
                e.Consumed = true;
            }
        }

        /// <summary>
        /// Routes a grid press. Unit orders and the Launch/Rally actions go through the game controller;
        /// the Build and Refit cells toggle their panels; module cells toggle their module.
        /// </summary>
        public void Execute(GridCommand command)
        {
            GameController controller = context.Controller;
            GameCommands commands = context.Commands;
            switch (command)
            {
                case GridCommand.Move:
                    controller?.UnitCommandPressed(UnitCommand.Move);
                    break;
                case GridCommand.Stop:
                    controller?.UnitCommandPressed(UnitCommand.Stop);
                    break;
                case GridCommand.HoldPosition:
                    controller?.UnitCommandPressed(UnitCommand.HoldPosition);
                    break;
                case GridCommand.AttackMove:
                    controller?.UnitCommandPressed(UnitCommand.AttackMove);
                    break;
                case GridCommand.Repair:
                    controller?.UnitCommandPressed(UnitCommand.Repair);
                    break;
                case GridCommand.Reclaim:
                    controller?.UnitCommandPressed(UnitCommand.Reclaim);
                    break;
                case GridCommand.Overcharge:
                    controller?.UnitCommandPressed(UnitCommand.Overcharge);
                    break;
                case GridCommand.RepairLathe:
                case GridCommand.Shield:
                    Switch(command, commands);
                    break;
                case GridCommand.Launch:
                    // Launch is a toggle: pressing it while armed disarms.
                    if (selection.LaunchArmed) controller?.Disarm();
                    else if (primaryId != 0) controller?.BeginMissileLaunch(primaryId);
                    break;
                case GridCommand.Build:
                    if (context.Ui != null) context.Ui.BuildPanelOpen = !context.Ui.BuildPanelOpen;
                    break;
                case GridCommand.Rally:
                    controller?.BeginRally();
                    break;
                case GridCommand.Refit:
                    if (context.Ui != null) context.Ui.RefitOpen = !context.Ui.RefitOpen;
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// A module cell toggles its module on your own commander. Otherwise the Shield cell toggles
        /// every Aegis you own.
        /// </summary>
        private void Switch(GridCommand command, GameCommands commands)
        {
            if (commands == null) return;
            // The new state is the inverse of what the cell shows now.
            bool on = !Grid.CellOf(command).On;
            // On your own commander, the cell drives its module, and a command with no module does
            // nothing.
            if (selection.OwnCommander)
            {
                string id = CommandGridRules.ModuleOf(command);
                if (id != null) commands.SetModuleEnabled(id, on);
                return;
            }
            // Every Aegis you own switches together.
            if (command != GridCommand.Shield || selection.ActiveType != (int)UnitType.Aegis) return;
            IReadOnlyList<SelectedUnit> own = context.Game?.OwnUnits;
            if (own == null) return;
            for (int i = 0; i < own.Count; i++)
                if (own[i].Type == (int)UnitType.Aegis) commands.SetMachineEnabled(own[i].Id, on);
        }

        /// <summary>The primary Aegis's toggle state — its own slice when it is the primary, else the first selected Aegis found in the world.</summary>
        private static bool AegisOn(InspectorUnitSource units, SelectionSlice s)
        {
            // A missing raw record or no Aegis found both read as on.
            if (s != null && s.Kind == SelectionKind.Entity && s.Own && s.Type == (int)UnitType.Aegis) return s.MachineEnabled;
            for (int i = 0; i < units.Types.Count; i++)
            {
                if (units.Types[i] != 161 || units.Ids[i] == 0) continue;
                if (World.Entities.TryGetIndex(units.Ids[i], out int idx)) return World.Entities[idx].Raw?.machineEnabled ?? true;
            }
            return true;
        }
    }

    /// <summary>
    /// The 5x3 geometry and command map of the grid.
    /// </summary>
    public static class CommandGridLayout
    {
        public const int Columns = 5;
        public const int Rows = 3;
        public const int CommandCount = 13;

        /// <summary>
        /// Indexed by GridCommand value; slots 4 and 12 are never used. Entry count and order must
        /// match CommandCount and Glyphs.
        /// </summary>
        private static readonly int[] Slots =
            { 0, 1, 2, 3, 5, 6, 7, 8, 9, 10, 13, 14, 11 };

        private static readonly string[] Glyphs = new string[CommandCount]
        {
            "glyph-cmd-move", "glyph-cmd-stop", "glyph-cmd-hold", "glyph-cmd-attack",
            "glyph-cmd-repair", "glyph-cmd-reclaim", "glyph-cmd-lathe", "glyph-cmd-shield",
            "glyph-launch", "glyph-cmd-build", "glyph-cmd-rally", "glyph-cmd-refit",
            "glyph-cmd-overcharge",
        };

        public static int SlotOf(GridCommand command) => Slots[(int)command];
        public static string GlyphOf(GridCommand command) => Glyphs[(int)command];

        public static int CommandAt(int slot)
        {
            // An unused slot returns -1.
            for (int i = 0; i < Slots.Length; i++) if (Slots[i] == slot) return i;
            return -1;
        }

        /// <summary>The key face bound to this command.</summary>
        public static string KeyOf(GridCommand command) =>
            Input.PerimeterActions.CommandKey((int)command);
    }

    /// <summary>The group this grid is being filled for.</summary>
    public sealed class GridSelection
    {
        public int ActiveType = -1;
        public bool OwnCommander;
        public string Loadout = "";
        public int RefitWaiting;
        public bool RefitOpen;
        public int OverchargeCooldownS;
        public int Armed;
        public bool Holding;
        public bool AegisShieldOn;
        /// <summary>A factory of yours is selected and the local player is the commander.</summary>
        public bool Factory;
        public bool RallyArmed;
        public bool Launcher;
        public int LauncherRounds;
        public bool LaunchArmed;

        public void Clear()
        {
            // Every field must be reset here, or a value would carry over from the previous Fill.
            ActiveType = -1; OwnCommander = false; Loadout = "";
            RefitWaiting = 0; RefitOpen = false; OverchargeCooldownS = 0;
            Armed = 0; Holding = false; AegisShieldOn = false;
            Factory = false; RallyArmed = false; Launcher = false;
            LauncherRounds = 0; LaunchArmed = false;
        }
    }

    /// <summary>
    /// The command-card derivation: which grid cells a selection shows, and their state.
    /// </summary>
    public static partial class CommandGridRules
    {
        public const string OverchargeModuleId = "overcharge-projector";

        /// <summary>
        /// A shared parse buffer: Modules parses into it and Overcharge reads that same parse, so
        /// Overcharge must run after Modules.
        /// </summary>
        private static readonly CommanderLoadout Loadout = new CommanderLoadout();

        /// <summary>Marks a command's cell shown and hands it back for its state.</summary>
        private static ref GridCell Show(GridCell[] cells, GridCommand command)
        {
            ref GridCell cell = ref cells[(int)command];
            cell.Shown = true;
            return ref cell;
        }

        /// <summary>Fills <paramref name="cells"/> for the selection.</summary>
        public static void Fill(GridSelection s, GridCell[] cells)
        {
            // Cells start cleared, so only cells set by Show appear.
            System.Array.Clear(cells, 0, cells.Length);

            int active = s.ActiveType;
            if (active >= 0)
            {
                // Armed codes used here: 1 move, 2 attack, 3 repair, 4 reclaim, 5 overcharge.
                Show(cells, GridCommand.Move).On = s.Armed == 1;
                Show(cells, GridCommand.Stop);
                Show(cells, GridCommand.HoldPosition).On = s.Holding;
                if (TypeTables.UnitHasWeapon(active))
                    Show(cells, GridCommand.AttackMove).On = s.Armed == 2;
                if (TypeTables.UnitCanBuild(active))
                {
                    Show(cells, GridCommand.Repair).On = s.Armed == 3;
                    Show(cells, GridCommand.Reclaim).On = s.Armed == 4;
                    Show(cells, GridCommand.Build);
                }

                if (s.OwnCommander)
                {
                    ref GridCell refit = ref Show(cells, GridCommand.Refit);
                    refit.Badge = s.RefitWaiting;
                    refit.On = s.RefitOpen;
                    Modules(s.Loadout, cells);
                    Overcharge(s, cells);
                }

                if (active == (int)UnitType.Aegis)
                {
                    ref GridCell shield = ref Show(cells, GridCommand.Shield);
                    shield.On = s.AegisShieldOn;
                    shield.Hint = "Switches the Aegis shield on or off.";
                }
                // A unit selection returns here, so Produce, Rally and Launch never show with it.
                return;
            }

            if (s.Factory)
            {
                ref GridCell build = ref Show(cells, GridCommand.Build);
                build.Name = "Produce";
                build.Hint = "Opens the produce menu for this Factory.";
                Show(cells, GridCommand.Rally).On = s.RallyArmed;
            }
            if (s.Launcher)
            {
                ref GridCell launch = ref Show(cells, GridCommand.Launch);
                launch.On = s.LaunchArmed;
                launch.Disabled = s.LauncherRounds <= 0; // nothing to launch
                launch.Reason = launch.Disabled ? "No round assembled yet." : null;
                launch.Hint = "Click the ground to send a round.";
            }
        }

        /// <summary>
        /// Every owned module with a command cell into that cell: a worn module's cell switches it and shows
        /// its state; a spare module's cell is disabled with the bay it must be fitted to.
        /// </summary>
        private static void Modules(string packed, GridCell[] cells)
        {
            Loadout.Parse(packed);
            Perimeter.Sim.SimTables.CommanderModules.CommanderModulesItem[] modules = Perimeter.Sim.SimTables.COMMANDER_MODULES.items;
            for (int t = 0; t < modules.Length; t++)
            {
                if (!Loadout.Owned.Contains(t)) continue;
                if (!TryCellOf(modules[t].id, out GridCommand cell)) continue;
                ref GridCell c = ref Show(cells, cell);
                bool worn = Loadout.IsWorn(t);
                // A worn but parked module shows off yet stays enabled.
                c.On = worn && !Loadout.Parked.Contains(t);
                c.Disabled = !worn;
                c.Reason = worn ? null : Copy.FitToBayFirst(BayName(modules[t].bay)) + ".";
            }
        }

        private static void Overcharge(GridSelection s, GridCell[] cells)
        {
            int type = CommanderModuleTable.IndexOf(OverchargeModuleId);
            if (type < 0 || !Loadout.Owned.Contains(type)) return;
            ref GridCell c = ref Show(cells, GridCommand.Overcharge);
            bool worn = Loadout.IsWorn(type);
            int left = s.OverchargeCooldownS;
            c.On = worn && s.Armed == 5;
            c.Disabled = !worn || left > 0;
            c.Reason = !worn ? Copy.FitToBayFirst(BayName(Perimeter.Sim.SimTables.COMMANDER_MODULES.items[type].bay)) + "."
                     : left > 0 ? Copy.GridOverchargeReadyIn(left) : null;
            c.Badge = worn ? left : 0;
            // The cooldown ring uses a 20 s scale: 10 s left gives 0.5, and anything over 20 s
            // clamps to 1.
            c.Cooldown01 = worn && left > 0 ? Math.Min(1f, left / 20f) : 0f;
        }

        /// <returns>Whether this module drives a command cell; <paramref name="command"/> names it.</returns>
        public static bool TryCellOf(string moduleId, out GridCommand command)
        {
            switch (moduleId)
            {
                case "repair-lathe": command = GridCommand.RepairLathe; return true;
                case "shield-bubble": command = GridCommand.Shield; return true;
                // Move is only a placeholder; callers must ignore it when false is returned.
                default: command = GridCommand.Move; return false;
            }
        }

        /// <summary>The module a toggle cell switches — <c>null</c> for every other command.</summary>
        public static string ModuleOf(GridCommand command)
        {
            switch (command)
            {
                case GridCommand.Shield: return "shield-bubble";
                case GridCommand.RepairLathe: return "repair-lathe";
                default: return null;
            }
        }

        private static string BayName(string bayId)
        {
            Perimeter.Sim.SimTables.CommanderBays.CommanderBaysItem[] bays = Perimeter.Sim.SimTables.COMMANDER_BAYS.items;
            for (int i = 0; i < bays.Length; i++) if (bays[i].id == bayId) return bays[i].name;
            // A bay id with no table entry is shown as the raw id.
            return bayId;
        }
    }
}
