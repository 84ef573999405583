/*
 * Packs each client-to-server message as a map with one shared MsgPackWriter and hands it to an
 * IMessageSink under its message name. A method with a payload clears the writer and writes a map
 * header whose entry count must equal the key/value pairs that follow. It then writes those pairs
 * and passes the writer's buffer and current length to SendPacked. Lobby and gameplay commands
 * take an id from NextCommandId and return it. The non-lobby commands other than tutorialAck also
 * add a viewTick entry when ViewTick is positive. Payload-free messages pass a length of zero
 * without clearing the writer, and clientLoadProgress, dropPlayer, ping and chat carry a payload
 * but no command id.
 */
using System;
using Perimeter.Client;

namespace Perimeter.Protocol
{
    /// <summary>
    /// Typed client-message sender. One method per message; each payload is
    /// packed as a map by the shared MsgPackWriter.
    /// </summary>
    public sealed class MessageSender
    {
        /// <summary>
        /// Destination for every packed message; assigned once in the constructor, and the
        /// constructor rejects null, so it is never null afterwards.
        /// </summary>
        private readonly IMessageSink _sink;
        /// <summary>
        /// One writer reused by every Send method, constructed with 256. Each call with a payload
        /// clears it first, so its contents only last until the next such call. Two calls on one
        /// sender must never run at the same time, or they would clear and overwrite each other's
        /// bytes.
        /// </summary>
        private readonly MsgPackWriter _writer = new MsgPackWriter(256);

        // Stamped onto every command that carries it. 0 means "unknown" and
        // omits the field.
        public double ViewTick;

        // Monotonic per-connection command id, stamped onto every lobby/gameplay
        // command this sender emits so the server's feedback can be correlated
        // back to the command. Starts at 1.
        public int NextCommandId = 1;

        /// <summary>
        /// A sender cannot exist without a sink.
        /// </summary>
        public MessageSender(IMessageSink sink)
        {
            // A null sink throws ArgumentNullException here at construction, rather than failing
            // later at the first send.
            _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        }

        /// <summary>
        /// Sends startGame with no payload and consumes no command id.
        /// </summary>
        public void SendStartGame()
        {
            // The writer is not cleared; only the length of 0 marks the payload as empty, so
            // whatever an earlier message left in the buffer is not counted.
            _sink.SendPacked("startGame", _writer.Buffer, 0);
        }

