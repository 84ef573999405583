/*
 * Registers the session gallery fixtures by name at start-up and builds the session views they
 * show from fixed data. NoActions fills every action interface with empty methods, so views can be
 * built and driven without side effects. Members builds a SessionView from a fixed roster of
 * three, optionally with one member disconnected and one still loading. The chat fixtures share
 * ChatFeedFixture.Fill, so the game chat and the bare feed show the same four entries.
 */
using System.Collections.Generic;
using Perimeter.Client.Hud.Panels;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery;

public static class SessionFixtures {
	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
	static void Register() {
		GalleryFixtures.Register("session-menu", () => new SessionMenuFixture());
		GalleryFixtures.Register("session-pause", () => new PauseFixture());
		GalleryFixtures.Register("session-chat", () => new ChatFixture());
		GalleryFixtures.Register("session-chat-feed", () => new ChatFeedFixture());
		GalleryFixtures.Register("session-status-line", () => new StatusLineFixture());
		GalleryFixtures.Register("session-control-groups", () => new ControlGroupsFixture());
		GalleryFixtures.Register("session-idle-engineers", () => new IdleEngineersFixture());
		GalleryFixtures.Register("session-sandbox", () => new SandboxFixture());
		GalleryFixtures.Register("session-match-result", () => new MatchResultFixture());
		GalleryFixtures.Register("session-supply", () => new SupplyFixture());
		GalleryFixtures.Register("session-ping-wheel", () => new PingWheelFixture());
	}

	/// <summary>
	/// GetRange takes the first count members, so count must be between 0 and 3. A larger value
	/// makes List.GetRange throw. With missing set, Bram is disconnected and Cas is not loaded, at
	/// 40 percent.
	/// </summary>
	internal static SessionView Members(int count, bool missing) {
		var view = new SessionView();
		var names = new List<SessionMember> {
			new() { Id = "a", Name = "Ana", ColorIndex = 5, Connected = true, Loaded = true },
			new() { Id = "b", Name = "Bram", ColorIndex = 1, Connected = !missing, Loaded = true },
			new() { Id = "c", Name = "Cas", ColorIndex = 3, Connected = true, Loaded = !missing, LoadPercent = 40 },
		};
		view.SetMembers(names.GetRange(0, count));
		return view;
	}
}

/// <summary>
/// Every method body is empty, so any button a view wires to these actions does nothing when
/// pressed.
/// </summary>
internal sealed class NoActions : ISessionMenuActions, IPauseActions, IControlGroupActions, IDebugToolsActions, ISupplyActions {
	public void CloseMenu() {}
	public void PauseGame() {}
	public void OpenSettings() {}
	public void OpenTechTree() {}
	public void OpenControls() {}
	public void SetSandbox(bool on) {}
	public void EndSession() {}
	public void LeaveSession() {}
	public void QuitToDesktop() {}
	public void Resume() {}
	public void DropPlayer(string playerId) {}
	public void Group(int slot, GroupClick click) {}
	public void Clear(int slot) {}
	public void SpawnMeteor() {}
	public void ArmCargoDrone() {}
	public void ArmHarvester() {}
	public void ArmEnemy(int enemyType) {}
	public void Locate(in SupplyEvent e) {}
}

internal sealed class SessionMenuFixture : GalleryFixture {
	SessionMenuView view = null!;
	public override string Name => "session-menu";
	public override string[] States => new[] { "open", "sandbox-on", "multiplayer", "paused", "hover", "confirm" };

	public override void Build(GalleryStage stage, string state) {
		// For this case the stage root picks by position, and Cleanup sets it back to Ignore.
		stage.Root.pickingMode = PickingMode.Position;
		view = new SessionMenuView(stage.Root, new NoActions());
		view.Bind(new SessionMenuModel {
			Open = true,
			WaveNumber = 7,
			Sandbox = state == "sandbox-on",
			Solo = state != "multiplayer",
			Paused = state == "paused",
			CanSettings = true,
			CanTechTree = false,
			CanLeave = true,
			CanQuit = true,
		});
		// "hover" forces the hover look on Resume and End and the focus look on Quit, so all three
		// appear at once.
		if (state == "hover") {
			view.Resume.ForceHover = true;
			view.End.ForceHover = true;
			view.Quit.ForceFocus = true;
		}
		stage.Cleanup = () => stage.Root.pickingMode = PickingMode.Ignore;
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		if (state == "confirm") {
			// The leave confirmation opens in AfterLayout, and Check fails "confirm" if Confirm is
			// not open.
			view.AskLeave();
		}
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		if (state == "multiplayer" && view.Sandbox.enabledSelf) {
			report.Fail("sandbox is enabled in a multiplayer session");
		}
		if (state == "confirm" && !view.Confirm.Open) {
			report.Fail("confirm did not open");
		}
	}
}

internal sealed class PauseFixture : GalleryFixture {
	PauseView view = null!;
	public override string Name => "session-pause";
	public override string[] States => new[] { "waiting", "manual", "resuming", "drop-confirm" };

