/*
 * Tests the bench flow against one bench server that the whole class shares, built by LocalServer
 * with scale 1. A hand-made benchStatus frame first checks how BenchFeed decodes a report. A Bench
 * room is then hosted, taken to its first tick and switched to debug mode, after which BenchFeed
 * must report ready with the map's seed and the same seed as the server's camera path. Finally a
 * result is posted over HTTP and read back from the server's data folder. PlayerFrames pumps every
 * wait, giving up after 15 seconds.
 */
using System;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Client.Bench;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>A bench server at scale 1, for the whole class.</summary>
	public sealed class BenchServer : LocalServer
	{
		public BenchServer() : base(1) { }
	}

	[Collection("network")]
	public class BenchServerTests : IClassFixture<BenchServer>, IDisposable
	{
		readonly BenchServer _server;
		/// <summary>
		/// Constructing PlayerFrames installs the main-thread synchronization context, and Dispose
		/// puts the previous one back. The 15 seconds bound every Until and Await in this class.
		/// </summary>
		readonly PlayerFrames _frames = new PlayerFrames(seconds: 15);

		public BenchServerTests(BenchServer server) => _server = server;

		public void Dispose() => _frames.Dispose();

		[Fact]
		public void TheSandboxOfABenchRoomGetsBenchReadyOnThePathsSeedAndAPostedResultLandsInTheServersFolder()
		{
			string origin = ServerApi.HttpOriginOf(_server.Endpoint);
			using var http = new HttpClient();
			BenchFeed.Register();
			BenchFeed.Reset();
			// A report whose ready is nil is not ready, and the keys after it still read.
			var w = new MsgPackWriter();
			// A two-key map: ready is nil and seed is 7. The asserted (false, 7.0) shows that the
			// nil counts as not ready and that the seed after it still decodes.
			w.WriteMapHeader(2); w.WriteString("ready"); w.WriteNil(); w.WriteString("seed"); w.WriteNumber(7);
			Assert.True(GameSession.DispatchRoomData(CoreTests.Frame("benchStatus", w.ToArray())));
			Assert.Equal((false, 7.0), (BenchFeed.BenchReady, BenchFeed.BenchSeed));
			// Cleared again so that the hand-made seed of 7 cannot pass for the server's seed in
			// the checks below.
			BenchFeed.Reset();
			var session = new GameSession(_server.Endpoint);
			_frames.Await(session.Host("Bench"));
			session.SendLobbyCommanderReady();
			_frames.Until(() => session.HasCommanderSeat(), "the commander seat");
			session.Sender.SendStartGame();
			// Both conditions are awaited, so mapSeed is set before it is compared with
			// BenchFeed's seed.
			_frames.Until(() => session.State.session.phase == GameSession.PhasePlaying && session.State.mapSeed > 0, "the game start");
			session.SendClientLoaded();
			_frames.Until(() => session.State.tick > 0, "the first tick");
			// Reaching the first tick alone does not make the bench ready; the debug-mode switch
			// below does.
			Assert.False(BenchFeed.BenchReady);

			session.Sender.SendDebugMode(true);
			_frames.Until(() => BenchFeed.BenchReady, "benchReady");
			// The camera path's seed must equal both BenchFeed's seed and the session's mapSeed.
			JObject path = JObject.Parse(_frames.Await(http.GetStringAsync(origin + "/bench/results/camera-path")));
			Assert.Equal(path.Value<double>("seed"), BenchFeed.BenchSeed);
			Assert.Equal(session.State.mapSeed, BenchFeed.BenchSeed);
			Assert.Equal(1, BenchFeed.BenchScale);
			_frames.Until(() => session.State.entities.Count > 100, "the fixture's structures");

			// The body is checked byte for byte in DataDir/bench/run-1/result.json, so the server
			// stores it unchanged.
			HttpResponseMessage posted = _frames.Await(http.PostAsync(origin + "/bench/results/run-1/result.json", new StringContent("{\"valid\":true}")));
			Assert.True(posted.IsSuccessStatusCode);
			Assert.Equal("{\"valid\":true}", File.ReadAllText(Path.Combine(_server.DataDir, "bench", "run-1", "result.json")));
			_frames.Await(session.Leave());
		}
	}
}
