/*
 * Drives the in-game HUD through UI Toolkit events and the frame loop. Each instance resets static
 * world state, registers the game frame system, and attaches a sink that records every outgoing
 * message. It also creates a HudHost document and a MonoBehaviour that runs FrameLoop on each
 * Update. Tests send clicks and Enter presses to named elements, step PlayerFrames so the HUD
 * reacts, and then read the sink, the controller's state or element visibility. The remaining
 * tests call the HUD's rule helpers directly with fixed clocks and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Perimeter.Client;
using Perimeter.Client.Game;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Player;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>
	/// The HUD as the game scene holds it: a document with HudHost mounting every registered panel over
	/// the game core, run by the frame loop. Clicks and keys are sent to the panels' own elements; what
	/// the game sends is read from the sink, or from the stand-in server for the pause.
	/// </summary>
	[Collection("network")]
	public class HudTests : IClassFixture<LocalServer>, IDisposable
	{
		const string Me = "me";

		readonly string _endpoint;
		readonly List<(string Type, Dictionary<string, object> Fields)> _sent = new List<(string, Dictionary<string, object>)>();
		/// <summary>
		/// The owner "me" maps to 0 and every other owner to 1.
		/// </summary>
		readonly EntityMirror _mirror = new EntityMirror(owner => owner == Me ? 0 : 1);
		readonly IFrameSystem _game = new GameFrameSystem();
		/// <summary>
		/// Frames advance by a fixed 1/60 s, so timing does not depend on the real frame rate.
		/// </summary>
		readonly PlayerFrames _frames = new PlayerFrames(dt: 1f / 60f);
		readonly GameObject _loop, _document;
		readonly HudHost _hud;

		GameController Game => GameCore.Controller;
		VisualElement Root => _hud.Document.rootVisualElement;

		sealed class Sink : IMessageSink
		{
			readonly HudTests _t;
			public Sink(HudTests t) { _t = t; }

			/// <summary>
			/// Decodes the payload's top-level map and keeps only string-valued fields, skipping
			/// the rest. A zero-length payload reads nothing and records an empty field set. Every
			/// message is stored with its type, in send order.
			/// </summary>
			public void SendPacked(string type, byte[] payload, int length)
			{
				var fields = new Dictionary<string, object>();
				var r = new MsgPackReader(payload, 0, length);
				for (int n = length > 0 ? r.ReadMapHeader() : 0; n > 0; n--)
				{
					string key = r.ReadString();
					if (r.PeekKind() == MsgPackKind.String) fields[key] = r.ReadString();
					else r.Skip();
				}
				_t._sent.Add((type, fields));
			}
		}

		sealed class Loop : MonoBehaviour
		{
			/// <summary>
			/// Runs the frame loop on every Unity update, using Unity's frame time.
			/// </summary>
			void Update() => FrameLoop.Run(Time.deltaTime, null, null);
		}

		sealed class ManualClock : IHudClock
		{
			public double NowMs { get; set; }
		}

		/// <summary>
		/// The order matters. Initializers reset statics before World and the mirror are filled,
		/// systems are registered before InitAll, and the sink is attached before the role and the
		/// ready flag are set. The two final steps let the document and its panels exist before any
		/// test queries them.
		/// </summary>
		public HudTests(LocalServer server)
		{
			_endpoint = server.Endpoint;
			Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			World.Map = new MapInfo { Size = 64 };
			World.SessionId = Me;
			// Precomputes an entity kind for each type id from 0 to 399.
			World.KindByType = Enumerable.Range(0, 400).Select(t => (EntityKind)TypeTables.KindOf(t)).ToArray();
			_mirror.Clear();
			FrameSystems.Register(_game);
			FrameSystems.InitAll();
			GameCore.Attach(new Sink(this));
			Game.SetLocalRole(2);
			Game.SetGameReady(true);
			_loop = new GameObject("loop", typeof(Loop));
			_document = new GameObject("Hud", typeof(UIDocument), typeof(HudHost));
			_hud = _document.GetComponent<HudHost>();
			_frames.Step(2);
		}

		public void Dispose()
		{
			// Unity's Destroy takes effect at the end of a frame, so one step runs before the
			// systems shut down.
			UnityEngine.Object.Destroy(_document);
			UnityEngine.Object.Destroy(_loop);
			_frames.Step();
			FrameSystems.ShutdownAll();
			FrameSystems.Unregister(_game);
			_mirror.Clear();
			World.Map = null;
			_frames.Dispose();
		}

		void Add(int id, int type, int x, int y)
		{
			var row = new EntityRow { Id = id, Type = type, Owner = Me, X = x, Y = y, Hp = 100f };
			// Every added entity is owned by "me", has 100 hp and is stamped with time 10000.
			_mirror.Add(in row, new EntityState { id = id, type = type, owner = Me, x = x, y = y, hp = 100 }, 10000);
		}

		static void Click(VisualElement e, EventModifiers modifiers = EventModifiers.None)
		{
			// A pooled click with the given modifiers is aimed at the element itself so its own
			// handlers run; using returns the event to the pool.
			using (var click = ClickEvent.GetPooled(Vector2.zero, 0, 0, modifiers, 1))
			{
				click.target = e;
				e.SendEvent(click);
			}
		}

		static bool Shown(VisualElement e)
		{
			// Walks up through the parents. Any ancestor with display None hides the element, and
			// reaching a null parent means it is shown.
			for (; e != null; e = e.parent)
				if (e.resolvedStyle.display == DisplayStyle.None) return false;
			return true;
		}

		/// <summary>
		/// Matches buttons by their label against the upper-cased title, so callers may pass titles
		/// in any case.
		/// </summary>
		static SessionButton Choice(VisualElement within, string title) =>
			within.Query<SessionButton>().Where(b => b.Label.text == title.ToUpperInvariant()).First();

		void Type(TextField input, string text)
		{
			// Sets the value, sends Enter to the field, and steps one frame so the submit runs
			// through the frame loop.
			input.value = text;
			using (var enter = KeyDownEvent.GetPooled('\n', KeyCode.Return, EventModifiers.None))
			{
				enter.target = input;
				input.SendEvent(enter);
			}
			_frames.Step();
		}

		/// <summary>
		/// The text of every chat message sent so far, in order.
		/// </summary>
		List<string> Chats() => _sent.Where(m => m.Type == "chat").Select(m => (string)m.Fields["text"]).ToList();

		[Fact]
		public void TheHostMountsEveryRegisteredPanel()
		{
			Assert.Equal(HudPanels.Count, _hud.Panels.Count);
			Assert.NotNull(Root.Q("topbar-panel"));
			Assert.NotNull(Root.Q("inspector-dock"));
		}

		[Fact]
		public void ChatSendsUpToFiveLinesInFiveSecondsOfAtMost200Characters()
		{
			Game.State.RaiseChatOpen();
			_frames.Step(2);
			var input = Root.Q<TextField>("chat-input");
			Assert.True(Shown(input));
			// 250 characters are cut to 200, and sending closes the input.
			Type(input, new string('x', 250));
			Assert.Equal(new string('x', 200), Assert.Single(Chats()));
			Assert.False(Shown(input));

			for (int i = 2; i <= 6; i++)
			{
				Game.State.RaiseChatOpen();
				_frames.Step();
				Type(input, "line " + i);
			}
			Assert.Equal(5, Chats().Count);
			Assert.Equal("line 6", _hud.Chat.Draft);
			Assert.True(Shown(Root.Q<HudLabel>(null, "chat-notice")));
		}

		[Fact]
		public void PauseInTheSessionMenuPausesTheGameAndResumeInThePauseDialogResumesIt()
		{
			var session = new GameSession(_endpoint);
			try
			{
				// Hosts a real session on the local server and waits for the lobby. It then starts
				// the game, waits for the playing phase, and attaches the session as the game's
				// sink.
				Task host = session.Host("Ada", "private");
				_frames.Until(() => host.IsCompleted && session.State?.session?.phase == GameSession.PhaseLobby, "the lobby");
				session.Sender.SendStartGame();
				_frames.Until(() => session.State.session.phase == GameSession.PhasePlaying, "the game");
				GameCore.Attach(session);

				Game.SetMenuOpen(true);
				_frames.Step();
				// Pausing from the session modal must close the menu, and the server must record
				// the reason as manual.
				Click(Choice(Root.Q("session-modal"), "Pause game"));
				_frames.Until(() => HudSession.View.Paused, "the pause");
				Assert.False(Game.State.MenuOpen);
				VisualElement dialog = Root.Q("pause-modal");
				_frames.Until(() => Shown(dialog), "the pause dialog");
				Assert.Equal("manual", session.State.session.pauseReason);

				Click(Choice(dialog, "Resume"));
				_frames.Until(() => !HudSession.View.Paused, "the resume");
				// One extra frame after the view unpauses lets the dialog hide.
				_frames.Step();
				Assert.False(Shown(dialog));
			}
			finally
			{
				session.Dispose();
			}
		}

		[Fact]
		public void ControlGroupBarCtrlClickSetsShiftClickAddsAndClickRecalls()
		{
			// Two units of our own; slot 3 is the button under test.
			Add(1, (int)UnitType.Dragoon, 30, 30);
			Add(2, (int)UnitType.Ranger, 34, 30);
			_frames.Step();
			var slot = Root.Q<HudButton>("control-group-3");

			Game.SelectEntity(1);
			// Ctrl-click replaces group 3 with the selection and shift-click adds to it. A later
			// ctrl-click replaces it again, leaving only unit 2. A plain click then recalls the
			// group, so the selection changes from unit 1 to unit 2.
			Click(slot, EventModifiers.Control);
			Assert.Equal(new[] { 1 }, Game.State.Groups.Members(3).Select(m => m.Id));

			Game.SelectEntity(2);
			Click(slot, EventModifiers.Shift);
			Assert.Equal(new[] { 1, 2 }, Game.State.Groups.Members(3).Select(m => m.Id).OrderBy(i => i));

			Game.SelectEntity(2);
			Click(slot, EventModifiers.Control);
			Assert.Equal(new[] { 2 }, Game.State.Groups.Members(3).Select(m => m.Id));

			Game.SelectEntity(1);
			Click(slot);
			Assert.Equal(new[] { 2 }, Game.State.Selection.Entities.Select(e => e.Id));
		}

		[Fact]
		public void BuildPanelLocksTilesByTierResearchAndCapAndArmsTheToolOnClick()
		{
			Add(1, (int)UnitType.Commander, 30, 30);
			Game.SelectEntity(1);
			// Counts and caps are set so the solar tile reads CapBuilt(2, 2). Flush pushes them to
			// the HUD before the panel opens on the power category.
			_hud.Bridge.OnTechTier(1);
			_hud.Bridge.SetEconomyCounts(2, 0);
			_hud.Bridge.OnEconomyCaps(2, 0, 0);
			_hud.Bridge.Flush();
			_hud.Ui.BuildCategory = Array.IndexOf(BuildCatalog.CategoryIds, "power");
			_hud.Ui.BuildPanelOpen = true;
			_frames.Step(2);

			HudButton Tile(int type) => Root.Q<HudButton>("tile-" + type);
			string Lock(int type) => Tile(type).Q<HudLabel>(null, "build-tile-lock-text")?.text;
			HudButton solar = Tile((int)StructureType.SolarGeneratorT1);
			Assert.True(solar.ClassListContains("locked"));
			Assert.Equal(Copy.CapBuilt(2, 2), Lock((int)StructureType.SolarGeneratorT1));
			// A locked tile ignores the click, so build mode stays unarmed.
			Click(solar);
			Assert.NotEqual(ModeKind.Build, Game.State.Mode.Kind);

			// Dropping the count to 1 clears the lock, and the click then arms build mode with the
			// solar generator.
			_hud.Bridge.SetEconomyCounts(1, 0);
			_hud.Bridge.Flush();
			_frames.Step();
			Assert.False(solar.ClassListContains("locked"));
			Click(solar);
			Assert.Equal(ModeKind.Build, Game.State.Mode.Kind);
			Assert.Equal((int)StructureType.SolarGeneratorT1, Game.State.Mode.StructureType);

			// After the switch to role 1, BeltT2 shows the plain LOCKED text and the drone pad
			// names the research it needs. A team unlock of that research then clears the pad's
			// lock.
			Game.SetLocalRole(1);
			_hud.Ui.BuildCategory = Array.IndexOf(BuildCatalog.CategoryIds, "logistics");
			_frames.Step(2);
			Assert.Equal("LOCKED", Lock((int)StructureType.BeltT2));
			Assert.Equal(Copy.NeedsResearch("supply-drones"), Lock((int)StructureType.SupplyDronePad));
			_hud.Bridge.OnTeamUnlocks("supply-drones");
			_hud.Bridge.Flush();
			_frames.Step();
			Assert.False(Tile((int)StructureType.SupplyDronePad).ClassListContains("locked"));
		}

		[Fact]
		public void ThrottleCommitsAtMostEvery200Ms()
		{
			// The manual clock makes every time exact. The first mark at 1000 commits at once. The
			// marks at 1050 are held and merged, nothing fires at 1199, and at 1200 one commit
			// carries both slices OR'd together. A mark at 1500 is past the window and commits
			// immediately, making 3 commits.
			var clock = new ManualClock { NowMs = 1000 };
			var timer = new FrameTimer(clock);
			var commits = new List<(double At, int Slices)>();
			var throttle = new HudThrottle(clock, timer, null, s => commits.Add((clock.NowMs, s)), () => false);

			throttle.MarkDirty(HudStore.SliceResources);
			clock.NowMs = 1050;
			throttle.MarkDirty(HudStore.SliceWave);
			throttle.MarkDirty(HudStore.SliceHq);
			clock.NowMs = 1199;
			timer.Pump();
			Assert.Single(commits);
			clock.NowMs = 1200;
			timer.Pump();
			Assert.Equal(new[] { (1000d, HudStore.SliceResources), (1200d, HudStore.SliceWave | HudStore.SliceHq) }, commits);
			clock.NowMs = 1500;
			throttle.MarkDirty(HudStore.SliceLocal);
			Assert.Equal(3, commits.Count);
		}

		[Fact]
		public void MinimapMapsWorldToPixelsAndBackAndClipsLinesToTheMap()
		{
			// A world point converted to pixels and back must come out the same to 3 decimals. The
			// centre (32, 32) of a 64 map lands at the middle pixel.
			float cos = (float)Math.Cos(MinimapMath.DefaultRotation), sin = (float)Math.Sin(MinimapMath.DefaultRotation);
			float px = MinimapMath.PointX(12f, 40f, 64f, MinimapMath.MapPx, cos, sin);
			float py = MinimapMath.PointY(12f, 40f, 64f, MinimapMath.MapPx, cos, sin);
			MinimapMath.ToWorld(px, py, 64f, MinimapMath.MapPx, cos, sin, out float wx, out float wy);
			Assert.Equal(12f, wx, 3);
			Assert.Equal(40f, wy, 3);
			Assert.Equal(MinimapMath.MapPx / 2f, MinimapMath.PointX(32f, 32f, 64f, MinimapMath.MapPx, cos, sin), 3);
			// A map corner at 45 degrees touches the box edge.
			Assert.Equal(0f, MinimapMath.PointY(0f, 0f, 64f, MinimapMath.MapPx, cos, sin), 3);
			// x = 64 lies outside a 64 map, so the size itself is excluded; Clamp pulls (70, 10)
			// back inside.
			Assert.False(MinimapMath.InWorld(64f, 10f, 64f));
			float x = 70f, y = 10f;
			MinimapMath.Clamp(ref x, ref y, 64f);
			Assert.True(MinimapMath.InWorld(x, y, 64f));

			// A segment at y 5 from x -5 to 5 is cut at the left edge to start at 0. A segment at
			// y -1 lies wholly outside a 10 map and is rejected.
			float x0 = -5f, y0 = 5f, x1 = 5f, y1 = 5f;
			Assert.True(MinimapMath.ClipToMap(ref x0, ref y0, ref x1, ref y1, 10f));
			Assert.Equal((0f, 5f, 5f, 5f), (x0, y0, x1, y1));
			x0 = -5f; y0 = -1f; x1 = 20f; y1 = -1f;
			Assert.False(MinimapMath.ClipToMap(ref x0, ref y0, ref x1, ref y1, 10f));
			Assert.Equal(0f, MinimapMath.ViewRotation(new[] { 0f, -1f, 0f, -1f, 0f, 1f, 0f, 1f }, true), 4);
		}

		[Fact]
		public void FormatGroupsRoundsAndSignsNumbers()
		{
			// Large groups digits in threes with spaces and rounds -1234.5 away from zero. Delta
			// prints negatives with the Minus sign and zero as +0. Rate keeps one decimal below 10
			// and none at 10.2. Compact leaves 9999 whole and shows 12345 as 12.3k.
			Assert.Equal("1 234 567", HudFormat.Large(1234567));
			Assert.Equal("-1 235", HudFormat.Large(-1234.5));
			Assert.Equal(HudFormat.Minus + "3", HudFormat.Delta(-3.4));
			Assert.Equal("+0", HudFormat.Delta(0));
			Assert.Equal("+9.5", HudFormat.Rate(9.46));
			Assert.Equal("+10", HudFormat.Rate(10.2));
			Assert.Equal("12.3k", HudFormat.Compact(12345));
			Assert.Equal("750k", HudFormat.Compact(750000));
			Assert.Equal("9999", HudFormat.Compact(9999));
			// 125.4 s is 2 min 5 s, zero-padded by Timer. Clock shows 0.2 s as 0:01, rounding the
			// fraction up. Tiles drops the decimals once rounding reaches a whole number, as with
			// 2.96.
			Assert.Equal("02:05", HudFormat.Timer(125.4));
			Assert.Equal("0:01", HudFormat.Clock(0.2));
			Assert.Equal("0.5 tiles", HudFormat.Tiles(0.5));
			Assert.Equal("3 tiles", HudFormat.Tiles(2.96));
		}

		[Fact]
		public void DefeatShowsAfterTheDelayAndVictoryAfterItsOwn()
		{
			// A start of 0 means no defeat. From a start of 1000 the screen waits until 13000, and
			// DelayMs at 11000 returns the 2000 ms still left, or 0 with no start.
			Assert.False(DefeatRules.Visible(0, 99999));
			Assert.False(DefeatRules.Visible(1000, 12999));
			Assert.True(DefeatRules.Visible(1000, 13000));
			Assert.Equal(2000, DefeatRules.DelayMs(1000, 11000));
			Assert.Equal(0, DefeatRules.DelayMs(0, 11000));
			// Victory becomes ready 1200 ms after its time of 5000, failing at 6199 and passing at
			// 6200. Defeat with no start is ready at once, but one started at 1000 is not ready by
			// 5000.
			Assert.False(DefeatRules.Ready("victory", 0, 5000, 6199));
			Assert.True(DefeatRules.Ready("victory", 0, 5000, 6200));
			Assert.True(DefeatRules.Ready("defeat", 0, 0, 1));
			Assert.False(DefeatRules.Ready("defeat", 1000, 0, 5000));
		}

		[Fact]
		public void PauseListsMissingMembersAndTitlesTheReason()
		{
			// b is disconnected and c is still loading at 40%, so both count as missing while a
			// does not.
			var members = new[]
			{
				new SessionMember { Id = "a", Connected = true, Loaded = true },
				new SessionMember { Id = "b", Connected = false, Loaded = true },
				new SessionMember { Id = "c", Connected = true, Loaded = false, LoadPercent = 40 },
			};
			var missing = new List<SessionMember>();
			PauseRules.Missing(members, missing);
			Assert.Equal(new[] { "b", "c" }, missing.Select(m => m.Id));
			Assert.Equal(new[] { "Ready", "Disconnected", Copy.PauseLoading(40) }, members.Select(m => PauseRules.WaitState(m)));
			// Each reason string maps to a title, and an empty reason reads as Resuming.
			Assert.Equal("Waiting for player", PauseRules.Title("waiting"));
			Assert.Equal("Paused", PauseRules.Title("manual"));
			Assert.Equal("Resuming", PauseRules.Title(""));
		}

		[Fact]
		public void RefitRowsFollowFittingOwnershipTierAndPrerequisites()
		{
			// With an empty loadout, the fitted module's own row shows ABORT and a row while
			// another module is fitted shows ACU BUSY. A module below its tech tier is locked and
			// not live, and an owned module with nothing fitted reads SWITCH ON.
			int Module(string id) => CommanderModuleTable.IndexOf(id);
			var loadout = new CommanderLoadout();
			int rapid = Module("rapid-cannon"), heavy = Module("heavy-cannon");
			Assert.Equal("ABORT", RefitRules.For(rapid, loadout, "rapid-cannon", 3).State);
			Assert.Equal("ACU BUSY", RefitRules.For(rapid, loadout, "heavy-cannon", 3).State);
			var need = (int)SimTables.COMMANDER_MODULES.items[rapid].techTier;
			RefitRowState locked = RefitRules.For(rapid, loadout, "", need - 1);
			Assert.Equal(("locked", false), (locked.Kind, locked.Live));
			loadout.Owned.Add(heavy);
			Assert.Equal(("SWITCH ON", true), (RefitRules.For(heavy, loadout, "", 3).State, RefitRules.For(heavy, loadout, "", 3).Live));
		}

		[Fact]
		public void ChatCleansTextAndLimitsTheSendRate()
		{
			// The null, the direction override and the BOM are dropped, leaving "a b"; text with
			// nothing printable gives null. 250 emoji are cut to 200, each two UTF-16 units long,
			// so Length is 400: the limit counts characters, not code units.
			Assert.Equal("a b", ChatRules.Sanitise("  a\u0000\u202E\t b \uFEFF"));
			Assert.Null(ChatRules.Sanitise(" \u0007 "));
			string emoji = string.Concat(Enumerable.Repeat("\U0001F600", 250));
			Assert.Equal(400, ChatRules.Sanitise(emoji).Length);
			// The feed stays fully opaque up to 8000 ms, is half faded at 9000 and gone at 10000.
			Assert.Equal(1f, ChatRules.FeedOpacity(8000));
			Assert.Equal(0.5f, ChatRules.FeedOpacity(9000), 3);
			Assert.Equal(0f, ChatRules.FeedOpacity(10000));

			// RateLimit sends starting at 1000 all succeed. At 5999 the window still holds them,
			// and at 6001 the first send is more than 5000 ms old, so one more is allowed.
			var store = new ChatStore();
			for (int i = 0; i < ChatStore.RateLimit; i++) Assert.True(store.ClaimSend(1000 + i));
			Assert.False(store.ClaimSend(5999));
			Assert.True(store.ClaimSend(6001));
		}
	}
}
