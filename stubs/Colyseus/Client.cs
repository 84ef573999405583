// Replacement for the network SDK's client: a seat is asked for over the server's HTTP matchmaking route,
// then the room runs over a WebSocket that names the seat by its token.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
	public class Client
	{
		static readonly HttpClient Http = new HttpClient();

		readonly string _endpoint;

		/// <summary>The endpoint is the server's socket address, e.g. ws://127.0.0.1:2567.</summary>
		public Client(string endpoint)
		{
			_endpoint = (endpoint ?? "").TrimEnd('/');
		}

		public Task<Room<T>> Create<T>(string roomName, Dictionary<string, object> options = null) where T : Schema.Schema, new()
			=> Seat<T>("create/" + roomName, options);

		public Task<Room<T>> Join<T>(string roomName, Dictionary<string, object> options = null) where T : Schema.Schema, new()
			=> Seat<T>("join/" + roomName, options);

		/// <summary>Takes a held seat again: the socket names it by its token, and the server refuses one it no longer holds.</summary>
		public async Task<Room<T>> Reconnect<T>(ReconnectionToken token) where T : Schema.Schema, new()
		{
			var room = new Room<T>(this, token.RoomId, token.Token, SynchronizationContext.Current);
			await room.Connect();
			return room;
		}

		async Task<Room<T>> Seat<T>(string path, Dictionary<string, object> options) where T : Schema.Schema, new()
		{
			// Captured before any await: the room's frames are handled where the caller runs, the main thread in the game.
			SynchronizationContext context = SynchronizationContext.Current;
			string url = HttpOrigin + "/matchmake/" + path;
			string body = JsonConvert.SerializeObject(options ?? new Dictionary<string, object>());
			JObject seat;
			using (HttpResponseMessage response = await Http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")))
			{
				string text = await response.Content.ReadAsStringAsync();
				JObject json = null;
				try { json = JObject.Parse(text); }
				catch (JsonException) { }
				if (!response.IsSuccessStatusCode || json == null)
				{
					if (json?["code"] != null) throw new MatchMakeException(json.Value<string>("error") ?? text, json.Value<int>("code"));
					throw new HttpException((int)response.StatusCode, text);
				}
				seat = json;
			}
			var room = new Room<T>(this, seat.Value<string>("roomId"), seat.Value<string>("reconnectionToken"), context);
			await room.Connect();
			return room;
		}

		internal Uri RoomUri(string roomId, string token)
			=> new Uri(_endpoint + "/" + Uri.EscapeDataString(roomId) + "?token=" + Uri.EscapeDataString(token));

		string HttpOrigin
		{
			get
			{
				if (_endpoint.StartsWith("wss:", StringComparison.OrdinalIgnoreCase)) return "https:" + _endpoint.Substring(4);
				if (_endpoint.StartsWith("ws:", StringComparison.OrdinalIgnoreCase)) return "http:" + _endpoint.Substring(3);
				return _endpoint;
			}
		}
	}
}
