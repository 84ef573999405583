// Stand-in for the engine's Application: paths beside the program, focus, and Quit(code) ending the player loop.
using System;
using System.IO;

namespace UnityEngine
{
	public static class Application
	{
		static readonly string Root = AppContext.BaseDirectory;

		public static string dataPath { get; set; } = Root;
		public static string streamingAssetsPath { get; set; } = Path.Combine(Root, "StreamingAssets");
		public static string persistentDataPath { get; set; } =
			System.Environment.GetEnvironmentVariable("PERIMETER_DATA") ?? Path.Combine(Root, "PersistentData");
		public static string temporaryCachePath => Path.GetTempPath();
		public static string version => "1.0";
		public static string unityVersion => "stand-in";
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static bool isEditor => false;
		public static bool isPlaying => true;
		public static bool isBatchMode { get; set; } = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-batchmode") >= 0;
		public static bool isFocused { get; set; } = true;
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;

		/// <summary>Set by Quit: the player loop ends and the program exits with it.</summary>
		public static int? exitCode { get; internal set; }

		public static event Func<bool> wantsToQuit;
		public static event Action quitting;
		public static event LogCallback logMessageReceived;

		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static void Quit() => Quit(0);

		public static void Quit(int exitCode)
		{
			if (Application.exitCode.HasValue) return;
			if (wantsToQuit != null)
				foreach (Func<bool> f in wantsToQuit.GetInvocationList())
					if (!f()) return;
			Application.exitCode = exitCode;
		}

		/// <summary>Raised by the player once the frame loop has ended, as the engine raises quitting when it exits.</summary>
		internal static void RaiseQuitting() => quitting?.Invoke();

		internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);

		public static void OpenURL(string url) => Debug.Log("OpenURL " + url);
	}

	public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }

	public enum LogType { Error, Assert, Warning, Log, Exception }
}