	public override void Build(GalleryStage stage, string state) {
		view = new PauseView(stage.Root, new NoActions());
		// "waiting" and "drop-confirm" use the roster with missing members; "manual" and
		// "resuming" have everyone connected and loaded.
		var session = SessionFixtures.Members(3, state == "waiting" || state == "drop-confirm");
		switch (state) {
			case "manual":
				session.SetPause("manual", "Ana", 0);
				break;
			case "resuming":
				session.SetPause("", "", 3);
				break;
			default:
				// The default branch also covers "drop-confirm", which shows the waiting pause
				// with its drop prompt on top.
				session.SetPause("waiting", "", 0);
				break;
		}
		view.Bind(session);
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		if (state == "drop-confirm") {
			// The drop prompt targets Bram, who is disconnected in this state's roster.
			view.AskDrop("b", "Bram");
		}
	}
}

internal sealed class ChatFixture : GalleryFixture {
	ChatView view = null!;
	public override string Name => "session-chat";
	public override string[] States => new[] { "open-empty", "open", "limited", "lobby", "lobby-empty" };

	public override void Build(GalleryStage stage, string state) {
		var store = new ChatStore();
		var clock = stage.Context.Clock;
		// The two empty states skip Fill and start with no entries.
		if (state != "open-empty" && state != "lobby-empty") {
			ChatFeedFixture.Fill(store, clock.NowMs);
		}
		var lobby = state.StartsWith("lobby");
		// The lobby variant goes into an absolute 560×460 box at (40, 40) added to the root. The
		// game variant attaches to the root itself.
		var host = lobby ? new VisualElement { style = {
			position = Position.Absolute, left = 40, top = 40, width = 560, height = 460,
		} } : stage.Root;
		if (lobby) {
			stage.Root.Add(host);
		}
		view = new ChatView(host, lobby ? ChatVariant.Lobby : ChatVariant.Game, store, clock, null, SessionFixtures.Members(3, false));
		// Only the game variant is opened with a draft; the lobby view keeps the store closed.
		if (!lobby) {
			store.SetOpen(true);
			store.SetDraft("on my way");
		}
		if (state == "limited") {
			// Five sends are claimed at the same clock time before a sixth message is submitted.
			// Check then expects the view to report Limited.
			for (var i = 0; i < 5; i++) {
				store.ClaimSend(clock.NowMs);
			}
			store.SetDraft("one more");
			view.Submit();
		}
		view.Frame();
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		// Frame runs once in Build and again here, after layout.
		view.Frame();
	}

	public override void Check(GalleryStage stage, string state, GalleryCaseReport report) {
		if (state == "limited" && !view.Limited) {
			report.Fail("rate notice did not show");
		}
	}
}

internal sealed class ChatFeedFixture : GalleryFixture {
	ChatView view = null!;
	public override string Name => "session-chat-feed";
	public override string[] States => new[] { "feed" };
	public override bool Translucent => true;

	// A mate line, a joined row, one holding angle brackets, and a dropped row. No clock movement
	// in between, so the gallery run renders every row rather than the first expiry pass.
	internal static void Fill(ChatStore store, double now) {
		store.Receive(new ChatEntry { Id = 1, PlayerId = "a", Name = "Ana", ColorIndex = 5, Text = "Iron line is up on the north side." }, now);
		store.Receive(new ChatEntry { Id = 2, PlayerId = "b", Name = "Bram", ColorIndex = 1, Event = "joined" }, now);
		store.Receive(new ChatEntry { Id = 3, PlayerId = "c", Name = "Cas", ColorIndex = 3, Text = "Need Ammo at the east towers, <b>now</b>" }, now);
		store.Receive(new ChatEntry { Id = 4, PlayerId = "b", Name = "Bram", ColorIndex = 1, Event = "dropped" }, now);
	}

	public override void Build(GalleryStage stage, string state) {
		var store = new ChatStore();
		// All four entries are received at the current clock time, so they share one timestamp.
		Fill(store, stage.Context.Clock.NowMs);
		view = new ChatView(stage.Root, ChatVariant.Game, store, stage.Context.Clock, null, SessionFixtures.Members(3, false));
		view.Frame();
	}

	public override void AfterLayout(GalleryStage stage, string state) {
		view.Frame();
	}
}

internal sealed class StatusLineFixture : GalleryFixture {
	public override string Name => "session-status-line";
	public override string[] States => new[] { "compact", "detailed", "problem", "unknown-latency" };
	public override bool Translucent => true;

	public override void Build(GalleryStage stage, string state) {
		var view = new StatusLineView(stage.Root);
		// Only "detailed" uses this selection, through Copy.StatusSelection.
		var probe = new SelectionSlice { Kind = SelectionKind.Entity, Id = 412, X = 240, Y = 255, Hp = 820, Count = 3 };
		switch (state) {
			case "detailed":
				view.Bind(StatusDetail.Detailed, "connected K7XQ", 4211, Copy.StatusSelection(probe, "Smelter"), Copy.Refusal(1));
				break;
			case "problem":
				// "problem" passes StatusDetail.Off with a disconnect text and zero for the
				// numeric argument.
				view.Bind(StatusDetail.Off, "disconnected (code 1006)", 0, "", "");
				break;
			default:
				view.Bind(StatusDetail.Compact, "", 0, "", "");
				break;
		}
		// The second argument is -1 only in "unknown-latency" and 23.4 otherwise; 59.6 is the same
		// for every state.
		view.Frame(59.6, state == "unknown-latency" ? -1 : 23.4);
	}
}
