/*
 * Turns world pointer events into selection changes and game commands, and keeps the hover target,
 * cursor and route-target highlights current. OrdersCore.Frame drives it once per frame. It first
 * feeds removed-entity events to OrderInput, then the pointer position, then each unconsumed Down,
 * Up or Cancel event, marking events consumed when OrderInput handles them. After that it runs the
 * pool check and the route-target and hover refreshes, each on its own change test or cadence.
 * OrderInput reads the armed mode and selection from the controller's GameUiState, resolves what
 * lies under the pointer through IOrderWorld, and issues orders through the controller or its
 * Commands. OrdersCore keeps one static OrderInput, which Initialize must create before Frame does
 * anything; OrdersFrameSystem wires both into the frame-system order.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>Click/marquee selection and order issue: the Unity tree the retired SelectionController wore, plus
    /// the right-click order layer (contextual orders and launch, rally, relocate, debug-spawn armings) that the
    /// Phaser tree once implemented itself.
    /// </summary>
    public sealed class OrderInput
    {
        /// <summary>Slack around a pool's 4x4 footprint (IsotopePoolVisual.PickRadiusTiles): the slab is plain, so
        /// a click just off its edge still selects it (Isotope pools are selectable). One source of truth with the
        /// adapter — the coordinate contract forbids drift.</summary>
        public const int IsotopePoolPickRadiusTiles = 2;
        private readonly GameController _game;
        private readonly IOrderWorld _world;
        /// <summary>
        /// Shared buffer for factory and tower queries and for building selection lists; each use
        /// overwrites it, so its contents hold only until the next query or selection build.
        /// </summary>
        private readonly List<int> _ids = new List<int>(64);
        /// <summary>
        /// Second buffer, used for the on-screen same-type units and for the own-unit scan in
        /// ReclaimCapableUnitSelected.
        /// </summary>
        private readonly List<int> _scratch = new List<int>(64);
        /// <summary>
        /// True only while the previous single click picked a local unit, so only such a click can
        /// start a double-click; drags, ground clicks and completed double-clicks reset it.
        /// </summary>
        private bool _hasLastClick;
        private SelectClick _lastClick;
        /// <summary>
        /// Structure snapshot filled by the world on each route-target refresh, then filtered into
        /// _routeIds.
        /// </summary>
        private readonly List<EntityFacts> _structures = new List<EntityFacts>(256);
        /// <summary>
        /// Route-target buffers, cleared and refilled on every RefreshRouteTargets call and then
        /// handed to Routes.Set.
        /// </summary>
        private readonly List<int> _routeIds = new List<int>(32);
        private readonly List<int> _routeFields = new List<int>(16);
        private readonly List<Vector2Int> _routeTiles = new List<Vector2Int>(256);

        /// <summary>
        /// Besides storing its collaborators, the constructor registers the marquee as one of the
        /// controller's drags and installs ContextOrderAtCell as the controller's cell-based
        /// contextual order hook.
        /// </summary>
        public OrderInput(GameController game, IOrderWorld world)
        {
            _game = game ?? throw new ArgumentNullException(nameof(game));
            _world = world ?? throw new ArgumentNullException(nameof(world));
            Context = new ContextOrders(game);
            // Field initializers run before the constructor body, so Marquee is already
            // constructed when it is registered here.
            game.RegisterDrag(Marquee);
            game.ContextOrderAtCell = ContextOrderAtCell;
        }

        public readonly MarqueeDrag Marquee = new MarqueeDrag();
        public readonly RouteTargetState Routes = new RouteTargetState();
        public readonly HarvesterRouteDrafts Drafts = new HarvesterRouteDrafts();
        public readonly ContextOrders Context;
        /// <summary>
        /// Written every frame by OrdersCore.Frame from the ping state; it scales marquee drag
        /// updates and the double-click tolerance.
        /// </summary>
        public float PixelScale = 1f;
        public HoverTarget Hover { get; private set; }
        /// <summary>
        /// Increments only when the hover identity changes, so consumers can compare versions
        /// instead of targets.
        /// </summary>
        public int HoverVersion { get; private set; }
        /// <summary>
        /// Rewritten on every SetHover call, even when the hover target itself is unchanged.
        /// </summary>
        public CursorKind Cursor { get; private set; }

        /// <summary>The client's local build-panel fold/expand action, fired when a right click's contextual
        /// order decision bottoms out at "fold the panel" (no local unit, no own factory, no own tower selected).</summary>
        public event Action BuildPanelFoldRequested;

        private GameUiState State => _game.State;
        public GameController Game => _game;

        // Pointer events: one right-click path, and one left-click path gated
        // on each consumer's own arming.
        public bool PointerDown(in WorldPointerEvent e)
        {
            // After defeat, pointer input can still select but issues no orders: a left press
            // picks or clears, a right press is consumed with no effect, and any other button is
            // left unconsumed.
            if (State.Defeated)
            {
                if (e.Button != PointerButton.Left) return e.Button == PointerButton.Right;
                int picked = PickSelectable(e.Screen);
                if (picked >= 0) _game.SelectEntity(picked);
                else _game.ClearSelection();
                return true;
            }
            if (e.Button == PointerButton.Right) return RightDown(e);
            // An Alt-modified left press is returned unconsumed, so later handlers can take it.
            if (e.Button != PointerButton.Left || e.Alt) return false;
            return LeftDown(e);
        }

        /// <summary>
        /// Only a left release while the marquee is held is consumed; it commits either a box
        /// selection or a click.
        /// </summary>
        public bool PointerUp(in WorldPointerEvent e)
        {
            if (e.Button != PointerButton.Left || !Marquee.Held) return false;
            CommitMarquee(e.Screen, e.Shift, e.TimeMs);
            return true;
        }

        public void PointerCancel(in WorldPointerEvent e)
        {
            if (e.Button == PointerButton.Left && Marquee.Held) Marquee.Abandon();
        }

        public void PointerMove(Vector2 screen)
        {
            if (Marquee.Held) Marquee.Update(screen, PixelScale);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first that applies wins: a pending first drag,
        /// an armed mode, an own unit, own factories, own towers, then the panel fold. Every path
        /// returns true, so a right press on the world is always consumed.
        /// </summary>
        private bool RightDown(in WorldPointerEvent e)
        {
            // When the controller reports it abandoned a drag, the press is spent on that and no
            // order is issued.
            if (_game.AbandonFirstDrag()) return true;
            // A right press cancels whatever mode is armed instead of ordering anything.
            if (State.Mode.Kind != ModeKind.Idle) { _game.Disarm(); return true; }
            // Build order is local-unit-first, matching the Phaser fallthrough contract.
            bool hasCell = _world.CellAt(e.Screen, out int x, out int y);
            // The contextual order gets both the cell and the target resolved by OrderTargetAt;
            // hasCell tells it whether x and y are usable.
            if (_game.Query.HasOwnUnit()) { Context.Issue(hasCell, x, y, OrderTargetAt(e.Screen, hasCell, x, y), e.Shift); return true; }
            _game.Query.OwnFactories(_ids);
            if (_ids.Count > 0)
            {
                if (hasCell)
                {
                    // own is true when the clicked cell's structure is one of the factories just
                    // queried, for example a right click on one of those factories itself.
                    int s = _world.StructureAt(x, y);
                    bool own = s >= 0 && _ids.Contains(s);
                    _game.Commands.SetRallySelected(x, y, own);
                    State.RaiseCellPressed(x, y);
                }
                return true;
            }
            _game.Query.OwnTowers(_ids);
            if (_ids.Count > 0)
            {
                // Towers only receive orders against enemies; any other target is consumed
                // silently.
                int target = OrderTargetAt(e.Screen, hasCell, x, y);
                if (target >= 0 && _game.Lookup.TryGet(target, out EntityFacts t) && t.IsEnemy)
                    _game.Commands.TowerOrderSelected(target, e.Shift);
                return true;
            }
            // No command decision applies → fold/expand the local build panel (client-local, never a server
            // command). Consumed either way (panel showing OR hidden-empty-queue), same as every other branch.
            BuildPanelFoldRequested?.Invoke();
            return true;
        }

        /// <summary>
        /// Each armed mode owns the left press. Modes that need an on-world cell stay armed when
        /// the press falls off the world, and any mode not listed here leaves the press unconsumed.
        /// </summary>
        private bool LeftDown(in WorldPointerEvent e)
        {
            GameMode mode = State.Mode;
            switch (mode.Kind)
            {
                case ModeKind.PickHarvesterRoute:
                    PickHarvesterStop(mode, e.Screen);
                    return true;
                case ModeKind.PickDroneStop:
                    PickDroneStop(mode, e.Screen);
                    return true;
                case ModeKind.Launch: // launches on an on-world cell; the press is consumed either way
                    // An off-world press keeps Launch armed; only a launch on a valid cell
                    // disarms.
                    if (_world.CellAt(e.Screen, out int lx, out int ly))
                    {
                        _game.Commands.LaunchMissile(mode.EntityId, lx, ly);
                        _game.Disarm();
                    }
                    return true;
                case ModeKind.UnitOrder: // selected-unit target interactions, matching the Phaser arming bounds
                    bool hasUnitCell = _world.CellAt(e.Screen, out int ox, out int oy);
                    // Repair and Reclaim pass the resolved target as is; whether it fits is
                    // decided by IssueArmedTargetOrder.
                    if (mode.UnitCommand is ArmedUnitCommand.Repair or ArmedUnitCommand.Reclaim)
                    {
                        _game.IssueArmedTargetOrder(mode.UnitCommand, OrderTargetAt(e.Screen, hasUnitCell, ox, oy), hasUnitCell, ox, oy, e.Shift);
                        return true;
                    }
                    // Reused as the enemy target for both Overcharge and AttackMove; -1 means
                    // none, and every other armed command sends -1.
                    int overchargeTarget = -1;
                    if (mode.UnitCommand == ArmedUnitCommand.Overcharge)
                    {
                        int candidate = OrderTargetAt(e.Screen, hasUnitCell, ox, oy);
                        // A target that is not an enemy leaves overchargeTarget at -1, so the shot
                        // goes to the cell.
                        if (candidate >= 0 && _game.Lookup.TryGet(candidate, out EntityFacts target) && target.IsEnemy) overchargeTarget = candidate;
                        _game.IssueOverchargeShot(hasUnitCell, ox, oy, overchargeTarget);
                        return true;
                    }
                    // Attack-move locks onto an enemy under the pointer; with none, it is issued
                    // against the cell alone.
                    if (mode.UnitCommand == ArmedUnitCommand.AttackMove)
                    {
                        int candidate = OrderTargetAt(e.Screen, hasUnitCell, ox, oy);
                        if (candidate >= 0 && _game.Lookup.TryGet(candidate, out EntityFacts target) && target.IsEnemy) overchargeTarget = candidate;
                    }
                    _game.IssueArmedUnitOrder(mode.UnitCommand, hasUnitCell, ox, oy, overchargeTarget, e.Shift);
                    return true;
                case ModeKind.Rally:
                    // The rally call gets hasCell, so it also receives presses that fall off the
                    // world.
                    bool hasCell = _world.CellAt(e.Screen, out int rx, out int ry);
                    _game.IssueRally(hasCell, rx, ry);
                    return true; // valid cell or not, the press is consumed
                case ModeKind.Relocate:
                    // Relocate disarms only after a command is sent for a valid cell.
                    if (_world.CellAt(e.Screen, out int ax, out int ay))
                    {
                        _game.Commands.RelocateDigHead(mode.EntityId, ax, ay);
                        _game.Disarm();
                    }
                    return true;
                case ModeKind.DebugSpawnEnemy:
                case ModeKind.DebugSpawnDrone:
                case ModeKind.DebugSpawnHarvester:
                    // Debug spawn modes are never disarmed here, so each further on-world press
                    // spawns again.
                    if (_world.CellAt(e.Screen, out int sx, out int sy))
                    {
                        if (mode.Kind == ModeKind.DebugSpawnEnemy) _game.Commands.DebugSpawnEnemy(mode.EnemyType, sx, sy);
                        else if (mode.Kind == ModeKind.DebugSpawnDrone) _game.Commands.DebugSpawnCargoDrone(sx, sy);
                        else _game.Commands.DebugSpawnHarvester(sx, sy);
                    }
                    return true; // on-map or off, the press is consumed
                case ModeKind.Idle:
                    // A marquee still held from an earlier press is dropped before a new one
                    // starts at this press.
                    if (Marquee.Held) Marquee.Abandon();
                    Marquee.Begin(e.Screen);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Edits the local route draft for the harvester in mode.EntityId; no command is sent here.
        /// On an invalid pick it records a local reject and leaves the mode armed; on a valid pick
        /// it stores the draft and disarms.
        /// </summary>
        private void PickHarvesterStop(in GameMode mode, Vector2 screen)
        {
            bool hasCell = _world.CellAt(screen, out int x, out int y);
            // A harvester with no draft yet starts from a fresh one. Only the stop being picked is
            // changed, so a stop chosen in an earlier pick is kept.
            if (!Drafts.TryGet(mode.EntityId, out HarvesterRouteDraft draft)) draft = new HarvesterRouteDraft();
            if (mode.HarvesterStop == HarvesterStop.Primary)
            {
                // A primary stop needs a titanium field under the cell that also reports a primary
                // point; the draft stores that point, not the clicked cell.
                int field = hasCell ? _world.TitaniumFieldAt(x, y) : -1;
                if (field < 0 || !_world.TitaniumPrimary(field, out int primaryX, out int primaryY))
                { _game.State.SetLocalReject(LocalReject.SelectTitaniumField); return; }
                draft.HasPrimary = true; draft.PrimaryX = primaryX; draft.PrimaryY = primaryY;
            }
            else
            {
                int target = hasCell ? _world.StructureAt(x, y) : -1;
                if (target < 0 || !_game.Lookup.TryGet(target, out EntityFacts refinery) || !RouteRules.EligibleHarvesterRefinery(in refinery))
                { _game.State.SetLocalReject(LocalReject.SelectCompletedRefinery); return; }
                draft.HasRefinery = true; draft.RefineryId = refinery.Id;
                // The refinery's position is rounded to whole tiles for the draft.
                draft.RefineryX = Mathf.RoundToInt(refinery.X); draft.RefineryY = Mathf.RoundToInt(refinery.Y);
            }
            Drafts.Set(mode.EntityId, in draft);
            _game.Disarm();
        }

        /// <summary>
        /// The checks run in order: a completed depot under the cell, then the drone still existing
        /// (a vanished drone just disarms), then range between the two centres, then candidacy. A
        /// failing check other than the missing drone records its reject and keeps the mode armed.
        /// </summary>
        private void PickDroneStop(in GameMode mode, Vector2 screen)
        {
            bool hasCell = _world.CellAt(screen, out int x, out int y);
            int target = hasCell ? _world.StructureAt(x, y) : -1;
            if (target < 0 || !_game.Lookup.TryGet(target, out EntityFacts depot) || !TypeTables.IsDepotType(depot.Type) || depot.IsUnbuilt)
            { _game.State.SetLocalReject(LocalReject.SelectCompletedDepot); return; }
            if (!_game.Lookup.TryGet(mode.EntityId, out EntityFacts drone)) { _game.Disarm(); return; }
            Vector2 dronePoint = RouteRules.Center(in drone);
            Vector2 stopPoint = RouteRules.Center(in depot);
            if (!RouteRules.WithinDroneRange(dronePoint.x, dronePoint.y, stopPoint.x, stopPoint.y))
            { _game.State.SetLocalReject(LocalReject.DroneStopOutOfRange); return; }
            // Recomputes the candidates for the current drone-stop mode, so IsCandidate reflects
            // the drone's other stop now. The hover arguments only matter in the Build branch, so
            // zeros are passed.
            RefreshRouteTargets(false, 0, 0);
            // A depot in range that the candidate filter still excludes is reported with the
            // same-depot reject.
            if (!Routes.IsCandidate(depot.Id)) { _game.State.SetLocalReject(LocalReject.DroneStopSameDepot); return; }
            _game.Commands.SetDroneRouteStop(mode.EntityId, mode.Slot, mode.StopRole, depot.Id);
            _game.Disarm();
        }

        /// <summary>
        /// No screen point is available here, so the target is only the structure on the cell;
        /// movers and corpses are not considered, and the cell is always treated as valid.
        /// </summary>
        public void ContextOrderAtCell(int x, int y, bool queue)
        {
            int occupiedTarget = _world.StructureAt(x, y);
            Context.Issue(true, x, y, occupiedTarget, queue);
        }

        // Shared pick order (matches the Phaser PickSelectable TILE branch): a unit by exact screen, else the
        // cell's structure, then its own mobile unit, then wreckage.
        public int PickSelectable(Vector2 screen)
        {
            // A unit hit on screen is returned even when the point maps to no cell; otherwise an
            // off-world point yields -1.
            int unitId = _world.UnitAt(screen);
            if (unitId >= 0) return unitId;
            if (!_world.CellAt(screen, out int x, out int y)) return -1;
            int id = _world.StructureAt(x, y);
            if (id >= 0) return id;
            id = _world.OwnUnitAt(x, y);
            if (id >= 0) return id;
            return _world.CorpseAt(x, y);
        }

        /// <summary>
        /// An enemy mover under the pointer wins. Otherwise a known structure on the cell, then a
        /// known corpse, is used, and failing both the mover id comes back whatever it is. Example:
        /// own unit 7 under the pointer and structure 12 on the cell gives 12; on an empty cell it
        /// gives 7.
        /// </summary>
        public int OrderTargetAt(Vector2 screen, bool hasCell, int x, int y)
        {
            int target = _world.MoverAt(screen);
            if (target >= 0 && _game.Lookup.TryGet(target, out EntityFacts mover) && mover.IsEnemy)
                return target;
            if (hasCell)
            {
                int structure = _world.StructureAt(x, y);
                if (structure >= 0 && _game.Lookup.TryGet(structure, out _)) return structure;
                int corpse = _world.CorpseAt(x, y);
                if (corpse >= 0 && _game.Lookup.TryGet(corpse, out _)) return corpse;
            }
            return target;
        }

        private void CommitMarquee(Vector2 screen, bool shift, double timeMs)
        {
            // Anchor and drag state are read before Abandon, which ends the held marquee.
            Vector2 anchor = Marquee.Anchor;
            bool dragging = Marquee.Dragging;
            Marquee.Abandon();
            // A drag replaces the selection with own units inside the box; shift plays no part in
            // this branch.
            if (dragging)
            {
                _hasLastClick = false;
                _ids.Clear();
                _world.OwnUnitsInRect(MarqueeRules.RectOf(anchor, screen), _ids);
                _game.SetSelection(_ids);
                return;
            }
            int picked = PickSelectable(screen);
            if (picked >= 0)
            {
                // Double-click on an own mobile unit extends selection to every same-type unit on screen
                // (TypeSelectRules mirrors client/game/SelectionController.ts).
                var click = new SelectClick { EntityId = picked, X = screen.x, Y = screen.y, TimeMs = timeMs };
                bool isLocalUnit = _game.Lookup.TryGet(picked, out EntityFacts pickedFacts)
                    && pickedFacts.IsUnit && _game.Query.IsLocal(pickedFacts.Owner);
                // The double-click test compares this click with the stored one, using PixelScale
                // for the distance tolerance.
                if (isLocalUnit && TypeSelectRules.IsDoubleClick(_hasLastClick, _lastClick, click, PixelScale))
                {
                    SelectUnitsOfTypeOnScreen(pickedFacts.Type, picked, shift);
                    // The chain is cleared so a third click starts over rather than triggering
                    // again.
                    _hasLastClick = false;
                    return;
                }
                // Only a click on a local unit is remembered as a possible first click; the
                // selection still changes to any picked entity.
                _hasLastClick = isLocalUnit;
                _lastClick = click;
                _game.SelectEntity(picked);
                return;
            }
            // A click on nothing selectable breaks the chain and falls through to the ground pick.
            _hasLastClick = false;
            SelectGround(screen);
        }

        /// <summary>
        /// With additive set, the new list keeps the current selection first, then adds the clicked
        /// unit and the on-screen same-type units.
        /// </summary>
        private void SelectUnitsOfTypeOnScreen(int type, int primaryId, bool additive)
        {
            _scratch.Clear();
            _world.OwnUnitsOfTypeOnScreen(type, _scratch);
            _ids.Clear();
            if (additive)
            {
                IReadOnlyList<SelectedEntity> current = State.Selection.Entities;
                for (int i = 0; i < current.Count; i++) _ids.Add(current[i].Id);
            }
            // The clicked unit is added explicitly, ahead of the on-screen units the world
            // returns.
            _ids.Add(primaryId);
            _ids.AddRange(_scratch);
            _game.SetSelection(_ids);
        }

        // Ground pick the way the Phaser one fell through: the tile's node, then its pool footprint, then a
        // coal spot; otherwise the empty selection.
        private void SelectGround(Vector2 screen)
        {
            // Off-world clicks clear the selection. On the world, nodes win over pools and pools
            // over coal spots.
            if (!_world.CellAt(screen, out int x, out int y)) { _game.ClearSelection(); return; }
            if (_world.NodeAt(x, y)) { _game.SelectNode(x, y); return; }
            int pool = _world.PoolAt(x, y);
            if (pool >= 0) { _game.SelectPool(pool); return; }
            if (_world.CoalSpotAt(x, y, out int sx, out int sy)) { _game.SelectCoalSpot(sx, sy); return; }
            _game.ClearSelection();
        }

        /// <summary>
        /// Drops any route draft kept for the removed entity. An armed harvester route pick for
        /// that entity is cancelled; drone-stop picks are not handled here.
        /// </summary>
        public void OnEntityRemoved(int id)
        {
            Drafts.Remove(id);
            if (State.Mode.Kind == ModeKind.PickHarvesterRoute && State.Mode.EntityId == id) _game.Disarm();
        }

        // A destroyed pool deselects.
        public void CheckSelectedPool()
        {
            // Called on the slow cadence from OrdersCore.Frame, so a destroyed pool stays selected
            // for at most about one cadence.
            if (State.Selection.Kind == SelectionKind.Pool && !_world.PoolExists(State.Selection.PoolId))
                _game.ClearSelection();
        }

        // Route-target candidates for the armed pick mode (client/game/SelectionController.ts reemitRouteTargets).
        public void RefreshRouteTargets(bool hasHoverCell, int hoverX, int hoverY)
        {
            // Routes.Set runs on every call, so when no branch applies, including after defeat,
            // the sets published are empty.
            _routeIds.Clear(); _routeFields.Clear(); _routeTiles.Clear();
            GameMode mode = State.Mode;
            bool defeated = State.Defeated;
            if (!defeated && mode.Kind == ModeKind.PickHarvesterRoute
                && mode.HarvesterStop == HarvesterStop.Primary)
            {
                // Each field that has a primary point adds its index, its cells, and the 2x2 block
                // at that point. Example: a primary at (10,4) adds (10,4), (11,4), (10,5) and
                // (11,5).
                for (int f = 0; f < _world.TitaniumFieldCount; f++)
                {
                    if (!_world.TitaniumPrimary(f, out int ox, out int oy)) continue;
                    _routeFields.Add(f);
                    _world.TitaniumCells(f, _routeTiles);
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                            _routeTiles.Add(new Vector2Int(ox + dx, oy + dy));
                }
            }
            else if (!defeated)
            {
                bool candidates = false;
                Vector2 anchor = default; int paired = 0;
                // For a drone-stop pick, eligibility is measured from the drone's centre, and the
                // drone's opposite stop for this slot and role is passed as paired.
                if (mode.Kind == ModeKind.PickDroneStop && _game.Lookup.TryGet(mode.EntityId, out EntityFacts drone))
                {
                    candidates = true;
                    anchor = RouteRules.Center(in drone);
                    paired = RouteRules.OppositeDroneStop(_world.DronesOf(drone.Id), mode.Slot, mode.StopRole);
                }
                else if (mode.Kind == ModeKind.Build && mode.StructureType == (int)StructureType.SupplyDronePad && hasHoverCell)
                {
                    candidates = true;
                    anchor = RouteRules.Center(mode.StructureType, hoverX, hoverY, mode.Rot, 0);
                }
                bool harvesterStop = mode.Kind == ModeKind.PickHarvesterRoute
                    && mode.HarvesterStop == HarvesterStop.Refinery;
                // The two cases exclude each other by mode kind: drone candidates use the
                // drone-stop rule and harvester refinery picks use the refinery rule.
                if (candidates || harvesterStop)
                {
                    _world.Structures(_structures);
                    for (int i = 0; i < _structures.Count; i++)
                    {
                        EntityFacts e = _structures[i];
                        if (candidates ? RouteRules.EligibleDroneStop(in e, anchor, paired)
                            : RouteRules.EligibleHarvesterRefinery(in e)) _routeIds.Add(e.Id);
                    }
                }
            }
            Routes.Set(_routeIds, _routeFields, _routeTiles);
            // Inside a pick mode the route hover is left for RefreshHover to set; in any other
            // mode it is cleared.
            if (mode.Kind != ModeKind.PickDroneStop && mode.Kind != ModeKind.PickHarvesterRoute)
                Routes.SetHover(RouteHoverKind.None, -1);
        }

        /// <summary>
        /// OrdersCore.Frame uses this to choose between refreshing route targets and clearing them.
        /// </summary>
        public bool RouteModeActive
        {
            get
            {
                GameMode mode = State.Mode;
                return mode.Kind == ModeKind.PickDroneStop || mode.Kind == ModeKind.PickHarvesterRoute
                    || (mode.Kind == ModeKind.Build && mode.StructureType == (int)StructureType.SupplyDronePad);
            }
        }

        /// <summary>
        /// Works through a fixed priority: armed modes decide the cursor first, then idle hover
        /// follows what a right click would do. Defeat skips every mode branch and ends at the
        /// Default cursor with no hover target.
        /// </summary>
        public void RefreshHover(Vector2 screen)
        {
            GameMode mode = State.Mode;
            bool defeated = State.Defeated;
            var hover = new HoverTarget { Kind = HoverKind.None, Id = -1 };
            // Spawn and launch modes show the attack cursor with an empty hover target.
            if (!defeated && (mode.Kind == ModeKind.DebugSpawnEnemy
                || mode.Kind == ModeKind.DebugSpawnDrone
                || mode.Kind == ModeKind.DebugSpawnHarvester
                || mode.Kind == ModeKind.Launch)) { SetHover(CursorKind.Attack, hover); return; }
            if (!defeated && mode.Kind == ModeKind.Rally) { SetHover(CursorKind.Move, hover); return; }
            bool hasCell = _world.CellAt(screen, out int cellX, out int cellY);
            if (!defeated && mode.Kind == ModeKind.UnitOrder)
            {
                if (mode.UnitCommand is ArmedUnitCommand.Repair or ArmedUnitCommand.Reclaim)
                {
                    // Repair and Reclaim show their own cursor only when the controller accepts
                    // the target under the pointer; otherwise the Default cursor shows.
                    bool valid = _game.ArmedTargetFits(mode.UnitCommand, OrderTargetAt(screen, hasCell, cellX, cellY));
                    SetHover(valid ? (mode.UnitCommand == ArmedUnitCommand.Repair ? CursorKind.Repair : CursorKind.Reclaim) : CursorKind.Default, hover);
                    return;
                }
                // Move shows the Move cursor; every other armed unit command shows Attack.
                SetHover(mode.UnitCommand == ArmedUnitCommand.Move ? CursorKind.Move : CursorKind.Attack, hover);
                return;
            }
            if (!defeated && (mode.Kind == ModeKind.PickDroneStop || mode.Kind == ModeKind.PickHarvesterRoute))
            {
                SetHover(CursorKind.Route, hover);
                if (mode.Kind == ModeKind.PickHarvesterRoute && mode.HarvesterStop == HarvesterStop.Primary)
                {
                    // For a primary pick the hover is the titanium field under the cell; for a
                    // refinery or drone-stop pick it is the structure, and only if it is a current
                    // candidate.
                    int field = hasCell ? _world.TitaniumFieldAt(cellX, cellY) : -1;
                    Routes.SetHover(field >= 0 ? RouteHoverKind.Titanium : RouteHoverKind.None, field);
                    return;
                }
                int stop = hasCell ? _world.StructureAt(cellX, cellY) : -1;
                Routes.SetHover(stop >= 0 && Routes.IsCandidate(stop) ? RouteHoverKind.Entity : RouteHoverKind.None, stop);
                return;
            }
            // Remaining armed modes show the Default cursor, except Demolish, which has its own.
            if (defeated || mode.Kind != ModeKind.Idle)
            {
                SetHover(!defeated && mode.Kind == ModeKind.Demolish ? CursorKind.Demolish : CursorKind.Default, hover);
                return;
            }
            // In idle, the hover target is computed first and the cursor then follows the order of
            // RightDown's decisions for units and towers.
            int moverId = _world.MoverAt(screen);
            hover = HoverTargetAt(moverId, hasCell, cellX, cellY);
            if (_game.Query.HasOwnUnit())
            {
                ContextAction action = Context.Classify(OrderTargetAt(screen, hasCell, cellX, cellY)).Action;
                SetHover(CursorOf(action), hover);
                return;
            }
            _game.Query.OwnTowers(_ids);
            if (_ids.Count > 0)
            {
                int target = OrderTargetAt(screen, hasCell, cellX, cellY);
                bool aggress = target >= 0 && _game.Lookup.TryGet(target, out EntityFacts targetFacts) && targetFacts.IsEnemy;
                SetHover(aggress ? CursorKind.Attack : CursorKind.Default, hover);
                return;
            }
            // With neither units nor towers, the Select cursor shows over anything a left click
            // could select by entity, node or pool; coal spots are not part of this test.
            bool selectable = PickSelectable(screen) >= 0 || (hasCell && (_world.NodeAt(cellX, cellY) || _world.PoolAt(cellX, cellY) >= 0));
            SetHover(selectable ? CursorKind.Select : CursorKind.Default, hover);
        }

        /// <summary>
        /// Dock shows the Select cursor; any action not listed shows Move.
        /// </summary>
        public static CursorKind CursorOf(ContextAction action) => action switch
        {
            ContextAction.Attack => CursorKind.Attack,
            ContextAction.Build => CursorKind.Build,
            ContextAction.Repair => CursorKind.Repair,
            ContextAction.Reclaim => CursorKind.Reclaim,
            ContextAction.Dock => CursorKind.Select,
            _ => CursorKind.Move,
        };

        /// <summary>
        /// A mover counts only when it is a unit or an enemy. Next comes the structure or own unit
        /// on the cell, then a corpse only if a reclaim-capable unit is selected, then a node.
        /// </summary>
        private HoverTarget HoverTargetAt(int mover, bool hasCell, int x, int y)
        {
            if (mover >= 0 && _game.Lookup.TryGet(mover, out EntityFacts moverFacts)
                && (moverFacts.IsUnit || moverFacts.IsEnemy))
                return new HoverTarget { Kind = HoverKind.Entity, Id = mover, Enemy = moverFacts.IsEnemy };
            if (!hasCell) return new HoverTarget { Kind = HoverKind.None, Id = -1 };
            int id = _world.StructureAt(x, y);
            if (id < 0) id = _world.OwnUnitAt(x, y);
            if (id >= 0)
            {
                bool enemy = _game.Lookup.TryGet(id, out EntityFacts f) && f.IsEnemy;
                return new HoverTarget { Kind = HoverKind.Entity, Id = id, Enemy = enemy };
            }
            if (ReclaimCapableUnitSelected())
            {
                int corpse = _world.CorpseAt(x, y);
                if (corpse >= 0) return new HoverTarget { Kind = HoverKind.Corpse, Id = corpse };
            }
            return _world.NodeAt(x, y) ? new HoverTarget { Kind = HoverKind.Node, Id = -1, X = x, Y = y }
                : new HoverTarget { Kind = HoverKind.None, Id = -1 };
        }

        /// <summary>
        /// Treats any own unit whose type can build as reclaim-capable; it overwrites _scratch.
        /// </summary>
        private bool ReclaimCapableUnitSelected()
        {
            _game.Query.OwnUnitIds(_scratch);
            for (int i = 0; i < _scratch.Count; i++)
                if (_game.Lookup.TryGet(_scratch[i], out EntityFacts u) && TypeTables.UnitCanBuild(u.Type)) return true;
            return false;
        }

        /// <summary>
        /// The cursor is always taken; the hover and its version change only when Same reports a
        /// different target.
        /// </summary>
        private void SetHover(CursorKind cursor, in HoverTarget hover)
        {
            Cursor = cursor;
            if (Hover.Same(hover)) return;
            Hover = hover;
            HoverVersion++;
        }

        // Clears the hover target and keeps the current cursor; the version only moves when the hover identity
        // changes.
        public void ClearHover()
        {
            // The current cursor is passed back unchanged.
            SetHover(Cursor, new HoverTarget { Kind = HoverKind.None, Id = -1 });
        }

        /// <summary>
        /// Clears drafts, the double-click chain, any held marquee and the route hover. The
        /// selection and the route target sets are left as they are.
        /// </summary>
        public void Reset()
        {
            Drafts.Clear();
            _hasLastClick = false;
            if (Marquee.Held) Marquee.Abandon();
            Routes.SetHover(RouteHoverKind.None, -1);
        }
    }

    /// <summary>The order-input frame behavior; the marquee renders through a MarqueeBox.</summary>
    public static class OrdersCore
    {
        /// <summary>
        /// The single live OrderInput; Initialize returns it unchanged while it is set.
        /// </summary>
        public static OrderInput Input { get; private set; }

        /// <summary>
        /// Set only when Initialize builds its own world; it stays null when the caller supplies
        /// one.
        /// </summary>
        public static WorldOrderWorld Picks { get; private set; }

        public static MarqueeBox Box => _box;

        private static MarqueeBox _box;

        /// <summary>
        /// The world's state source calls through this field each time, so reassigning it later
        /// also reaches an existing WorldOrderWorld.
        /// </summary>
        public static Func<Perimeter.Protocol.GameState> StateSource = () => GameSession.Current?.State;

        // The route targets were last refreshed for this mode version, pointer cell and entity count; the cell is
        // (MinValue, MinValue) while the pointer is off the world.
        private static int _routeModeVersion = -1;
        private static Vector2Int _routeCell = new Vector2Int(int.MinValue, int.MinValue);
        private static int _routeEntities = -1;
        /// <summary>
        /// Timestamps in Clock.NowMs milliseconds of the last route refresh, pool check and hover
        /// refresh.
        /// </summary>
        private static double _routeAt;
        private static double _poolCheckAt;
        private static double _hoverAt;
        private static int _hoverModeVersion = -1, _hoverSelectionVersion = -1, _hoverContextVersion = -1;
        /// <summary>
        /// Camera pose (focus x, focus z, view height, azimuth) used at the last hover refresh.
        /// </summary>
        private static Vector4 _hoverView;


        /// <summary>The order frame's position in the frame-system order.</summary>
        public const int FrameOrderValue = 60;

        /// <summary>The slow refresh cadence of the pool check and the route targets: ~4 Hz.</summary>
        private const double SlowRefreshMs = 250d;

        /// <summary>The hover cadence: ~10 Hz renderer-input upkeep.</summary>
        private const double HoverRefreshMs = 100d;

        /// <summary>
        /// Idempotent: a second call returns the existing input, even for a different controller.
        /// Frame handles a changed controller by shutting down and initializing again, and that
        /// call passes no world, so a fresh WorldOrderWorld is built.
        /// </summary>
        public static OrderInput Initialize(GameController controller, IOrderWorld world = null)
        {
            if (controller == null) throw new ArgumentNullException(nameof(controller));
            if (Input != null) return Input;
            if (world == null) { Picks = new WorldOrderWorld(controller.State) { StateSource = () => StateSource?.Invoke() }; world = Picks; }
            Input = new OrderInput(controller, world);
            // The controller's pan port: centres the camera on a cell.
            controller.PanTo = (x, y) => { if (CameraRig.Active is not null) CameraRig.Active.PanTo(x + 0.5f, y + 0.5f); };
            _box = MarqueeBox.Create(Input.Marquee);
            ResetTimers();
            return Input;
        }

        public static void Shutdown()
        {
            if (_box != null)
            {
                // Unity's Destroy is meant for play mode, so outside play mode the box is removed
                // with DestroyImmediate.
                if (Application.isPlaying) UnityEngine.Object.Destroy(_box.gameObject);
                else UnityEngine.Object.DestroyImmediate(_box.gameObject);
            }
            _box = null;
            Input = null;
            Picks = null;
            ResetTimers();
        }

        /// <summary>
        /// The -1 versions and the MinValue cell force the first route and hover refreshes. Zeroed
        /// timestamps let each cadence fire on the first frame once NowMs has passed the interval.
        /// </summary>
        private static void ResetTimers()
        {
            _routeModeVersion = -1;
            _routeCell = new Vector2Int(int.MinValue, int.MinValue);
            _routeEntities = -1;
            _routeAt = 0;
            _poolCheckAt = 0;
            _hoverAt = 0;
            _hoverModeVersion = _hoverSelectionVersion = _hoverContextVersion = -1;
        }

        /// <summary>
        /// Removed entities are handled before pointer events, so drafts and armed picks for dead
        /// entities are gone before a press can use them. The pointer move is applied before the
        /// events.
        /// </summary>
        public static void Frame(float dt)
        {
            GameController c = GameCore.Controller;
            if (c == null || Input == null) return;
            // The controller was replaced, so the input bound to the old one is torn down and
            // rebuilt.
            if (Input.Game != c)
            {
                Shutdown();
                Initialize(c);
            }
            OrderInput input = Input;
            GameUiState state = c.State;
            double now = Clock.NowMs;
            input.PixelScale = state.Ping.PixelScale;
            EventQueue removed = WorldEvents.EntityRemoved;
            for (int i = 0; i < removed.Count; i++) input.OnEntityRemoved(removed[i].Id);
            PointerRouter router = PerimeterInput.Pointer;
            if (router is not null) input.PointerMove(router.Position);
            GameEventQueue<WorldPointerEvent> pointer = InputEvents.WorldPointer;
            for (int i = 0; i < pointer.Count; i++)
            {
                ref WorldPointerEvent e = ref pointer[i];
                // Events already consumed by earlier frame systems are skipped.
                if (e.Consumed) continue;
                switch (e.Phase)
                {
                    case WorldPointerPhase.Down: if (input.PointerDown(in e)) e.Consumed = true; break;
                    case WorldPointerPhase.Up: if (input.PointerUp(in e)) e.Consumed = true; break;
                    // A cancel is never marked consumed.
                    case WorldPointerPhase.Cancel: input.PointerCancel(in e); break;
                }
            }
            if (now - _poolCheckAt >= SlowRefreshMs) { _poolCheckAt = now; input.CheckSelectedPool(); }
            Vector2Int routeCell = default;
            bool hasCell = PerimeterInput.PointerCell(out routeCell);
            if (input.RouteModeActive)
            {
                // Off the world the cell becomes the MinValue sentinel, so leaving the world
                // counts as a cell change.
                if (!hasCell) routeCell = new Vector2Int(int.MinValue, int.MinValue);
                // Refresh when the mode, the pointer cell or the entity count changes, or on the slow cadence.
                if (state.ModeVersion != _routeModeVersion || routeCell != _routeCell || World.Entities.Count != _routeEntities || now - _routeAt >= SlowRefreshMs)
                {
                    _routeModeVersion = state.ModeVersion; _routeCell = routeCell; _routeEntities = World.Entities.Count;
                    _routeAt = now;
                    input.RefreshRouteTargets(hasCell, routeCell.x, routeCell.y);
                }
            }
            else if (!input.Routes.Empty || input.Routes.HoverKind != RouteHoverKind.None)
            { input.RefreshRouteTargets(false, 0, 0); _routeModeVersion = -1; }
            // The marquee box syncs after input and hover are current.
            RefreshHover(c, input, router, now);
            if (_box != null) _box.Sync();
        }

        /// <summary>
        /// Refreshes hover on pointer movement, camera change, mode, selection or build-context
        /// version change, or every 100 ms.
        /// </summary>
        private static void RefreshHover(GameController c, OrderInput input, PointerRouter router, double now)
        {
            GameUiState state = c.State;
            // Off the world, or while a ping is active, the hover target clears.
            if (router is null || state.Ping.Active || !router.OverWorld) { input.ClearHover(); return; }
            // Pans and zooms move no pointer, so the camera pose is part of the refresh test.
            CameraRig rig = CameraRig.Active;
            Vector4 view = rig is null ? default : new Vector4(rig.FocusX, rig.FocusZ, rig.ViewHeight, rig.Azimuth);
            if (router.Moved || view != _hoverView || state.ModeVersion != _hoverModeVersion
                || state.Selection.Version != _hoverSelectionVersion || state.BuildContextVersion != _hoverContextVersion
                || now - _hoverAt >= HoverRefreshMs)
            {
                _hoverView = view; _hoverModeVersion = state.ModeVersion; _hoverSelectionVersion = state.Selection.Version;
                _hoverContextVersion = state.BuildContextVersion; _hoverAt = now;
                input.RefreshHover(router.Position);
            }
            // The cursor request is repeated every frame, even when no refresh ran.
            CursorShapes.Requested = input.Cursor;
        }

        /// <summary>Drops cross-session references and re-wires the fallback state source after the static-reload
        /// subsystem reset (RuntimeInitializeLoadType.SubsystemRegistration).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            // Clears every static the next play session would otherwise inherit, including any
            // replaced StateSource.
            Input = null;
            Picks = null;
            _box = null;
            StateSource = () => GameSession.Current?.State;
            ResetTimers();
        }
    }

    /// <summary>
    /// Plugs the order input into the game stage at frame order 60. Init creates the game
    /// controller through GameCore before initializing the order input with it.
    /// </summary>
    internal sealed class OrdersFrameSystem : IFrameSystem
    {
        public int Order => OrdersCore.FrameOrderValue;
        public string Stage => "game";
        public void Init() => OrdersCore.Initialize(GameCore.Initialize());
        public void Frame(float dt) => OrdersCore.Frame(dt);
        public void Shutdown() => OrdersCore.Shutdown();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // When started with -bench, the system is never registered, so no order input runs.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0) return;
            FrameSystems.Register(new OrdersFrameSystem());
        }
    }
}
