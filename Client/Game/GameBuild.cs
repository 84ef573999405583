using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// The building seam's pump. Keeps the local placement session in step with the world and drives
    /// the build tool each frame.
    /// </summary>
    public static class GameBuild
    {
        /// <summary>How often the local session's world is re-walked in full.</summary>
        public const double PassIntervalMs = 200.0;

        /// <summary>How often the hot-path cost is written to the log.</summary>
        public const double CostLogIntervalS = 30.0;

        /// <summary>
        /// The world the session was last seeded for. TrySeed compares the map by reference and the
        /// session id by value, so a new map object or a new id causes a reseed.
        /// </summary>
        private static string _seededSession;
        private static MapInfo _seededMap;

        // Set when the last seed threw, so the same world is not seeded again (and logged) every frame.
        private static bool _seedFailed;

        // Set by Reseed and consumed by the next seed that runs.
        private static bool _reseedRequested;

        /// <summary>
        /// Cost counters for the periodic log line. They add up over the whole run and only
        /// ResetForPlay zeroes them.
        /// </summary>
        private static long _frames;
        private static double _feedMsTotal;
        private static double _feedMsMax;
        private static long _passes;
        private static double _passMsTotal;
        private static double _costLoggedAt;
        private static long _callsAtLog;
        /// <summary>
        /// Negative infinity means the interval check never holds back the first pass after a seed
        /// is forgotten, whatever the clock reads.
        /// </summary>
        private static double _lastPassMs = double.NegativeInfinity;

        /// <summary>
        /// Read at each seed and each full pass. When it gives null, the map's own seed, player
        /// count and type are used, and team flags and meteor fields are not sent.
        /// </summary>
        public static Func<GameState> StateSource = () => GameSession.Current?.State;

        /// <summary>
        /// BindFeed polls this every frame. A different client object replaces the feed, and null
        /// drops it.
        /// </summary>
        public static Func<RulesClient> ClientSource = () => RulesSession.Client;

        /// <summary>
        /// Handed to the build tool when the tool is created. Changing it later does not reach a
        /// tool that already exists.
        /// </summary>
        public static IBuildMirror Mirror = new WorldBuildMirror();

        public static PlacementSessionFeed Feed { get; private set; }

        public static BuildTool Tool { get; private set; }

        /// <summary>
        /// Rebuilds the local session from the current world: at once when a feed exists, otherwise
        /// when one is next bound. Idempotent and safe to call when no session exists.
        /// </summary>
        public static void Reseed()
        {
            // Set before seeding so that TrySeed skips its unchanged-world check. With no feed,
            // the flag waits for the first seed after a bind.
            _reseedRequested = true;
            if (Feed != null)
            {
                TrySeed();
            }
        }

        /// <summary>Milliseconds of pump work per frame, averaged over the run so far.</summary>
        public static double FeedMsPerFrame => _frames > 0L ? _feedMsTotal / _frames : 0.0;

        /// <summary>
        /// The local game's session feed and build tool.
        /// </summary>
        public static void Initialize()
        {
            // Filled only when empty, so a value set elsewhere is kept.
            if (GameCore.CommandResults == null)
            {
                GameCore.CommandResults = GameEvents.CommandResults;
            }

            BindFeed();

            // The handler is removed before it is added, so calling Initialize again still leaves
            // exactly one subscription.
            GameSession.WorldResynced -= OnWorldResynced;
            GameSession.WorldResynced += OnWorldResynced;

            if (Feed != null)
            {
                TrySeed();
            }
        }

        /// <summary>
        /// The session is rebuilt from the (re)seeded world, so any order still waiting in the command
        /// mirror belongs to the earlier world and is dropped.
        /// </summary>
        private static void OnWorldResynced()
        {
            // Order matters. The mirror is cleared first, so the reseed's replay of pending orders
            // finds none from the old world.
            GameCore.Controller?.State.ClearInFlight();
            Reseed();
        }

        /// <summary>
        /// Per frame, on the presentation thread: keep the session seeded from the current world,
        /// fold in what changed since the last frame, and give the tool its session client. Everything
        /// the session is read from is main-thread state, so it all lands here — the thread the interop
        /// library must be driven from.
        /// </summary>
        public static void Frame(float dt)
        {
            // Runs every frame so a client change is picked up before the session is touched.
            BindFeed();
            if (Feed == null)
            {
                if (GameCore.Controller != null)
                {
                    // With no feed, the controller must not keep a session client from an earlier
                    // bind.
                    GameCore.Controller.Commands.Session = null;
                }

                return;
            }

            // The timed span covers the seed check, the event fold and any full pass. The pass
            // average therefore also includes that frame's fold.
            long start = Stopwatch.GetTimestamp();
            bool passed = FeedFrame();
            double ms = Clock.MsSince(start);
            _frames++;
            _feedMsTotal += ms;
            if (ms > _feedMsMax)
            {
                _feedMsMax = ms;
            }

            if (passed)
            {
                _passes++;
                _passMsTotal += ms;
            }

            LogCost(final: false);

            GameController controller = GameCore.Controller;
            if (controller == null)
            {
                return;
            }

            // Commands get a client only while the feed is seeded. An unseeded session is never
            // offered for checks.
            controller.Commands.Session = Feed.Active ? Feed.Client : null;

            // Built lazily because it needs a controller. BindFeed drops it on a client change, so
            // it is rebuilt here against the new feed.
            if (Tool == null)
            {
                Tool = new BuildTool(controller, Feed, Mirror);
            }

            ToolFrame(Tool);
        }

        /// <summary>
        /// End of run: writes the last cost line, detaches the tool, and drops the feed and its session.
        /// </summary>
        public static void Shutdown()
        {
            // Written before the feed is dropped, because LogCost writes nothing once Feed is
            // null.
            LogCost(final: true);

            GameSession.WorldResynced -= OnWorldResynced;

            Tool?.Detach();
            Tool = null;

            if (GameCore.Controller != null)
            {
                GameCore.Controller.Commands.Session = null;
            }

            try
            {
                // Reset calls into the native client. A failure is logged so the rest of shutdown
                // still runs.
                Feed?.Reset();
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }

            // Cleared only while it still points at this feed, so a feed registered elsewhere is
            // left in place.
            if (RulesSession.Feed == Feed)
            {
                RulesSession.Feed = null;
            }

            Feed = null;
            ForgetSeed();
        }

        /// <summary>
        /// The product asks its <see cref="ClientSource"/> for the session's client and this keeps a
        /// feed bound to whatever that is. The seed is forgotten on every rebind and the world is
        /// replayed into the new one.
        /// </summary>
        private static void BindFeed()
        {
            RulesClient client = ClientSource?.Invoke();
            // Matched by reference: the same client object keeps the same feed and its tracking.
            if (Feed != null && Feed.Client == client)
            {
                return;
            }

            // The tool holds the old feed. It is detached here, and Frame builds a new one once a
            // controller exists.
            Tool?.Detach();
            Tool = null;

            if (Feed != null && RulesSession.Feed == Feed)
            {
                RulesSession.Feed = null;
            }

            Feed = null;
            ForgetSeed();

            if (client == null)
            {
                return;
            }

            Feed = new PlacementSessionFeed(client);

            RulesSession.Feed = Feed;
        }

        private static void ForgetSeed()
        {
            _seededSession = null;
            _seededMap = null;
            _seedFailed = false;
            _lastPassMs = double.NegativeInfinity;
        }

        /// <summary>
        /// Seeds the session once a map and a session exist, and re-seeds when either changes or a
        /// reseed was requested. Until both exist the feed stays inactive and nothing is observed.
        /// </summary>
        private static void TrySeed()
        {
            MapInfo map = World.Map;
            string sessionId = World.SessionId;
            // Without both a map and a session id, any live session is reset and the seed
            // forgotten, so the first frame that has both seeds afresh.
            if (map == null || string.IsNullOrEmpty(sessionId))
            {
                if (Feed.Active)
                {
                    Feed.Reset();
                }

                ForgetSeed();
                return;
            }

            // Skipped when nothing changed and the session is either live or failed on this same
            // world. A failed seed is retried only after the map, the session id or a reseed
            // request changes.
            if (ReferenceEquals(map, _seededMap) && sessionId == _seededSession &&
                !_reseedRequested && (Feed.Active || _seedFailed))
            {
                return;
            }

            GameState state = StateSource?.Invoke();

            // Values from the game state win only when positive. For example, mapSeed 0 with a map
            // seed of 42 seeds with 42.
            double seed = state != null && state.mapSeed > 0 ? state.mapSeed : map.Seed;
            int players = state != null && state.mapPlayers > 0 ? (int)state.mapPlayers : map.Players;

            // Recorded before the seed call, so a throwing seed still counts as this world and is
            // not retried every frame.
            _reseedRequested = false;
            _seededSession = sessionId;
            _seededMap = map;

            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                // The state's map type is used whenever a state exists, with null becoming empty.
                // The map's type is used only without a state.
                Feed.Seed(seed, players, sessionId, state != null ? state.mapType ?? "" : map.Type);
                _seedFailed = false;
            }
            catch (Exception exception)
            {
                _seedFailed = true;
                UnityEngine.Debug.LogError("[build] the placement session did not start; placement is off");
                UnityEngine.Debug.LogException(exception);
                return;
            }

            // The pass fills the empty session with every standing structure before in-flight
            // orders are laid over it.
            FullPass(state);

            // The session is empty after a seed, so any order still waiting in the mirror is laid back
            // down here.
            GameController controller = GameCore.Controller;
            if (controller != null)
            {
                IReadOnlyList<InFlightPlacement> pending = controller.State.InFlight;
                for (int i = 0; i < pending.Count; i++)
                {
                    Feed.AddInFlight(pending[i].CommandId, pending[i].X, pending[i].Y);
                }
            }

            // This counts as the interval's pass, so the next periodic pass comes PassIntervalMs
            // later.
            _lastPassMs = Clock.NowMs;

            UnityEngine.Debug.Log(string.Format(
                CultureInfo.InvariantCulture,
                "[build] placement session seeded: seed {0}, {1} players, {2} structures in {3:F0} ms",
                seed,
                players,
                Feed.StructureCount,
                timer.Elapsed.TotalMilliseconds));
        }

        /// <summary>
        /// One frame's fold. Structures removed this frame are dropped from the session, and structures
        /// added this frame are read from the entity table and observed. A full pass runs once every
        /// <see cref="PassIntervalMs"/>; returns whether it ran this frame.
        /// </summary>
        private static bool FeedFrame()
        {
            // May seed, reset or do nothing. Afterwards, Feed.Active says whether this frame's
            // fold can run.
            TrySeed();
            if (!Feed.Active)
            {
                return false;
            }

            // Removals are folded before additions, so an id removed and re-added in the same
            // frame ends up present.
            EventQueue removed = WorldEvents.EntityRemoved;
            for (int index = 0; index < removed.Count; index++)
            {
                if (removed[index].Kind == EntityKind.Structure)
                {
                    Feed.RemoveStructure(removed[index].Id);
                }
            }

            EventQueue changed = WorldEvents.EntityAdded;
            for (int index = 0; index < changed.Count; index++)
            {
                if (changed[index].Kind != EntityKind.Structure)
                {
                    continue;
                }

                // An added id that is missing from the table or fails to read is skipped here. The
                // next full pass observes it if it still stands.
                if (World.Entities.TryGetIndex(changed[index].Id, out int row) &&
                    WorldBuildMirror.TryRead(ref World.Entities[row], out StructureRow structure))
                {
                    Feed.ObserveStructure(structure);
                    ClearAnsweredInFlight(structure);
                }
            }

            double now = Clock.NowMs;
            // For example, with a pass at 1000 ms, a frame at 1150 ms skips and a frame at 1210 ms
            // runs one and records 1210.
            if (now - _lastPassMs < PassIntervalMs)
            {
                return false;
            }

            _lastPassMs = now;

            FullPass(StateSource?.Invoke());
            return true;
        }

        /// <summary>
        /// A structure of an unanswered order's type that now stands at that order's cell answers it:
        /// the order is dropped from the command mirror and from the session.
        /// </summary>
        private static void ClearAnsweredInFlight(in StructureRow row)
        {
            GameController controller = GameCore.Controller;
            if (controller == null)
            {
                return;
            }

            IReadOnlyList<InFlightPlacement> pending = controller.State.InFlight;
            // Walked from the end so that removing a matched order does not skip entries not yet
            // visited.
            for (int index = pending.Count - 1; index >= 0; index--)
            {
                InFlightPlacement placement = pending[index];
                // Every pending order with this cell and type is answered, not just the first.
                if (placement.X != row.X || placement.Y != row.Y || placement.StructureType != row.Type)
                {
                    continue;
                }

                controller.State.RemoveInFlight(placement.CommandId);
                Feed.ClearInFlight(placement.CommandId);
            }
        }

        /// <summary>
        /// Re-walks the world against what the session was sent last pass: presence, type, footprint,
        /// operational state, and owner for each structure; contents for each depot; the local team's
        /// general flags; and each meteor field's cell.
        /// </summary>
        private static void FullPass(GameState state)
        {
            // EndPass removes any tracked structure that this pass does not observe.
            Feed.BeginPass();

            EntityTable entities = World.Entities;
            for (int index = 0; index < entities.Count; index++)
            {
                ref EntityRecord record = ref entities[index];
                if (record.Kind != EntityKind.Structure ||
                    !WorldBuildMirror.TryRead(ref record, out StructureRow structure))
                {
                    continue;
                }

                Feed.ObserveStructure(structure);

                if (TypeTables.IsDepotType(structure.Type))
                {
                    Feed.ObserveDepot(structure.Id, structure.Contents);
                }
            }

            // Runs before the null-state return, so removals and depot writes happen even without
            // a state.
            Feed.EndPass();

            if (state == null)
            {
                return;
            }

            Feed.ObserveTeam(state.debugMode, state.teamUnlocks, state.substrateDiscovery);

            // Without the collection no meteor pass runs at all, so fields already in the session
            // stay until a pass can read one.
            if (state.meteorFields == null)
            {
                return;
            }

            Feed.BeginMeteorPass();
            foreach (System.Collections.DictionaryEntry entry in state.meteorFields.items)
            {
                // Entries with a non-numeric key or another value type are not marked, so
                // EndMeteorPass clears them from the session.
                if (entry.Value is not MeteorFieldState field ||
                    entry.Key is not string key ||
                    !int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int fieldId))
                {
                    continue;
                }

                // The casts truncate toward zero.
                Feed.ObserveMeteorField(fieldId, (int)field.x, (int)field.y);
            }

            Feed.EndMeteorPass();
        }

        /// <summary>
        /// Derives the tool's hover from this frame's pointer position over the world surface, keeps a
        /// drag going while it is active, and drains the world-pointer queue. An event the tool takes
        /// is marked consumed.
        /// </summary>
        private static void ToolFrame(BuildTool tool)
        {
            PointerRouter pointer = PerimeterInput.Pointer;
            CameraRig rig = CameraRig.Active;

            // Off the world, the hover is updated only during a drag, so a drag keeps following
            // the pointer.
            if (pointer != null && rig != null && (pointer.OverWorld || tool.AnyDragActive))
            {
                bool hovered = GroundPicker.PickCell(rig, pointer.Position, out Vector2Int cell);
                tool.SetHover(hovered, cell.x, cell.y);
            }

            GameEventQueue<WorldPointerEvent> events = InputEvents.WorldPointer;
            for (int index = 0; index < events.Count; index++)
            {
                // Taken by reference so that setting Consumed writes back into the queue.
                ref WorldPointerEvent pointerEvent = ref events[index];
                if (pointerEvent.Consumed)
                {
                    continue;
                }

                switch (pointerEvent.Phase)
                {
                case WorldPointerPhase.Down:
                    // When no cell is picked, the tool gets picked as false with cell 0,0.
                    Vector2Int downCell = default;
                    bool picked = rig != null &&
                                  GroundPicker.PickCell(rig, pointerEvent.Screen, out downCell);
                    if (tool.PointerDown(
                        pointerEvent.Button,
                        pointerEvent.Shift,
                        picked,
                        picked ? downCell.x : 0,
                        picked ? downCell.y : 0))
                    {
                        pointerEvent.Consumed = true;
                    }

                    break;

                case WorldPointerPhase.Up:
                    // The release cell becomes the hover before PointerUp, so a drag ends on the
                    // cell under the release.
                    if (tool.AnyDragActive && rig != null &&
                        GroundPicker.PickCell(rig, pointerEvent.Screen, out Vector2Int upCell))
                    {
                        tool.SetHover(true, upCell.x, upCell.y);
                    }

                    if (tool.PointerUp(pointerEvent.Button, pointerEvent.Shift))
                    {
                        pointerEvent.Consumed = true;
                    }

                    break;

                case WorldPointerPhase.Cancel:
                    // A cancel is passed on but never marked consumed.
                    tool.PointerCancel();
                    break;
                }
            }

            tool.Refresh();
        }

        private static void LogCost(bool final)
        {
            double now = Clock.NowMs;
            if (!final && now - _costLoggedAt < CostLogIntervalS * 1000.0)
            {
                return;
            }

            // An unset stamp only starts the clock, so the first line comes one interval after the
            // first due call. The final line bypasses both checks.
            if (_costLoggedAt == 0.0 && !final)
            {
                _costLoggedAt = now;
                return;
            }

            _costLoggedAt = now;
            if (_frames == 0 || Feed == null)
            {
                return;
            }

            UnityEngine.Debug.Log(string.Format(
                CultureInfo.InvariantCulture,
                "[build] session feed: {0} frames, {1:F4} ms per frame (max {2:F2} ms), {3} passes at " +
                "{4:F3} ms, {5} structures, {6} calls ({7} since last line)",
                _frames,
                _feedMsTotal / _frames,
                _feedMsMax,
                _passes,
                _passes > 0 ? _passMsTotal / _passes : 0.0,
                Feed.StructureCount,
                Feed.Calls,
                Feed.Calls - _callsAtLog));

            // The calls-since-last-line figure is measured from here.
            _callsAtLog = Feed.Calls;
        }

        // Domain reload is disabled, so statics are not re-initialized between play sessions. Anything
        // left over would point at the previous world and is not valid in this one.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            // Dropped without Detach or Reset, since they belong to the previous play session's
            // world.
            Feed = null;
            Tool = null;

            Mirror = new WorldBuildMirror();
            ClientSource = () => RulesSession.Client;

            _reseedRequested = false;
            _frames = 0L;
            _feedMsTotal = 0.0;
            _feedMsMax = 0.0;
            _passes = 0L;
            _passMsTotal = 0.0;
            _costLoggedAt = 0.0;
            _callsAtLog = 0L;
            ForgetSeed();
        }
    }
}
