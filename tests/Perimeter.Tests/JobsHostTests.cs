using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Client.Shell;
using Perimeter.Player;
using UnityEngine;
using Xunit;

namespace Perimeter.Tests
{
	[CollectionDefinition(nameof(JobsHostTests), DisableParallelization = true)]
	public class JobsHostTestsCollection { }

	/// <summary>
	/// The scripted host and join runs and the resume after a kill, each from the player's own start against the
	/// stand-in server.
	/// </summary>
	[Collection(nameof(JobsHostTests))]
	public class JobsHostTests : IClassFixture<LocalServer>, IDisposable
	{
		readonly string _endpoint;
		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-jobs").FullName;
		readonly SynchronizationContext _outer = SynchronizationContext.Current;
		readonly MainThreadContext _main = new MainThreadContext();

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
			SynchronizationContext.SetSynchronizationContext(_main);
		}

		public void Dispose() => SynchronizationContext.SetSynchronizationContext(_outer);

		/// <summary>The player with the game's flags, its persistent data in a folder of its own.</summary>
		Process Player(string data, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.Environment["PERIMETER_DATA"] = Path.Combine(_dir, data);
			foreach (string arg in new[] { typeof(Program).Assembly.Location, "-noBackdrop", "-server", _endpoint })
				start.ArgumentList.Add(arg);
			foreach (string arg in args) start.ArgumentList.Add(arg);
			Process player = Process.Start(start);
			player.StandardOutput.ReadToEndAsync();
			player.StandardError.ReadToEndAsync();
			return player;
		}

		/// <summary>Waits for the player to quit; one still running after the time is killed and the test fails.</summary>
		static void Quits(Process player, int seconds)
		{
			if (player.WaitForExit(seconds * 1000)) return;
			player.Kill();
			Assert.Fail("the player did not quit");
		}

		static void Until(Func<bool> done, int seconds, string what, Action frame)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException(what);
				frame();
				Thread.Sleep(5);
			}
		}

		[Fact]
		public void TheScriptedHostStartsPlacesAStructureAndWritesItsSmokePass()
		{
			string smoke = Path.Combine(_dir, "host.json"), code = Path.Combine(_dir, "code.txt");
			using Process host = Player("host", "-host", "-smoke", smoke, "-codeFile", code);
			Quits(host, 120);
			JObject result = JObject.Parse(File.ReadAllText(smoke));
			Assert.Equal(0, host.ExitCode);
			Assert.True(result.Value<bool>("pass"), result.ToString());
			Assert.Equal(File.ReadAllText(code), result.Value<string>("roomCode"));
			Assert.True(result.Value<int>("frameSystems") > 0 && result.Value<bool>("inputReady"));
			Assert.True(result.Value<int>("ownRow") > 0);
		}

		[Fact]
		public void AJoinWithAWrongCodeEndsInTheRefusalAndExitsWithOne()
		{
			string smoke = Path.Combine(_dir, "join.json");
			using Process join = Player("join", "-join", "AAAAA", "-smoke", smoke);
			Quits(join, 60);
			JObject result = JObject.Parse(File.ReadAllText(smoke));
			Assert.Equal(1, join.ExitCode);
			Assert.False(result.Value<bool>("pass"));
			Assert.Equal("no room: No room with that code.", result.Value<string>("error"));
		}

		[Fact]
		public void AKilledClientsSeatIsOfferedAtTheNextStartAndResumed()
		{
			var seat = new SeatStore(Path.Combine(_dir, "killed", "seat.json"));
			using (Process killed = Player("killed", "-host"))
			{
				try { Until(() => File.Exists(seat.FilePath), 60, "the seat claimed in game", () => { }); }
				finally { killed.Kill(); }
				killed.WaitForExit();
			}
			string token = seat.Peek(out _);
			// The record counts as another running instance's until its heartbeat is SeatStore.AliveMs old.
			Until(() => seat.Load(SeatStore.NowMs) != "", 10, "the heartbeat gone stale", () => { });

			var flow = new ShellFlow(new PreferencesStore(Path.Combine(_dir, "prefs.json")), seat, new NoGame(), _endpoint, null);
			flow.Start();
			Assert.True(flow.State.ResumePrompt);
			flow.AnswerResume(true);
			void Frame()
			{
				_main.Pump();
				flow.Tick(Clock.NowMs);
				PlayerHost.Step(0.016f);
			}
			Until(() => flow.Session?.State?.session?.phase == "playing", 10, "the resumed game", Frame);
			Assert.Equal(token.Split(':')[0], flow.Session.Room.RoomId);
			// The seat taken back, not a second member beside it.
			Assert.Equal(1, flow.Session.State.members.Count);
			Assert.True(flow.Session.State.members.ContainsKey(flow.Session.SessionId));
			Task leave = flow.Session.Leave();
			Until(() => leave.IsCompleted, 10, "the leave", Frame);
			flow.Dispose();
		}
	}
}
