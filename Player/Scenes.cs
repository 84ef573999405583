using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Perimeter.Player
{
	/// <summary>What each scene of the game holds, created when the scene loads.</summary>
	public static class Scenes
	{
		public static void Register()
		{
			SceneManager.RegisterBuilder(Program.FirstScene, BuildBoot);
			SceneManager.RegisterBuilder(BenchScene, BuildBench);
		}

		/// <summary>The scene the boot loads for -bench, -benchScene and -reconnectTest.</summary>
		public const string BenchScene = "Assets/Perimeter/Core/Scenes/Bench.unity";

		/// <summary>The bench scene: a GameObject with the bench's boot, once the bench is built.</summary>
		static void BuildBench()
		{
			Type bench = typeof(Perimeter.Client.MsgPackReader).Assembly.GetType("Perimeter.Client.Bench.BenchMode");
			if (bench != null) new GameObject("BenchMode", bench);
		}

		/// <summary>The first scene: a GameObject with the game's boot, once the shell is built; until then nothing runs, so the player quits.</summary>
		static void BuildBoot()
		{
			Type boot = typeof(Perimeter.Client.MsgPackReader).Assembly.GetType("Perimeter.Client.Shell.GameBoot");
			if (boot != null)
			{
				new GameObject("GameBoot", boot);
				return;
			}
			UnityEngine.Debug.Log("[player] no boot in this build: nothing to run");
			Application.Quit(0);
		}
	}
}
