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
