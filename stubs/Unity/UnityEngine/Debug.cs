// Stand-in for the engine's Debug: messages to the console.
using System;

namespace UnityEngine
{
	public static class Debug
	{
		/// <summary>
		/// This is always true here, while Unity gives false in a non-development player build.
		/// </summary>
		public static bool isDebugBuild => true;

		static void Write(LogType type, object message)
		{
			string text = message?.ToString() ?? "Null";
			if (type == LogType.Log) Console.Out.WriteLine(text);
			else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : "Error: ") + text);
			Application.RaiseLog(text, "", type);
		}

		public static void Log(object message) => Write(LogType.Log, message);
		public static void Log(object message, Object context) => Write(LogType.Log, message);
		public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
		public static void LogWarning(object message) => Write(LogType.Warning, message);
		public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
		public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
		public static void LogError(object message) => Write(LogType.Error, message);
		public static void LogError(object message, Object context) => Write(LogType.Error, message);
		public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
		public static void LogException(Exception e) => Write(LogType.Exception, e);
		public static void LogException(Exception e, Object context) => Write(LogType.Exception, e);
		public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
		public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
		/// <summary>
		/// Line and ray drawing does nothing here, while Unity draws these in the editor's Scene
		/// view.
		/// </summary>
		public static void DrawLine(Vector3 a, Vector3 b) { }
		public static void DrawLine(Vector3 a, Vector3 b, Color c) { }
		public static void DrawLine(Vector3 a, Vector3 b, Color c, float d) { }
		public static void DrawRay(Vector3 a, Vector3 d) { }
		public static void DrawRay(Vector3 a, Vector3 d, Color c) { }
	}
}
