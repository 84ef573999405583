using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Game
{
    /// <summary>
    /// Keeps one placement session converged with the presentation's world model, one frame at a time.
    ///
    /// ALLOCATES: The first observation of each structure stores one dictionary entry, and each depot's
    /// last sent contents are kept. Both are bounded by the world alone and do not grow while the world
    /// does not change; nothing is allocated per structure per frame once a structure is known.
    /// </summary>
    public sealed class PlacementSessionFeed : IPlacementFeedProbe
    {
        public readonly RulesClient Client;

        /// <summary>
        /// Bumped by BeginPass. Any tracked structure whose Pass differs from this at EndPass is
        /// removed.
        /// </summary>
        private int _pass;

        /// <summary>
        /// The last values sent for each structure. An observation that matches them makes no
        /// native call.
        /// </summary>
        private readonly Dictionary<int, Tracked> _structures = new Dictionary<int, Tracked>(1024);
        /// <summary>
        /// The last contents written per depot id. _depotIds and _depotContents are parallel queues
        /// for the next flush, with entry i of one paired with entry i of the other.
        /// </summary>
        private readonly Dictionary<int, string> _depotSent = new Dictionary<int, string>(64);
        private readonly List<int> _depotIds = new List<int>(64);
        private readonly List<string> _depotContents = new List<string>(64);

        /// <summary>
        /// Cells are packed with y in the high 32 bits and x in the low 32. _meteorPass holds the
        /// last pass id in which each field was seen.
        /// </summary>
        private readonly Dictionary<int, long> _meteorCells = new Dictionary<int, long>(16);
        private readonly Dictionary<int, int> _meteorPass = new Dictionary<int, int>(16);
        private int _meteorPassId;

        /// <summary>
        /// Shared by EndPass and EndMeteorPass. Ids are collected first because removing from a
        /// dictionary while enumerating it throws.
        /// </summary>
        private readonly List<int> _scratch = new List<int>(64);

        // The team's general flags are compared field by field: the snapshot reindexes its dictionaries
        // every frame, so reference equality would refresh them on every pass.
        private bool _teamKnown;
        private string _unlocks;
        private string _substrate;
        private bool _sandbox;

        /// <summary>
        /// <paramref name="client"/> is borrowed and is never disposed from here.
        /// </summary>
        public PlacementSessionFeed(RulesClient client)
        {
            Client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>False until <see cref="Seed"/> has run against a world.</summary>
        public bool Active { get; private set; }

        /// <summary>Structures the local session currently holds.</summary>
        public int StructureCount => _structures.Count;

        /// <summary>The seed the local session was built from, for the record rather than for any decision.</summary>
        public double SessionSeed { get; private set; }

        /// <summary>The player count the local session was built with.</summary>
        public int Players { get; private set; }

        /// <summary>
        /// The local player id the session was seeded with.
        /// </summary>
        public string LocalPlayerId { get; private set; } = "";

        /// <summary>
        /// Increases whenever the session's state may have changed. An exact-result cache measures it
        /// and discards everything measured against an earlier state.
        /// </summary>
        public int Version { get; private set; }

        /// <summary>
        /// Native calls this feed has made, of any kind. A cost measurement that wants to be certain it
        /// ran against the state it believes must see this unchanged across its own calls.
        /// </summary>
        public long Calls { get; private set; }

        /// <summary>Calls that carry structure state rather than terrain, unit, resource-point, or flag state.</summary>
        public long StructureCalls { get; private set; }

        /// <summary>Whether the feed currently holds this structure. False while the session is inactive.</summary>
        public bool Holds(int id) => Active && _structures.ContainsKey(id);

        /// <summary>
        /// Gives the session a world to be about. Anything tracked for a previous world is cleared
        /// first; <see cref="Version"/> moves even when the new world comes up empty, because an
        /// exact-result cache must not survive across worlds. Seeding is synchronous and this is called
        /// from the presentation's frame, on the only thread the interop library may be driven from.
        /// </summary>
        public void Seed(double seed, int players, string localPlayerId, string mapType = "")
        {
            ClearTracking();
            // Kept inactive during Init, so a throwing Init leaves the feed off with nothing
            // tracked.
            Active = false;

            Client.Init(seed, players, localPlayerId ?? "", mapType);
            // Seeding counts as a structure call.
            Calls++;
            StructureCalls++;

            SessionSeed = seed;
            Players = players;
            LocalPlayerId = localPlayerId ?? "";
            Active = true;
            Version++;
        }

        /// <summary>Drops the session's state. A host calls this when its world goes away; a reseed does not need it first.</summary>
        public void Reset()
        {
            if (Active)
            {
                // The native reset runs only when a session exists. Version moves either way.
                Client.Reset();
                Calls++;
            }

            ClearTracking();
            Active = false;
            Version++;
        }

        private void ClearTracking()
        {
            _structures.Clear();
            _depotSent.Clear();
            _depotIds.Clear();
            _depotContents.Clear();
            _meteorCells.Clear();
            _meteorPass.Clear();
            _teamKnown = false;
            // Cleared so that the first ObserveTeam after this sends all three flags.
            _sandbox = false;
            _unlocks = "";
            _substrate = "";
        }

        /// <summary>
        /// Observes one structure, which is what keeps the session's view of the world current. Returns
        /// whether the session changed.
        /// </summary>
        public bool ObserveStructure(in StructureRow row)
        {
            if (!Active)
            {
                return false;
            }

            bool operational = row.Operational;
            bool alive = row.Alive;
            string owner = row.Owner ?? "";

            if (_structures.TryGetValue(row.Id, out Tracked previous))
            {
                bool footprintChanged =
                    previous.Type != row.Type || previous.X != row.X || previous.Y != row.Y;

                bool sameState =
                    !footprintChanged &&
                    previous.Operational == operational &&
                    previous.Alive == alive &&
                    string.Equals(previous.Owner, owner, StringComparison.Ordinal);

                if (sameState)
                {
                    // Tracked is a struct, so the marked copy has to be written back.
                    if (previous.Pass != _pass)
                    {
                        previous.Pass = _pass;
                        _structures[row.Id] = previous;
                    }

                    return false;
                }

                if (footprintChanged)
                {
                    // Contents belong to a kind of depot; a recorded id may have been reused for another
                    // one at the same site, and the next pass resends whatever stands there.
                    _depotSent.Remove(row.Id);
                }
            }

            // Sent on first sight or on any change to type, cell, operational, alive or owner. A
            // change in rotation or HP alone sends nothing.
            Client.UpsertStructure(
                row.Id,
                row.Type,
                row.X,
                row.Y,
                row.Rot,
                row.BaseRot,
                operational,
                alive,
                owner);

            Calls++;
            StructureCalls++;
            Version++;

            _structures[row.Id] = new Tracked
            {
                Type = row.Type,
                X = row.X,
                Y = row.Y,
                Operational = operational,
                Alive = alive,
                Owner = owner,
                Pass = _pass
            };

            return true;
        }

        /// <summary>Removes one structure — the only way a footprint is ever released from the session.</summary>
        public bool RemoveStructure(int id)
        {
            if (!Active || !_structures.Remove(id))
            {
                return false;
            }

            // The depot's remembered contents go too, so a depot reappearing under this id is
            // resent.
            _depotSent.Remove(id);
            Client.RemoveStructure(id);
            Calls++;
            StructureCalls++;
            Version++;
            return true;
        }

        /// <summary>
        /// Starts a full pass. Everything observed between this and <see cref="EndPass"/> is marked; any
        /// session structure left unmarked at the end stood in the world when the pass began and is gone.
        /// </summary>
        public void BeginPass()
        {
            _pass++;
        }

        /// <summary>
        /// Finishes a full pass: anything that was observed last pass and not this one is removed, and
        /// depot observations are written out. Nothing else changes when nothing changed, and
        /// <see cref="Version"/> moves only when a call was actually made.
        /// </summary>
        public void EndPass()
        {
            if (!Active)
            {
                return;
            }

            _scratch.Clear();
            foreach (KeyValuePair<int, Tracked> pair in _structures)
            {
                if (pair.Value.Pass != _pass)
                {
                    _scratch.Add(pair.Key);
                }
            }

            for (int index = 0; index < _scratch.Count; index++)
            {
                RemoveStructure(_scratch[index]);
            }

            FlushDepots();
        }

        /// <summary>
        /// Records a depot's contents, queued for the next write when they differ from what was last sent.
        /// </summary>
        public void ObserveDepot(int id, string contents)
        {
            if (!Active)
            {
                return;
            }

            contents ??= "";
            // Only contents that differ from the last sent value are queued.
            if (_depotSent.TryGetValue(id, out string sent) &&
                string.Equals(sent, contents, StringComparison.Ordinal))
            {
                return;
            }

            _depotSent[id] = contents;
            _depotIds.Add(id);
            _depotContents.Add(contents);
        }

        /// <summary>Writes out any depot observations made since the last write. Returns whether anything was written.</summary>
        public bool FlushDepots()
        {
            if (!Active || _depotIds.Count == 0)
            {
                return false;
            }

            // One native call carries the whole batch.
            Client.SetDepotStock(_depotIds, _depotContents);
            _depotIds.Clear();
            _depotContents.Clear();
            Calls++;
            Version++;
            return true;
        }

        /// <summary>
        /// Records the local team's general flags. Compared field by field, because the snapshot
        /// rebuilds its dictionaries every frame and a reference comparison would refresh these on
        /// every pass.
        /// </summary>
        public void ObserveTeam(bool sandbox, string teamUnlocks, string substrateDiscovery)
        {
            if (!Active)
            {
                return;
            }

            teamUnlocks ??= "";
            substrateDiscovery ??= "";

            // Each flag is sent on its first observation after a clear, and afterwards only when
            // it differs.
            if (!_teamKnown || sandbox != _sandbox)
            {
                _sandbox = sandbox;
                Client.SetSandbox(sandbox);
                Calls++;
                Version++;
            }

            if (!_teamKnown || !string.Equals(teamUnlocks, _unlocks, StringComparison.Ordinal))
            {
                _unlocks = teamUnlocks;
                Client.SetTeamUnlocks(teamUnlocks);
                Calls++;
                Version++;
            }

            if (!_teamKnown || !string.Equals(substrateDiscovery, _substrate, StringComparison.Ordinal))
            {
                _substrate = substrateDiscovery;
                Client.SetSubstrateDiscovery(substrateDiscovery);
                Calls++;
                Version++;
            }

            _teamKnown = true;
        }

        /// <summary>
        /// Starts a pass over the meteor fields. Every observed field is marked; any session field left
        /// unmarked at the end stands outside the world this pass read and is cleared.
        /// </summary>
        public void BeginMeteorPass()
        {
            _meteorPassId++;
        }

        /// <summary>
        /// Records one meteor field's reticle cell; it is sent to the session only when it changed.
        /// </summary>
        public void ObserveMeteorField(int id, int x, int y)
        {
            if (!Active)
            {
                return;
            }

            // For example, x = 5 and y = 3 give 0x0000000300000005. Going through uint keeps a
            // negative x from filling the high half with sign bits.
            long key = ((long)y << 32) | (uint)x;
            // Marked before the unchanged check, so a field that did not move still survives
            // EndMeteorPass.
            _meteorPass[id] = _meteorPassId;
            if (_meteorCells.TryGetValue(id, out long known) && known == key)
            {
                return;
            }

            _meteorCells[id] = key;
            Client.SetMeteorField(id, x, y);
            Calls++;
            Version++;
        }

        /// <summary>
        /// Clears one meteor field from the session.
        /// </summary>
        public void RemoveMeteorField(int id)
        {
            if (!Active || !_meteorCells.Remove(id))
            {
                return;
            }

            // Drops the pass mark too, so a later pass does not try to remove this field again.
            _meteorPass.Remove(id);
            Client.RemoveMeteorField(id);
            Calls++;
            Version++;
        }

        /// <summary>Finishes a pass over the meteor fields, clearing any session field the pass did not see.</summary>
        public void EndMeteorPass()
        {
            if (!Active)
            {
                return;
            }

            _scratch.Clear();
            foreach (KeyValuePair<int, int> pair in _meteorPass)
            {
                if (pair.Value != _meteorPassId)
                {
                    _scratch.Add(pair.Key);
                }
            }

            for (int index = 0; index < _scratch.Count; index++)
            {
                RemoveMeteorField(_scratch[index]);
            }
        }

        /// <summary>Adds the session footprint of a command the server has not yet answered for.</summary>
        public void AddInFlight(int commandId, int x, int y)
        {
            if (!Active)
            {
                return;
            }

            // Not tracked locally; the command id goes straight to the session. ClearInFlight does
            // not check that the id was added.
            Client.AddInFlight(commandId, x, y);
            Calls++;
            Version++;
        }

        /// <summary>Releases one in-flight footprint.</summary>
        public void ClearInFlight(int commandId)
        {
            if (!Active)
            {
                return;
            }

            Client.ClearInFlight(commandId);
            Calls++;
            Version++;
        }

        private struct Tracked
        {
            public int Type;
            public int X;
            public int Y;
            public bool Operational;
            public bool Alive;
            public string Owner;
            public int Pass;
        }
    }
}
