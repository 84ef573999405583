using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The camera-free commander API the ground command view drives - select, order,
    /// build, produce. Every mutating entry point funnels into a typed send on the
    /// shared semantic sender.
    /// </summary>
    public sealed class GameCommands
    {
        /// <summary>
        /// UI state supplies the defeat gate, the player role, the hold-position flag and the
        /// optimistic placement ghosts.
        /// </summary>
        private readonly GameUiState _ui;
        private readonly SelectionQuery _query;

        // Scratch id buffers reused by every order verb, so an order click allocates
        // nothing once the list has warmed up.
        private readonly List<int> _ids = new List<int>(64);
        /// <summary>
        /// Builder ids are doubles because the placement send takes double ids, so own unit ids are
        /// copied over from _ids rather than passed directly.
        /// </summary>
        private readonly List<double> _builderIds = new List<double>(64);
        // Per-unit destination slots for fanned-out orders: the client owns the fan-out
        // (GroupMoveSlots) and stamps a distinct x/y per unit.
        private readonly List<MoveSlot> _slots = new List<MoveSlot>(64);

        /// <summary>The sender every <c>Send*</c> verb delegates through, so the
        /// view tick is stamped in exactly one place.</summary>
        public readonly MessageSender Sender;

        /// <summary>
        /// Stamp the view tick and delegate through <see cref="Sender"/>.
        /// </summary>
        private MessageSender Stamp()
        {
            // Every player command carries the view tick the player saw when acting.
            Sender.ViewTick = ViewTickSource != null ? ViewTickSource() : 0;
            // Returning the shared sender lets each verb chain its send onto the stamp, so no verb
            // can send without a fresh view tick.
            return Sender;
        }

        /// <summary>The live rules session, when one is wired up.</summary>
        public RulesClient Session;

        /// <summary>The authoritative sim tick.</summary>
        public Func<double> ViewTickSource = () => World.Tick;

        /// <summary>
        /// The sink is wrapped once into the single sender. ui and query must be non-null or
        /// construction throws ArgumentNullException.
        /// </summary>
        public GameCommands(IMessageSink sink, GameUiState ui, SelectionQuery query)
        {
            Sender = new MessageSender(sink);
            _ui = ui ?? throw new ArgumentNullException(nameof(ui));
            _query = query ?? throw new ArgumentNullException(nameof(query));
        }

        // ---- session messages (no entity focus) ----

        public void StartGame() { Stamp().SendStartGame(); }

        // ---- lobby customization (pre-start) ----

        public int SetLobbyRole(int role)
        {
            return Stamp().SendLobbyRole(role);
        }

        /// <summary>Mark this player Ready / not Ready in the lobby.</summary>
        public int SetLobbyReady(bool ready)
        {
            return Stamp().SendLobbyReady(ready);
        }

        /// <summary>Apply a base paint/team color <paramref name="colorIndex"/>.</summary>
        public int SetLobbyColor(int colorIndex)
        {
            return Stamp().SendLobbyColor(colorIndex);
        }

        /// <summary>Apply a per-unit-type model choice.</summary>
        public int SetLobbyUnitModel(int unitType, int modelIndex)
        {
            return Stamp().SendLobbyUnitModel(unitType, modelIndex);
        }

        /// <summary>Set session visibility.</summary>
        public int SetLobbyVisibility(string visibility)
        {
            return Stamp().SendLobbyVisibility(visibility);
        }

        /// <summary>Adjust the delay before the first enemy wave (seconds).</summary>
        public int SetLobbyFirstWave(double seconds)
        {
            return Stamp().SendLobbyFirstWave(seconds);
        }

        /// <summary>Cap how many generators / fabricators / engineers each player may own.</summary>
        public int SetLobbyEconomyCaps(int generators, int fabricators, int engineers)
        {
            return Stamp().SendLobbyEconomyCaps(generators, fabricators, engineers);
        }

        /// <summary>Choose the enemy faction.</summary>
        public int SetLobbyEnemyFaction(string faction)
        {
            return Stamp().SendLobbyEnemyFaction(faction);
        }

        /// <summary>Set this player's card loadout.</summary>
        public int SetLobbyLoadout(IReadOnlyList<string> cards)
        {
            return Stamp().SendLobbyLoadout(cards);
        }

        /// <summary>Set the enemy threat tier.</summary>
        public int SetLobbyThreatTier(int tier)
        {
            return Stamp().SendLobbyThreatTier(tier);
        }

        /// <summary>Role selection from the lobby; returns the command id.</summary>
        public int RoleSelect(int role)
        {
            return Stamp().SendRoleSelect(role);
        }

        public void ClientLoaded()
        {
            Stamp().SendClientLoaded();
        }

        /// <summary>Report this player's load percentage during the load gate.</summary>
        public void ClientLoadProgress(int percent)
        {
            Stamp().SendClientLoadProgress(percent);
        }
        public void PauseGame() { Stamp().SendPause(); }
        public void ResumeGame() { Stamp().SendResume(); }

        /// <summary>Disconnect a player mid-match.</summary>
        public void DropPlayer(string sessionId) { Stamp().SendDropPlayer(sessionId); }

        /// <summary>Send an in-match chat line.</summary>
        public void SendChat(string text) { Stamp().SendChat(text); }

        /// <summary>Request the session's chat backlog.</summary>
        public void RequestChatHistory() { Stamp().SendChatHistoryRequest(); }

        /// <summary>Propose a session restart.</summary>
        public void RequestEndSession() { Stamp().SendRestart(); }

        /// <summary>Skip the countdown to the next wave. Returns the command id.</summary>
        public int CallWaveEarly()
        {
            return Stamp().SendCallWaveEarly();
        }

        // ---- debug mode ----

        /// <summary>Turn debug mode on or off.</summary>
        public int SetDebugMode(bool enabled) { return Stamp().SendDebugMode(enabled); }

        /// <summary>Spawn a debug meteor.</summary>
        public int DebugSpawnMeteor() { return Stamp().SendDebugSpawnMeteor(); }

        // ---- building control verbs ----

        /// <summary>Set a building's priority and overclock, entityId-addressed.</summary>
        public int SetMachineMode(int entityId, int priority, double overclock)
        {
            return Stamp().SendSetMachineMode(entityId, priority, overclock);
        }

        /// <summary>Set a turret's firing priority.</summary>
        public int SetTowerPriority(int entityId, int priority)
        {
            return Stamp().SendSetTowerPriority(entityId, priority);
        }

        /// <summary>Switch a fabricator's recipe by index.</summary>
        public int SetMachineRecipe(int entityId, int recipeIndex)
        {
            return Stamp().SendSetMachineRecipe(entityId, recipeIndex);
        }

        /// <summary>Toggle a building on/off.</summary>
        public int SetMachineEnabled(int entityId, bool enabled)
        {
            return Stamp().SendSetMachineEnabled(entityId, enabled);
        }

        /// <summary>Edit one depot reservation slot.</summary>
        public int SetDepotReservation(int entityId, int slot, int item)
        {
            return Stamp().SendSetDepotReservation(entityId, slot, item);
        }

        /// <summary>Edit a hangar export-dock reservation.</summary>
        public int SetDepotExport(int entityId, int dock, int item)
        {
            return Stamp().SendSetDepotExport(entityId, dock, item);
        }

        /// <summary>Set a splitter's filter item for one side.</summary>
        public int SetSplitterFilter(int entityId, int side, int item)
        {
            return Stamp().SendSetSplitterFilter(entityId, side, item);
        }

        /// <summary>Upgrade a structure.</summary>
        public int UpgradeStructure(int entityId)
        {
            return Stamp().SendUpgradeStructure(entityId);
        }

        /// <summary>Set one research choice by index.</summary>
        public int SetResearch(string research, int index)
        {
            return Stamp().SendSetResearch(research, index);
        }

        // ---- cargo drone assignment (hangar <-> depot routes) ----

        public int DockCargoDrone(int droneId, int padId)
        {
            return Stamp().SendDockDrone(droneId, padId);
        }

        /// <summary>Remove one route stop from a pad's route.</summary>
        public int UnassignCargoDrone(int padId, int slot)
        {
            return Stamp().SendUnassignDrone(padId, slot);
        }

        /// <summary>Write a pad route stop at <paramref name="slot"/> with a role and a
        /// <paramref name="depotId"/>.</summary>
        public int SetDroneRouteStop(int padId, int slot, int role, int depotId)
        {
            return Stamp().SendSetDroneRouteStop(padId, slot, role, depotId);
        }

        /// <summary>Set a route stop's item.</summary>
        public int SetDroneRouteItem(int padId, int slot, int item)
        {
            return Stamp().SendSetDroneRouteItem(padId, slot, item);
        }

        /// <summary>Set a route stop's limit and mode.</summary>
        public int SetDroneRouteLimit(int padId, int slot, int limit, int mode)
        {
            return Stamp().SendSetDroneRouteLimit(padId, slot, limit, mode);
        }

        /// <summary>Clear a pad route slot.</summary>
        public int ClearDroneRoute(int padId, int slot)
        {
            return Stamp().SendClearDroneRoute(padId, slot);
        }

        public int ProduceUnit(int factoryId, int unitType)
        {
            // Once the player is defeated, the production and module verbs send nothing and return
            // 0 instead of a command id.
            if (_ui.Defeated)
            {
                return 0;
            }
            return Stamp().SendProduceUnit(factoryId, unitType);
        }

        public int CancelProduceUnit(int factoryId, int index)
        {
            if (_ui.Defeated)
            {
                return 0;
            }
            return Stamp().SendCancelProduceUnit(factoryId, index);
        }

        public int FitModule(string moduleId)
        {
            if (_ui.Defeated)
            {
                return 0;
            }
            return Stamp().SendFitModule(moduleId);
        }
        public int SetModuleEnabled(string moduleId, bool enabled)
        {
            if (_ui.Defeated)
            {
                return 0;
            }
            return Stamp().SendSetModuleEnabled(moduleId, enabled);
        }

        public int CancelConstruction(int entityId)
        {
            if (_ui.Defeated)
            {
                return 0;
            }
            // Cancelling construction goes out as a demolish. The defeat gate is the only
            // difference from calling Demolish directly.
            return Demolish(entityId);
        }

        public int PlaceStructure(int structureType, int x, int y, int rot, bool queue)
        {
            // In the builder role the player's own units go along as the explicit
            // builders, the first one as the lead builder.
            double? builderId = null;
            IReadOnlyList<double> builderIds = null;
            // Builders are attached only when the role is 2. Any other role sends both builder
            // fields as null.
            if (_ui.Role == (int)Role.Commander)
            {
                int firstEngineer = _query.FirstOwnUnit();
                // A negative result means no own unit exists, so the placement goes out with no
                // builders.
                if (firstEngineer >= 0)
                {
                    builderId = firstEngineer;
                    // This overwrites whatever an earlier order left in the shared _ids buffer.
                    _query.OwnUnitIds(_ids);
                    _builderIds.Clear();
                    for (int i = 0; i < _ids.Count; i++)
                    {
                        _builderIds.Add(_ids[i]);
                    }
                    // The same list instance is cleared and refilled on the next placement.
                    builderIds = _builderIds;
                }
            }

            // The ghost is added after the send so that it can carry the returned command id,
            // which ties it to the server's answer.
            int cid = Stamp().SendPlaceStructure(
                structureType, x, y, rot, queue, builderId, builderIds);
            // Optimistic ghost for the placement in flight.
            _ui.AddInFlight(new InFlightPlacement
            {
                CommandId = cid, StructureType = structureType,
                X = x, Y = y, Rot = rot,
            });
            // The live session tracks the in-flight placement too.
            Session?.AddInFlight(cid, x, y);
            return cid;
        }

        public int Demolish(int entityId)
        {
            return Stamp().SendDemolish(entityId);
        }

        /// <summary>
        /// The shared transport order: one call per unit with a per-unit order code and
        /// destination. x/y is the destination point, targetId the entity for attack
        /// orders (0 otherwise). <paramref name="queue"/> appends the order.
        /// <paramref name="activeGroup"/> restricts to the active unit set; false acts on the
        /// whole own selection. Move-style orders fan out across distinct per-unit slots
        /// (GroupMoveSlots) instead of piling the group on one point; every other order
        /// keeps the single destination.
        /// </summary>
        public bool IssueCommanderOrder(int order, double x, double y, int targetId, bool queue,
            bool activeGroup = false)
        {
            // This refills the shared buffer with either the active unit set or every own unit.
            if (activeGroup)
            {
                _query.ActiveUnitIds(_ids);
            }
            else
            {
                _query.OwnUnitIds(_ids);
            }
            // With an empty selection nothing is sent, the hold state is left alone and the caller
            // gets false.
            if (_ids.Count == 0)
            {
                return false;
            }
            // Every order except codes 7 and 8 ends any hold-position hold; those two
            // leave the current hold state to the server echo.
            if (order != (int)CommanderOrderKind.HoldPosition && order != (int)CommanderOrderKind.Overcharge)
            {
                _ui.SetHoldPosition(false);
            }
            // The tick is stamped once per order, so every per-unit message of one click carries
            // the same view tick.
            MessageSender sender = Stamp();
            // Only order codes 1 and 6 are fanned out across per-unit slots.
            bool fan = order == (int)CommanderOrderKind.Move || order == (int)CommanderOrderKind.AttackMove;
            _slots.Clear();
            // Without a live session, _slots stays empty and every unit receives the shared x/y.
            if (fan && Session != null)
            {
                Session.GroupMoveSlots(order, x, y, _ids.Count, _slots);
            }
            for (int i = 0; i < _ids.Count; i++)
            {
                double px = x;
                double py = y;
                // If fewer slots come back than there are units, the remaining units fall back to
                // the click point. For example, 5 units with 3 slots means units at index 3 and 4
                // get x/y.
                if (fan && i < _slots.Count)
                {
                    px = _slots[i].X;
                    py = _slots[i].Y;
                }
                // One message goes out per unit. Each carries the same order code, targetId and
                // queue flag, and only the destination varies.
                sender.SendCommanderOrder(_ids[i], order, px, py, targetId, queue);
            }
            return true;
        }

        /// <summary>Halt every selected soldier; every selected id goes over the wire
        /// as its own stop verb.</summary>
        public bool StopSelectedUnits(bool activeGroup = false)
        {
            if (activeGroup)
            {
                _query.ActiveUnitIds(_ids);
            }
            else
            {
                _query.OwnUnitIds(_ids);
            }
            if (_ids.Count == 0)
            {
                return false;
            }
            // The tick is stamped once, so all the stop verbs share one view tick.
            MessageSender sender = Stamp();
            for (int i = 0; i < _ids.Count; i++)
            {
                sender.SendStopUnit(_ids[i]);
            }
            // Hold position is cleared only after at least one stop has been sent.
            _ui.SetHoldPosition(false);
            return true;
        }

        /// <summary>Order a tower toward a target.</summary>
        public int TowerOrder(int towerId, int targetId, bool queue)
        {
            return Stamp().SendTowerOrder(towerId, targetId, queue);
        }

        /// <summary>Order every selected own tower toward a target; returns
        /// the number of towers commanded.</summary>
        public int TowerOrderSelected(int targetId, bool queue)
        {
            // This refills _ids with the selected own towers. With no towers nothing is sent and 0
            // is returned. Each TowerOrder call stamps the tick again.
            _query.OwnTowers(_ids);
            for (int i = 0; i < _ids.Count; i++)
            {
                TowerOrder(_ids[i], targetId, queue);
            }
            return _ids.Count;
        }

        /// <summary>Set (or, with clear, drop) a factory's rally point.</summary>
        public int SetRally(int factoryId, int x, int y, bool clear)
        {
            // A cleared rally always sends 0,0, whatever x and y were passed in.
            return Stamp().SendSetRally(factoryId, clear ? 0 : x, clear ? 0 : y, clear);
        }

        /// <summary>Set (or, with clear, drop) every selected own factory's rally point;
        /// returns how many were commanded.</summary>
        public int SetRallySelected(int x, int y, bool clear)
        {
            // This reuses the shared buffer. Each SetRally call stamps the tick separately.
            _query.OwnFactories(_ids);
            for (int i = 0; i < _ids.Count; i++)
            {
                SetRally(_ids[i], x, y, clear);
            }
            return _ids.Count;
        }

        public int LaunchMissile(int entityId, int x, int y)
        {
            return Stamp().SendLaunchMissile(entityId, x, y);
        }

        public int RelocateDigHead(int entityId, int x, int y)
        {
            return Stamp().SendRelocateDigHead(entityId, x, y);
        }

        public int DebugSpawnEnemy(int enemyType, int x, int y)
        {
            return Stamp().SendDebugSpawnEnemy(enemyType, x, y);
        }

        /// <summary>Debug: spawn a cargo drone at a tile.</summary>
        public int DebugSpawnCargoDrone(int x, int y)
        {
            return Stamp().SendDebugSpawnCargoDrone(x, y);
        }

        /// <summary>Debug: spawn a harvester at a tile.</summary>
        public int DebugSpawnHarvester(int x, int y)
        {
            return Stamp().SendDebugSpawnHarvester(x, y);
        }

        // ---- harvester controls ----

        public int HarvesterAssign(int unitId, int garageId)
        {
            // All harvester verbs share one message keyed by an action string. Fields the action
            // does not use are sent as null: assign carries only the garage, and route carries the
            // refinery and point.
            return Stamp().SendHarvester(unitId, "assign",
                garageId, null, null, null);
        }

        public int HarvesterRoute(int unitId, int refineryId, int x, int y)
        {
            return Stamp().SendHarvester(unitId, "route",
                null, refineryId, x, y);
        }

        public int HarvesterCancel(int unitId)
        {
            return Stamp().SendHarvester(unitId, "cancel",
                null, null, null, null);
        }

        public int HarvesterUnassign(int unitId)
        {
            return Stamp().SendHarvester(unitId, "unassign",
                null, null, null, null);
        }

        // ---- pings ----

        public void Ping(PingKind kind, int x, int y)
        {
            Stamp().SendPing((int)kind, x, y);
        }

        /// <summary>Report a completed tutorial step to the server.</summary>
        public int TutorialAck(string ackEvent)
        {
            return Stamp().SendTutorialAck(ackEvent);
        }
    }
}
