using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Perimeter.Client
{
    /// <summary>
    /// Feeds the rules session on a fixed cadence: belt facts, conduit facts
    /// and the power trunk whenever the placed structures change (at most every
    /// FactsMinInterval), and every structure's machine row every
    /// MachineStatesInterval, against one clock.
    /// </summary>
    internal sealed class RulesSessionSystem : IFrameSystem
    {
        public int Order => 100;
        public string Stage => "game";

        public void Init()
        {
            // The client is cleared before any early return, so a map with no session or a failed
            // start leaves Frame idle instead of feeding the previous map's client.
            RulesSession.Client = null;
            // StructureCalls can never equal -1, so the first Frame after Init always bumps
            // StructureVersion and marks the facts dirty.
            _feedCalls = -1;

            // A tutorial step may carry no map - the player has been moved to
            // the next map's multiplayer room - and the previous map's
            // partition would answer every aggregate from a world that is
            // no longer being played. The session spawns when the map lands.
            if (World.Map == null)
                return;
            if (GameSession.Current == null)
            {
                Debug.LogWarning("[perimeter] rules session: no game session to feed it");
                return;
            }

            try
            {
                var client = new RulesClient(RulesHost.Instance.Js);
                int facade = client.BundleFacadeVersion;
                // On a mismatch Client stays null, so Frame does nothing until the next Init.
                if (facade != RulesClient.FacadeVersion)
                {
                    Debug.LogError("[perimeter] rules session: bundle facade " + facade
                        + ", client reads 1");
                    return;
                }
                RulesSession.Client = client;
                // The first Frame that clears the interval floor pushes the facts for the freshly
                // loaded map.
                _factsDirty = true;
            }
            catch (System.Exception e)
            {
                Debug.LogError("[perimeter] rules session failed to start: " + e.Message);
                RulesSession.Client = null;
            }
        }

        public void Frame(float dt)
        {
            var client = RulesSession.Client;
            var feed = RulesSession.Feed;
            if (client == null || feed == null || !feed.Active) return;

            try
            {
                // A removed structure leaves no blank of its own: its slot is
                // reused, and the machine-state table would answer its old row.
                var gone = WorldEvents.EntityRemoved;
                // This runs every frame, while the table is rebuilt only every
                // MachineStatesInterval, so a removed id stops answering within the frame it goes.
                for (int i = 0; i < gone.Count; i++)
                    RulesSession.MachineStates.Remove(gone[i].Id);

                long calls = feed.StructureCalls;
                // StructureVersion moves whenever the feed's call count moves, even when the facts
                // push itself waits for the floor.
                if (calls != _feedCalls)
                {
                    _feedCalls = calls;
                    RulesSession.StructureVersion++;
                    _factsDirty = true;
                }

                // Facts push at most every FactsMinInterval; the cache never
                // decays, so the floor costs a few frames of sync lag and
                // nothing in what anything answers. The flag holds the work
                // until the floor allows it.
                _sinceFacts += dt;
                if (_factsDirty && _sinceFacts >= FactsMinInterval)
                {
                    client.BeltFacts(RulesSession.BeltFacts);
                    client.ConduitFacts(RulesSession.ConduitFacts);
                    client.PowerTrunk(RulesSession.Trunk);
                    RulesSession.FactsVersion++;
                    _factsDirty = false;
                    _sinceFacts = 0f;
                }

                _sinceStates += dt;
                if (_sinceStates >= MachineStatesInterval)
                {
                    // The counter is reset rather than reduced, so any overshoot past the interval
                    // is dropped rather than carried to the next pass.
                    _sinceStates = 0f;
                    RunMachineStates(client);
                }
            }
            catch (System.Exception e)
            {
                // Any exception drops the client, and Frame stays idle until the next Init builds
                // a new one.
                Debug.LogError("[perimeter] rules session stopped: " + e.Message);
                RulesSession.Client = null;
            }
        }

        public void Shutdown()
        {
            RulesSession.Client = null;
            RulesSession.MachineStates.Clear();
        }

        private void RunMachineStates(RulesClient client)
        {
            _rows.Clear();
            var entries = World.Entities.Items;
            int count = World.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                ref var e = ref entries[i];
                // A structure with no raw record sends no row, whatever its state.
                if (e.Kind != EntityKind.Structure || e.Raw == null) continue;
                int type = e.Type;
                // Belts, walls, splitters and type 32 answer no machine state
                // once standing. Every other structure is asked on every pass,
                // and so is any structure in states 2 and 3.
                if (e.State != SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION
                    && e.State != SimConstants.ENTITY_STATE_PLANNED
                    && (TypeTables.IsBeltTileType(type)
                        || TypeTables.IsWallType(type)
                        || TypeTables.IsSplitterType(type)
                        || type == (int)StructureType.Conduit))
                    continue;
                var raw = e.Raw;
                _rows.Add(new MachineRow
                {
                    Id = e.Id,
                    Type = type,
                    State = e.State,
                    Amount = raw.amount,
                    Input = (int)raw.input,
                    Input2 = (int)raw.input2,
                    Output = (int)raw.output,
                    CraftEndTick = raw.craftEndTick,
                    ProductionEndTick = raw.productionEndTick,
                    UpgradeEndTick = raw.upgradeEndTick,
                    MachineRecipe = (int)raw.machineRecipe,
                    MachineEnabled = raw.machineEnabled,
                    Powered = raw.powered,
                    StallCode = (int)raw.stallCode,
                });
            }

            // The clock has run since this system was constructed, so its milliseconds only grow
            // within a session.
            client.MachineStates(_rows, _rows.Count, _clock.Elapsed.TotalMilliseconds,
                _states);
            var table = RulesSession.MachineStates;
            // The table is rebuilt whole, so a structure the rules engine does not answer for in
            // this pass has no entry at all.
            table.Clear();
            for (int i = 0; i < _states.Count; i++)
                table[_states[i].Id] = _states[i];
            RulesSession.MachineStatesVersion++;
        }

        private const float MachineStatesInterval = 0.2f;
        private const float FactsMinInterval = 0.1f;

        private readonly List<MachineRow> _rows = new List<MachineRow>(2048);
        private readonly List<MachineState> _states = new List<MachineState>(2048);
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _feedCalls = -1;
        private bool _factsDirty;
        /// <summary>
        /// Starting at the floor lets the first dirty push go out on the first frame instead of
        /// waiting 0.1 s.
        /// </summary>
        private float _sinceFacts = FactsMinInterval;
        private float _sinceStates;
    }
}
