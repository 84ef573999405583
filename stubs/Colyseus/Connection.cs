// Replacement for the network SDK's transport: one WebSocket at a time (a reconnect opens the next one under
// the same Connection), whole binary frames in and out.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Colyseus
{
	public class Connection
	{
		readonly SynchronizationContext _context;
		readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
		ClientWebSocket _ws;

		internal Action<byte[]> Received;
		internal Action<int, string> Closed;

		/// <summary>Every whole frame the server sends, on the thread the room was opened from.</summary>
		public event Action<byte[]> OnMessage;

		/// <summary>While set, frames are read and thrown away, as if the network had stopped delivering.</summary>
		public bool DropIncoming;

		internal Connection(SynchronizationContext context) { _context = context; }

		public bool IsOpen => _ws != null && _ws.State == WebSocketState.Open;

		internal async Task Open(Uri uri)
		{
			var ws = new ClientWebSocket();
			await ws.ConnectAsync(uri, CancellationToken.None);
			_ws = ws;
			DropIncoming = false;
			_ = Task.Run(() => ReceiveLoop(ws));
		}

		public async Task Send(byte[] data)
		{
			ClientWebSocket ws = _ws ?? throw new InvalidOperationException("the connection is not open");
			await _sending.WaitAsync();
			try { await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Binary, true, CancellationToken.None); }
			finally { _sending.Release(); }
		}

		/// <summary>Kills the socket without a close frame: the room sees a dropped connection.</summary>
		public void Drop() => _ws?.Abort();

		internal async Task Close()
		{
			ClientWebSocket ws = _ws;
			if (ws == null || (ws.State != WebSocketState.Open && ws.State != WebSocketState.CloseReceived)) return;
			try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
			catch (Exception) { ws.Abort(); }
		}

		async Task ReceiveLoop(ClientWebSocket ws)
		{
			var buffer = new byte[64 * 1024];
			var frame = new MemoryStream();
			int code = Protocol.CLOSE_ABNORMAL;
			string reason = null;
			try
			{
				while (true)
				{
					WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (r.MessageType == WebSocketMessageType.Close)
					{
						code = (int)(ws.CloseStatus ?? WebSocketCloseStatus.Empty);
						reason = ws.CloseStatusDescription;
						try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
						catch (Exception) { }
						break;
					}
					frame.Write(buffer, 0, r.Count);
					if (!r.EndOfMessage) continue;
					byte[] bytes = frame.ToArray();
					frame.SetLength(0);
					if (DropIncoming || bytes.Length == 0) continue;
					Dispatch(() =>
					{
						if (ws != _ws) return;
						OnMessage?.Invoke(bytes);
						Received?.Invoke(bytes);
					});
				}
			}
			catch (Exception) { code = Protocol.CLOSE_ABNORMAL; }
			ws.Dispose();
			Dispatch(() => { if (ws == _ws) Closed?.Invoke(code, reason); });
		}

		void Dispatch(Action action)
		{
			void Run()
			{
				try { action(); }
				catch (Exception e) { ColyseusContext.Logger.LogError("frame handler: " + e); }
			}
			if (_context != null) _context.Post(_ => Run(), null);
			else Run();
		}
	}
}
