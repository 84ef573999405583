// Stand-in server's end of one room socket: frames out through a queue (one writer at a time), frames in to the room.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Perimeter.Server
{
	sealed class Peer
	{
		readonly WebSocket _ws;
		readonly Channel<byte[]> _out = Channel.CreateUnbounded<byte[]>();
		int _closeCode;
		string _closeReason;

		public Peer(WebSocket ws) { _ws = ws; }

		public void Send(byte[] frame) => _out.Writer.TryWrite(frame);

		/// <summary>Sends what is queued, then the close frame.</summary>
		public void Close(int code, string reason)
		{
			_closeCode = code;
			_closeReason = reason;
			_out.Writer.TryComplete();
		}

		/// <summary>Ends the socket without a close frame, as when a newer socket takes the seat.</summary>
		public void Abort()
		{
			_out.Writer.TryComplete();
			_ws.Abort();
		}

		public async Task SendLoop()
		{
			try
			{
				await foreach (byte[] frame in _out.Reader.ReadAllAsync())
					await _ws.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Binary, true, CancellationToken.None);
				if (_closeCode != 0 && _ws.State == WebSocketState.Open)
					await _ws.CloseOutputAsync((WebSocketCloseStatus)_closeCode, _closeReason, CancellationToken.None);
			}
			catch (Exception) { _ws.Abort(); }
		}

		/// <summary>Hands each whole frame to the room until the socket ends; true when the client closed it on purpose.</summary>
		public async Task<bool> ReceiveLoop(Action<byte[]> onFrame)
		{
			var buffer = new byte[16 * 1024];
			var frame = new MemoryStream();
			try
			{
				while (true)
				{
					WebSocketReceiveResult r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
					if (r.MessageType == WebSocketMessageType.Close)
					{
						if (_ws.State == WebSocketState.CloseReceived)
							await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
						return true;
					}
					frame.Write(buffer, 0, r.Count);
					if (!r.EndOfMessage) continue;
					byte[] bytes = frame.ToArray();
					frame.SetLength(0);
					if (bytes.Length > 0) onFrame(bytes);
				}
			}
			catch (Exception) { return false; }
		}
	}
}
