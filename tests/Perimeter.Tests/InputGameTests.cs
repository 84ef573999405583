/*
 * Plays mouse and keyboard input through Unity's input system into the input, game, build and
 * order frame systems, which the frame loop runs on each stepped player frame. Tests place
 * entities in the mirror at cell coordinates and turn cells into screen points through the camera
 * rig. They press and release controls across separate frames, then check the controller's
 * selection, mode and menu state or the messages the sink recorded. The controller reads its clock
 * from _now, so rate windows move only when a test advances it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Perimeter.Client;
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>
	/// The input and game parts as the program joins them: the input, game, build and order frame systems
	/// run by the frame loop on the player loop, a map of 64 cells under the camera rig, and the stand-in
	/// keyboard and mouse pressed between frames. What the game sends is read from the sink.
	/// </summary>
	[CollectionDefinition(nameof(InputGameTests), DisableParallelization = true)]
	public class InputGameTestsCollection { }

	[Collection(nameof(InputGameTests))]
	public class InputGameTests : IDisposable
	{
		const string Me = "me", Foe = "foe";
		const int Dragoon = (int)UnitType.Dragoon, Ranger = (int)UnitType.Ranger, Runner = 200;

		readonly List<(string Type, Dictionary<string, object> Fields)> _sent = new List<(string, Dictionary<string, object>)>();
		readonly EntityMirror _mirror = new EntityMirror(owner => owner == Me ? 0 : 1);
		/// <summary>
		/// All four systems are registered before InitAll and unregistered in Dispose.
		/// </summary>
		readonly IFrameSystem[] _systems = { new InputFrameSystem(), new GameFrameSystem(), new BuildFrameSystem(), new OrdersFrameSystem() };
		readonly GameObject _loop;
		readonly CameraRig _rig;
		/// <summary>
		/// The game clock in milliseconds; Game.NowMs reads it live.
		/// </summary>
		double _now = 10000;

		GameController Game => GameCore.Controller;
		static Keyboard Keys => Keyboard.current;
		static Mouse Mouse => Mouse.current;

		sealed class Sink : IMessageSink
		{
			readonly InputGameTests _t;
			public Sink(InputGameTests t) { _t = t; }

			public void SendPacked(string type, byte[] payload, int length)
			{
				var fields = new Dictionary<string, object>();
				var r = new MsgPackReader(payload, 0, length);
				// Numeric fields are kept as double and booleans as bool, and strings and
				// everything else are skipped. This is why the assertions compare with doubles
				// such as 26.5.
				for (int n = r.ReadMapHeader(); n > 0; n--)
				{
					string key = r.ReadString();
					switch (r.PeekKind())
					{
						case MsgPackKind.Int: case MsgPackKind.Float: fields[key] = r.ReadDouble(); break;
						case MsgPackKind.Bool: fields[key] = r.ReadBool(); break;
						default: r.Skip(); break;
					}
				}
				_t._sent.Add((type, fields));
			}
		}

		/// <summary>The game's boot does this each frame.</summary>
		sealed class Loop : MonoBehaviour
		{
			void Update() => FrameLoop.Run(Time.deltaTime, null, null);
		}

		public InputGameTests()
		{
			Perimeter.Player.Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			World.Map = new MapInfo { Size = 64 };
			World.SessionId = Me;
			World.KindByType = Enumerable.Range(0, 400).Select(t => (EntityKind)TypeTables.KindOf(t)).ToArray();
			_mirror.Clear();
			_rig = new CameraRig(64);
			_rig.SetView(32f, 32f, 24f, 0f);
			foreach (IFrameSystem s in _systems) FrameSystems.Register(s);
			FrameSystems.InitAll();
			GameCore.Attach(new Sink(this));
			Game.NowMs = () => _now;
			Game.SetLocalRole(2);
			Game.SetGameReady(true);
			_loop = new GameObject("loop", typeof(Loop));
			// The pointer starts at screen centre, so the first frame has a defined position.
			Mouse.MoveTo(new Vector2(Screen.width / 2f, Screen.height / 2f));
			Step();
		}

		public void Dispose()
		{
			// Every keyboard button and both mouse buttons are released, and a frame is stepped so
			// the releases are seen before the systems are torn down.
			foreach (var key in Keys.allControls.OfType<UnityEngine.InputSystem.Controls.ButtonControl>()) key.Release();
			Mouse.leftButton.Release();
			Mouse.rightButton.Release();
			Step();
			UnityEngine.Object.Destroy(_loop);
			FrameSystems.ShutdownAll();
			foreach (IFrameSystem s in _systems) FrameSystems.Unregister(s);
			_mirror.Clear();
			World.Map = null;
			RulesSession.Client = null;
		}

		static void Step(int frames = 1)
		{
			// Advances PlayerHost by 1/60 s for each frame.
			for (int i = 0; i < frames; i++) PlayerHost.Step(1f / 60f);
		}

		int Add(int id, int type, string owner, int x, int y)
		{
			var row = new EntityRow { Id = id, Type = type, Owner = owner, X = x, Y = y, Hp = 100f };
			_mirror.Add(in row, new EntityState { id = id, type = type, owner = owner, x = x, y = y, hp = 100 }, _now);
			return id;
		}

		Vector2 ScreenOf(float x, float y)
		{
			// Cells are addressed by their centre, so cell (30, 30) is projected from (30.5, 0,
			// 30.5) on the ground plane.
			Vector3 p = _rig.WorldToScreen(new Vector3(x + 0.5f, 0f, y + 0.5f));
			return new Vector2(p.x, p.y);
		}

		static void Click(Vector2 at, UnityEngine.InputSystem.Controls.ButtonControl button = null)
		{
			button ??= Mouse.leftButton;
			Mouse.MoveTo(at);
			Step();
			button.Press();
			Step();
			button.Release();
			Step();
		}

		static void Tap(params Key[] keys)
		{
			// All keys go down together in one frame and come up in reverse order the next, so a
			// chord such as Ctrl+3 reads as held while the digit is down.
			foreach (Key k in keys) Keys[k].Press();
			Step();
			foreach (Key k in keys.Reverse()) Keys[k].Release();
			Step();
		}

		List<(string Type, Dictionary<string, object> Fields)> Sent(string type) => _sent.Where(m => m.Type == type).ToList();

		[Fact]
		public void LeftClickSelectsTheUnitUnderThePointer()
		{
			int mine = Add(1, Dragoon, Me, 30, 30);
			Add(2, Dragoon, Me, 36, 30);
			Click(ScreenOf(30, 30));
			Assert.Equal(new[] { mine }, Game.State.Selection.Entities.Select(e => e.Id));
		}

		[Fact]
		public void DragSelectsOwnUnitsInTheRectangleOnly()
		{
			int a = Add(1, Dragoon, Me, 28, 28), b = Add(2, Ranger, Me, 31, 31);
			Add(3, Runner, Foe, 29, 29);
			Add(4, Dragoon, Me, 44, 44);
			Vector2 pa = ScreenOf(28, 28), pb = ScreenOf(31, 31);
			// The box pads the two screen points by 15 px on each side, so it covers the foe at
			// (29, 29) between them but not the unit at (44, 44). Only a and b may end up
			// selected.
			Vector2 from = Vector2.Min(pa, pb) - new Vector2(15f, 15f), to = Vector2.Max(pa, pb) + new Vector2(15f, 15f);
			Mouse.MoveTo(from);
			Step();
			Mouse.leftButton.Press();
			Step();
			// An intermediate move gives the drag a frame in motion before it reaches the far
			// corner.
			Mouse.MoveTo(Vector2.Lerp(from, to, 0.5f));
			Step();
			Mouse.MoveTo(to);
			Step();
			Mouse.leftButton.Release();
			Step();
			Assert.Equal(new[] { a, b }, Game.State.Selection.Entities.Select(e => e.Id).OrderBy(i => i));
		}

		[Fact]
		public void DoubleClickSelectsTheOwnUnitsOfThatTypeOnScreen()
		{
			int a = Add(1, Dragoon, Me, 30, 30), b = Add(2, Dragoon, Me, 34, 33);
			Add(3, Ranger, Me, 32, 28);
			Add(4, Dragoon, Foe, 28, 33);
			// Two clicks on the same cell with the game clock unchanged make the second one widen
			// the selection to our own Dragoons on screen. The Ranger and the foe's Dragoon stay
			// out.
			Click(ScreenOf(30, 30));
			Assert.Equal(new[] { a }, Game.State.Selection.Entities.Select(e => e.Id));
			Click(ScreenOf(30, 30));
			Assert.Equal(new[] { a, b }, Game.State.Selection.Entities.Select(e => e.Id).Distinct().OrderBy(i => i));
		}

		[Fact]
		public void CtrlDigitStoresAControlGroupAndTheDigitRecallsIt()
		{
			int a = Add(1, Dragoon, Me, 30, 30);
			Add(2, Dragoon, Me, 36, 36);
			Click(ScreenOf(30, 30));
			// Ctrl+3 stores the selection in group 3, Escape clears the selection, and 3 alone
			// restores it.
			Tap(Key.LeftCtrl, Key.Digit3);
			Tap(Key.Escape);
			Assert.Equal(0, Game.State.Selection.Count);
			Tap(Key.Digit3);
			Assert.Equal(new[] { a }, Game.State.Selection.Entities.Select(e => e.Id));
		}

		[Fact]
		public void RightClickOnAnEnemyAttacksAndOnGroundMoves()
		{
			int mine = Add(1, Dragoon, Me, 30, 30);
			int foe = Add(2, Runner, Foe, 34, 30);
			Click(ScreenOf(30, 30));
			// The right click on the foe's cell must send an attack with its id, and the one on
			// open ground a move to the cell centre, 26.5 and 35.5.
			Click(ScreenOf(34, 30), Mouse.rightButton);
			Click(ScreenOf(26, 35), Mouse.rightButton);
			var orders = Sent("commanderOrder");
			Assert.Equal(2, orders.Count);
			Assert.Equal((double)mine, orders[0].Fields["unitId"]);
			Assert.Equal((double)CommanderOrderKind.Attack, orders[0].Fields["order"]);
			Assert.Equal((double)foe, orders[0].Fields["targetId"]);
			Assert.Equal((double)CommanderOrderKind.Move, orders[1].Fields["order"]);
			Assert.Equal(26.5, orders[1].Fields["x"]);
			Assert.Equal(35.5, orders[1].Fields["y"]);
		}

		[Fact]
		public void ClickingTheGroundWithABuildingArmedSendsPlaceStructure()
		{
			// Uses a map generated from 7 and 1 with a rules client, so placement comes from the
			// rules. The rig is resized to that map and recentred on the HQ.
			World.Map = RulesHost.Instance.GenerateMap(7, 1);
			RulesSession.Client = new RulesClient(RulesHost.Instance.Js);
			int hx = World.Map.HqX, hy = World.Map.HqY, turret = (int)StructureType.GunTurret;
			_rig.GridSize = World.Map.Size;
			_rig.SetView(hx, hy, 24f, 0f);
			Add(1, (int)UnitType.EngineerT1, Me, hx + 6, hy + 6);
			Click(ScreenOf(hx + 6, hy + 6));
			(int x, int y) = Enumerable.Range(3, 8).Select(d => (hx - d, hy + 1)).First(c => RulesSession.Client.Validate(turret, c.Item1, c.Item2, 0) < 0);
			// The target is the first cell 3 to 10 west of the HQ, one row down, whose Validate
			// result is negative. Arming the turret and clicking there must send exactly one
			// placeStructure and return the mode to idle.
			Game.ArmBuild(turret);
			Click(ScreenOf(x, y));
			var place = Assert.Single(Sent("placeStructure"));
			Assert.Equal((double)turret, place.Fields["structureType"]);
			Assert.Equal((double)x, place.Fields["x"]);
			Assert.Equal((double)y, place.Fields["y"]);
			Assert.Equal(ModeKind.Idle, Game.State.Mode.Kind);
		}

		[Fact]
		public void AltClickPingsAtMostFourTimesInThreeSeconds()
		{
			Keys[Key.LeftAlt].Press();
			// Alt stays held across five clicks on one cell, and only four pings go out inside the
			// window.
			for (int i = 0; i < 5; i++) Click(ScreenOf(20, 20));
			Assert.Equal(4, Sent("ping").Count);
			Assert.Equal(20.0, Sent("ping")[0].Fields["x"]);
			// Moving _now one past the window lets the next ping through.
			_now += PingRules.PING_RATE_WINDOW_MS + 1;
			Click(ScreenOf(20, 20));
			Assert.Equal(5, Sent("ping").Count);
			Keys[Key.LeftAlt].Release();
		}

		[Fact]
		public void EscapeUndoesOneThingAtATimeInItsOrder()
		{
			int a = Add(1, Dragoon, Me, 30, 30);
			Click(ScreenOf(30, 30));

			// A ping held with Alt goes first, and nothing is sent.
			Mouse.MoveTo(ScreenOf(20, 20));
			// With Alt held and the button down, a ping is in progress. Escape cancels it before
			// the release, so nothing is sent.
			Keys[Key.LeftAlt].Press();
			Step();
			Mouse.leftButton.Press();
			Step();
			Assert.True(Game.State.Ping.Active);
			Tap(Key.Escape);
			Assert.False(Game.State.Ping.Active);
			Keys[Key.LeftAlt].Release();
			Mouse.leftButton.Release();
			Step();

			// Then a live box select, keeping the selection.
			Mouse.leftButton.Press();
			Step();
			Tap(Key.Escape);
			Assert.False(OrdersCore.Input.Marquee.Held);
			Mouse.leftButton.Release();
			Step();
			Assert.Equal(new[] { a }, Game.State.Selection.Entities.Select(e => e.Id));

			// Then the selection, then the menu opens, then it closes.
			Tap(Key.Escape);
			Assert.Equal(0, Game.State.Selection.Count);
			Assert.False(Game.State.MenuOpen);
			Tap(Key.Escape);
			Assert.True(Game.State.MenuOpen);
			Tap(Key.Escape);
			Assert.False(Game.State.MenuOpen);
			Assert.Empty(Sent("ping"));
		}

		[Fact]
		public void ARebindSwapsWithAnotherEntryAndRefusesAFixedKey()
		{
			// Works on a copy of the bindings. Listen records the next key pressed as a control
			// path. Binding Group1 to 2, which Group2 already holds, plans a swap, and Group2 then
			// takes Group1's old key 1.
			InputActionAsset asset = KeyBindings.CreateCopy("");
			KeyEntry group1 = KeyBindings.Find("Hotkeys/Group1");
			string picked = null;
			KeyBindings.Listen(asset, group1, path => picked = path, () => { });
			Tap(Key.Digit2);
			Assert.Equal("<Keyboard>/2", picked);

			KeyPlan swap = KeyBindings.Plan(asset, group1, picked);
			Assert.Equal(KeyPlanKind.Swap, swap.Kind);
			Assert.True(KeyBindings.Commit(asset, group1, swap));
			Assert.Equal("<Keyboard>/2", KeyBindings.PathOf(asset, group1));
			Assert.Equal("<Keyboard>/1", KeyBindings.PathOf(asset, KeyBindings.Find("Hotkeys/Group2")));

			KeyBindings.Listen(asset, group1, path => picked = path, () => { });
			// Enter belongs to the fixed EnterChat entry. The plan is refused and names that
			// entry, and Commit leaves Group1 on 2.
			Tap(Key.Enter);
			KeyPlan refused = KeyBindings.Plan(asset, group1, picked);
			Assert.Equal(KeyPlanKind.Refused, refused.Kind);
			Assert.Equal("Hotkeys/EnterChat", refused.OtherId);
			Assert.False(KeyBindings.Commit(asset, group1, refused));
			Assert.Equal("<Keyboard>/2", KeyBindings.PathOf(asset, group1));
		}
	}
}
