// Stand-in server's matchmaking: the open `game` rooms, seats for create and join-by-code, the public listing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Perimeter.Server
{
	public sealed class Matchmaker
	{
		/// <summary>What this server speaks; a client built for anything else is told the server was updated.</summary>
		public const int ProtocolVersion = 74;
		public const string RulesHash = "2daffa6fa04f4116";
		public const string CodeAlphabet = "ACDEFGHJKMNPQRTUVWXY34679";

		readonly Dictionary<string, GameRoom> _rooms = new Dictionary<string, GameRoom>();

		/// <summary>A bench server's scale (0 on any other server) and the seed its rooms play, that of the committed camera path.</summary>
		public double BenchScale, BenchSeed;

		public JObject Create(JObject options, Profiles profiles)
		{
			CheckClient(options);
			GameRoom room;
			lock (_rooms)
			{
				string code;
				do code = Random(CodeAlphabet, 5); while (_rooms.Values.Any(r => r.Code == code));
				room = new GameRoom(this, Random("abcdefghijklmnopqrstuvwxyz0123456789", 9), code, options);
				_rooms[room.Id] = room;
			}
			return room.Reserve(options, profiles);
		}

		public JObject Join(JObject options, Profiles profiles)
		{
			CheckClient(options);
			string code = (options.Value<string>("code") ?? "").Trim().ToUpperInvariant();
			GameRoom room;
			lock (_rooms) room = _rooms.Values.FirstOrDefault(r => r.Code == code && !r.IsTutorial);
			if (room == null) throw new Refusal(Refusal.NoRoom, "no room with the code " + code);
			return room.Reserve(options, profiles);
		}

		/// <summary>The public rooms as GET /rooms lists them.</summary>
		public JArray Listing()
		{
			List<GameRoom> rooms;
			lock (_rooms) rooms = _rooms.Values.ToList();
			var list = new JArray();
			foreach (GameRoom r in rooms) if (r.Listing() is JObject entry) list.Add(entry);
			return list;
		}

		/// <summary>A room's socket: the token names the seat; one the room does not hold is closed with the no-room code.</summary>
		public async Task Serve(string roomId, string token, WebSocket ws)
		{
			GameRoom room;
			lock (_rooms) _rooms.TryGetValue(roomId, out room);
			if (room == null || !await room.Serve(token, ws))
				await ws.CloseOutputAsync((WebSocketCloseStatus)Refusal.NoRoom, "no such seat", CancellationToken.None);
		}

		/// <summary>The open rooms and their connected members, for the rooms' `serverStats`.</summary>
		internal void Count(out int rooms, out int clients)
		{
			lock (_rooms)
			{
				rooms = _rooms.Count;
				clients = _rooms.Values.Sum(r => r.Connected);
			}
		}

		internal void Remove(GameRoom room)
		{
			lock (_rooms) _rooms.Remove(room.Id);
		}

		static void CheckClient(JObject options)
		{
			if (options.Value<double?>("protocolVersion") != ProtocolVersion || options.Value<string>("rulesHash") != RulesHash)
				throw new Refusal(Refusal.ProtocolMismatch, $"this server speaks protocol {ProtocolVersion} with rules {RulesHash}");
		}

		internal static string Random(string alphabet, int length)
		{
			var chars = new char[length];
			for (int i = 0; i < length; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
			return new string(chars);
		}
	}
}
