/*
 * Drives the client shell in several ways. ShellFlow objects talk to the LocalServer fixture's
 * endpoint, and registered screens are built and clicked through UI Toolkit. Command lines and
 * ShellRules helpers are checked directly, and a separate player process is run with play scripts
 * that write a log beside the script. Flows are made only through Flow, which adds them to the
 * list that the PlayerFrames callback ticks each frame. Dispose releases that list after each
 * test, then destroys any GameObjects the test made.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Perimeter.Client;
using Perimeter.Client.Hud;
using Perimeter.Client.Shell;
using Perimeter.Client.Shell.Screens;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Perimeter.Tests
{
	[CollectionDefinition(nameof(ShellTests), DisableParallelization = true)]
	public class ShellTestsCollection { }

	/// <summary>
	/// The shell as the program joins it: flows over the stand-in server, the registered screens in a
	/// screen host, clicks sent to their buttons, and the player run with a play script.
	/// </summary>
	[Collection(nameof(ShellTests))]
	public class ShellTests : IClassFixture<LocalServer>, IDisposable
	{
		readonly string _endpoint;
		/// <summary>
		/// xUnit makes a new instance per test, so each test writes its preference, seat, script
		/// and log files into a folder of its own.
		/// </summary>
		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-shell").FullName;
		readonly List<ShellFlow> _flows = new List<ShellFlow>();
		readonly PlayerFrames _frames;
		readonly List<GameObject> _objects = new List<GameObject>();

		/// <summary>
		/// Game scene handed to every flow here: it never reports ready or settled, and its enter
		/// and exit do nothing.
		/// </summary>
		sealed class NoGame : IGameScene
		{
			public bool Ready => false;
			public bool Settled => false;
			public Task Enter(GameSession session, ShellFlow flow) => Task.CompletedTask;
			public void Exit(bool toShell) { }
		}

		public ShellTests(LocalServer server)
		{
			_endpoint = server.Endpoint;
			// Each frame ticks every flow, as the shell's host does.
			_frames = new PlayerFrames(() => { foreach (ShellFlow flow in _flows) flow.Tick(Clock.NowMs); });
		}

		public void Dispose()
		{
			foreach (ShellFlow flow in _flows) flow.Dispose();
			foreach (GameObject go in _objects) UnityEngine.Object.Destroy(go);
			_frames.Dispose();
		}

		/// <summary>
		/// The name picks the flow's files, so Flow("settings") keeps its preferences in
		/// settings.json, which the settings test reads back with a fresh PreferencesStore.
		/// </summary>
		ShellFlow Flow(string name)
		{
			var flow = new ShellFlow(new PreferencesStore(Path.Combine(_dir, name + ".json")),
				new SeatStore(Path.Combine(_dir, name + "-seat.json")), new NoGame(), _endpoint, null);
			_flows.Add(flow);
			return flow;
		}

		static void Click(VisualElement e)
		{
			// The pooled click is targeted at the element and sent to it; disposing it returns it
			// to the pool.
			using (var click = ClickEvent.GetPooled(Vector2.zero, 0, 0, EventModifiers.None, 1))
			{
				click.target = e;
				e.SendEvent(click);
			}
		}

		static HudButton ButtonOf(VisualElement root, string text) =>
			root.Query<HudButton>().Where(b => string.Equals(b.text, text, StringComparison.OrdinalIgnoreCase)).First();

		[Fact]
		public void TheCommandLineIsReadIntoShellArgsAndBootOptions()
		{
			// Values that do not fit are read as asserted below. A player count of -2 becomes 1,
			// and the server loses its trailing slash with -server kept as its source. The
			// tutorial's third part is ignored, a non-numeric smoke type becomes 0, and a flag
			// given no value becomes an empty string.
			ShellArgs args = ShellArgs.Parse(new[] { "-host", "-visibility", "public", "-players", "-2", "-server", "ws://127.0.0.1:9/",
				"-tutorial", "commander:base:x", "-smokeType", "seven", "-smoke" });
			Assert.True(args.Scripted);
			Assert.Equal("public", args.Visibility);
			Assert.Equal(1, args.Players);
			Assert.Equal(("ws://127.0.0.1:9", "-server"), (args.ServerOverride, args.ServerOverrideSource));
			Assert.Equal(("commander", "base"), (args.Tutorial, args.TutorialSection));
			Assert.Equal(0, args.SmokeType);
			Assert.Equal("", args.Smoke);
			Assert.False(ShellArgs.Parse(new[] { "-join" }).Scripted);
			Assert.True(ShellArgs.WantsBench(new[] { "-x", "-reconnectTest", "out.json" }));

			BootOptions boot = BootOptions.Parse(new[] { "-name", "Ada", "-noPlaceholders", "-scale", "0.5", "-join" });
			Assert.Equal(("Ada", true, 0.5, ""), (boot.Name, boot.NoPlaceholders, boot.Scale, boot.Join));
		}

		[Fact]
		public void TheMenuGoesToTheJoinScreenAndBack()
		{
			Player.Program.RunInitializers(RuntimeInitializeLoadType.BeforeSceneLoad);
			ShellFlow flow = Flow("menu");
			var shell = new GameObject("Shell", typeof(UIDocument));
			_objects.Add(shell);
			// Giving the host every ShellSlot value lets Shown find each slot's element under the
			// name slot-<value>.
			shell.AddComponent<ShellScreenHost>().Slots = (ShellSlot[])Enum.GetValues(typeof(ShellSlot));
			_frames.Step(2);
			VisualElement root = shell.GetComponent<UIDocument>().rootVisualElement;
			bool Shown(ShellSlot slot) => root.Q("slot-" + slot).resolvedStyle.display == DisplayStyle.Flex;

			Assert.True(Shown(ShellSlot.Home));
			Click(root.Q("home-join"));
			_frames.Step(2);
			Assert.Equal(MenuView.Join, flow.State.View);
			Assert.True(Shown(ShellSlot.Join));
			Assert.False(Shown(ShellSlot.Home));

			Click(root.Q("slot-Join").Q(className: "shell-page-back"));
			_frames.Step(2);
			Assert.Equal(MenuView.Home, flow.State.View);
			Assert.True(Shown(ShellSlot.Home));
			Assert.False(Shown(ShellSlot.Join));
		}

		[Fact]
		public void TheLobbysHostSettingsAreRefusedToAGuest()
		{
			ShellFlow host = Flow("host"), guest = Flow("guest");
			_frames.Await(host.Host("public"));
			// Even after Host completes, the room code only arrives through later ticks, so the
			// guest waits for it before joining.
			_frames.Until(() => host.State.RoomCode != "", "the room code");
			_frames.Await(guest.Join(host.State.RoomCode));
			_frames.Until(() => host.State.Members.Length == 2 && guest.State.Members.Length == 2, "both seated");
			// Each flow gets its own LobbyScreen, built and refreshed once from that flow's state,
			// so the two roots show the host's view and the guest's view.
			VisualElement Lobby(ShellFlow flow)
			{
				var screen = new LobbyScreen();
				VisualElement root = screen.Build(flow);
				screen.Refresh(flow.State, flow);
				return root;
			}
			VisualElement hostLobby = Lobby(host), guestLobby = Lobby(guest);
			string faction = host.State.EnemyFaction;

			// The guest sees none of the steppers and its toggle takes no pointer; clicks sent anyway change nothing.
			List<HudButton> steps = guestLobby.Query<HudButton>(className: "lobby-step").ToList();
			Assert.All(steps, s => Assert.Equal(DisplayStyle.None, s.resolvedStyle.display));
			Assert.Equal(PickingMode.Ignore, guestLobby.Q(className: "lobby-visibility").pickingMode);
			Click(steps[0]);
			Click(steps[3]);
			Click(guestLobby.Q(className: "lobby-visibility"));
			// Twenty frames give any effect of the guest's clicks time to arrive before the host
			// clicks its second stepper.
			_frames.Step(20);
			Click(hostLobby.Query<HudButton>(className: "lobby-step").ToList()[1]);
			// Both flows must reach 210, so the host's change travels to the guest; the faction
			// and the public visibility stay as they were before the guest clicked.
			_frames.Until(() => host.State.FirstWaveSeconds == 210 && guest.State.FirstWaveSeconds == 210, "the host's first wave on both");
			Assert.Equal(faction, host.State.EnemyFaction);
			Assert.Equal("public", host.State.RoomVisibility);
		}

		[Fact]
		public void TheSettingsScreenAppliesRestoresDefaultsAndCancelsThroughPreferences()
		{
			ShellFlow flow = Flow("settings");
			var settings = new SettingsScreen();
			VisualElement root = settings.Build(flow);
			VisualElement confirmLeave = root.Query(className: "settings-toggle-row")
				.Where(r => string.Equals(r.Q<Label>(className: "settings-toggle-name").text, "Confirm before leaving", StringComparison.OrdinalIgnoreCase)).First().Q(className: "settings-toggle");
			void Open()
			{
				flow.OpenSettings();
				settings.Refresh(flow.State, flow);
			}

			Open();
			// A click changes Preferences.Active at once; Apply closes the screen, copies the
			// value into flow.Prefs and saves it to settings.json.
			Click(confirmLeave);
			Assert.False(Preferences.Active.ConfirmOnLeave);
			Click(ButtonOf(root, "Apply"));
			Assert.False(flow.State.SettingsOpen);
			Assert.False(flow.Prefs.ConfirmOnLeave);
			Assert.False(new PreferencesStore(Path.Combine(_dir, "settings.json")).Load().ConfirmOnLeave);

			Open();
			Click(confirmLeave);
			Assert.True(Preferences.Active.ConfirmOnLeave);
			// Cancel closes the screen and puts Preferences.Active back to the applied value,
			// false, leaving flow.Prefs unchanged.
			settings.Cancel();
			Assert.False(flow.State.SettingsOpen);
			Assert.False(flow.Prefs.ConfirmOnLeave);
			Assert.False(Preferences.Active.ConfirmOnLeave);

			// Host visibility is set before Restore defaults; after Apply it is still private
			// while ConfirmOnLeave is back to true, so the restore leaves host visibility alone.
			flow.SetHostVisibility("private");
			Open();
			Click(ButtonOf(root, "Restore defaults"));
			Click(ButtonOf(root, "Apply"));
			Assert.True(flow.Prefs.ConfirmOnLeave);
			Assert.Equal("private", flow.Prefs.HostVisibility);
		}

		[Fact]
		public void APlayScriptClicksThroughTheMenuAndAFailedCheckExitsWithOne()
		{
			string script = Path.Combine(_dir, "menu.play");
			// The log is written to the script path plus .txt. The last line fails on an element
			// that is not there, and with failed lines the player exits with 1.
			File.WriteAllLines(script, new[] { "waitui #home-join 20", "click #home-join", "waitui #slot-Join 10", "key", "expectui #no-such-element" });
			using Process player = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "play-data"), "-noBackdrop",
				"-prefs", Path.Combine(_dir, "play-prefs.json"), "-playScript", script);
			PlayerProcess.Quits(player, 60);
			string log = File.ReadAllText(Path.Combine(_dir, "menu.play.txt"));
			Assert.Equal(1, player.ExitCode);
			Assert.Contains("click #home-join at", log);
			Assert.DoesNotContain("FAIL timed out", log);
			Assert.Contains("FAIL line 4: IndexOutOfRangeException", log);    // a line short of its argument fails, and the script goes on
			Assert.Contains("FAIL not shown: #no-such-element", log);
		}

		[Fact]
		public void APackedInstallOffersTheFeedsNewerBuildAndItsFolderCheckCountsTheStamp()
		{
			// A packed install: the program's folder with the release packer's stamp beside it; its feed served here.
			string program = typeof(Player.Program).Assembly.Location, from = Path.GetDirectoryName(program), install = Path.Combine(_dir, "install");
			// Each file under the program's folder is copied with its relative path, so that once
			// the stamp is written the copy runs as a packed install of build 1.
			foreach (string file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
			{
				string copy = Path.Combine(install, Path.GetRelativePath(from, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			File.WriteAllText(Path.Combine(install, Releases.StampFile), Releases.FormatStamp(1, "abc1234"));
			string feedUrl = "http://127.0.0.1:" + LocalServer.FreePort() + "/";
			using var feed = new HttpListener();
			feed.Prefixes.Add(feedUrl);
			feed.Start();
			// The feed names build 2, newer than the stamp's build 1, and gives a 64-character hex
			// digest as a SHA-256 field needs.
			byte[] latest = Encoding.UTF8.GetBytes("{\"windows\": {\"build\": 2, \"file\": \"Perimeter-windows-2-abc1234.zip\", \"size\": 1, \"sha256\": \""
				+ new string('a', 64) + "\"}}");
			// Every request, whatever its path, gets the same body until the listener stops when
			// the test disposes it.
			_ = Task.Run(async () => { while (feed.IsListening) using (HttpListenerResponse r = (await feed.GetContextAsync()).Response) r.OutputStream.Write(latest); });
			string prefs = Path.Combine(_dir, "update-prefs.json"), script = Path.Combine(_dir, "update.play");
			File.WriteAllText(prefs, "{\"updateFeed\": \"" + feedUrl + "latest.json\"}");
			// Each waittext line gives a selector, the text to wait for and a limit, separated by
			// |. The script waits for the offer of build 2, clicks Update, waits for the folder
			// check's refusal and then quits.
			File.WriteAllLines(script, new[] { "waittext .home-update-text | Build 2 is out | 30", "click text=Update",
				"waittext .home-update-text | Other files share the game folder | 10", "quit" });

			using Process player = PlayerProcess.StartFrom(Path.Combine(install, Path.GetFileName(program)), _endpoint, Path.Combine(_dir, "update-data"),
				"-noBackdrop", "-prefs", prefs, "-playScript", script);
			PlayerProcess.Quits(player, 90);
			// The stand-in's folder holds more than a player's own files, so the folder check refuses it; a player's folder with its stamp passes.
			Assert.True(player.ExitCode == 0, File.ReadAllText(Path.Combine(_dir, "update.play.txt")));
			Assert.True(Releases.IsPlayerFolder(new[] { "Perimeter.exe", "Perimeter_Data", "UnityPlayer.dll", "MonoBleedingEdge", Releases.StampFile }));
		}

		[Fact]
		public void ShellRulesSortListingsGateLaunchAndStepWithinBounds()
		{
			RoomListing Room(string code, string host, int players, string phase) =>
				new RoomListing { code = code, hostName = host, players = players, maxPlayers = 6, phase = phase };
			// The null listing is dropped. The two open lobbies come first, then the room in play,
			// and the full lobby goes last and reads Lobby full.
			List<RoomListing> sorted = ShellRules.SortListings(new[] { Room("BBBBB", "ada", 6, "lobby"), null,
				Room("CCCCC", "Bob", 2, "lobby"), Room("AAAAA", "Ada", 1, "playing"), Room("DDDDD", "Ada", 3, "lobby") });
			Assert.Equal(new[] { "DDDDD", "CCCCC", "AAAAA", "BBBBB" }, sorted.Select(r => r.code));
			Assert.Equal("Lobby full", ShellRules.ListingStatus(sorted[3]));

			LobbyMember Member(int role, bool ready) => new LobbyMember { Role = role, Ready = ready };
			// Roles 0 (not ready) and 2 (ready) block launch; with roles 1 and 2 both ready, the
			// status is All players ready and nothing blocks.
			ShellRules.LaunchStatus(new[] { Member(0, false), Member(2, true) }, out bool blocked);
			Assert.True(blocked);
			Assert.Equal("All players ready", ShellRules.LaunchStatus(new[] { Member(1, true), Member(2, true) }, out blocked));
			Assert.False(blocked);

			// Steps clamp to their ranges: 40-30=10 rises to 30, 590+30=620 falls to 600, 0-1
			// stays at 0, and 49+5=54 falls to the cap of 50.
			Assert.Equal((30, 600, 0, 50), (ShellRules.StepFirstWave(40, -30), ShellRules.StepFirstWave(590, 30),
				ShellRules.StepCap(0, -1, 50), ShellRules.StepCap(49, 5, 50)));
			Assert.Equal(("foundry", "random"), (ShellRules.StepFaction("foundry", 1), ShellRules.StepFaction("nonsense", -1)));

			// Choices are indexed by ColorIndex: the viewer's 3 is Selected, and index 5, held by
			// both Bob and Cy, reports Bob as TakenBy.
			ShellRules.ColorChoice[] colours = ShellRules.ColorChoices(new[] {
				new LobbyMember { Id = "me", ColorIndex = 3 }, new LobbyMember { Id = "b", Name = "Bob", ColorIndex = 5 },
				new LobbyMember { Id = "c", Name = "Cy", ColorIndex = 5 } }, "me");
			Assert.True(colours[3].Selected);
			Assert.Equal("Bob", colours[5].TakenBy);
			// WithModel keeps only the given type's entry, so "150:9,151:1" becomes "150:2", and a
			// count of 0 gives an empty string; StepModel stepping back from 0 gives 2.
			Assert.Equal("150:2", ShellRules.WithModel("150:9,151:1", 150, 2));
			Assert.Equal("", ShellRules.WithModel("150:1", 150, 0));
			Assert.Equal(2, ShellRules.StepModel(150, 0, -1));
		}
	}
}
