// Replacement for the network SDK's room: the seat's socket, its state through the serializer, the
// reconnection after a drop (messages sent meanwhile wait in a queue), leave, ping and the room events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Colyseus
{
	/// <summary>What waits for the socket while the room reconnects.</summary>
	public class ReconnectionSettings
	{
		public List<byte[]> EnqueuedMessages = new List<byte[]>();
		public int MaxEnqueuedMessages = 10;
	}

	public class Room<T> where T : Schema.Schema, new()
	{
		const int ReconnectAttempts = 20;
		const int ReconnectDelayMs = 500;
		const int LeaveWaitMs = 3000;

		/// <summary>Called with each new serializer (one per join and per reconnect); what it returns is used.</summary>
		public static Func<Room<T>, ISerializer<T>, ISerializer<T>> SerializerCreated;

		readonly Client _client;
		readonly Queue<(long, Action<int>)> _pings = new Queue<(long, Action<int>)>();
		TaskCompletionSource<bool> _joined;
		TaskCompletionSource<bool> _leaveDone;
		bool _reconnecting;
		bool _leaving;
		bool _left;

		internal Room(Client client, string roomId, string token, SynchronizationContext context)
		{
			_client = client;
			RoomId = roomId;
			ReconnectionToken = new ReconnectionToken { RoomId = roomId, Token = token };
			Connection = new Connection(context) { Received = Handle, Closed = OnClosed };
		}

		public string RoomId { get; }
		public string SessionId { get; private set; }
		public ReconnectionToken ReconnectionToken { get; }
		public Connection Connection { get; }
		public ISerializer<T> CurrentSerializer { get; private set; }
		public T State => CurrentSerializer != null ? CurrentSerializer.GetState() : null;
		public ReconnectionSettings Reconnection { get; } = new ReconnectionSettings();

		public event Action<int> OnLeave;
		public event Action<int> OnDrop;
		public event Action OnReconnect;
		public event Action<int, string> OnError;

		/// <summary>Opens the socket and waits for the server to seat it; a refusal throws MatchMakeException.</summary>
		internal async Task Connect()
		{
			_joined = new TaskCompletionSource<bool>();
			await Connection.Open(_client.RoomUri(RoomId, ReconnectionToken.Token));
			await _joined.Task;
		}

		public async Task Leave(bool consented = true)
		{
			if (_left) return;
			_leaving = true;
			_leaveDone = new TaskCompletionSource<bool>();
			if (Connection.IsOpen)
			{
				try
				{
					if (consented) await Connection.Send(new[] { Protocol.LEAVE_ROOM });
					else await Connection.Close();
					await Task.WhenAny(_leaveDone.Task, Task.Delay(LeaveWaitMs));
				}
				catch (Exception e) { ColyseusContext.Logger.LogWarning("leave: " + e.Message); }
			}
			if (!_left) Left(Protocol.CLOSE_CONSENTED);
		}

		/// <summary>Measures one round trip to the server; onPong gets the milliseconds.</summary>
		public void Ping(Action<int> onPong)
		{
			if (!Connection.IsOpen) return;
			_pings.Enqueue((Stopwatch.GetTimestamp(), onPong));
			_ = Connection.Send(new[] { Protocol.PING });
		}

		void Handle(byte[] frame)
		{
			if (_left)
			{
				_ = Connection.Close();
				return;
			}
			switch (frame[0])
			{
				case Protocol.JOIN_ROOM:
					SessionId = StateJsonOf(frame).Value<string>("sessionId");
					var serializer = new SchemaSerializer<T>();
					CurrentSerializer = SerializerCreated?.Invoke(this, serializer) ?? serializer;
					CurrentSerializer.Handshake(frame, 1);
					if (_reconnecting)
					{
						_reconnecting = false;
						Flush();
						OnReconnect?.Invoke();
					}
					_joined.TrySetResult(true);
					break;
				case Protocol.ROOM_STATE:
					CurrentSerializer?.SetState(frame, 1);
					break;
				case Protocol.ROOM_STATE_PATCH:
					CurrentSerializer?.Patch(frame, 1);
					break;
				case Protocol.PING:
					if (_pings.Count > 0)
					{
						(long sent, Action<int> onPong) = _pings.Dequeue();
						onPong?.Invoke((int)((Stopwatch.GetTimestamp() - sent) * 1000 / Stopwatch.Frequency));
					}
					break;
				case Protocol.ERROR:
					JObject error = StateJsonOf(frame);
					OnError?.Invoke(error.Value<int>("code"), error.Value<string>("message"));
					break;
			}
		}

		void OnClosed(int code, string reason)
		{
			if (_left) return;
			_pings.Clear();
			// Closed before the server seated this socket: the join (or this reconnect attempt) is refused.
			if (!_joined.Task.IsCompleted)
			{
				_joined.TrySetException(code >= 4000
					? new MatchMakeException(string.IsNullOrEmpty(reason) ? "the room refused the seat" : reason, code)
					: new System.Net.WebSockets.WebSocketException("the socket closed before the seat was taken (" + code + ")"));
				return;
			}
			// A close the server meant (or this client asked for) ends the room; anything else is a drop.
			if (_leaving || code == 1000 || code >= 4000)
			{
				Left(code);
				return;
			}
			OnDrop?.Invoke(code);
			_ = Reconnect(code);
		}

		async Task Reconnect(int code)
		{
			for (int attempt = 0; attempt < ReconnectAttempts && !_leaving && !_left; attempt++)
			{
				await Task.Delay(ReconnectDelayMs);
				try
				{
					_reconnecting = true;
					_joined = new TaskCompletionSource<bool>();
					await Connection.Open(_client.RoomUri(RoomId, ReconnectionToken.Token));
					await _joined.Task;
					return;
				}
				catch (MatchMakeException e)
				{
					code = e.Code;
					break;
				}
				catch (Exception e)
				{
					ColyseusContext.Logger.LogWarning("reconnect attempt " + (attempt + 1) + ": " + e.Message);
				}
			}
			_reconnecting = false;
			if (!_left) Left(code);
		}

		async void Flush()
		{
			var held = new List<byte[]>(Reconnection.EnqueuedMessages);
			Reconnection.EnqueuedMessages.Clear();
			try { foreach (byte[] message in held) await Connection.Send(message); }
			catch (Exception e) { ColyseusContext.Logger.LogWarning("sending the held messages: " + e.Message); }
		}

		void Left(int code)
		{
			_left = true;
			_ = Connection.Close();
			CurrentSerializer?.Teardown();
			OnLeave?.Invoke(code);
			_leaveDone?.TrySetResult(true);
		}

		static JObject StateJsonOf(byte[] frame)
			=> frame.Length > 1 ? Schema.StateJson.Parse(Encoding.UTF8.GetString(frame, 1, frame.Length - 1)) : new JObject();
	}
}
