/*
 * Runs the hosting player with a play script and with its built-in input script, then checks the
 * exit code and the text it logs. The play test writes its script into a temp folder, and the
 * player takes it through -playScript; the test then reads build.play.txt from that folder,
 * whether the run passed or not. This class's own collection disables parallelization, so these
 * player runs never overlap the other collections.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Perimeter.Tests
{
	[CollectionDefinition(nameof(JobsInGameTests), DisableParallelization = true)]
	public class JobsInGameTestsCollection { }

	/// <summary>The in-game job: the player hosts a game with -host and a play script builds and demolishes through the game's own input.</summary>
	[Collection(nameof(JobsInGameTests))]
	public class JobsInGameTests : IClassFixture<LocalServer>
	{
		readonly string _endpoint;
		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-ingame").FullName;

		public JobsInGameTests(LocalServer server) => _endpoint = server.Endpoint;

		[Fact]
		public void APlayScriptSelectsTheCommanderBuildsAPylonAndDemolishesIt()
		{
			string script = Path.Combine(_dir, "build.play");
			// The script waits for the game and for the loading screen to go, clicks the hero's
			// cell until the inspector title reads commander, finds a site, arms and places a
			// Pylon and waits for a count of 1, then presses Escape and x, clicks the site again
			// and waits for 0 before quitting.
			File.WriteAllLines(script, new[] { "waitgame 60", "waitnotui #loading-screen 30",
				"offset $look hero -8 -8", "pan $look", "clickcell hero", "waittext #inspector-panel > #title | commander | 5",
				"find cell $site 11 _ hero 3 10", "offset $look $site -14 -14", "pan $look", "arm Pylon", "clickcell $site",
				"waitcount struct:11:mine == 1 10", "key Escape", "key x", "clickcell $site", "waitcount struct:11:mine == 0 10", "quit" });
			using Process player = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "data"), "-noBackdrop", "-host", "-playScript", script);
			// A player still running after 90 seconds is killed here without failing straight
			// away, so the assertion below fails with the log in its message.
			if (!player.WaitForExit(90000)) player.Kill();
			string log = File.ReadAllText(Path.Combine(_dir, "build.play.txt"));
			Assert.True(player.HasExited && player.ExitCode == 0, log);
			// The log records each count the script waited for, so both lines together show that
			// the build and the demolish both happened.
			Assert.Contains("count struct:11:mine = 1", log);
			Assert.Contains("count struct:11:mine = 0", log);
		}

		[Fact]
		public void TheInputScriptWalksTheCameraBindingsAndPassesItsChecks()
		{
			using Process player = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "input"), "-host", "-inputScript", Path.Combine(_dir, "input-shots"));
			PlayerProcess.Quits(player, 120);
			// Output blocks until the redirected standard output has been read to its end, so
			// calling it after Quits returns everything the player printed.
			string output = PlayerProcess.Output(player);
			Assert.True(player.ExitCode == 0, output);
			Assert.Contains("[input script] all checks passed", output);
		}
	}
}
