// Replacement for the network SDK's shared pieces: the logger seam, the frame protocol bytes and the join failures.
using System;

namespace Colyseus
{
	/// <summary>Where the SDK writes its log lines; a game may wrap it.</summary>
	public interface ILogger
	{
		void Log(string message);
		void LogWarning(string message);
		void LogError(string message);
	}

	public static class ColyseusContext
	{
		public static ILogger Logger = new ConsoleLogger();

		sealed class ConsoleLogger : ILogger
		{
			public void Log(string message) => Console.WriteLine("[colyseus] " + message);
			public void LogWarning(string message) => Console.WriteLine("[colyseus] warning: " + message);
			public void LogError(string message) => Console.Error.WriteLine("[colyseus] error: " + message);
		}
	}

	/// <summary>Byte 0 of every socket frame says what the rest holds.</summary>
	public static class Protocol
	{
		/// <summary>Server to client: the seat is taken; the full state follows.</summary>
		public const byte JOIN_ROOM = 1;
		/// <summary>Server to client: UTF-8 JSON {code, message}.</summary>
		public const byte ERROR = 2;
		/// <summary>Client to server: a consented leave.</summary>
		public const byte LEAVE_ROOM = 3;
		/// <summary>Both ways: a msgpack type string, then the msgpack payload.</summary>
		public const byte ROOM_DATA = 4;
		/// <summary>Server to client: the whole state, UTF-8 JSON keyed by [Type] index.</summary>
		public const byte ROOM_STATE = 5;
		/// <summary>Server to client: the changed fields since the last state, same encoding; null removes.</summary>
		public const byte ROOM_STATE_PATCH = 6;
		/// <summary>Both ways: a ping and its echo.</summary>
		public const byte PING = 7;

		/// <summary>WebSocket close code of a leave that either side meant.</summary>
		public const int CLOSE_CONSENTED = 4000;
		/// <summary>Close code reported when the socket ended without a close frame.</summary>
		public const int CLOSE_ABNORMAL = 1006;
	}

	/// <summary>The server refused the seat; Code is the server's reason.</summary>
	public class MatchMakeException : Exception
	{
		public int Code;
		public MatchMakeException(string message, int code) : base(message) { Code = code; }
	}

	/// <summary>The matchmaking request failed at the HTTP level.</summary>
	public class HttpException : Exception
	{
		public int StatusCode;
		public HttpException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
	}

	/// <summary>What a client needs to take its seat again: the room and the seat's secret.</summary>
	public class ReconnectionToken
	{
		public string RoomId;
		public string Token;
	}
}