        /// <summary>
        /// Lobby commands like this one have a fixed map size (here 2: commandId and role) and
        /// never add viewTick, whatever ViewTick holds.
        /// </summary>
        public int SendLobbyRole(double role)
        {
            // Post-increment: the command carries the field's current value and the field then
            // moves on. With NextCommandId at 1, this command is sent and returned as 1, and the
            // next command gets 2.
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            // The header count must match the pairs written below it; adding a field without
            // raising this number leaves the map count out of step with the bytes that follow.
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("role"); w.WriteNumber(role);
            // Passes w.Length rather than the buffer's capacity, so only the bytes written for
            // this message are handed to the sink.
            _sink.SendPacked("lobbyRole", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Same shape as the other lobby commands, with the flag written as a boolean value rather
        /// than a number.
        /// </summary>
        public int SendLobbyReady(bool ready)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("ready"); w.WriteBool(ready);
            _sink.SendPacked("lobbyReady", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// colorIndex is sent exactly as given, in a double; nothing here checks its range.
        /// </summary>
        public int SendLobbyColor(double colorIndex)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("colorIndex"); w.WriteNumber(colorIndex);
            _sink.SendPacked("lobbyColor", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Three entries: the id, then unitType and modelIndex.
        /// </summary>
        public int SendLobbyUnitModel(double unitType, double modelIndex)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("unitType"); w.WriteNumber(unitType);
            w.WriteString("modelIndex"); w.WriteNumber(modelIndex);
            _sink.SendPacked("lobbyUnitModel", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// The visibility value goes out as a string exactly as passed.
        /// </summary>
        public int SendLobbyVisibility(string visibility)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("visibility"); w.WriteString(visibility);
            _sink.SendPacked("lobbyVisibility", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// seconds is written as a double, so a fractional value passes through unrounded.
        /// </summary>
        public int SendLobbyFirstWave(double seconds)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("seconds"); w.WriteNumber(seconds);
            _sink.SendPacked("lobbyFirstWave", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Four entries: the id plus three separate caps, written in the order generators,
        /// fabricators, engineers.
        /// </summary>
        public int SendLobbyEconomyCaps(double generators, double fabricators, double engineers)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("generators"); w.WriteNumber(generators);
            w.WriteString("fabricators"); w.WriteNumber(fabricators);
            w.WriteString("engineers"); w.WriteNumber(engineers);
            _sink.SendPacked("lobbyEconomyCaps", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Like SendLobbyVisibility, the faction is a single string entry.
        /// </summary>
        public int SendLobbyEnemyFaction(string faction)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("faction"); w.WriteString(faction);
            _sink.SendPacked("lobbyEnemyFaction", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// All card names go into one list value under "cards", so the map has two entries however
        /// many cards are passed.
        /// </summary>
        public int SendLobbyLoadout(System.Collections.Generic.IReadOnlyList<string> cards)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("cards"); w.WriteStringList(cards);
            _sink.SendPacked("lobbyLoadout", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// tier is written as a double with no check on the client side.
        /// </summary>
        public int SendLobbyThreatTier(double tier)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("tier"); w.WriteNumber(tier);
            _sink.SendPacked("lobbyThreatTier", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Payload-free notice; like startGame it passes length 0 and takes no command id.
        /// </summary>
        public void SendClientLoaded()
        {
            _sink.SendPacked("clientLoaded", _writer.Buffer, 0);
        }

        /// <summary>
        /// Progress reports carry no command id, so they never advance NextCommandId and return
        /// nothing to correlate.
        /// </summary>
        public void SendClientLoadProgress(double percent)
        {
            var w = _writer;
            w.Clear();
            // A single entry; viewTick is never added to this message.
            w.WriteMapHeader(1);
            w.WriteString("percent"); w.WriteNumber(percent);
            _sink.SendPacked("clientLoadProgress", w.Buffer, w.Length);
        }

        /// <summary>
        /// pause and the resume message below are bare notices with an empty payload and no id.
        /// </summary>
        public void SendPause()
        {
            _sink.SendPacked("pause", _writer.Buffer, 0);
        }

        public void SendResume()
        {
            _sink.SendPacked("resume", _writer.Buffer, 0);
        }

        /// <summary>
        /// Sends the given sessionId in a one-entry map; this message is not numbered with a
        /// command id.
        /// </summary>
        public void SendDropPlayer(string sessionId)
        {
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(1);
            w.WriteString("sessionId"); w.WriteString(sessionId);
            _sink.SendPacked("dropPlayer", w.Buffer, w.Length);
        }

        /// <summary>
        /// The optional arguments decide which entries appear. Each nullable that has a value, and
        /// a non-null builderUnitIds, adds one entry; a positive ViewTick adds one more.
        /// </summary>
        public int SendPlaceStructure(double structureType, double x, double y, double rot, bool? queue = null, double? builderUnitId = null, System.Collections.Generic.IReadOnlyList<double> builderUnitIds = null)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            // Worked count: ViewTick 120, queue true, builderUnitId and builderUnitIds null gives
            // 5 + 1 + 1 + 0 + 0 = 7. The base 5 entries are commandId, structureType, x, y and
            // rot.
            int headerCount = 5 + (ViewTick > 0 ? 1 : 0) + (queue.HasValue ? 1 : 0) + (builderUnitId.HasValue ? 1 : 0) + (builderUnitIds != null ? 1 : 0);
            w.WriteMapHeader(headerCount);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            // A ViewTick of 0 or below omits the entry entirely instead of sending a zero. NaN is
            // omitted too, because the comparison with 0 is false.
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("structureType"); w.WriteNumber(structureType);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            w.WriteString("rot"); w.WriteNumber(rot);
            // HasValue, not the flag itself, decides inclusion, so queue false is still sent as an
            // entry.
            if (queue.HasValue) { w.WriteString("queue"); w.WriteBool(queue.Value); }
            if (builderUnitId.HasValue) { w.WriteString("builderUnitId"); w.WriteNumber(builderUnitId.Value); }
            // builderUnitId and builderUnitIds are counted and written independently; this method
            // lets a caller send both, one, or neither.
            if (builderUnitIds != null) { w.WriteString("builderUnitIds"); w.WriteNumberList(builderUnitIds); }
            _sink.SendPacked("placeStructure", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// The map holds 2 or 3 entries: commandId and entityId, plus viewTick when ViewTick is
        /// positive.
        /// </summary>
        public int SendDemolish(double entityId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            _sink.SendPacked("demolish", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Unlike SendLobbyRole, this role message is stamped with viewTick when ViewTick is
        /// positive.
        /// </summary>
        public int SendRoleSelect(double role)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("role"); w.WriteNumber(role);
            _sink.SendPacked("roleSelect", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Bare restart notice with no payload and no command id.
        /// </summary>
        public void SendRestart()
        {
            _sink.SendPacked("restart", _writer.Buffer, 0);
        }

        /// <summary>
        /// Carries only commandId and possibly viewTick, so the map has 1 or 2 entries.
        /// </summary>
        public int SendCallWaveEarly()
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(1 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            _sink.SendPacked("callWaveEarly", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// The one numbered non-lobby command that never carries viewTick, so its map is always two
        /// entries. The @ prefix lets the C# keyword event serve as the parameter name.
        /// </summary>
        public int SendTutorialAck(string @event)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2);
            w.WriteString("commandId"); w.WriteNumber(commandId);
            w.WriteString("event"); w.WriteString(@event);
            _sink.SendPacked("tutorialAck", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// enabled is sent as a boolean, and the command is numbered and stamped like the other
        /// gameplay commands.
        /// </summary>
        public int SendDebugMode(bool enabled)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("enabled"); w.WriteBool(enabled);
            _sink.SendPacked("debugMode", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Same 1-or-2 entry shape as SendCallWaveEarly.
        /// </summary>
        public int SendDebugSpawnMeteor()
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(1 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            _sink.SendPacked("debugSpawnMeteor", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// enemyType and a position give 4 entries, or 5 with viewTick.
        /// </summary>
        public int SendDebugSpawnEnemy(double enemyType, double x, double y)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("enemyType"); w.WriteNumber(enemyType);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("debugSpawnEnemy", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// This spawn and the harvester spawn below share a 3-or-4 entry shape with only x and y.
        /// </summary>
        public int SendDebugSpawnCargoDrone(double x, double y)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("debugSpawnCargoDrone", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Identical layout to the cargo drone spawn; only the message name differs.
        /// </summary>
        public int SendDebugSpawnHarvester(double x, double y)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("debugSpawnHarvester", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// x, y and targetId are always written, whatever the order value; only queue is optional.
        /// With ViewTick 0 and queue null the count is 6; with both set it is 8.
        /// </summary>
        public int SendCommanderOrder(double unitId, double order, double x, double y, double targetId, bool? queue = null)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            // The base 6 entries are commandId, unitId, order, x, y and targetId.
            w.WriteMapHeader(6 + (ViewTick > 0 ? 1 : 0) + (queue.HasValue ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("unitId"); w.WriteNumber(unitId);
            w.WriteString("order"); w.WriteNumber(order);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            w.WriteString("targetId"); w.WriteNumber(targetId);
            if (queue.HasValue) { w.WriteString("queue"); w.WriteBool(queue.Value); }
            _sink.SendPacked("commanderOrder", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// unitId alone, plus the command id and an optional viewTick.
        /// </summary>
        public int SendStopUnit(double unitId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("unitId"); w.WriteNumber(unitId);
            _sink.SendPacked("stopUnit", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// moduleId is a string here, unlike the numeric entity ids in most other commands.
        /// </summary>
        public int SendFitModule(string moduleId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("moduleId"); w.WriteString(moduleId);
            _sink.SendPacked("fitModule", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Pairs the string moduleId with a boolean flag, for 3 or 4 entries.
        /// </summary>
        public int SendSetModuleEnabled(string moduleId, bool enabled)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("moduleId"); w.WriteString(moduleId);
            w.WriteString("enabled"); w.WriteBool(enabled);
            _sink.SendPacked("setModuleEnabled", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// queue adds an entry only when given. With ViewTick positive and queue false the count is
        /// 3 + 1 + 1 = 5, since false still has a value.
        /// </summary>
        public int SendTowerOrder(double towerId, double targetId, bool? queue = null)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0) + (queue.HasValue ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("towerId"); w.WriteNumber(towerId);
            w.WriteString("targetId"); w.WriteNumber(targetId);
            if (queue.HasValue) { w.WriteString("queue"); w.WriteBool(queue.Value); }
            _sink.SendPacked("towerOrder", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// entityId plus x and y, for 4 entries, or 5 with viewTick.
        /// </summary>
        public int SendLaunchMissile(double entityId, double x, double y)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("launchMissile", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// factoryId and unitType, both written as doubles.
        /// </summary>
        public int SendProduceUnit(double factoryId, double unitType)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("factoryId"); w.WriteNumber(factoryId);
            w.WriteString("unitType"); w.WriteNumber(unitType);
            _sink.SendPacked("produceUnit", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// index is sent as a double beside factoryId; nothing here checks it against anything.
        /// </summary>
        public int SendCancelProduceUnit(double factoryId, double index)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("factoryId"); w.WriteNumber(factoryId);
            w.WriteString("index"); w.WriteNumber(index);
            _sink.SendPacked("cancelProduceUnit", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// clear is optional. When it is null the entry is absent, which differs from sending clear
        /// as false.
        /// </summary>
        public int SendSetRally(double factoryId, double x, double y, bool? clear = null)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            // Base 4 entries are commandId, factoryId, x and y; viewTick and clear each add one.
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0) + (clear.HasValue ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("factoryId"); w.WriteNumber(factoryId);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            if (clear.HasValue) { w.WriteString("clear"); w.WriteBool(clear.Value); }
            _sink.SendPacked("setRally", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// research is a string and index a number; both are always present.
        /// </summary>
        public int SendSetResearch(string research, double index)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("research"); w.WriteString(research);
            w.WriteString("index"); w.WriteNumber(index);
            _sink.SendPacked("setResearch", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Two entries plus an optional viewTick, the same shape as SendDemolish.
        /// </summary>
        public int SendUpgradeStructure(double entityId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(2 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            _sink.SendPacked("upgradeStructure", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// priority and overclock are always written together, so a caller must supply both values
        /// on every call.
        /// </summary>
        public int SendSetMachineMode(double entityId, double priority, double overclock)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("priority"); w.WriteNumber(priority);
            w.WriteString("overclock"); w.WriteNumber(overclock);
            _sink.SendPacked("setMachineMode", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Sends only priority for the entity; 3 or 4 entries.
        /// </summary>
        public int SendSetTowerPriority(double entityId, double priority)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("priority"); w.WriteNumber(priority);
            _sink.SendPacked("setTowerPriority", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// recipeIndex travels as a double like the other numeric fields.
        /// </summary>
        public int SendSetMachineRecipe(double entityId, double recipeIndex)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("recipeIndex"); w.WriteNumber(recipeIndex);
            _sink.SendPacked("setMachineRecipe", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Boolean counterpart to SendSetMachineRecipe, with the same 3-or-4 entry shape.
        /// </summary>
        public int SendSetMachineEnabled(double entityId, bool enabled)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("enabled"); w.WriteBool(enabled);
            _sink.SendPacked("setMachineEnabled", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// entityId, slot and item, for 4 entries or 5 with viewTick.
        /// </summary>
        public int SendSetDepotReservation(double entityId, double slot, double item)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("slot"); w.WriteNumber(slot);
            w.WriteString("item"); w.WriteNumber(item);
            _sink.SendPacked("setDepotReservation", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Same layout as the depot reservation, with dock in place of slot.
        /// </summary>
        public int SendSetDepotExport(double entityId, double dock, double item)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("dock"); w.WriteNumber(dock);
            w.WriteString("item"); w.WriteNumber(item);
            _sink.SendPacked("setDepotExport", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Same layout again, with side in place of slot or dock.
        /// </summary>
        public int SendSetSplitterFilter(double entityId, double side, double item)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("side"); w.WriteNumber(side);
            w.WriteString("item"); w.WriteNumber(item);
            _sink.SendPacked("setSplitterFilter", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Takes an action string plus up to four optional entries; x and y are counted separately,
        /// so one can be sent without the other.
        /// </summary>
        public int SendHarvester(double unitId, string action, double? garageId = null, double? refineryId = null, double? x = null, double? y = null)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            // Worked count: ViewTick 0, garageId set, refineryId null, x and y set gives 3 + 0 + 1
            // + 0 + 1 + 1 = 6.
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0) + (garageId.HasValue ? 1 : 0) + (refineryId.HasValue ? 1 : 0) + (x.HasValue ? 1 : 0) + (y.HasValue ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("unitId"); w.WriteNumber(unitId);
            w.WriteString("action"); w.WriteString(action);
            if (garageId.HasValue) { w.WriteString("garageId"); w.WriteNumber(garageId.Value); }
            if (refineryId.HasValue) { w.WriteString("refineryId"); w.WriteNumber(refineryId.Value); }
            if (x.HasValue) { w.WriteString("x"); w.WriteNumber(x.Value); }
            if (y.HasValue) { w.WriteString("y"); w.WriteNumber(y.Value); }
            _sink.SendPacked("harvester", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// droneId and padId, for 3 or 4 entries.
        /// </summary>
        public int SendDockDrone(double droneId, double padId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("droneId"); w.WriteNumber(droneId);
            w.WriteString("padId"); w.WriteNumber(padId);
            _sink.SendPacked("dockDrone", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Names a pad and slot; there is no drone id in this message.
        /// </summary>
        public int SendUnassignDrone(double padId, double slot)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("padId"); w.WriteNumber(padId);
            w.WriteString("slot"); w.WriteNumber(slot);
            _sink.SendPacked("unassignDrone", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// padId, slot, role and depotId give 5 entries, plus an optional viewTick.
        /// </summary>
        public int SendSetDroneRouteStop(double padId, double slot, double role, double depotId)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(5 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("padId"); w.WriteNumber(padId);
            w.WriteString("slot"); w.WriteNumber(slot);
            w.WriteString("role"); w.WriteNumber(role);
            w.WriteString("depotId"); w.WriteNumber(depotId);
            _sink.SendPacked("setDroneRouteStop", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Like the route stop, it is addressed by pad and slot, here carrying a single item value.
        /// </summary>
        public int SendSetDroneRouteItem(double padId, double slot, double item)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("padId"); w.WriteNumber(padId);
            w.WriteString("slot"); w.WriteNumber(slot);
            w.WriteString("item"); w.WriteNumber(item);
            _sink.SendPacked("setDroneRouteItem", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// limit and mode are both always sent, for 5 or 6 entries.
        /// </summary>
        public int SendSetDroneRouteLimit(double padId, double slot, double limit, double mode)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(5 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("padId"); w.WriteNumber(padId);
            w.WriteString("slot"); w.WriteNumber(slot);
            w.WriteString("limit"); w.WriteNumber(limit);
            w.WriteString("mode"); w.WriteNumber(mode);
            _sink.SendPacked("setDroneRouteLimit", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Only the pad and slot, for 3 or 4 entries.
        /// </summary>
        public int SendClearDroneRoute(double padId, double slot)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("padId"); w.WriteNumber(padId);
            w.WriteString("slot"); w.WriteNumber(slot);
            _sink.SendPacked("clearDroneRoute", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// entityId with x and y, for 4 entries or 5 with viewTick.
        /// </summary>
        public int SendRelocateDigHead(double entityId, double x, double y)
        {
            int commandId = NextCommandId++;
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(4 + (ViewTick > 0 ? 1 : 0));
            w.WriteString("commandId"); w.WriteNumber(commandId);
            if (ViewTick > 0) { w.WriteString("viewTick"); w.WriteNumber(ViewTick); }
            w.WriteString("entityId"); w.WriteNumber(entityId);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("relocateDigHead", w.Buffer, w.Length);
            return commandId;
        }

        /// <summary>
        /// Ping has no command id and no viewTick and always writes three entries, so it returns
        /// nothing to correlate.
        /// </summary>
        public void SendPing(double kind, double x, double y)
        {
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(3);
            w.WriteString("kind"); w.WriteNumber(kind);
            w.WriteString("x"); w.WriteNumber(x);
            w.WriteString("y"); w.WriteNumber(y);
            _sink.SendPacked("ping", w.Buffer, w.Length);
        }

        /// <summary>
        /// The chat text is written as a string exactly as given, and no command id is assigned.
        /// </summary>
        public void SendChat(string text)
        {
            var w = _writer;
            w.Clear();
            w.WriteMapHeader(1);
            w.WriteString("text"); w.WriteString(text);
            _sink.SendPacked("chat", w.Buffer, w.Length);
        }

        /// <summary>
        /// Empty-payload request, sent with length 0 like startGame and without clearing the
        /// writer.
        /// </summary>
        public void SendChatHistoryRequest()
        {
            _sink.SendPacked("chatHistoryRequest", _writer.Buffer, 0);
        }

    }
}
