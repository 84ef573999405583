using System;
using Perimeter.Client.Hud;
using Perimeter.Client.Shell;
using Perimeter.Client.Shell.Backdrop;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Perimeter.Player
{
	/// <summary>What each scene of the game holds, created when the scene loads.</summary>
	public static class Scenes
	{
		public static void Register()
		{
			SceneManager.RegisterBuilder(Program.FirstScene, BuildBoot);
			SceneManager.RegisterBuilder(BenchScene, BuildBench);
			SceneManager.RegisterBuilder(ShellScene, BuildShell);
			SceneManager.RegisterBuilder(GameScene, BuildGame);
			SceneManager.RegisterBuilder(GalleryScene, BuildGallery);
		}

		public const string ShellScene = "Assets/Perimeter/Shell/Scenes/Shell.unity";
		public const string GameScene = "Assets/Perimeter/Shell/Scenes/Game.unity";

		/// <summary>The menus: the backdrop's camera, and a document whose screen host stacks every shell slot in enum order.</summary>
		static void BuildShell()
		{
			new GameObject("MenuBackdrop", typeof(Camera), typeof(MenuBackdrop));
			ShellHost("Shell", 0, (ShellSlot[])Enum.GetValues(typeof(ShellSlot)));
		}

		/// <summary>The game: the HUD's document, and over it the shell slots that stay up in a session (loading, settings, the dialogs).</summary>
		static void BuildGame()
		{
			new GameObject("Hud", typeof(UIDocument), typeof(HudHost));
			ShellHost("GameShell", 1, ShellSlot.TechTree, ShellSlot.Loading, ShellSlot.Settings, ShellSlot.Reconnecting, ShellSlot.LeaveConfirm);
		}

		static void ShellHost(string name, float sortingOrder, params ShellSlot[] slots)
		{
			var go = new GameObject(name, typeof(UIDocument));
			go.GetComponent<UIDocument>().sortingOrder = sortingOrder;
			go.AddComponent<ShellScreenHost>().Slots = slots;
		}

		/// <summary>The scene the boot loads for -bench, -benchScene and -reconnectTest.</summary>
		public const string BenchScene = "Assets/Perimeter/Core/Scenes/Bench.unity";

		/// <summary>The bench scene: a GameObject with the bench's boot, once the bench is built.</summary>
		static void BuildBench()
		{
			Type bench = typeof(Perimeter.Client.MsgPackReader).Assembly.GetType("Perimeter.Client.Bench.BenchMode");
			if (bench != null) new GameObject("BenchMode", bench);
		}

		/// <summary>The scene a gallery run (-hudGalleryOut DIR) starts in instead of the boot.</summary>
		public const string GalleryScene = "Assets/Perimeter/Hud/Gallery/HudGallery.unity";

		/// <summary>The gallery scene: a GameObject with the HUD gallery and the panel settings it renders through, once the gallery is built.</summary>
		static void BuildGallery()
		{
			Type gallery = typeof(Perimeter.Client.MsgPackReader).Assembly.GetType("Perimeter.Client.Hud.Gallery.HudGallery");
			if (gallery == null)
			{
				UnityEngine.Debug.Log("[player] no HUD gallery in this build");
				Application.Quit(1);
				return;
			}
			Component harness = new GameObject("HudGallery").AddComponent(gallery);
			gallery.GetField("panelSettings").SetValue(harness, ScriptableObject.CreateInstance<PanelSettings>());
		}

		/// <summary>The first scene: a GameObject with the game's boot.</summary>
		static void BuildBoot() => new GameObject("GameBoot", typeof(GameBoot));
	}
}
