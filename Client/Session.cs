/*
 * Connects the client to a Colyseus room named "game" and keeps a local entity mirror in step with
 * the room's schema state. Every host, join or resume path goes through Open, which turns any
 * failure into a JoinException, subscribes to the room's events and calls Bind. Bind attaches the
 * TimingSerializer that the static constructor put on every Room<GameState>, and its full-state
 * callback ends a resync and re-sends load and chat-history requests after a reconnect. Outgoing
 * messages are framed by hand and held in the reconnection queue while the socket is closed. The
 * same file also maps join refusal codes to player-facing text, renders MsgPack values as JSON,
 * and wraps the HTTP profile endpoints in tasks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Colyseus;
using Colyseus.Schema.Utils;
using Perimeter.Client;
using Perimeter.Protocol;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client
{
    public sealed class GameSession : IMessageSink
    {
        public const int RoleCommander = 2;
        public const int RoleBuilder = 1;

        /// <summary>
        /// Read once when the class is first used, so a given process keeps one lobby role for its
        /// whole lifetime.
        /// </summary>
        public static readonly int BootRole = ReadBootRole();

        /// <summary>
        /// Returns RoleBuilder only when "-lobbyRole" is directly followed by "builder". A missing
        /// flag, a flag given as the last argument or any other value all give RoleCommander; for
        /// example "-lobbyRole commander" gives 2.
        /// </summary>
        static int ReadBootRole()
        {
            var args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-lobbyRole");
            return i >= 0 && i + 1 < args.Length && args[i + 1] == "builder" ? RoleBuilder : RoleCommander;
        }

        public const string RoomName = "game";
        public const string PhaseLobby = "lobby";
        public const string PhasePlaying = "playing";

        public static event Action WorldResynced;

        /// <summary>
        /// A random key made once per process and sent with every join. The "N" format writes the
        /// GUID as 32 hex digits with no hyphens.
        /// </summary>
        public static readonly string ClientKey = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Runs before any room can be created, so every Room&lt;GameState&gt; whose serializer is
        /// a SchemaSerializer&lt;GameState&gt; gets it wrapped in a TimingSerializer. Bind depends
        /// on this wrapper and throws if it is missing.
        /// </summary>
        static GameSession()
        {
            Room<GameState>.SerializerCreated = (room, serializer) =>
                serializer is SchemaSerializer<GameState> inner
                    ? new TimingSerializer(inner)
                    : serializer;
        }

        public static GameSession Current { get; private set; }

        readonly string _endpoint;
        readonly Colyseus.Client _client;
        readonly EntityMirror _mirror;
        readonly SchemaMirror _schema;
        /// <summary>
        /// Maps a member's session id to that member's colour index. RebuildOwners fills it, and
        /// OwnerSlot reads it when the mirror asks for an entity's owner colour.
        /// </summary>
        readonly Dictionary<string, int> _slotBySession = new();
        /// <summary>
        /// Caches framed type headers by message type, so each type string is encoded only once.
        /// </summary>
        readonly Dictionary<string, byte[]> _typeHeaders = new();
        Room<GameState> _room;
        TimingSerializer _timing;
        /// <summary>
        /// Set whenever schema members change. UpdateMirror then rebuilds the owner table on its
        /// next run instead of inside the change callback.
        /// </summary>
        bool _ownersDirty;
        /// <summary>
        /// Set when a resume or reconnect is in progress and cleared by the next full state. It
        /// makes OnFullState re-send the load notice and ask for chat history.
        /// </summary>
        bool _afterReconnect;
        SessionPump _pump;

        /// <summary>
        /// Each new session replaces Current and wraps the Colyseus logger again. FilteringLogger
        /// unwraps an earlier wrapper, so loggers do not nest. The update pump is only created in
        /// play mode.
        /// </summary>
        public GameSession(string endpoint, SeatStore seat = null)
        {
            // A trailing slash is removed so paths can be appended to the endpoint; a null
            // endpoint becomes an empty string.
            _endpoint = (endpoint ?? "").TrimEnd('/');
            ColyseusContext.Logger = new FilteringLogger(ColyseusContext.Logger);
            _client = new Colyseus.Client(_endpoint);
            _mirror = new EntityMirror(OwnerSlot);
            _schema = new SchemaMirror(_mirror);
            _schema.MembersChanged += () => _ownersDirty = true;
            Sender = new MessageSender(this);
            Seat = new SeatKeeper(this, seat);
            ServerEvents.Register();

            Current = this;
            if (Application.isPlaying)
                _pump = SessionPump.Create(this);
        }

        public string Endpoint => _endpoint;

        public Room<GameState> Room => _room;
        public GameState State => _room?.State;
        public MessageSender Sender { get; }
        public SeatKeeper Seat { get; }

        public EntityMirror Mirror => _mirror;
        public TimingSerializer Timing => _timing;

        public string SessionId => _room?.SessionId;

        /// <summary>
        /// Joins room id and token as "roomId:token", the form ParseToken reads back. Gives "" when
        /// there is no room or the token is empty.
        /// </summary>
        public string ReconnectToken =>
            _room?.ReconnectionToken != null && !string.IsNullOrEmpty(_room.ReconnectionToken.Token)
                ? _room.ReconnectionToken.RoomId + ":" + _room.ReconnectionToken.Token
                : "";

        public bool Connected { get; private set; }
        public bool Reconnecting { get; private set; }
        public int ConnectionDrops { get; private set; }
        public int Reconnects { get; private set; }
        public int Resyncs { get; private set; }
        /// <summary>Entities that left the world during the most recent resync.</summary>
        public int LastResyncRemoved { get; private set; }
        public bool Closed { get; private set; }
        public int LeaveCode { get; private set; }

        public bool GameSceneReady { get; private set; }
        public bool RemovedFromGame { get; private set; }

        /// <summary>
        /// With no serializer yet this falls back to the current time, so the time since the last
        /// patch reads as zero rather than huge.
        /// </summary>
        public double LastPatchMs => _timing?.LastPatchMs ?? Clock.NowMs;
        public int TotalPatches => _timing?.TotalPatches ?? 0;

        public event Action<int> Dropped;
        public event Action Reconnected;
        public event Action<int> Left;

        public async Task Host(string name, string visibility = "private")
        {
            var options = JoinOptions(name);
            options["visibility"] = visibility;
            await Open(() => _client.Create<GameState>(RoomName, options), resync: false);
        }

        public async Task HostTutorial(string name, string chapter, string section)
        {
            var options = JoinOptions(name);
            options["tutorial"] = chapter ?? "";
            if (!string.IsNullOrEmpty(section)) options["tutorialSection"] = section;
            await Open(() => _client.Create<GameState>(RoomName, options), resync: false);
        }

        public async Task JoinByCode(string code, string name)
        {
            var options = JoinOptions(name);
            options["code"] = NormaliseRoomCode(code);
            await Open(() => _client.Join<GameState>(RoomName, options), resync: false);
        }

        /// <summary>
        /// A resume counts as a resync only when this session already holds the same room id. In
        /// that case the mirror is kept and reconciled; otherwise Open clears it.
        /// </summary>
        public async Task Resume(string token)
        {
            ReconnectionToken parsed = ParseToken(token);
            bool resync = _room != null && _room.RoomId == parsed.RoomId;
            // Set before Open because Bind can apply an already received full state at once, and
            // that path reads this flag.
            _afterReconnect = true;
            try
            {
                await Open(() => _client.Reconnect<GameState>(parsed), resync);
            }
            catch (JoinException ex)
            {
                _afterReconnect = false;
                // Only a refusal with a nonzero code clears the saved seat. A code 0 failure, such
                // as a network error, keeps it so it can be retried.
                if (ex.IsServerRejection) Seat.ClearSeat();
                throw;
            }
            Seat.OnReconnected();
        }

        /// <summary>
        /// Reconnects with a throwaway session only to leave the seat properly. Failures are only
        /// logged, and the stored seat is cleared whatever happens. Building the session makes it
        /// Current, and Dispose then sets Current to null.
        /// </summary>
        public static async Task DeclineResume(string endpoint, string token, SeatStore store)
        {
            var session = new GameSession(endpoint, store);
            try
            {
                await session.Resume(token);
                await session.Leave();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[perimeter] decline resume: " + ex.Message);
            }
            finally
            {
                store?.Clear();
                session.Dispose();
            }
        }

        public Task<RoomListing[]> ListRooms()
        {
            return ServerApi.ListRooms(_endpoint);
        }

        public Task<ShellFeed> FetchShell()
        {
            return ServerApi.FetchShell(_endpoint);
        }

        /// <summary>
        /// The seat is cleared before leaving, so a later OnLeave or a restart does not offer to
        /// resume it. The leave request is skipped if the room already closed.
        /// </summary>
        public async Task Leave()
        {
            Seat.ClearSeat();
            if (_room != null && !Closed)
                await _room.Leave();
        }

        /// <summary>
        /// Fire-and-forget: the leave task is discarded and any exception from it goes unobserved.
        /// </summary>
        public void LoadFailed()
        {
            _ = Leave();
        }

        /// <summary>
        /// Records readiness before sending, so a later reconnect can send the load notice again
        /// through OnFullState.
        /// </summary>
        public void SendClientLoaded()
        {
            GameSceneReady = true;
            Sender.SendClientLoaded();
        }

        public void SendLobbyCommanderReady()
        {
            Sender.SendLobbyRole(BootRole);
            Sender.SendLobbyReady(true);
        }

        /// <summary>
        /// True only when this client's member entry has the role given on the command line and is
        /// marked ready. False when there is no room, no state or no member entry.
        /// </summary>
        public bool HasCommanderSeat()
        {
            return _room?.State?.members != null
                && _room.State.members.TryGetValue(_room.SessionId, out MemberState m)
                && (int)m.role == BootRole && m.ready;
        }

        /// <summary>
        /// Owners are rebuilt before the schema update, so entities applied in this pass get
        /// current colours. With no state yet, both tick values fall back to 0.
        /// </summary>
        public void UpdateMirror(double nowMs)
        {
            if (_room == null) return;
            if (_ownersDirty)
            {
                _ownersDirty = false;
                RebuildOwners();
                _mirror.RefreshOwners();
            }
            GameState state = _room.State;
            World.Tick = state != null ? (int)state.tick : 0;
            Sender.ViewTick = state != null ? state.tick : 0;
            _schema.Update(nowMs, LastPatchMs);
        }

        internal void Tick()
        {
            Seat.Tick(SeatStore.NowMs);
        }

        public void Dispose()
        {
            if (_pump != null) UnityEngine.Object.Destroy(_pump.gameObject);
            _pump = null;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Builds one frame from the cached type header followed by the first `length` bytes of
        /// payload. Sends before joining are dropped with a warning.
        /// </summary>
        public void SendPacked(string type, byte[] payload, int length)
        {
            if (_room == null)
            {
                Debug.LogWarning("[perimeter] send " + type + " before joining; dropped");
                return;
            }
            if (!_typeHeaders.TryGetValue(type, out byte[] typeBytes))
            {
                typeBytes = TypeHeader(type);
                _typeHeaders[type] = typeBytes;
            }
            var message = new byte[typeBytes.Length + length];
            Buffer.BlockCopy(typeBytes, 0, message, 0, typeBytes.Length);
            if (length > 0) Buffer.BlockCopy(payload, 0, message, typeBytes.Length, length);

            Connection connection = _room.Connection;
            // While the socket is down, frames go into the Colyseus reconnection queue and the
            // oldest are removed beyond its limit. For example, with a limit of 10, adding an 11th
            // removes the frame at index 0.
            if (connection == null || !connection.IsOpen)
            {
                List<byte[]> held = _room.Reconnection.EnqueuedMessages;
                held.Add(message);
                while (held.Count > _room.Reconnection.MaxEnqueuedMessages)
                    held.RemoveAt(0);
                return;
            }
            // Sending is not awaited. A failure is only logged, and the continuation runs only
            // when the send task faults.
            _ = connection.Send(message).ContinueWith(
                t => Debug.LogError("[perimeter] send " + type + " failed: " + t.Exception?.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Returns the room-data header that Colyseus builds for the UTF-8 type name, followed by
        /// those name bytes. Callers append the payload straight after it.
        /// </summary>
        public static byte[] TypeHeader(string type)
        {
            byte[] typeBytes = Encoding.UTF8.GetBytes(type);
            byte[] head = Colyseus.Schema.Utils.Encode.getInitialBytesFromEncodedType(typeBytes, Colyseus.Protocol.ROOM_DATA);
            var result = new byte[head.Length + typeBytes.Length];
            Buffer.BlockCopy(head, 0, result, 0, head.Length);
            Buffer.BlockCopy(typeBytes, 0, result, head.Length, typeBytes.Length);
            return result;
        }

        /// <summary>
        /// profileId is added only when set, so a client with no profile sends no such key.
        /// </summary>
        Dictionary<string, object> JoinOptions(string name)
        {
            var options = new Dictionary<string, object>
            {
                ["protocolVersion"] = BuildInfo.ProtocolVersion,
                ["rulesHash"] = BuildInfo.RulesHash,
                ["name"] = name ?? "",
                ["clientKey"] = ClientKey,
            };
            if (!string.IsNullOrEmpty(ProfileId)) options["profileId"] = ProfileId;
            return options;
        }

        public string ProfileId = "";
        int _tutorialPartnerSlot = -1;

        /// <summary>
        /// Every failure from the open delegate becomes a JoinException. Matchmaking errors keep
        /// their code, HTTP errors keep their status, and anything else gets code 0, which
        /// IsServerRejection treats as not a server refusal.
        /// </summary>
        async Task Open(Func<Task<Room<GameState>>> open, bool resync)
        {
            Room<GameState> room;
            try
            {
                room = await open();
            }
            catch (MatchMakeException m)
            {
                throw new JoinException(m.Code, m.Message, m);
            }
            catch (HttpException h)
            {
                throw new JoinException(h.StatusCode, h.Message, h);
            }
            catch (Exception e)
            {
                throw new JoinException(0, e.Message, e);
            }

            // A fresh join drops the old mirror and timing, so Bind does not carry counters or
            // decoder context over from another room.
            if (!resync)
            {
                _mirror.Clear();
                _timing = null;
            }
            _room = room;
            Closed = false;
            Connected = true;
            Reconnecting = false;
            RemovedFromGame = false;
            World.SessionId = room.SessionId;

            // Handlers are attached to this room object. A reconnect that keeps the same object
            // runs OnReconnect rather than coming through here again.
            room.Connection.OnMessage += OnRawFrame;
            room.OnLeave += OnLeave;
            room.OnDrop += OnDrop;
            room.OnReconnect += OnReconnect;
            room.OnError += (code, message) =>
                Debug.LogWarning($"[perimeter] room error {code}: {message}");

            Bind(resync);
            Debug.Log($"[perimeter] joined room {room.RoomId} as {room.SessionId}");
        }

        /// <summary>
        /// A reconnect can create a new serializer. CarryFrom moves the counters and the decoder
        /// context onto it, so reference ids already known to the mirror still decode.
        /// </summary>
        void Bind(bool resync)
        {
            var timing = _room.CurrentSerializer as TimingSerializer
                ?? throw new InvalidOperationException("the room's serializer is not wrapped (Room<GameState>.SerializerCreated)");
            if (_timing != null && _timing != timing) timing.CarryFrom(_timing);
            _timing = timing;
            _timing.FullStateApplied = OnFullState;

            // The resync must begin before the schema binds to the decoder, so entities seen in
            // the coming full state are marked as still present.
            if (resync) _mirror.BeginResync();
            _schema.Bind(timing.Inner.Decoder);
            _ownersDirty = true;
            // The full state may have been applied before this callback was attached; calling it
            // here makes sure that state is still handled.
            if (timing.FullStateSeen) OnFullState();
        }

        void OnDrop(int code)
        {
            ConnectionDrops++;
            Connected = false;
            Reconnecting = true;
            Debug.LogWarning($"[perimeter] connection dropped ({code}), reconnecting");
            Dropped?.Invoke(code);
        }

        void OnReconnect()
        {
            Reconnects++;
            Connected = true;
            Reconnecting = false;
            _afterReconnect = true;
            Bind(resync: true);
            Seat.OnReconnected();
            Debug.Log($"[perimeter] reconnected to {_room.RoomId} (reconnect {Reconnects})");
            Reconnected?.Invoke();
        }

        /// <summary>
        /// A close is also counted in ConnectionDrops, so that counter covers both temporary drops
        /// and final leaves.
        /// </summary>
        void OnLeave(int code)
        {
            Closed = true;
            Connected = false;
            Reconnecting = false;
            LeaveCode = code;
            ConnectionDrops++;
            Seat.OnLeave(code);
            Debug.LogWarning($"[perimeter] room closed ({code})");
            Left?.Invoke(code);
        }

        /// <summary>
        /// Runs on each full state. Resync work happens only if a resync was begun, and the
        /// reconnect follow-ups run only once per reconnect because the flag is cleared first.
        /// </summary>
        void OnFullState()
        {
            if (_mirror.Resyncing)
            {
                LastResyncRemoved = _mirror.EndResync();
                RebuildOwners();
                _mirror.RefreshOwners();
                Resyncs++;
                Debug.Log($"[perimeter] resync: {World.Entities.Count} entities, "
                    + $"{LastResyncRemoved} left while away, " +
                    $"{_mirror.Rebinds} rebound in total");
                // Handler exceptions are logged rather than thrown, because this runs inside the
                // serializer's SetState call.
                try { WorldResynced?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (_afterReconnect)
            {
                _afterReconnect = false;
                if (GameSceneReady) SendClientLoaded();
                Sender.SendChatHistoryRequest();
            }
        }

        /// <summary>
        /// An empty owner gives -1. An owner that is not a member gives the tutorial partner slot,
        /// which is also -1 outside a tutorial.
        /// </summary>
        int OwnerSlot(string owner)
        {
            if (string.IsNullOrEmpty(owner)) return -1;
            return _slotBySession.TryGetValue(owner, out int slot) ? slot : _tutorialPartnerSlot;
        }

        /// <summary>
        /// Outside a tutorial the partner slot stays -1. In a tutorial it takes the lowest colour
        /// index no member uses; for example, if members hold 0 and 2, the partner gets 1. It stays
        /// -1 when every colour is taken.
        /// </summary>
        void RebuildOwners()
        {
            _slotBySession.Clear();
            _room?.State?.members?.ForEach((k, m) => _slotBySession[k] = (int)m.colorIndex);
            _tutorialPartnerSlot = -1;
            if (string.IsNullOrEmpty(_room?.State?.session?.tutorialChapter)) return;
            for (int i = 0; i < World.OwnerColors.Length; i++)
            {
                if (!_slotBySession.ContainsValue(i))
                {
                    _tutorialPartnerSlot = i;
                    return;
                }
            }
        }

        /// <summary>
        /// The removal flag and the seat update happen before normal dispatch, so handlers run by
        /// the dispatch already see RemovedFromGame set.
        /// </summary>
        void OnRawFrame(byte[] bytes)
        {
            if (bytes.Length > 0 && bytes[0] == Colyseus.Protocol.ROOM_DATA && RawMessages.TypeIs(bytes, "removedFromGame"))
            {
                RemovedFromGame = true;
                Seat.OnRemoved();
            }
            DispatchRoomData(bytes);
        }

        /// <summary>
        /// Frames shorter than 2 bytes, frames that are not room data, and frames whose type cannot
        /// be read return false. Otherwise the payload is taken to start right after the type
        /// bytes.
        /// </summary>
        public static bool DispatchRoomData(byte[] bytes)
        {
            if (bytes.Length < 2 || bytes[0] != Colyseus.Protocol.ROOM_DATA) return false;
            if (!RawMessages.TryReadType(bytes, out int typeOffset, out int typeLength)) return false;
            return RawMessages.Dispatch(bytes, typeOffset, typeLength, typeOffset + typeLength);
        }

        /// <summary>
        /// Splits at the first colon, so later colons stay in Token; "ab:c:d" gives room "ab" and
        /// token "c:d". A missing colon, a leading colon or a trailing colon throws a JoinException
        /// with code 0.
        /// </summary>
        static ReconnectionToken ParseToken(string token)
        {
            string trimmed = (token ?? "").Trim();
            int colon = trimmed.IndexOf(':');
            if (colon <= 0 || colon == trimmed.Length - 1) throw new JoinException(0, "malformed reconnect token", null);
            return new ReconnectionToken { RoomId = trimmed.Substring(0, colon), Token = trimmed.Substring(colon + 1) };
        }

        public const string RoomCodeAlphabet = "ACDEFGHJKMNPQRTUVWXY34679";
        public const int RoomCodeLength = 5;
        /// <summary>
        /// Upper-cases the input, keeps only characters from the alphabet and stops at five. For
        /// example, "ab-c1d" becomes "AB-C1D" and then "ACD", because B, '-' and 1 are not in the
        /// alphabet.
        /// </summary>
        public static string NormaliseRoomCode(string code)
        {
            var sb = new StringBuilder(RoomCodeLength);
            var upper = (code ?? "").ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                var c = upper[i];
                if (RoomCodeAlphabet.IndexOf(c) >= 0 && sb.Length < RoomCodeLength) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Drops only warnings that start with the prefix, so unhandled message types produce no
        /// warning. Other logs and warnings pass through unchanged.
        /// </summary>
        sealed class FilteringLogger : Colyseus.ILogger
        {
            const string Prefix = "room.OnMessage() not registered for: '";

            readonly Colyseus.ILogger _inner;

            public FilteringLogger(Colyseus.ILogger inner)
            {
                _inner = inner is FilteringLogger f ? f._inner : inner;
            }

            public void Log(string message) => _inner.Log(message);
            public void LogWarning(string message)
            {
                if (message.StartsWith(Prefix, StringComparison.Ordinal)) return;
                _inner.LogWarning(message);
            }
            public void LogError(string message) => _inner.LogError(message);
        }
    }

    /// <summary>
    /// Wraps the schema serializer to time state decoding, count patches and report the first full
    /// state through a callback. Decoding itself is left to the inner serializer.
    /// </summary>
    public sealed class TimingSerializer : ISerializer<GameState>
    {
        readonly SchemaSerializer<GameState> _inner;

        /// <summary>
        /// TotalPatches, FullStateMs and WindowPatchMs survive a reconnect through CarryFrom.
        /// LastPatchMs and LastFullStateMs are reset by the new serializer's own work.
        /// </summary>
        public int TotalPatches;
        public double LastPatchMs;
        public double FullStateMs;
        public double LastFullStateMs;
        public List<double> WindowPatchMs;
        public System.Action FullStateApplied;

        public bool FullStateSeen { get; private set; }

        public TimingSerializer(SchemaSerializer<GameState> inner)
        {
            _inner = inner;
        }

        public SchemaSerializer<GameState> Inner => _inner;

        /// <summary>
        /// The patch window list is shared, not copied, so samples from both serializers go into
        /// the same list.
        /// </summary>
        public void CarryFrom(TimingSerializer previous)
        {
            TotalPatches = previous.TotalPatches;
            FullStateMs = previous.FullStateMs;
            WindowPatchMs = previous.WindowPatchMs;
            _inner.Decoder.Context = previous._inner.Decoder.Context;
        }

        public void SetState(byte[] data, int offset)
        {
            long before = Stopwatch.GetTimestamp();

            _inner.SetState(data, offset);

            LastFullStateMs = Clock.MsSince(before);
            // 0 marks the first-load time as unset, so only the first full state, or the value
            // carried over, is kept.
            if (FullStateMs == 0) FullStateMs = LastFullStateMs;
            LastPatchMs = Clock.NowMs;
            FullStateSeen = true;
            FullStateApplied?.Invoke();
        }

        public GameState GetState() => _inner.GetState();

        public void Patch(byte[] data, int offset)
        {
            long before = Stopwatch.GetTimestamp();

            _inner.Patch(data, offset);

            double ms = Clock.MsSince(before);
            TotalPatches++;
            LastPatchMs = Clock.NowMs;

            // Samples are collected only when another caller has assigned a list; while it is
            // null, nothing is recorded.
            WindowPatchMs?.Add(ms);
        }

        public void Teardown() => _inner.Teardown();
        public void Handshake(byte[] bytes, int offset) => _inner.Handshake(bytes, offset);
    }

    public static class Clock
    {
        /// <summary>
        /// Started when the class is first used, so NowMs counts from that moment, not from process
        /// start.
        /// </summary>
        static readonly Stopwatch Watch = Stopwatch.StartNew();

        public static double NowMs => Watch.Elapsed.TotalMilliseconds;

        /// <summary>
        /// Turns the change in raw stopwatch ticks into milliseconds. For example, 25,000 ticks at
        /// a frequency of 10,000,000 gives 2.5 ms.
        /// </summary>
        public static double MsSince(long timestamp)
        {
            return (Stopwatch.GetTimestamp() - timestamp) * 1000.0 / Stopwatch.Frequency;
        }
    }

    /// <summary>
    /// Code 0 means the failure did not come with a server or matchmaking code. Refusal and Line
    /// turn the code into text for the player.
    /// </summary>
    public sealed class JoinException : Exception
    {
        public readonly int Code;
        public readonly JoinRefusal Refusal;

        public JoinException(int code, string message, Exception inner) : base(message, inner)
        {
            Code = code;
            Refusal = JoinRefusals.Of(code);
        }

        public bool IsServerRejection => Code != 0;

        public string Line => JoinRefusals.Line(Refusal, Message);
    }

    public static class JoinRefusals
    {
        public const int ProtocolMismatchCode = 4000;
        public const int RoomFullCode = 4001;
        public const int RoomAlreadyStartedCode = 4002;
        public const int RoomCodeInvalidCode = 4003;
        public const int MatchmakeInvalidCriteria = 521;

        /// <summary>
        /// 521 and 4003 both mean the room could not be found. Any other nonzero code becomes a
        /// generic rejection, and 0 becomes Other.
        /// </summary>
        public static JoinRefusal Of(int code)
        {
            switch (code)
            {
                case 0: return JoinRefusal.Other;
                case ProtocolMismatchCode: return JoinRefusal.ServerUpdated;
                case RoomFullCode: return JoinRefusal.RoomFull;
                case RoomAlreadyStartedCode: return JoinRefusal.AlreadyStarted;
                case MatchmakeInvalidCriteria:
                case RoomCodeInvalidCode: return JoinRefusal.NoRoom;
                default: return JoinRefusal.Rejected;
            }
        }

        /// <summary>
        /// Other and Rejected fall back to the raw message, or to "" when it is null.
        /// </summary>
        public static string Line(JoinRefusal refusal, string raw)
        {
            switch (refusal)
            {
                case JoinRefusal.ServerUpdated: return "Server was updated. Update your game.";
                case JoinRefusal.RoomFull: return "That room is full.";
                case JoinRefusal.AlreadyStarted: return "That game has already started.";
                case JoinRefusal.NoRoom: return "No room with that code.";
                default: return raw ?? "";
            }
        }
    }

    public static class MsgPackJson
    {
        /// <summary>
        /// Renders one MsgPack value starting at offset as compact JSON. Bytes after that value
        /// within count are not read.
        /// </summary>
        public static string ToJson(byte[] buffer, int offset, int count)
        {
            var reader = new MsgPackReader(buffer, offset, count);
            var sb = new StringBuilder(256);
            Write(ref reader, sb);
            return sb.ToString();
        }

        /// <summary>
        /// Recursive, and it reads through the shared reader by ref so nested values advance one
        /// position. Integers are read as doubles, so they print in double form.
        /// </summary>
        public static void Write(ref MsgPackReader r, StringBuilder sb)
        {
            switch (r.PeekKind())
            {
                case MsgPackKind.Nil:
                    r.TryReadNil();
                    sb.Append("null");
                    break;
                case MsgPackKind.Bool:
                    sb.Append(r.ReadBool() ? "true" : "false");
                    break;
                case MsgPackKind.Int:
                case MsgPackKind.Float:
                    WriteNumber(sb, r.ReadDouble());
                    break;
                case MsgPackKind.String:
                    WriteString(sb, r.ReadString());
                    break;
                case MsgPackKind.Array:
                {
                    int n = r.ReadArrayHeader();
                    sb.Append('[');
                    for (int i = 0; i < n; i++)
                    {
                        if (i > 0) sb.Append(',');
                        Write(ref r, sb);
                    }
                    sb.Append(']');
                    break;
                }
                case MsgPackKind.Map:
                {
                    int n = r.ReadMapHeader();
                    sb.Append('{');
                    for (int i = 0; i < n; i++)
                    {
                        if (i > 0) sb.Append(',');
                        // JSON keys must be strings, so a non-string key is read as a number and
                        // quoted; an integer key 3 becomes "3".
                        if (r.PeekKind() == MsgPackKind.String) WriteString(sb, r.ReadString());
                        else
                        {
                            sb.Append('"');
                            WriteNumber(sb, r.ReadDouble());
                            sb.Append('"');
                        }
                        sb.Append(':');
                        Write(ref r, sb);
                    }
                    sb.Append('}');
                    break;
                }
                // Kinds with no JSON form are skipped and written as null, so the output stays
                // well-formed.
                default:
                    r.Skip();
                    sb.Append("null");
                    break;
            }
        }

        /// <summary>
        /// JSON has no NaN or infinity, so these become null. "R" with the invariant culture prints
        /// a value that parses back to the same double, with '.' as the decimal point.
        /// </summary>
        public static void WriteNumber(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
            {
                sb.Append("null");
                return;
            }
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        public static void WriteString(StringBuilder sb, string s)
        {
            if (s == null)
            {
                sb.Append("null");
                return;
            }
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    [Serializable]
    public sealed class ProfileOffer
    {
        public string id;
        public string role;
        public string[] cards;
    }

    [Serializable]
    public sealed class ProfileLoadouts
    {
        public string[] commander;
        public string[] builder;
    }

    [Serializable]
    public sealed class ProfileData
    {
        public string id;
        public string recoveryCode;
        public string[] unlocked;
        public int tierWon;
        public ProfileLoadouts loadouts;
        public ProfileOffer[] offers;
        public string[] lastGained;

        /// <summary>
        /// Changes the object in place and returns it: every null string, array and nested loadout
        /// becomes empty, including each offer's cards. Owns needs unlocked to be non-null, which
        /// this guarantees.
        /// </summary>
        public ProfileData Normalized()
        {
            id = id ?? "";
            recoveryCode = recoveryCode ?? "";
            unlocked = unlocked ?? new string[0];
            loadouts = loadouts ?? new ProfileLoadouts();
            loadouts.commander = loadouts.commander ?? new string[0];
            loadouts.builder = loadouts.builder ?? new string[0];
            offers = offers ?? new ProfileOffer[0];
            foreach (var o in offers) o.cards = o.cards ?? new string[0];
            lastGained = lastGained ?? new string[0];
            return this;
        }

        public bool Owns(string card) => System.Array.IndexOf(unlocked, card) >= 0;
    }

    [Serializable] sealed class RecoverBody { public string code; }
    [Serializable] sealed class PickBody { public string offerId; public string card; }

    public sealed class ProfileApiException : Exception
    {
        public readonly long Status;
        public ProfileApiException(long status, string message) : base(message) { Status = status; }
    }

    /// <summary>
    /// Every call resolves its URL from the room endpoint through ServerApi.HttpOriginOf and goes
    /// through Send. Fetch and Recover turn a 404 into null; any other failure throws.
    /// </summary>
    public static class ProfileApi
    {
        public const string ProfilePath = "/profile";
        public const string RecoverPath = "/profile/recover";

        public static Task<ProfileData> Create(string endpoint)
        {
            return Send("POST", ServerApi.HttpOriginOf(endpoint) + ProfilePath, "{}");
        }

        public static async Task<ProfileData> Fetch(string endpoint, string id)
        {
            try { return await Send("GET", ServerApi.HttpOriginOf(endpoint) + ProfilePath + "/" + id, null); }
            catch (ProfileApiException e) when (e.Status == 404) { return null; }
        }

        public static async Task<ProfileData> Recover(string endpoint, string code)
        {
            try
            {
                var body = UnityEngine.JsonUtility.ToJson(new RecoverBody { code = code });
                return await Send("POST", ServerApi.HttpOriginOf(endpoint) + RecoverPath, body);
            }
            catch (ProfileApiException e) when (e.Status == 404) { return null; }
        }

        public static Task<ProfileData> Pick(string endpoint, string id, string offerId, string card)
        {
            var body = UnityEngine.JsonUtility.ToJson(new PickBody { offerId = offerId, card = card });
            return Send("POST", ServerApi.HttpOriginOf(endpoint) + ProfilePath + "/" + id + "/pick", body);
        }

        /// <summary>
        /// Adapts UnityWebRequest's completion callback to a task. A JSON body also sets
        /// Content-Type, and every request asks for no caching. A non-success result fails with the
        /// response code, a success is parsed and normalised, and the request is disposed in every
        /// case.
        /// </summary>
        static Task<ProfileData> Send(string method, string url, string json)
        {
            var tcs = new TaskCompletionSource<ProfileData>();
            var request = new UnityWebRequest(url, method) { downloadHandler = new DownloadHandlerBuffer() };
            if (json != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            request.SetRequestHeader("Cache-Control", "no-store");
            request.SendWebRequest().completed += _ =>
            {
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                        tcs.TrySetException(new ProfileApiException(request.responseCode,
                            "profile request failed (" + request.responseCode + " " + request.error + ")"));
                    else
                        tcs.TrySetResult(UnityEngine.JsonUtility.FromJson<ProfileData>(request.downloadHandler.text)?.Normalized());
                }
                catch (Exception ex) { tcs.TrySetException(ex); }
                finally { request.Dispose(); }
            };
            return tcs.Task;
        }
    }
}
