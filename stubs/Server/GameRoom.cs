// Stand-in server's `game` room: seats and members, the lobby commands, the start and the tick, placed
// structures, chat; the state goes to every member as the SDK stand-in's plain encoding, changes only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Colyseus;
using Colyseus.Schema;
using Colyseus.Schema.Utils;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Server
{
	public sealed class GameRoom
	{
		public const int MaxPlayers = 6;
		const int ColorCount = 8;
		const int NameLength = 20;
		const int ChatLength = 200;
		const int ChatKept = 50;
		/// <summary>How long a seat waits for its socket: first after the reservation, then after a drop.</summary>
		static readonly TimeSpan SeatGrace = TimeSpan.FromSeconds(30);
		/// <summary>The reconnect test's chat line: the sender goes dark, and its newest structure goes while it is away.</summary>
		const string Blackhole = "rt:blackhole";

		sealed class Seat
		{
			public string SessionId;
			public string Token;
			public string Name;
			public double TierWon;
			public bool Joined;
			public Peer Peer;
			public DateTime Since;
			/// <summary>Sent nothing until its next socket (the reconnect test's blackhole).</summary>
			public bool Blackhole;
		}

		readonly object _gate = new object();
		readonly Matchmaker _owner;
		readonly Dictionary<string, Seat> _seats = new Dictionary<string, Seat>();
		readonly List<Dictionary<string, object>> _chat = new List<Dictionary<string, object>>();
		readonly GameState _state;
		readonly Timer _timer;
		readonly TickStats _stats = new TickStats();
		BenchFixture _bench;
		volatile int _connected;
		JObject _sent = new JObject();
		int _chatId;
		int _entityId;
		/// <summary>Where each unit under a move order is walking to.</summary>
		readonly Dictionary<string, (double X, double Y)> _moves = new Dictionary<string, (double X, double Y)>();
		bool _closed;

		public readonly string Id;
		public readonly string Code;
		public readonly bool IsTutorial;
		readonly string _tutorialSection;
		/// <summary>The members whose socket is open.</summary>
		public int Connected => _connected;

		public GameRoom(Matchmaker owner, string id, string code, JObject options)
		{
			_owner = owner;
			Id = id;
			Code = code;
			string tutorial = options.Value<string>("tutorial");
			IsTutorial = tutorial != null;
			_tutorialSection = options.Value<string>("tutorialSection") ?? "";
			_state = new GameState
			{
				members = new MapSchema<MemberState>(),
				entities = new MapSchema<EntityState>(),
				players = new MapSchema<PlayerState>(),
				titaniumCells = new MapSchema<TitaniumCellState>(),
				nodes = new MapSchema<NodeState>(),
				researchItems = new MapSchema<ResearchItemState>(),
				meteorFields = new MapSchema<MeteorFieldState>(),
				waveHud = new WaveHudState(),
				stock = new StockState(),
				economy = new EconomyState(),
				matchStatus = "",
				mapType = "",
				session = new SessionState
				{
					phase = "lobby",
					code = code,
					hostId = "",
					plannedSeed = PlannedSeed(),
					visibility = IsTutorial ? "private" : options.Value<string>("visibility") == "public" ? "public" : "private",
					firstWaveSeconds = Balance.FIRST_WAVE_WARMUP_S,
					engineerRatingCap = Balance.ENGINEER_RATING_MAX_DEFAULT,
					enemyFaction = "",
					pauseReason = "",
					pausedBy = "",
					tutorialChapter = tutorial ?? "",
					tutorial = "",
				},
			};
			_timer = new Timer(_ => Tick(), null, TimeSpan.FromMilliseconds(Balance.TICK_MS), TimeSpan.FromMilliseconds(Balance.TICK_MS));
		}

		SessionState Session => _state.session;
		bool Playing => Session.phase == "playing";

		/// <summary>Holds a seat for the socket that follows; refuses a started or full room.</summary>
		public JObject Reserve(JObject options, Profiles profiles)
		{
			lock (_gate)
			{
				if (_closed) throw new Refusal(Refusal.NoRoom, "the room has closed");
				if (Session.phase != "lobby") throw new Refusal(Refusal.AlreadyStarted, "the game has already started");
				if (_seats.Count >= (IsTutorial ? 1 : MaxPlayers)) throw new Refusal(Refusal.RoomFull, "the room is full");
				JObject profile = profiles.Find(options.Value<string>("profileId"));
				var seat = new Seat
				{
					SessionId = Matchmaker.Random("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", 9),
					Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
					Name = CleanName(options.Value<string>("name")),
					TierWon = profile?.Value<double>("tierWon") ?? 0,
					Since = DateTime.UtcNow,
				};
				_seats[seat.SessionId] = seat;
				return new JObject { ["roomId"] = Id, ["reconnectionToken"] = seat.Token };
			}
		}

		public JObject Listing()
		{
			lock (_gate)
			{
				if (IsTutorial || Session.visibility != "public" || _state.members.Count == 0) return null;
				_state.members.TryGetValue(Session.hostId, out MemberState host);
				return new JObject
				{
					["code"] = Code, ["hostName"] = host?.name ?? "", ["players"] = _state.members.Count, ["maxPlayers"] = MaxPlayers,
					["phase"] = Session.phase, ["wave"] = (int)_state.waveHud.waveNumber, ["seed"] = Playing ? _state.mapSeed : Session.plannedSeed,
				};
			}
		}

		/// <summary>Runs the socket of the seat that holds this token; false when no seat does.</summary>
		public async Task<bool> Serve(string token, WebSocket ws)
		{
			var peer = new Peer(ws);
			Seat seat;
			lock (_gate)
			{
				seat = _closed ? null : _seats.Values.FirstOrDefault(s => s.Token == token);
				if (seat != null) Attach(seat, peer);
			}
			if (seat == null) return false;
			Task sending = peer.SendLoop();
			bool consented = await peer.ReceiveLoop(frame => { lock (_gate) OnFrame(seat, peer, frame); });
			lock (_gate) Detach(seat, peer, consented);
			peer.Close(0, null);
			await sending;
			return true;
		}

		void Attach(Seat seat, Peer peer)
		{
			seat.Peer?.Abort();
			seat.Peer = peer;
			seat.Blackhole = false;
			if (!seat.Joined)
			{
				seat.Joined = true;
				var used = _state.members.Items.Values.Select(m => (int)m.colorIndex).ToHashSet();
				_state.members.Add(seat.SessionId, new MemberState
				{
					name = seat.Name, colorIndex = Enumerable.Range(0, ColorCount).First(c => !used.Contains(c)),
					connected = true, tierWon = seat.TierWon, unitModels = "", loadout = "",
				});
				if (Session.hostId == "") SetHost(seat.SessionId);
				Post(seat, "joined", null);
				if (IsTutorial && !Playing) StartTutorial(seat.SessionId);
			}
			else
			{
				_state.members[seat.SessionId].connected = true;
				Post(seat, "returned", null);
			}
			peer.Send(Frame(Colyseus.Protocol.JOIN_ROOM, new JObject { ["sessionId"] = seat.SessionId }));
			peer.Send(Frame(Colyseus.Protocol.ROOM_STATE, _sent));
			Flush();
		}

		void Detach(Seat seat, Peer peer, bool consented)
		{
			if (seat.Peer != peer) return;
			seat.Peer = null;
			if (!_seats.ContainsKey(seat.SessionId)) return;
			if (consented) Remove(seat, "left");
			else
			{
				_state.members[seat.SessionId].connected = false;
				seat.Since = DateTime.UtcNow;
				Post(seat, "dropped", null);
			}
			Flush();
		}

		void Remove(Seat seat, string chatEvent)
		{
			if (seat.Joined) Post(seat, chatEvent, null);
			_seats.Remove(seat.SessionId);
			_state.members.Remove(seat.SessionId);
			_state.players.Remove(seat.SessionId);
			if (Session.hostId == seat.SessionId) SetHost(_state.members.Items.Keys.FirstOrDefault() ?? "");
			if (_seats.Count > 0) return;
			_closed = true;
			_timer.Dispose();
			_owner.Remove(this);
		}

		void SetHost(string sessionId)
		{
			Session.hostId = sessionId;
			double tierWon = _state.members.TryGetValue(sessionId, out MemberState host) ? host.tierWon : 0;
			Session.threatTierMax = Math.Min(Balance.THREAT_TIER_MAX, tierWon + 1);
			Session.threatTier = Math.Min(Session.threatTier, Session.threatTierMax);
		}

		void Tick()
		{
			lock (_gate)
			{
				if (_closed) return;
				double start = _stats.NowMs;
				foreach (Seat seat in _seats.Values.ToList())
					if (seat.Peer == null && DateTime.UtcNow - seat.Since > SeatGrace) Remove(seat, "left");
				if (_closed) return;
				bool advance = Playing && !Session.waitingForPlayers && Session.pauseReason == "";
				if (advance)
				{
					_state.tick++;
					// The team's base mass income, a tick's share at a time.
					_state.economy.massStoredTenths += _state.economy.massIncome * 10 / Balance.TICK_RATE_HZ;
					Walk();
				}
				Flush();
				_stats.Tick(start, advance);
				if (_stats.NowMs < 1000) return;
				_owner.Count(out int rooms, out int clients);
				var report = _stats.Take(Session.pauseReason != "" ? "paused" : Session.waitingForPlayers ? "waiting" : "running", rooms, clients);
				if (!Playing) return;
				Broadcast(Data("serverStats", report));
				if (_bench != null) Broadcast(BenchStatus());
			}
		}

		byte[] BenchStatus() => Data("benchStatus", _bench.Status(_state.mapSeed, _state.tick,
			_state.entities.Items.Values.Count(e => TypeTables.IsEnemyType((int)e.type))));

		/// <summary>Sends every member what changed since the last send.</summary>
		void Flush()
		{
			_connected = _seats.Values.Count(s => s.Peer != null);
			double start = _stats.NowMs;
			JObject now = StateJson.Encode(_state);
			JObject changes = StateJson.Diff(_sent, now);
			_sent = now;
			if (changes.Count == 0) return;
			byte[] frame = Frame(Colyseus.Protocol.ROOM_STATE_PATCH, changes);
			_stats.Patch(_stats.NowMs - start);
			Broadcast(frame);
		}

		void OnFrame(Seat seat, Peer peer, byte[] frame)
		{
			if (!_seats.ContainsKey(seat.SessionId) || seat.Peer != peer) return;
			switch (frame[0])
			{
				case Colyseus.Protocol.LEAVE_ROOM:
					Remove(seat, "left");
					seat.Peer = null;
					peer.Close(Colyseus.Protocol.CLOSE_CONSENTED, "left");
					break;
				case Colyseus.Protocol.PING:
					peer.Send(new[] { Colyseus.Protocol.PING });
					break;
				case Colyseus.Protocol.ROOM_DATA:
					var r = new MsgPackReader(frame, 1, frame.Length - 1);
					string type = r.ReadString();
					var payload = r.AtEnd ? new Dictionary<string, object>() : Read(ref r) as Dictionary<string, object> ?? new Dictionary<string, object>();
					Result result = Command(seat, type, payload);
					if (payload.TryGetValue("commandId", out object id) && id is double commandId)
					{
						var reply = new Dictionary<string, object> { ["commandId"] = commandId, ["ok"] = result.Ok };
						if (result.Reason != null) reply["reason"] = (double)(int)result.Reason.Value;
						if (result.EntityId != null) reply["entityId"] = result.EntityId;
						seat.Peer?.Send(Data("commandResult", reply));
					}
					break;
			}
			Flush();
		}

		struct Result
		{
			public bool Ok;
			public RejectReason? Reason;
			public double? EntityId;
		}

		static readonly Result Ok = new Result { Ok = true };
		static Result Fail(RejectReason? reason = null) => new Result { Reason = reason };

		Result Command(Seat seat, string type, Dictionary<string, object> p)
		{
			MemberState me = _state.members[seat.SessionId];
			bool host = Session.hostId == seat.SessionId;
			bool lobby = Session.phase == "lobby";
			switch (type)
			{
				case "lobbyRole":
					double role = Number(p, "role");
					if (role != 0 && role != 1 && role != 2) return Fail(RejectReason.InvalidRole);
					if (!lobby) return Fail(RejectReason.RoleLocked);
					if (me.role != role) me.ready = false;
					me.role = role;
					return Ok;
				case "lobbyReady":
					bool ready = p.TryGetValue("ready", out object rv) && rv is true;
					if (!lobby || (ready && me.role == 0)) return Fail(RejectReason.InvalidReadyState);
					me.ready = ready;
					return Ok;
				case "lobbyColor":
					double color = Number(p, "colorIndex");
					if (!lobby || color < 0 || color >= ColorCount || color != Math.Floor(color)
						|| _state.members.Items.Any(kv => kv.Key != seat.SessionId && kv.Value.colorIndex == color)) return Fail();
					me.colorIndex = color;
					return Ok;
				case "lobbyUnitModel":
					int unitType = (int)Number(p, "unitType");
					double model = Number(p, "modelIndex");
					if (!lobby || !TypeTables.IsUnitType(unitType) || model < 0 || model != Math.Floor(model)) return Fail();
					var parts = (me.unitModels ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(s => s.Split(':')[0] != unitType.ToString()).ToList();
					parts.Add(unitType + ":" + model);
					me.unitModels = string.Join(",", parts);
					return Ok;
				case "lobbyLoadout":
					if (!lobby) return Fail();
					me.loadout = string.Join(",", (p.TryGetValue("cards", out object cards) ? cards as List<object> : null)?.OfType<string>() ?? Enumerable.Empty<string>());
					return Ok;
				case "lobbyVisibility":
					string visibility = p.TryGetValue("visibility", out object vv) ? vv as string : null;
					if (!lobby || !host || IsTutorial || (visibility != "public" && visibility != "private")) return Fail();
					Session.visibility = visibility;
					return Ok;
				case "lobbyFirstWave":
					double seconds = Number(p, "seconds");
					if (!lobby || !host || seconds < 0) return Fail();
					Session.firstWaveSeconds = seconds;
					return Ok;
				case "lobbyEconomyCaps":
					double generators = Number(p, "generators"), fabricators = Number(p, "fabricators"), engineers = Number(p, "engineers");
					if (!lobby || !host || generators < 0 || fabricators < 0 || engineers < 0 || engineers > Balance.ENGINEER_RATING_MAX) return Fail();
					Session.generatorCap = generators;
					Session.fabricatorCap = fabricators;
					Session.engineerRatingCap = engineers;
					return Ok;
				case "lobbyEnemyFaction":
					if (!lobby || !host) return Fail();
					Session.enemyFaction = p.TryGetValue("faction", out object fv) ? fv as string ?? "" : "";
					return Ok;
				case "lobbyThreatTier":
					double tier = Number(p, "tier");
					if (!lobby || !host || tier < 0 || tier > Session.threatTierMax || tier != Math.Floor(tier)) return Fail();
					Session.threatTier = tier;
					return Ok;
				case "startGame":
					if (!host || !lobby) { Tell(seat, host ? "The game has already started." : "Only the host can start the game."); return Fail(); }
					Start();
					return Ok;
				case "clientLoadProgress":
					me.loadPercent = Math.Clamp(Number(p, "percent"), 0, 100);
					return Ok;
				case "clientLoaded":
					me.loaded = true;
					me.loadPercent = 100;
					if (Playing && _state.members.Items.Values.All(m => m.loaded || !m.connected)) Session.waitingForPlayers = false;
					return Ok;
				case "pause":
					if (!Playing || Session.pauseReason != "") return Fail();
					Session.pauseReason = "manual";
					// The name, as the pause dialog shows it.
					Session.pausedBy = me.name;
					return Ok;
				case "resume":
					if (Session.pauseReason == "") return Fail();
					Session.pauseReason = "";
					Session.pausedBy = "";
					return Ok;
				case "restart":
					if (!host) return Fail();
					ToLobby();
					return Ok;
				case "dropPlayer":
					string target = p.TryGetValue("sessionId", out object tv) ? tv as string : null;
					if (!host || target == seat.SessionId || target == null || !_seats.TryGetValue(target, out Seat dropped)) return Fail();
					Peer gone = dropped.Peer;
					gone?.Send(Data("removedFromGame", new Dictionary<string, object>()));
					Remove(dropped, "left");
					dropped.Peer = null;
					gone?.Close(Colyseus.Protocol.CLOSE_CONSENTED, "removed");
					return Ok;
				case "chat":
					string text = (p.TryGetValue("text", out object xv) ? xv as string : null)?.Trim() ?? "";
					if (text == "") return Fail();
					Post(seat, null, text.Length > ChatLength ? text.Substring(0, ChatLength) : text);
					if (text == Blackhole)
					{
						seat.Blackhole = true;
						string newest = _state.entities.Items.Where(kv => kv.Value.owner == seat.SessionId && TypeTables.IsPlayerPlaceableType((int)kv.Value.type))
							.OrderByDescending(kv => kv.Value.id).Select(kv => kv.Key).FirstOrDefault();
						if (newest != null) _state.entities.Remove(newest);
					}
					return Ok;
				case "chatHistoryRequest":
					seat.Peer?.Send(Data("chatHistory", new Dictionary<string, object> { ["lines"] = _chat.ToList() }));
					return Ok;
				case "ping":
					if (!Playing) return Fail();
					Broadcast(Data("pingPlaced", new Dictionary<string, object>
					{
						["playerId"] = seat.SessionId, ["kind"] = Number(p, "kind"), ["x"] = Number(p, "x"), ["y"] = Number(p, "y"),
					}));
					return Ok;
				case "placeStructure":
					return Place(seat, p);
				case "debugMode":
					if (!Playing || !(p.TryGetValue("enabled", out object dv) && dv is bool enabled)) return Fail(RejectReason.InvalidDebugMode);
					_state.debugMode = enabled;
					// A bench server's sandbox hands its fixture over: the bases go down at once, owned by the one who asked.
					if (enabled && _bench == null && _owner.BenchScale > 0)
					{
						_bench = new BenchFixture(_owner.BenchScale);
						_bench.Lay((type, x, y) => Build(seat.SessionId, type, x, y, 0).Reason, _state.tick);
						Broadcast(BenchStatus());
					}
					return Ok;
				case "commanderOrder":
				case "stopUnit":
					// A move order walks the unit to its point over the ticks; any other order of the unit ends the walk.
					string unit = Number(p, "unitId").ToString(System.Globalization.CultureInfo.InvariantCulture);
					_moves.Remove(unit);
					double order = type == "commanderOrder" ? Number(p, "order") : 0;
					if (Playing && _state.entities.ContainsKey(unit) && (order == (int)CommanderOrderKind.Move || order == (int)CommanderOrderKind.AttackMove))
						_moves[unit] = (Number(p, "x"), Number(p, "y"));
					goto default;
				case "fitModule":
					// The stand-in fits at once: the module joins the own commander's contents as its bay's active one; an empty id aborts nothing.
					string module = p.TryGetValue("moduleId", out object mv) ? mv as string ?? "" : "";
					EntityState acu = _state.entities.Items.Values.FirstOrDefault(u => u.owner == seat.SessionId && u.type == (int)UnitType.Commander);
					if (!Playing || acu == null) return Fail();
					if (module == "") return Ok;
					acu.contents = string.Join(",", (acu.contents ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(t => t.TrimStart('*', '-') != module).Append("*" + module));
					return Ok;
				case "demolish":
					if (!Playing) return Fail(RejectReason.GameOver);
					string key = Number(p, "entityId").ToString(System.Globalization.CultureInfo.InvariantCulture);
					if (!_state.entities.TryGetValue(key, out EntityState e)) return Fail(RejectReason.NoSuchEntity);
					if (!TypeTables.IsPlayerPlaceableType((int)e.type)) return Fail(RejectReason.NotDemolishable);
					_state.entities.Remove(key);
					return Ok;
				default:
					// The stand-in runs no simulation: a command it has no rule for is taken when the game runs and every entity it names is there.
					if (!Playing) return Fail();
					foreach (string field in new[] { "entityId", "factoryId", "unitId", "towerId" })
						if (p.ContainsKey(field) && !_state.entities.ContainsKey(Number(p, field).ToString(System.Globalization.CultureInfo.InvariantCulture)))
							return Fail(RejectReason.NoSuchEntity);
					return Ok;
			}
		}

		/// <summary>A structure the rules allow becomes an entity: a placeable type, inside the grid, on tiles no other structure covers.</summary>
		Result Place(Seat seat, Dictionary<string, object> p)
		{
			if (!Playing) return Fail(RejectReason.GameOver);
			if (Session.pauseReason != "") return Fail(RejectReason.GamePaused);
			int type = (int)Number(p, "structureType");
			if (!TypeTables.IsPlayerPlaceableType(type)) return Fail(RejectReason.UnknownStructure);
			return Build(seat.SessionId, type, (int)Math.Floor(Number(p, "x")), (int)Math.Floor(Number(p, "y")), TypeTables.NormalizeRotSteps(Number(p, "rot")));
		}

		/// <summary>A structure inside the grid, on tiles no other structure covers, becomes an entity.</summary>
		Result Build(string owner, int type, int x, int y, double rot)
		{
			TypeTables.FootprintRect(type, x, y, (int)rot, out int minX, out int maxX, out int minY, out int maxY);
			if (minX < 0 || minY < 0 || maxX >= Balance.GRID_SIZE || maxY >= Balance.GRID_SIZE) return Fail(RejectReason.OutOfBounds);
			foreach (EntityState other in _state.entities.Items.Values)
			{
				int t = (int)other.type;
				if (TypeTables.KindOf(t) != 1) continue;
				TypeTables.FootprintRect(t, (int)other.x, (int)other.y, TypeTables.FootprintRotOf(t, other.rot, other.baseRot), out int oMinX, out int oMaxX, out int oMinY, out int oMaxY);
				if (minX <= oMaxX && oMinX <= maxX && minY <= oMaxY && oMinY <= maxY) return Fail(RejectReason.Occupied);
			}
			int id = ++_entityId;
			_state.entities.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture), new EntityState
			{
				id = id, type = type, owner = owner, x = x, y = y, rot = rot, baseRot = rot,
				hp = TypeTables.StructureHp(type), state = SimConstants.ENTITY_STATE_NORMAL, machineEnabled = true,
			});
			return new Result { Ok = true, EntityId = id };
		}

		void Start()
		{
			Session.phase = "playing";
			Session.waitingForPlayers = true;
			_state.mapSeed = Session.plannedSeed;
			_state.mapPlayers = _state.members.Count;
			_state.mapType = IsTutorial ? "tutorial" : "";
			_state.tick = 0;
			// The team's HQ, at the middle of the map where the rules' generator reserves it.
			int hq = ++_entityId;
			_state.entities.Add(hq.ToString(System.Globalization.CultureInfo.InvariantCulture), new EntityState
			{
				id = hq, type = (int)StructureType.HQ, owner = "", x = Balance.HQ_CELL_X, y = Balance.HQ_CELL_Y,
				hp = Balance.HQ_HP, state = SimConstants.ENTITY_STATE_NORMAL, machineEnabled = true,
			});
			_state.hqHp = Balance.HQ_HP;
			// The team starts on the first tech tier.
			_state.techTier = 1;
			// The first wave is due when the lobby's warm-up runs out.
			_state.waveHud.wavePhase = "betweenWaves";
			_state.waveHud.nextWaveAtTick = Session.firstWaveSeconds * Balance.TICK_RATE_HZ;
			_state.economy.massStoredTenths = Balance.MASS_START * 10;
			_state.economy.massIncome = Balance.MASS_BASE_INCOME_PER_S;
			_state.economy.energyStoredTenths = Balance.ENERGY_START * 10;
			_state.economy.energyCapacityTenths = Balance.ENERGY_STORAGE_BASE_HQ * 10;
			int seatIndex = 0;
			foreach (KeyValuePair<string, MemberState> kv in _state.members.Items)
			{
				kv.Value.loaded = false;
				kv.Value.loadPercent = 0;
				_state.players.Add(kv.Key, new PlayerState { role = kv.Value.role, spawnSeat = seatIndex, unlocks = "", cards = kv.Value.loadout ?? "" });
				// Each commander's own unit, beside the HQ, one seat apart.
				if (kv.Value.role == (int)Role.Commander)
				{
					int unit = ++_entityId;
					_state.entities.Add(unit.ToString(System.Globalization.CultureInfo.InvariantCulture), new EntityState
					{
						id = unit, type = (int)UnitType.Commander, owner = kv.Key, x = Balance.HQ_CELL_X + 6.5 + 2 * seatIndex, y = Balance.HQ_CELL_Y + 6.5,
						hp = Balance.COMMANDER_UNIT_HP, state = SimConstants.ENTITY_STATE_NORMAL,
					});
				}
				seatIndex++;
			}
		}

		/// <summary>Units under a move order step toward its point at the commander's speed, and stop there.</summary>
		void Walk()
		{
			const double step = (double)Balance.COMMANDER_UNIT_SPEED_TILES_PER_S / Balance.TICK_RATE_HZ;
			foreach (KeyValuePair<string, (double X, double Y)> kv in _moves.ToList())
			{
				if (!_state.entities.TryGetValue(kv.Key, out EntityState u)) { _moves.Remove(kv.Key); continue; }
				double dx = kv.Value.X - u.x, dy = kv.Value.Y - u.y, d = Math.Sqrt(dx * dx + dy * dy);
				if (d <= step) { u.x = kv.Value.X; u.y = kv.Value.Y; _moves.Remove(kv.Key); }
				else { u.x += dx / d * step; u.y += dy / d * step; }
			}
		}

		/// <summary>A tutorial room seats its one player in the chapter's role and starts at once, on the chapter's first step, the
		/// camera step (the stand-in runs no tutorial script past it).</summary>
		void StartTutorial(string sessionId)
		{
			bool builder = Session.tutorialChapter == "builder";
			_state.members[sessionId].role = builder ? 1 : 2;
			Start();
			Session.tutorial = new JObject
			{
				["chapter"] = Session.tutorialChapter, ["playerId"] = sessionId, ["stepIndex"] = 0, ["stepCount"] = 1,
				["stepId"] = builder ? "b.camera" : "c.camera", ["section"] = _tutorialSection, ["sectionIndex"] = 0,
				["sections"] = _tutorialSection == "" ? new JArray() : new JArray(_tutorialSection),
				["ack"] = new JArray("pan", "zoom", "rotate"), ["acks"] = new JArray(), ["complete"] = false,
			}.ToString(Newtonsoft.Json.Formatting.None);
		}

		void ToLobby()
		{
			Session.phase = "lobby";
			Session.waitingForPlayers = false;
			Session.pauseReason = "";
			Session.pausedBy = "";
			Session.plannedSeed = PlannedSeed();
			_state.tick = 0;
			_state.hqHp = 0;
			_bench = null;
			_state.mapSeed = 0;
			_state.mapPlayers = 0;
			_state.entities.Clear();
			_moves.Clear();
			_state.players.Clear();
			foreach (MemberState m in _state.members.Items.Values) { m.ready = false; m.loaded = false; m.loadPercent = 0; }
		}

		/// <summary>A chat line to everyone: a member's text, or a member event (joined, left, dropped, returned).</summary>
		void Post(Seat seat, string chatEvent, string text)
		{
			_state.members.TryGetValue(seat.SessionId, out MemberState m);
			var line = new Dictionary<string, object> { ["id"] = (double)++_chatId, ["playerId"] = seat.SessionId, ["name"] = seat.Name, ["colorIndex"] = m?.colorIndex ?? 0 };
			if (text != null) line["text"] = text;
			if (chatEvent != null) line["event"] = chatEvent;
			_chat.Add(line);
			if (_chat.Count > ChatKept) _chat.RemoveAt(0);
			Broadcast(Data("chatPosted", line));
		}

		/// <summary>A line from the server to one member only.</summary>
		void Tell(Seat seat, string text)
		{
			seat.Peer?.Send(Data("chatPosted", new Dictionary<string, object> { ["id"] = (double)++_chatId, ["playerId"] = "", ["name"] = "", ["text"] = text }));
		}

		void Broadcast(byte[] frame)
		{
			foreach (Seat s in _seats.Values) if (!s.Blackhole) s.Peer?.Send(frame);
		}

		/// <summary>The name as others see it: control characters dropped, runs of spaces made one, at most 20 characters.</summary>
		public static string CleanName(string raw)
		{
			var sb = new StringBuilder();
			foreach (char c in raw ?? "")
			{
				if (char.IsControl(c)) continue;
				if (char.IsWhiteSpace(c)) { if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' '); continue; }
				sb.Append(c);
			}
			string name = sb.ToString().Trim();
			if (name.Length > NameLength) name = name.Substring(0, NameLength).TrimEnd();
			return name == "" ? "Operator" : name;
		}

		double PlannedSeed() => _owner.BenchSeed > 0 ? _owner.BenchSeed : RandomNumberGenerator.GetInt32(1, int.MaxValue);

		static double Number(Dictionary<string, object> p, string key) => p.TryGetValue(key, out object v) && v is double d ? d : double.NaN;

		/// <summary>
		/// Colyseus servers send room state and its patches in their binary schema encoding; this
		/// stub instead sends one protocol byte followed by UTF-8 JSON text: the full state for
		/// ROOM_STATE, and for ROOM_STATE_PATCH the JSON difference StateJson.Diff computes between
		/// the last sent state and the current one.
		/// </summary>
		static byte[] Frame(byte protocol, JObject json)
		{
			byte[] body = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None));
			var frame = new byte[body.Length + 1];
			frame[0] = protocol;
			Buffer.BlockCopy(body, 0, frame, 1, body.Length);
			return frame;
		}

		/// <summary>A room message as the client reads it: ROOM_DATA, the msgpack type, the msgpack payload.</summary>
		static byte[] Data(string type, object payload)
		{
			byte[] typeBytes = Encoding.UTF8.GetBytes(type);
			var w = new MsgPackWriter(256);
			Write(w, payload);
			return Encode.getInitialBytesFromEncodedType(typeBytes, Colyseus.Protocol.ROOM_DATA).Concat(typeBytes).Concat(w.ToArray()).ToArray();
		}

		static void Write(MsgPackWriter w, object value)
		{
			switch (value)
			{
				case null: w.WriteNil(); break;
				case bool b: w.WriteBool(b); break;
				case string s: w.WriteString(s); break;
				case IDictionary<string, object> map:
					w.WriteMapHeader(map.Count);
					foreach (KeyValuePair<string, object> kv in map) { w.WriteString(kv.Key); Write(w, kv.Value); }
					break;
				case System.Collections.IList list:
					w.WriteArrayHeader(list.Count);
					foreach (object item in list) Write(w, item);
					break;
				default: w.WriteNumber(Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture)); break;
			}
		}

		/// <summary>A msgpack value as plain objects: maps, lists, doubles, strings, booleans, null.</summary>
		static object Read(ref MsgPackReader r)
		{
			switch (r.PeekKind())
			{
				case MsgPackKind.Map:
					int n = r.ReadMapHeader();
					var map = new Dictionary<string, object>();
					for (int i = 0; i < n; i++) { string k = r.ReadString(); map[k] = Read(ref r); }
					return map;
				case MsgPackKind.Array:
					int count = r.ReadArrayHeader();
					var list = new List<object>();
					for (int i = 0; i < count; i++) list.Add(Read(ref r));
					return list;
				case MsgPackKind.String: return r.ReadString();
				case MsgPackKind.Bool: return r.ReadBool();
				case MsgPackKind.Int:
				case MsgPackKind.Float: return r.ReadDouble();
				default: r.Skip(); return null;
			}
		}
	}
}
