using System;
using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Game
    {
    /// <summary>
    /// The client game's single owner of interaction state: mode, selection, control groups,
    /// pings, and the hotkey table. One click becomes one command or one selection change.
    ///
    /// Validation is layered once, here:
    ///   1. <see cref="Commands"/>'s gates stop anything the server would silently drop.
    ///   2. <see cref="SelectionQuery"/> answers ownership and selection questions.
    ///   3. the per-action guards stop a command about to be sent.
    /// </summary>
    public sealed class GameController
        {
        private const int SpectatorRole = 0;
        private const int CommanderRole = 2;

        private const int DigHeadType = 28;
        private const int UndergroundEntranceType = 55;
        private const int UndergroundExitType = 56;
        private const int DropPadType = 64;
        private const int CommanderType = 150;
        private const int TerrainHarvesterType = 163;

        private const int OrderMove = 1;
        private const int OrderRepair = 3;
        private const int OrderReclaim = 5;
        private const int OrderAttackMove = 6;
        private const int OrderHoldPosition = 7;
        private const int OrderOvercharge = 8;

        private readonly IEntityLookup _lookup;

        public readonly GameUiState State;
        public readonly GameCommands Commands;
        public readonly SelectionQuery Query;

        /// <summary>Issues the contextual command at a clicked cell (x, y, queue).</summary>
        public Action<int, int, bool> ContextOrderAtCell;

        public bool IsCommander { get { return State.Role == CommanderRole; } }

        /// <summary>
        /// The registered drags, in the order they were attached.
        /// </summary>
        private readonly List<IGameDrag> _drags = new List<IGameDrag>(4);

        private readonly List<SelectedEntity> _scratchSelection = new List<SelectedEntity>(64);
        private readonly List<int> _scratchIds = new List<int>(64);
        private readonly List<int> _scratchTypes = new List<int>(16);
        private readonly List<GroupMember> _scratchMembers = new List<GroupMember>(64);

        /// <summary>Camera pan sink; defaults to the active camera rig.</summary>
        public Action<float, float> PanTo = (x, y) =>
            {
            // With no active camera rig the pan does nothing.
            CameraRig.Active?.PanTo(x, y);
            };

        /// <summary>Clock source in milliseconds.</summary>
        public Func<double> NowMs = () => Clock.NowMs;

        /// <summary>Whether a text field currently captures typing.</summary>
        public Func<bool> Typing = () => PerimeterInput.Gate != null && PerimeterInput.Gate.Typing;

        /// <summary>
        /// The owner roster the Idle Engineer cycle walks. A test substitutes a fake so the
        /// cycle runs without Unity.
        /// </summary>
        public IUnitRoster Roster = new WorldUnitRoster();

        public GameController(IMessageSink sink, IEntityLookup lookup)
            {
            _lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            // Construction order matters: Query needs State, and Commands needs both.
            State = new GameUiState();
            Query = new SelectionQuery(State, _lookup);
            Commands = new GameCommands(sink, State, Query);
            }

        /// <summary>
        /// The number of idle Engineers the local commander owns; 0 for any other role.
        /// </summary>
        public int IdleEngineerCount()
            {
            if (!IsCommander) return 0;
            // Fills the shared _roster list, which is overwritten on every call.
            Roster.OwnUnits(State.LocalPlayerId, _roster);
            return ArmyRules.CountIdleEngineers(_roster);
            }

        private readonly List<RosterUnit> _roster = new List<RosterUnit>();

        /// <summary>
        /// The Engineer cycle's last selection. -1 restarts at the roster head.
        /// </summary>
        private int _lastIdleEngineer = -1;

        /// <summary>
        /// Selects the next idle Engineer and pans to it. Returns false when none is idle or the
        /// control keys are blocked.
        /// </summary>
        public bool SelectNextIdleEngineer()
            {
            if (!IsCommander || ControlGroupsBlocked()) return false;
            Roster.OwnUnits(State.LocalPlayerId, _roster);
            RosterUnit unit;
            // The previous pick is passed in, and -1 starts at the roster head. The returned value
            // is used as the entity id to select and is kept for the next press.
            int next = ArmyRules.NextIdleEngineer(_roster, _lastIdleEngineer, out unit);
            if (next < 0) return false;
            _lastIdleEngineer = next;
            // Disarming before the selection changes means the new selection is never checked
            // against an armed mode.
            Disarm();
            SelectEntity(next);
            PanTo?.Invoke(unit.X, unit.Y);
            return true;
            }

        /// <summary>
        /// Selects the commander's army roster; an empty result leaves the selection untouched.
        /// </summary>
        public bool SelectArmy()
            {
            if (!IsCommander || ControlGroupsBlocked()) return false;
            Roster.OwnUnits(State.LocalPlayerId, _roster);
            ArmyRules.ArmyIds(_roster, _scratchIds);
            if (_scratchIds.Count == 0) return false;
            Disarm();
            SetSelection(_scratchIds);
            return true;
            }

        /// <summary>
        /// Absorb one command result: drop its bookkeeping, and record a reject reason.
        /// Returns whether it was a reject, for the caller's logging.
        /// </summary>
        public bool HandleCommandResult(in CommandResultMessage result)
            {
            // The command id is bookkept as an int on both the state and the session.
            int id = (int)result.CommandId;
            State.RemoveInFlight(id);
            // There may be no session; its in-flight entry is cleared only when one exists.
            Commands.Session?.ClearInFlight(id);
            if (result.Ok) return false;
            // A reject without a reason is recorded as 0.
            State.SetLastReject(result.HasReason ? (int)result.Reason : 0);
            return true;
            }

        /// <summary>
        /// Control keys do nothing once defeated, before ready, as a spectator, behind any open
        /// overlay or menu, during a ping or a drag, or while typing.
        /// </summary>
        public bool ControlGroupsBlocked()
            {
            // A missing Typing delegate counts as not typing.
            return State.Defeated
                || !State.GameReady
                || State.Role == SpectatorRole
                || State.TechTreeOpen
                || State.SettingsOpen
                || State.MenuOpen
                || State.ResearchOpen
                || State.CursorLockPrompt
                || State.Ping.Active
                || AnyDragActive
                || (Typing != null && Typing());
            }

        /// <summary>
        /// Control groups' gates, plus an armed build placement.
        /// </summary>
        public bool CommandKeysBlocked()
            {
            return ControlGroupsBlocked() || State.Mode.Kind == ModeKind.Build;
            }

        /// <summary>
        /// The chat hotkey works once the game is ready, with no overlay or menu open and no
        /// text field capturing typing.
        /// </summary>
        public bool ChatHotkeyAllowed()
            {
            // Unlike control keys, chat is not blocked by defeat, the spectator role, a ping, a
            // drag or the cursor-lock prompt.
            return State.GameReady
                && !State.TechTreeOpen
                && !State.SettingsOpen
                && !State.MenuOpen
                && !State.ResearchOpen
                && (Typing == null || !Typing());
            }

        /// <summary>
        /// Prunes the groups first, then either edits the slot from the current selection
        /// (replace, add, clear) or recalls it as the selection, panning to the members'
        /// centre when the store reports a jump or the action is Focus.
        /// </summary>
        public void HandleControlGroup(int slot, ControlGroupAction action)
            {
            // Checked before the prune so a blocked key changes no group at all.
            if (ControlGroupsBlocked()) return;

            ControlGroupStore store = State.Groups;

            // Pruning comes before both edit and recall, so a member whose serial changed or whose
            // owner is no longer local is neither recalled nor carried into an edited slot.
            store.Prune(IsLiveOwnMember);

            bool edit = action == ControlGroupAction.Replace
                || action == ControlGroupAction.Add
                || action == ControlGroupAction.Clear;
            if (edit)
                {
                _scratchMembers.Clear();
                IReadOnlyList<SelectedEntity> selected = State.Selection.Entities;
                for (int i = 0; i < selected.Count; i++)
                    {
                    EntityFacts member;
                    // Only entities that still resolve and belong to the local player go into a
                    // group; corpses are skipped next.
                    if (!_lookup.TryGet(selected[i].Id, out member) || !Query.IsLocal(member.Owner)) continue;
                    if (member.IsCorpse) continue;
                    _scratchMembers.Add(new GroupMember
                        {
                        Id = member.Id, Serial = member.Serial, Type = member.Type,
                        });
                    }
                store.Edit(slot, action, _scratchMembers);
                return;
                }

            // Recall is evaluated first and always runs, even for Focus, so the store sees every
            // recall press and its timestamp; Focus only forces the pan.
            bool jump = store.Recall(slot, NowMs()) || action == ControlGroupAction.Focus;
            IReadOnlyList<GroupMember> members = store.Members(slot);
            if (members.Count == 0) return;

            Disarm();
            _scratchIds.Clear();
            for (int i = 0; i < members.Count; i++) _scratchIds.Add(members[i].Id);
            SetSelection(_scratchIds);

            if (!jump) return;

            float sumX = 0;
            float sumY = 0;
            for (int i = 0; i < members.Count; i++)
                {
                EntityFacts f;
                if (!_lookup.TryGet(members[i].Id, out f)) continue;
                sumX += f.X;
                sumY += f.Y;
                }
            // The pan target is the members' average position: members at (10, 4) and (14, 8) pan
            // to (12, 6).
            PanTo?.Invoke(sumX / members.Count, sumY / members.Count);
            }

        /// <summary>Same id and serial as the saved member, and still the local player's.</summary>
        private bool IsLiveOwnMember(GroupMember member)
            {
            EntityFacts entity;
            return _lookup.TryGet(member.Id, out entity)
                && entity.Serial == member.Serial
                && Query.IsLocal(entity.Owner);
            }

        /// <summary>
        /// The input-action group to the store's vocabulary; anything else recalls.
        /// </summary>
        public static ControlGroupAction ActionOf(GroupAction group)
            {
            switch (group)
                {
                case GroupAction.Replace: return ControlGroupAction.Replace;
                case GroupAction.Add: return ControlGroupAction.Add;
                default: return ControlGroupAction.Recall;
                }
            }

        /// <summary>
        /// The hotkey table. Chat and control groups are checked first; defeat and the tech
        /// tree block the rest; spectators get only Escape and the status line. Returns whether
        /// the key fired.
        /// </summary>
        public bool HandleHotkey(in HotkeyEvent key)
            {
            switch (key.Id)
                {
                case HotkeyId.EnterChat:
                    if (!ChatHotkeyAllowed()) return false;
                    State.RaiseChatOpen();
                    return true;
                case HotkeyId.ControlGroup:
                    if (ControlGroupsBlocked()) return false;
                    HandleControlGroup(key.Slot, ActionOf(key.Group));
                    return true;
                }
            // Chat and control groups are handled above this gate on purpose. Control groups still
            // stop on defeat through ControlGroupsBlocked, but chat stays open after defeat.
            if (State.Defeated || State.TechTreeOpen) return false;
            switch (key.Id)
                {
                case HotkeyId.Escape:
                    HandleEscape();
                    return true;
                case HotkeyId.StatusLine:
                    State.RaiseStatusLineCycle();
                    return true;
                }
            if (State.Role == SpectatorRole) return false;
            switch (key.Id)
                {
                case HotkeyId.Upgrades:
                    SetResearchOpen(!State.ResearchOpen);
                    return true;
                case HotkeyId.PowerOverlay:
                    SetPowerOverlayVisible(!State.PowerOverlayVisible);
                    return true;
                case HotkeyId.Demolish:
                    ToggleDemolish();
                    return true;
                case HotkeyId.Rotate:
                    // The rotate key goes to an active drag first. Build rotation only runs when
                    // no active drag consumes the key.
                    for (int i = 0; i < _drags.Count; i++)
                        if (_drags[i].Active && _drags[i].TryRotate()) return true;
                    return RotateBuild();
                case HotkeyId.BuildCategory:
                    if (ControlGroupsBlocked()) return false;
                    State.RaiseBuildCategory(key.Slot);
                    return true;
                case HotkeyId.CycleGroup:
                    if (ControlGroupsBlocked()) return false;
                    return CycleActiveGroup(key.Shift);
                case HotkeyId.IdleEngineer:
                    return SelectNextIdleEngineer();
                case HotkeyId.SelectArmy:
                    return SelectArmy();
                }
            return false;
            }

        /// <summary>
        /// Escape: cancel a ping, else close the menu, else abandon an active drag, else clear
        /// an idle selection, else open the menu (not for spectators), else disarm.
        /// </summary>
        public void HandleEscape()
            {
            // Escape undoes one thing per press, in the order given above.
            if (State.Ping.Active) { EndPing(cancel: true); return; }
            if (State.MenuOpen) { SetMenuOpen(false); return; }
            for (int i = 0; i < _drags.Count; i++)
                if (_drags[i].Active) { _drags[i].Abandon(); return; }
            bool idle = State.Mode.Kind == ModeKind.Idle;
            if (idle && State.Selection.Count > 0)
                {
                ClearSelection();
                return;
                }
            // An idle spectator gets a disarm instead of the menu.
            if (idle && State.Role != SpectatorRole) SetMenuOpen(true);
            else Disarm();
            }

        // --- ping ---------------------------------------------------------------------

        /// <summary>Arm a ping at the pressed point. Not available once defeated.</summary>
        public bool BeginPing(float worldX, float worldY, float screenX, float screenY, bool onMinimap)
            {
            if (State.Defeated) return false;
            return State.Ping.Begin(worldX, worldY, screenX, screenY, NowMs(), onMinimap);
            }

        public void RefreshPing(float screenX, float screenY)
            {
            State.Ping.Refresh(screenX, screenY, NowMs());
            }

        /// <summary>End the hold and send the resulting ping, if any. Returns whether one was sent.</summary>
        public bool EndPing(bool cancel)
            {
            if (!State.Ping.Active) return false;
            PingKind kind;
            int x, y;
            // Defeat forces a cancel, so a hold that began before defeat ends without sending a
            // ping.
            bool send = State.Ping.End(cancel || State.Defeated, NowMs(), out kind, out x, out y);
            if (send) Commands.Ping(kind, x, y);
            return send;
            }

        /// <summary>
        /// Every mode change abandons active drags before the mode flips and hides the build
        /// ghost; arming a build opens the build panel.
        /// </summary>
        public void SetMode(GameMode next)
            {
            // Drags are abandoned while the old mode is still current, so each drag ends under the
            // mode that started it.
            AbandonDrags();
            State.Mode = next;
            // ModeVersion is bumped on every call, even when the same kind is set again (a
            // rotation re-sets Build), so observers see every change.
            State.ModeVersion++;
            State.Ghost.Hide();
            if (next.Kind == ModeKind.Build) State.RaiseBuildPanelOpen();
            }

        /// <summary>Back to plain click handling.</summary>
        public void Disarm()
            {
            SetMode(GameMode.Idle);
            }

        /// <summary>
        /// Arm a build ghost, keeping the current rotation when already building. A commander
        /// without an own unit cannot build.
        /// </summary>
        public void ArmBuild(int structureType)
            {
            // Only commanders need an own unit; other roles arm the ghost freely.
            if (State.Role == CommanderRole && !Query.HasOwnUnit()) return;
            // Rotation starts at 0 unless a build is already armed.
            int rot = State.Mode.Kind == ModeKind.Build ? State.Mode.Rot : 0; // keep rotation across selection
            SetMode(GameMode.Build(structureType, rot, -1));
            }

        public void ToggleDemolish()
            {
            SetMode(State.Mode.Kind == ModeKind.Demolish ? GameMode.Idle : GameMode.Demolish);
            }

        /// <summary>A defeated player has nothing to build.</summary>
        public void SelectBuildTool(int structureType)
            {
            if (State.Defeated) return;
            ArmBuild(structureType);
            }

        public void SelectDemolishTool()
            {
            if (State.Defeated) return;
            ToggleDemolish();
            }

        /// <summary>Rotate the armed build one step. Returns whether the key was consumed.</summary>
        public bool RotateBuild()
            {
            if (State.Mode.Kind != ModeKind.Build) return false;
            GameMode mode = State.Mode;
            // The exit link is kept, so rotating an underground exit stays bound to its entrance.
            SetMode(GameMode.Build(mode.StructureType, mode.Rot + 1, mode.ExitFor));
            return true;
            }

        // =======================================================================================
        //  Command modes
        // =======================================================================================

        /// <summary>
        /// Arm missile-launcher targeting, only for the local player's own strategic launcher.
        /// </summary>
        public void BeginMissileLaunch(int entityId)
            {
            EntityFacts facts;
            if (State.Defeated || !_lookup.TryGet(entityId, out facts)) return;
            // Targeting arms only for a strategic launcher owned by the local player.
            if (TypeTables.IsStrategicLauncherType(facts.Type) && Query.IsLocal(facts.Owner))
                SetMode(GameMode.Launch(entityId));
            }

        /// <summary>
        /// Arm picking a route stop for a terrain harvester.
        /// </summary>
        public void BeginHarvesterRoute(int unitId, HarvesterStop stop)
            {
            EntityFacts facts;
            if (State.Defeated || !_lookup.TryGet(unitId, out facts)) return;
            if (facts.Type == TerrainHarvesterType) SetMode(GameMode.PickHarvesterRoute(unitId, stop));
            }

        /// <summary>
        /// Arm picking a drone stop for a drop pad.
        /// </summary>
        public void BeginDroneStopPick(int padId, int slot, int role)
            {
            EntityFacts facts;
            if (State.Defeated || !_lookup.TryGet(padId, out facts)) return;
            if (facts.Type == DropPadType) SetMode(GameMode.PickDroneStop(padId, slot, role));
            }

        /// <summary>
        /// Arm relocating the local player's own Dig Head.
        /// </summary>
        public void RequestDigHeadRelocation(int entityId)
            {
            EntityFacts facts;
            if (State.Defeated || !_lookup.TryGet(entityId, out facts)) return;
            if (facts.Type == DigHeadType && Query.IsLocal(facts.Owner)) SetMode(GameMode.Relocate(entityId));
            }

        /// <summary>
        /// Arm placing a surface exit for an underground entrance, with the entrance's own rotation.
        /// </summary>
        public void RequestUndergroundExit(int entranceId)
            {
            EntityFacts facts;
            if (State.Defeated || !_lookup.TryGet(entranceId, out facts)) return;
            if (facts.Type != UndergroundEntranceType) return;
            // Math.Round uses banker's rounding: a facing of 2.6 gives 3, but 2.5 gives 2. The
            // entrance id is passed as ExitFor so the exit stays tied to it.
            SetMode(GameMode.Build(UndergroundExitType, (int)System.Math.Round(facts.Rot), entranceId));
            }

        /// <summary>
        /// Arm a debug spawn of an enemy type.
        /// </summary>
        public void ArmDebugSpawnEnemy(int enemyType)
            {
            if (State.Defeated || !TypeTables.IsEnemyType(enemyType)) return;
            SetMode(GameMode.DebugSpawnEnemy(enemyType));
            }

        /// <summary>Arm a debug spawn of a cargo drone.</summary>
        public void ArmDebugSpawnCargoDrone()
            {
            if (!State.Defeated) SetMode(GameMode.DebugSpawnDrone);
            }

        /// <summary>Arm a debug spawn of a harvester.</summary>
        public void ArmDebugSpawnHarvester()
            {
            if (!State.Defeated) SetMode(GameMode.DebugSpawnHarvester);
            }

        /// <summary>
        /// A unit command from the input surface. Targeted commands ARM (re-pressing disarms),
        /// and the next world click issues them; hold position toggles at once; anything else
        /// stops the selected units.
        /// </summary>
        public void UnitCommandPressed(UnitCommand command)
            {
            // Nothing is pressed while defeated, without an own unit, or when the active group
            // cannot serve the command.
            if (State.Defeated || !Query.HasOwnUnit() || !ActiveGroupCan(command)) return;
            ArmedUnitCommand armed = ArmedOf(command);
            if (armed != ArmedUnitCommand.None)
                {
                // Pressing the command that is already armed disarms it; a different targeted
                // command replaces the armed one.
                bool rearm = State.Mode.Kind == ModeKind.UnitOrder && State.Mode.UnitCommand == armed;
                SetMode(rearm ? GameMode.Idle : GameMode.UnitOrder(armed));
                return;
                }
            // A non-targeted command first drops any armed unit order, so the next world click is
            // plain.
            if (State.Mode.Kind == ModeKind.UnitOrder) Disarm();
            if (command == UnitCommand.HoldPosition)
                {
                // Hold position sends the same order both times. Only the local flag alternates,
                // and it is read before the send.
                bool wasHeld = State.HoldPositionEngaged;
                Commands.IssueCommanderOrder(OrderHoldPosition, 0d, 0d, 0, false, true);
                State.SetHoldPosition(!wasHeld);
                }
            else Commands.StopSelectedUnits(true);
            }

        public static ArmedUnitCommand ArmedOf(UnitCommand command)
            {
            switch (command)
                {
                case UnitCommand.Move: return ArmedUnitCommand.Move;
                case UnitCommand.AttackMove: return ArmedUnitCommand.AttackMove;
                case UnitCommand.Repair: return ArmedUnitCommand.Repair;
                case UnitCommand.Reclaim: return ArmedUnitCommand.Reclaim;
                case UnitCommand.Overcharge: return ArmedUnitCommand.Overcharge;
                default: return ArmedUnitCommand.None;
                }
            }

        /// <summary>
        /// Both Move and None map to Move.
        /// </summary>
        public static UnitCommand UnitCommandOf(ArmedUnitCommand armed)
            {
            switch (armed)
                {
                case ArmedUnitCommand.AttackMove: return UnitCommand.AttackMove;
                case ArmedUnitCommand.Repair: return UnitCommand.Repair;
                case ArmedUnitCommand.Reclaim: return UnitCommand.Reclaim;
                case ArmedUnitCommand.Overcharge: return UnitCommand.Overcharge;
                default: return UnitCommand.Move;
                }
            }

        /// <summary>
        /// Whether the active unit group can serve a command.
        /// </summary>
        public bool ActiveGroupCan(UnitCommand command)
            {
            int type = State.ActiveUnitType;
            switch (command)
                {
                case UnitCommand.AttackMove:
                    // A type of -1 means no active group, so weapon and build checks fail without
                    // a table lookup.
                    return type >= 0 && TypeTables.UnitHasWeapon(type);
                case UnitCommand.Repair:
                case UnitCommand.Reclaim:
                    return type >= 0 && TypeTables.UnitCanBuild(type);
                case UnitCommand.Overcharge:
                    // Exact match, so -1 never qualifies.
                    return type == CommanderType;
                default:
                    return true;
                }
            }

        /// <summary>
        /// The armed click: a move or attack-move at the cell centre (an attack-move carries the
        /// clicked enemy), then disarm. Without a cell nothing is sent.
        /// </summary>
        public void IssueArmedUnitOrder(ArmedUnitCommand command, bool hasCell, int x, int y, int enemyTargetId, bool queue)
            {
            // Other commands and clicks without a cell send nothing but still disarm.
            if (hasCell && (command == ArmedUnitCommand.Move || command == ArmedUnitCommand.AttackMove))
                {
                bool attack = command == ArmedUnitCommand.AttackMove;
                // Anything but a non-negative enemy id is sent as 0, meaning no target. Only
                // attack-move carries one.
                int attackTarget = attack && enemyTargetId >= 0 ? enemyTargetId : 0;
                // Orders go to the cell centre: cell (3, 7) becomes (3.5, 7.5).
                Commands.IssueCommanderOrder(attack ? OrderAttackMove : OrderMove,
                    x + 0.5, y + 0.5, attackTarget, queue, true);
                State.RaiseCellPressed(x, y);
                }
            Disarm();
            }

        /// <summary>
        /// The armed overcharge shot at a cell or an enemy entity; then disarm.
        /// </summary>
        public bool IssueOverchargeShot(bool hasCell, int x, int y, int enemyTargetId)
            {
            bool sent = false;
            // Sent when there is a cell or a positive enemy id; either way the mode disarms.
            if (hasCell || enemyTargetId > 0)
                sent = Commands.IssueCommanderOrder(OrderOvercharge, x + 0.5, y + 0.5,
                    enemyTargetId > 0 ? enemyTargetId : 0, false, true);
            Disarm();
            return sent;
            }

        /// <summary>Reclaim takes corpses, repair takes damaged, finished, known own-side
        /// structures; nothing else fits.</summary>
        public bool ArmedTargetFits(ArmedUnitCommand command, int targetId)
            {
            EntityFacts target;
            // A negative id means no entity was hit.
            if (targetId < 0 || !_lookup.TryGet(targetId, out target)) return false;
            if (command == ArmedUnitCommand.Reclaim) return target.IsCorpse;
            if (command != ArmedUnitCommand.Repair) return false;
            return !target.IsUnit && !target.IsEnemy && !target.IsCorpse
                && !target.IsUnbuilt && TypeTables.IsKnownStructureType(target.Type)
                && target.Hp < TypeTables.StructureHp(target.Type);
            }

        /// <summary>
        /// An armed repair/reclaim click that hit a fitting target entity: order the group at it,
        /// then disarm. Returns whether the order was sent.
        /// </summary>
        public bool IssueArmedTargetOrder(ArmedUnitCommand command, int targetId, bool hasCell, int x, int y, bool queue)
            {
            if (!ArmedTargetFits(command, targetId)) return false;
            int kind = command == ArmedUnitCommand.Repair ? OrderRepair : OrderReclaim;
            // Repair and reclaim locate by the target id, so the coordinates are sent as zero.
            bool sent = Commands.IssueCommanderOrder(kind, 0d, 0d, targetId, queue, true);
            // Cell feedback is raised only when the order actually went out.
            if (sent && hasCell) State.RaiseCellPressed(x, y);
            Disarm();
            return sent;
            }

        /// <summary>Arm (or re-press to abandon) the rally target mode over the owned factories.</summary>
        public void BeginRally()
            {
            if (State.Defeated) return;
            // Pressing rally while armed cancels it.
            if (State.Mode.Kind == ModeKind.Rally) { Disarm(); return; }
            Query.OwnFactories(_scratchIds);
            // With no owned factory the mode is never armed.
            if (_scratchIds.Count > 0) SetMode(GameMode.Rally);
            }

        /// <summary>
        /// A click committing rally mode: one set-rally for the owned factories.
        /// </summary>
        public void IssueRally(bool hasCell, int x, int y)
            {
            // The return value is the number of factories given the rally; feedback is raised only
            // when it is above zero.
            if (hasCell && Commands.SetRallySelected(x, y, false) > 0)
                State.RaiseCellPressed(x, y);
            Disarm();
            }

        /// <summary>
        /// Pan only, any role.
        /// </summary>
        public void MinimapJump(float worldX, float worldY)
            {
            PanTo?.Invoke(worldX, worldY);
            }

        /// <summary>
        /// An armed unit order over the minimap: move and attack-move issue; otherwise the click
        /// just pans.
        /// </summary>
        public void MinimapArmedOrder(float worldX, float worldY, bool queue)
            {
            // Repair, reclaim and overcharge need an entity under the cursor, which the minimap
            // cannot give. Those clicks pan and leave the mode armed.
            if (State.Defeated || State.Mode.Kind != ModeKind.UnitOrder
                || State.Mode.UnitCommand == ArmedUnitCommand.Repair
                || State.Mode.UnitCommand == ArmedUnitCommand.Reclaim
                || State.Mode.UnitCommand == ArmedUnitCommand.Overcharge)
                {
                PanTo?.Invoke(worldX, worldY);
                return;
                }
            // Math.Floor rather than an int cast, so negative coordinates land in the right cell:
            // -0.5 floors to cell -1, where a cast would truncate to 0. The -1 enemy id means no
            // target.
            IssueArmedUnitOrder(State.Mode.UnitCommand, true, (int)Math.Floor((double)worldX), (int)Math.Floor((double)worldY), -1, queue);
            }

        /// <summary>
        /// An unarmed click over the minimap runs the contextual command at the clicked cell.
        /// </summary>
        public void MinimapOrder(float worldX, float worldY, bool queue)
            {
            if (State.Defeated || !Query.HasOwnUnit()) return;
            // Needs an own unit in the selection; the contextual command may be unset.
            ContextOrderAtCell?.Invoke((int)Math.Floor((double)worldX), (int)Math.Floor((double)worldY), queue);
            }

        /// <summary>
        /// Arm a ping on a minimap press.
        /// </summary>
        public void MinimapPingPress(float worldX, float worldY, float screenX, float screenY)
            {
            BeginPing(worldX, worldY, screenX, screenY, onMinimap: true);
            }

        /// <summary>
        /// Replace the selection with the given ids; ids the table no longer resolves are
        /// dropped.
        /// </summary>
        public void SetSelection(IReadOnlyList<int> ids)
            {
            _scratchSelection.Clear();
            if (ids != null)
                {
                for (int i = 0; i < ids.Count; i++)
                    {
                    EntityFacts f;
                    // Ids that no longer resolve are skipped. The serial is captured now so later
                    // checks can tell a reused id apart.
                    if (!_lookup.TryGet(ids[i], out f)) continue;
                    _scratchSelection.Add(new SelectedEntity { Id = f.Id, Serial = f.Serial, Type = f.Type });
                    }
                }
            State.Selection.SetEntities(_scratchSelection);
            AfterSelectionChange(ground: false);
            }

        public void SelectEntity(int id)
            {
            _scratchIds.Clear();
            _scratchIds.Add(id);
            SetSelection(_scratchIds);
            }

        public void ClearSelection()
            {
            _scratchIds.Clear();
            SetSelection(_scratchIds);
            }

        /// <summary>Select a ground node.</summary>
        public void SelectNode(int x, int y)
            {
            State.Selection.SetNode(x, y);
            // A ground selection disarms any armed unit order through the ground flag.
            AfterSelectionChange(ground: true);
            }

        public void SelectPool(int fieldId)
            {
            State.Selection.SetPool(fieldId);
            AfterSelectionChange(ground: true);
            }

        public void SelectCoalSpot(int x, int y)
            {
            State.Selection.SetCoalSpot(x, y);
            AfterSelectionChange(ground: true);
            }

        /// <summary>Select all own units of one type, unless exactly that set is already selected.</summary>
        public void SelectUnitGroup(int unitType)
            {
            Query.OwnUnitIds(_scratchIds);
            // Walks backwards so RemoveAt does not skip the element that shifts into the freed
            // index.
            for (int i = _scratchIds.Count - 1; i >= 0; i--)
                {
                EntityFacts f;
                if (!_lookup.TryGet(_scratchIds[i], out f) || f.Type != unitType) _scratchIds.RemoveAt(i);
                }
            if (_scratchIds.Count == 0) return;
            // Same count and every id already selected means the same set. Returning early leaves
            // the mode and build context untouched.
            if (_scratchIds.Count == State.Selection.Count)
                {
                bool same = true;
                for (int i = 0; i < _scratchIds.Count && same; i++) same = State.Selection.Contains(_scratchIds[i]);
                if (same) return;
                }
            SetSelection(_scratchIds);
            }

        /// <summary>Cycle the active unit group forward or back, wrapping.</summary>
        public bool CycleActiveGroup(bool back)
            {
            Query.OwnUnitTypes(_scratchTypes);
            // With fewer than two own types there is nothing to cycle to.
            if (_scratchTypes.Count < 2) return false;
            int index = _scratchTypes.IndexOf(State.ActiveUnitType);
            // Wraps in both directions. With types [2, 5, 9] and active 5, forward gives (1 + 1) %
            // 3 = 2, type 9; back gives (1 + 2) % 3 = 0, type 2. An active type missing from the
            // list restarts at index 0.
            int next = index < 0 ? 0 : (index + (back ? _scratchTypes.Count - 1 : 1)) % _scratchTypes.Count;
            return SetActiveGroup(_scratchTypes[next]);
            }

        /// <summary>
        /// Switch the active unit group to an owned type, disarming a unit order first.
        /// </summary>
        public bool SetActiveGroup(int unitType)
            {
            // Re-picking the current type returns false without resyncing or bumping versions.
            if (unitType == State.ActiveUnitType) return false;
            Query.OwnUnitTypes(_scratchTypes);
            if (!_scratchTypes.Contains(unitType)) return false;
            if (State.Mode.Kind == ModeKind.UnitOrder) Disarm();
            State.ActiveUnitType = unitType;
            SyncActiveGroup();
            State.BuildContextVersion++;
            return true;
            }

        /// <summary>
        /// Drop a removed entity from the control groups (unless the id still resolves to the
        /// saved serial) and from the selection.
        /// </summary>
        public void OnEntityRemoved(int id)
            {
            // The lookup only runs when some group holds the id.
            if (State.Groups.Has(id))
                {
                EntityFacts now;
                bool live = _lookup.TryGet(id, out now);
                // Keeps every member with another id, and keeps this id only while it still
                // resolves to the saved serial. A reused id with a new serial is dropped.
                State.Groups.Prune(m => m.Id != id || (live && now.Serial == m.Serial));
                }
            if (!State.Selection.Contains(id)) return;
            _scratchIds.Clear();
            var entries = State.Selection.Entities;
            for (int i = 0; i < entries.Count; i++)
                {
                SelectedEntity held = entries[i];
                EntityFacts f;
                // Rebuilds the selection without the removed id, and without any other entry whose
                // id now resolves to another serial.
                if (held.Id != id && _lookup.TryGet(held.Id, out f) && f.Serial == held.Serial) _scratchIds.Add(held.Id);
                }
            SetSelection(_scratchIds);
            }

        /// <summary>Reconcile the build context and any armed mode against the new selection.</summary>
        private void AfterSelectionChange(bool ground)
            {
            SyncBuildContext();
            bool ownUnit = Query.HasOwnUnit();
            // Same rule as ArmBuild: a commander's build ghost needs an own unit in the selection.
            if (!ownUnit && State.Mode.Kind == ModeKind.Build && State.Role == CommanderRole) Disarm();
            if (State.Mode.Kind == ModeKind.UnitOrder)
                {
                // A ground selection, a selection with no own unit, or an active group that cannot
                // serve the armed command each cancel the armed order.
                if (ground || !ownUnit || !ActiveGroupCan(UnitCommandOf(State.Mode.UnitCommand))) Disarm();
                }
            if (State.Mode.Kind == ModeKind.Rally)
                {
                Query.OwnFactories(_scratchIds);
                if (_scratchIds.Count == 0) Disarm();
                }
            }

        /// <summary>Rebuild the own-unit list, the active unit type (a mixed selection defaults to
        /// the lowest type), and the selected own operational factory.</summary>
        private void SyncBuildContext()
            {
            var units = State.OwnUnitsList;
            units.Clear();
            Query.OwnUnitIds(_scratchIds);
            for (int i = 0; i < _scratchIds.Count; i++)
                {
                EntityFacts e;
                _lookup.TryGet(_scratchIds[i], out e);
                units.Add(new SelectedUnit { Id = _scratchIds[i], Type = e.Type });
                }

            int active = State.ActiveUnitType;
            bool activeStillThere = false;
            int firstType = -1;
            for (int i = 0; i < units.Count; i++)
                {
                if (units[i].Type == active) activeStillThere = true;
                if (firstType < 0 || units[i].Type < firstType) firstType = units[i].Type;
                }
            // When the active type is no longer among the own units, the lowest type is used. With
            // types 7, 3 and 12 and active 4, the result is 3. With no units it is -1.
            State.ActiveUnitType = activeStillThere ? active : firstType; // a mixed selection defaults LOW
            SyncActiveGroup();

            int factoryId = -1;
            int factoryType = 0;
            SelectedEntity first;
            // Only the primary selected entity counts, and only when it is an own, operational
            // factory; otherwise the factory is cleared to -1 and 0.
            if (State.Selection.TryPrimary(out first) && _lookup.TryGet(first.Id, out var fac) && TypeTables.IsFactoryType(fac.Type)
                && Query.IsLocal(fac.Owner) && fac.IsOperational)
                {
                factoryId = fac.Id;
                factoryType = fac.Type;
                }
            State.FactoryId = factoryId;
            State.FactoryType = factoryType;
            // Every context sync clears the hold-position flag, so after a selection change the
            // toggle starts from not held.
            State.HoldPositionEngaged = false;
            State.BuildContextVersion++;
            }

        /// <summary>The build unit: the active type's unit when that type can build, else the
        /// first build-capable unit, else the first unit.</summary>
        private void SyncActiveGroup()
            {
            var units = State.OwnUnitsList;
            int active = State.ActiveUnitType;
            int preferred = -1;
            int firstBuild = -1;
            for (int i = 0; i < units.Count; i++)
                {
                if (preferred < 0 && units[i].Type == active) preferred = i;
                if (firstBuild < 0 && TypeTables.UnitCanBuild(units[i].Type)) firstBuild = i;
                }
            // Pick order: the unit of the active type when that type can build, else the first
            // build-capable unit, else index 0. With no units it is -1, which stores 0 as id and
            // type.
            int pick = preferred >= 0 && TypeTables.UnitCanBuild(active) ? preferred
                     : firstBuild >= 0 ? firstBuild
                     : units.Count > 0 ? 0 : -1;
            State.BuildUnitId = pick >= 0 ? units[pick].Id : 0;
            State.BuildUnitType = pick >= 0 ? units[pick].Type : 0;
            // Shows the active type's unit when there is one, otherwise the selection's primary.
            State.InspectedId = preferred >= 0 ? units[preferred].Id : State.Selection.PrimaryId;
            }

        public void SetLocalPlayerId(string id)
            {
            // Null is stored as the empty id, so null and empty count as the same id and bump no
            // version.
            id = id ?? "";
            if (State.LocalPlayerId == id) return;
            State.LocalPlayerId = id;
            State.FlagsVersion++;
            }

        public void SetLocalRole(int role)
            {
            if (State.Role == role) return;
            State.Role = role;
            State.FlagsVersion++;
            }

        public void SetDefeated(bool defeated)
            {
            // Defeat is a one-way latch here: false never clears it, and only ResetSession does.
            // Disarming and cancelling the ping follow so nothing stays armed.
            if (!defeated || State.Defeated) return;
            State.Defeated = true;
            State.FlagsVersion++;
            Disarm();
            EndPing(cancel: true);
            }

        public void SetSandbox(bool sandbox)
            {
            SetFlag(sandbox, State.Sandbox, v => State.Sandbox = v);
            }

        public void SetGameReady(bool ready)
            {
            SetFlag(ready, State.GameReady, v => State.GameReady = v);
            }

        public void SetMenuOpen(bool open)
            {
            SetFlag(open, State.MenuOpen, v => State.MenuOpen = v);
            }

        public void SetResearchOpen(bool open)
            {
            SetFlag(open, State.ResearchOpen, v => State.ResearchOpen = v);
            }

        public void SetSettingsOpen(bool open)
            {
            SetFlag(open, State.SettingsOpen, v => State.SettingsOpen = v);
            }

        public void SetTechTreeOpen(bool open)
            {
            SetFlag(open, State.TechTreeOpen, v => State.TechTreeOpen = v);
            }

        public void SetCursorLockPrompt(bool open)
            {
            SetFlag(open, State.CursorLockPrompt, v => State.CursorLockPrompt = v);
            }

        public void SetPowerOverlayVisible(bool visible)
            {
            SetFlag(visible, State.PowerOverlayVisible, v => State.PowerOverlayVisible = v);
            }

        /// <summary>
        /// Versions move only on a real change, so setting a flag to its current value is free.
        /// </summary>
        private void SetFlag(bool value, bool current, Action<bool> write)
            {
            if (value == current) return;
            write(value);
            State.FlagsVersion++;
            }

        /// <summary>
        /// A fresh-connection re-enter: drop drags, ping, mode, selection, groups, in-flight
        /// commands and all flags.
        /// </summary>
        public void ResetSession()
            {
            // Drags and the ping are ended before any flag is reset.
            AbandonDrags();
            EndPing(cancel: true);

            // Same effect as SetMode(GameMode.Idle), minus the drag abandon already done above.
            State.Mode = GameMode.Idle;
            State.ModeVersion++;
            State.Ghost.Hide();
            _scratchSelection.Clear();
            State.Selection.SetEntities(_scratchSelection);
            State.Groups.Reset();
            // The next Idle Engineer press starts at the roster head again.
            _lastIdleEngineer = -1;
            State.ClearInFlight();

            State.Defeated = false;
            // Back to spectator, so control keys stay blocked until a role arrives.
            State.Role = SpectatorRole;
            State.Sandbox = false;
            State.GameReady = false;
            State.TechTreeOpen = State.CursorLockPrompt = State.SettingsOpen =
                State.ResearchOpen = State.MenuOpen = false;
            State.PowerOverlayVisible = false;
            State.FlagsVersion++;
            SyncBuildContext(); // empties the unit context
            }

        public IEntityLookup Lookup { get { return _lookup; } }

        /// <summary>Register a drag; registration order is the order drags are abandoned in.</summary>
        public void RegisterDrag(IGameDrag drag)
            {
            // Null and duplicate registrations are ignored, so each drag is abandoned at most once
            // per pass.
            if (drag != null && !_drags.Contains(drag)) _drags.Add(drag);
            }

        public void UnregisterDrag(IGameDrag drag)
            {
            // Removing a drag that was never registered does nothing.
            _drags.Remove(drag);
            }

        /// <summary>Whether any registered drag is active.</summary>
        public bool AnyDragActive
            {
            get
                {
                for (int i = 0; i < _drags.Count; i++)
                    if (_drags[i].Active) return true;
                return false;
                }
            }

        /// <summary>
        /// Abandon the first active drag and report whether one was active.
        /// </summary>
        public bool AbandonFirstDrag()
            {
            for (int i = 0; i < _drags.Count; i++)
                {
                if (!_drags[i].Active) continue;
                _drags[i].Abandon();
                return true;
                }
            return false;
            }

        private void AbandonDrags()
            {
            for (int i = 0; i < _drags.Count; i++)
                if (_drags[i].Active) _drags[i].Abandon();
            }
        }
    }
