/*
 * Drives the player process through hosting, joining by room code, the rules check, the effects
 * and backdrop shots, and then resumes a killed client's seat inside the test process. Most tests
 * start the player through Player, which adds -noBackdrop. They poll the files it writes with
 * Until and then read its JSON reports. The resume test kills a hosting player, then builds a
 * ShellFlow here and steps it with PlayerFrames, whose tick calls the _resumed flow's Tick on each
 * frame. The collection defined here disables parallelization and is shared with the bench test
 * classes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Client.Shell;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>
	/// With DisableParallelization, the classes in this collection never run at the same time as
	/// other collections, so their player processes and servers do not overlap.
	/// </summary>
	[CollectionDefinition(nameof(JobsHostTests), DisableParallelization = true)]
	public class JobsHostTestsCollection { }

	/// <summary>
	/// The scripted host and join runs, the rules check, the effects and backdrop shots and the resume after a kill,
	/// each from the player's own start against the stand-in server.
	/// </summary>
	[Collection(nameof(JobsHostTests))]
	public class JobsHostTests : IClassFixture<LocalServer>, IDisposable
	{
		readonly string _endpoint;
		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-jobs").FullName;
		readonly PlayerFrames _frames;
		/// <summary>
		/// _resumed stays null until the resume test sets it, and the frame tick uses ?. so earlier
		/// frames skip it.
		/// </summary>
		ShellFlow _resumed;

		/// <summary>
		/// NoGame is never Ready or Settled and its Enter does nothing, so the ShellFlow in the
		/// resume test runs without loading any game scene.
		/// </summary>
		sealed class NoGame : IGameScene
		{
			public bool Ready => false;
			public bool Settled => false;
			public Task Enter(GameSession session, ShellFlow flow) => Task.CompletedTask;
			public void Exit(bool toShell) { }
		}

		public JobsHostTests(LocalServer server)
		{
			_endpoint = server.Endpoint;
			// The tick reads _resumed on each frame rather than once, so a flow assigned later is
			// still ticked.
			_frames = new PlayerFrames(() => _resumed?.Tick(Clock.NowMs));
		}

		public void Dispose() => _frames.Dispose();

		/// <summary>The player without the menu's backdrop.</summary>
		Process Player(string data, params string[] args) => PlayerProcess.Start(_endpoint, Path.Combine(_dir, data), args.Prepend("-noBackdrop").ToArray());

		/// <summary>Polls what a player writes until done; a TimeoutException naming what after the seconds.</summary>
		static void Until(Func<bool> done, int seconds, string what)
		{
			// Unlike PlayerFrames.Until, this polls every 5 ms without stepping frames, because
			// the player being watched runs in its own process.
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException(what);
				Thread.Sleep(5);
			}
		}

		[Fact]
		public void TheScriptedHostPlacesAStructureAndAJoinByItsCodeSeesIt()
		{
			string code = Path.Combine(_dir, "code.txt"), hosted = Path.Combine(_dir, "host.json"), joined = Path.Combine(_dir, "join.json");
			using Process host = Player("host", "-host", "-players", "2", "-smoke", hosted, "-codeFile", code);
			// The host writes the room code to -codeFile; waiting for a non-empty file avoids
			// reading it after it is created but before the code is written.
			Until(() => File.Exists(code) && new FileInfo(code).Length > 0, 90, "the room code");
			using Process join = Player("join", "-join", File.ReadAllText(code), "-smoke", joined);
			// The join is waited on first with the longer limit, and the host then has 30 seconds
			// to finish after it.
			PlayerProcess.Quits(join, 150);
			PlayerProcess.Quits(host, 30);

			JObject result = JObject.Parse(File.ReadAllText(hosted));
			Assert.Equal(0, host.ExitCode);
			Assert.True(result.Value<bool>("pass"), result.ToString());
			Assert.Equal(File.ReadAllText(code), result.Value<string>("roomCode"));
			// The host's report must show frame systems running and input ready, and ownRow must
			// be positive.
			Assert.True(result.Value<int>("frameSystems") > 0 && result.Value<bool>("inputReady"));
			Assert.True(result.Value<int>("ownRow") > 0);

			JObject seen = JObject.Parse(File.ReadAllText(joined));
			Assert.Equal(0, join.ExitCode);
			Assert.True(seen.Value<bool>("pass"), seen.ToString());
			// The joining player must see the structure at the same x where the host placed it,
			// and the owner it reports must be the host's session id.
			Assert.Equal(result["placed"]["x"], seen["seen"]["x"]);
			Assert.Equal(result.Value<string>("sessionId"), seen.Value<string>("seenOwner"));
		}

		[Fact]
		public void AJoinWithAWrongCodeEndsInTheRefusalAndExitsWithOne()
		{
			string smoke = Path.Combine(_dir, "bad.json");
			using Process join = Player("bad", "-join", "AAAAA", "-smoke", smoke);
			PlayerProcess.Quits(join, 60);
			JObject result = JObject.Parse(File.ReadAllText(smoke));
			Assert.Equal(1, join.ExitCode);
			Assert.False(result.Value<bool>("pass"));
			// The exact refusal text is compared, so any change to the server's message or the
			// client's "no room: " prefix breaks this test.
			Assert.Equal("no room: No room with that code.", result.Value<string>("error"));
		}

		[Fact]
		public void TheRulesCheckFindsTheSameVerdictsAndGridsInCSharpAndInTheBundle()
		{
			string report = Path.Combine(_dir, "rc.json");
			using Process check = Player("rc", "-rules-check", report);
			PlayerProcess.Quits(check, 120);
			JObject result = JObject.Parse(File.ReadAllText(report));
			Assert.Equal(0, check.ExitCode);
			Assert.True(result.Value<bool>("done"));
			// The placement verdicts from C# and from the JS bundle are compared as whole strings,
			// and the grids text must not contain DIFFER.
			Assert.Equal(result.Value<string>("placementVerdicts"), result.Value<string>("placementInJs"));
			Assert.DoesNotContain("DIFFER", result.Value<string>("grids"));
		}

		[Fact]
		public void TheEffectsRunShootsEachEffectAndQuits()
		{
			string shots = Path.Combine(_dir, "fx");
			using Process fx = Player("fx", "-host", "-fx", "shockwave,commander@1.5", "-fxShots", shots, "-fxDelay", "1", "-fxGap", "2");
			PlayerProcess.Quits(fx, 150);
			Assert.Equal(0, fx.ExitCode);
			Assert.True(File.Exists(Path.Combine(shots, "shockwave.png")) && File.Exists(Path.Combine(shots, "commander.png")));
		}

		[Fact]
		public void TheBackdropShotsAreTakenAndTheRunQuits()
		{
			string shots = Path.Combine(_dir, "backdrop");
			using Process menu = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "menu"), "-backdropShots", shots);
			PlayerProcess.Quits(menu, 150);
			Assert.Equal(0, menu.ExitCode);
			// Order sorts the names so the directory listing's order doesn't matter; exactly these
			// five files, and no others, must be present.
			Assert.Equal(new[] { "backdrop-04s.png", "backdrop-12s.png", "backdrop-20s.png", "backdrop-30s.png", "backdrop-45s.png" },
				Directory.GetFiles(shots).Select(Path.GetFileName).Order());
		}

		[Fact]
		public void AKilledClientsSeatIsOfferedAtTheNextStartAndResumed()
		{
			// The seat file is looked for in the killed player's data folder, because Player puts
			// that player's data under _dir/killed.
			var seat = new SeatStore(Path.Combine(_dir, "killed", "seat.json"));
			using (Process killed = Player("killed", "-host"))
			{
				// The finally kills the player even when the seat file never appears, so a timeout
				// leaves no process running.
				try { Until(() => File.Exists(seat.FilePath), 60, "the seat claimed in game"); }
				finally { killed.Kill(); }
				killed.WaitForExit();
			}
			// The token is read before the resume; its part before ':' is compared with the
			// resumed room's id below.
			string token = seat.Peek(out _);
			// The record counts as another running instance's until its heartbeat is SeatStore.AliveMs old.
			Until(() => seat.Load(SeatStore.NowMs) != "", 10, "the heartbeat gone stale");

			// Assigning _resumed in the same statement makes the PlayerFrames tick drive this flow
			// from the next frame on.
			var flow = _resumed = new ShellFlow(new PreferencesStore(Path.Combine(_dir, "prefs.json")), seat, new NoGame(), _endpoint, null);
			flow.Start();
			// Start must find the stale seat and raise the resume prompt before AnswerResume is
			// called.
			Assert.True(flow.State.ResumePrompt);
			flow.AnswerResume(true);
			// This uses the PlayerFrames default limit of 10 seconds.
			_frames.Until(() => flow.Session?.State?.session?.phase == "playing", "the resumed game");
			Assert.Equal(token.Split(':')[0], flow.Session.Room.RoomId);
			// The seat taken back, not a second member beside it.
			Assert.Equal(1, flow.Session.State.members.Count);
			Assert.True(flow.Session.State.members.ContainsKey(flow.Session.SessionId));
			Task leave = flow.Session.Leave();
			// Leave is waited on by stepping frames, because Step pumps the main-thread context
			// that any posted continuations need.
			_frames.Until(() => leave.IsCompleted, "the leave");
			flow.Dispose();
		}
	}
}
