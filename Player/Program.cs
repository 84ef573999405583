using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Perimeter.Player
{
	/// <summary>
	/// The engine player's part and no more: runs the [RuntimeInitializeOnLoadMethod] methods, creates
	/// what each scene holds when it loads, and steps frames until Application.Quit.
	/// </summary>
	public static class Program
	{
		public const string FirstScene = "Assets/Perimeter/Shell/Scenes/Boot.unity";

		public static int Main(string[] args)
		{
			var context = new MainThreadContext();
			SynchronizationContext.SetSynchronizationContext(context);
			Scenes.Register();
			RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
				RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
			SceneManager.LoadScene(Array.IndexOf(args, "-hudGalleryOut") >= 0 ? Scenes.GalleryScene : FirstScene);
			RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
			return Run(context);
		}

		/// <summary>Steps frames, about sixty a second, pumping the main-thread context each frame, until Quit.</summary>
		public static int Run(MainThreadContext context)
		{
			const double FrameSeconds = 1.0 / 60.0;
			var clock = Stopwatch.StartNew();
			double last = 0;
			while (PlayerHost.Running)
			{
				double now = clock.Elapsed.TotalSeconds;
				context.Pump();
				PlayerHost.Step((float)Math.Max(now - last, 1e-4));
				context.Pump();
				last = now;
				double spare = FrameSeconds - (clock.Elapsed.TotalSeconds - now);
				if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
			}
			PlayerHost.Shutdown();
			return Application.exitCode ?? 0;
		}

		/// <summary>The start-up hooks of the game's assembly, by load type in the order given, each in declaration order.</summary>
		public static void RunInitializers(params RuntimeInitializeLoadType[] order)
		{
			Assembly game = typeof(Perimeter.Client.MsgPackReader).Assembly;
			var hooks = game.GetTypes()
				.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				.Select(m => (method: m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
				.Where(h => h.attr != null && !h.method.ContainsGenericParameters)
				.ToList();
			foreach (RuntimeInitializeLoadType type in order)
				foreach (var h in hooks.Where(h => h.attr.loadType == type))
				{
					try { h.method.Invoke(null, null); }
					catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException); }
				}
		}
	}
}
