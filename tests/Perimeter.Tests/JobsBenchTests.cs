/*
 * Runs the player as a separate process against a bench server fixture in benchmark, tour,
 * reconnect and structures-shot modes, then checks the files each run leaves behind. Each test
 * starts the player with PlayerProcess.Start and its own data subfolder, waits for it to quit with
 * PlayerProcess.Quits, and then parses the JSON or text it wrote. Both classes join the
 * JobsHostTests collection, whose definition turns off parallel runs, so these player processes
 * never run alongside that collection's other tests. LargeBenchServer gives the server a bench
 * scale of 4, so the structures shot can check for a thousand entities or more at every station.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>The bench and the reconnect test, each from the player's start against a bench server.</summary>
	[Collection(nameof(JobsHostTests))]
	public class JobsBenchTests : IClassFixture<BenchServer>
	{
		readonly BenchServer _server;
		/// <summary>
		/// xUnit makes a new class instance for each fact, so each test gets a fresh temp folder;
		/// the subfolders keep each run's persistent data apart.
		/// </summary>
		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-bench-jobs").FullName;

		public JobsBenchTests(BenchServer server) => _server = server;

		[Fact]
		public void TheBenchPostsItsResultWithAPictureAStation()
		{
			using Process bench = PlayerProcess.Start(_server.Endpoint, Path.Combine(_dir, "bench"), "-bench", "-runId", "r1");
			// Quits kills the player and fails the test if it is still running after 300 seconds,
			// so ExitCode is only read from a process that has exited.
			PlayerProcess.Quits(bench, 300);
			Assert.Equal(0, bench.ExitCode);
			// The result is read from the server's DataDir under bench/<runId>, so the "r1" passed
			// as -runId has to match the folder name here.
			string run = Path.Combine(_server.DataDir, "bench", "r1");
			JObject result = JObject.Parse(File.ReadAllText(Path.Combine(run, "result.json")));
			// Passing the whole JSON as the message shows every field when the run is not valid.
			Assert.True(result.Value<bool>("valid"), result.ToString());
			Assert.Equal("r1", result.Value<string>("runId"));
			// There must be one station-*.png for each entry in the stations array, so a missing
			// or extra picture fails.
			Assert.Equal(((JArray)result["stations"]).Count, Directory.GetFiles(run, "station-*.png").Length);
		}

		[Fact]
		public void ThePsoTourOnTheCommanderSeatPostsAValidResult()
		{
			using Process tour = PlayerProcess.Start(_server.Endpoint, Path.Combine(_dir, "pso"), "-bench", "-psoTour", "-runId", "pso");
			PlayerProcess.Quits(tour, 300);
			Assert.Equal(0, tour.ExitCode);
			JObject result = JObject.Parse(File.ReadAllText(Path.Combine(_server.DataDir, "bench", "pso", "result.json")));
			Assert.Equal("pso-tour.v1", result.Value<string>("schema"));
			Assert.True(result.Value<bool>("valid"), result.ToString());
		}

		[Fact]
		public void TheReconnectTestDropsAndResumesAndPassesItsChecks()
		{
			string report = Path.Combine(_dir, "rt.json");
			using Process test = PlayerProcess.Start(_server.Endpoint, Path.Combine(_dir, "rt"), "-reconnectTest", report, "-sandbox");
			PlayerProcess.Quits(test, 180);
			JObject result = JObject.Parse(File.ReadAllText(report));
			Assert.Equal(0, test.ExitCode);
			Assert.True(result.Value<bool>("ok"), result.ToString());
			// Exactly five named checks are expected, so adding or removing a check in the player
			// changes this count.
			Assert.Equal(5, ((JObject)result["checks"]).Count);
		}
	}

	/// <summary>A bench server at scale 4, whose map holds a thousand entities and more.</summary>
	public sealed class LargeBenchServer : LocalServer
	{
		/// <summary>
		/// The base constructor's first argument is the bench scale; anything above 0 builds a
		/// bench server.
		/// </summary>
		public LargeBenchServer() : base(4) { }
	}

	[Collection(nameof(JobsHostTests))]
	public class JobsStructuresShotTests : IClassFixture<LargeBenchServer>
	{
		readonly LargeBenchServer _server;

		public JobsStructuresShotTests(LargeBenchServer server) => _server = server;

		[Fact]
		public void TheStructuresShotWaitsForTheLargeMapThenShootsEveryStation()
		{
			string shots = Directory.CreateTempSubdirectory("perimeter-structures").FullName;
			using Process shot = PlayerProcess.Start(_server.Endpoint, Path.Combine(shots, "data"), "-benchScene", "-sandbox", "-structuresShot", shots);
			PlayerProcess.Quits(shot, 240);
			Assert.Equal(0, shot.ExitCode);
			string[] lines = File.ReadAllLines(Path.Combine(shots, "structures-shot.txt"));
			// Only lines containing ": entities=" describe a station; exactly five are expected.
			string[] stations = lines.Where(l => l.Contains(": entities=")).ToArray();
			Assert.Equal(5, stations.Length);
			// The count is the text after "entities=" up to the next space, so a line such as
			// "name: entities=1234 rest" gives 1234.
			Assert.All(stations, l => Assert.True(int.Parse(l.Split("entities=")[1].Split(' ')[0]) >= 1000, l));
			Assert.Equal(stations.Length, Directory.GetFiles(shots, "station-*.png").Length);
		}
	}
}
