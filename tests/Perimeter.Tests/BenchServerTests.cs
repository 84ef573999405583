using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Client.Bench;
using Perimeter.Player;
using UnityEngine;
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
		readonly SynchronizationContext _outer = SynchronizationContext.Current;
		readonly MainThreadContext _main = new MainThreadContext();

		public BenchServerTests(BenchServer server)
		{
			_server = server;
			SynchronizationContext.SetSynchronizationContext(_main);
		}

		public void Dispose() => SynchronizationContext.SetSynchronizationContext(_outer);

		void Until(Func<bool> done, string what)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(15)) throw new TimeoutException(what);
				_main.Pump();
				PlayerHost.Step(0.016f);
				Thread.Sleep(5);
			}
		}

		T Await<T>(Task<T> task)
		{
			Until(() => task.IsCompleted, "the task");
			return task.GetAwaiter().GetResult();
		}

		void Await(Task task) => Await(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

		[Fact]
		public void TheSandboxOfABenchRoomGetsBenchReadyOnThePathsSeedAndAPostedResultLandsInTheServersFolder()
		{
			string origin = ServerApi.HttpOriginOf(_server.Endpoint);
			using var http = new HttpClient();
			BenchFeed.Register();
			BenchFeed.Reset();
			var session = new GameSession(_server.Endpoint);
			Await(session.Host("Bench"));
			session.SendLobbyCommanderReady();
			Until(() => session.HasCommanderSeat(), "the commander seat");
			session.Sender.SendStartGame();
			Until(() => session.State.session.phase == GameSession.PhasePlaying && session.State.mapSeed > 0, "the game start");
			session.SendClientLoaded();
			Until(() => session.State.tick > 0, "the first tick");
			Assert.False(BenchFeed.BenchReady);

			session.Sender.SendDebugMode(true);
			Until(() => BenchFeed.BenchReady, "benchReady");
			JObject path = JObject.Parse(Await(http.GetStringAsync(origin + "/bench/results/camera-path")));
			Assert.Equal(path.Value<double>("seed"), BenchFeed.BenchSeed);
			Assert.Equal(session.State.mapSeed, BenchFeed.BenchSeed);
			Assert.Equal(1, BenchFeed.BenchScale);
			Until(() => session.State.entities.Count > 100, "the fixture's structures");

			HttpResponseMessage posted = Await(http.PostAsync(origin + "/bench/results/run-1/result.json", new StringContent("{\"valid\":true}")));
			Assert.True(posted.IsSuccessStatusCode);
			Assert.Equal("{\"valid\":true}", File.ReadAllText(Path.Combine(_server.DataDir, "bench", "run-1", "result.json")));
			Await(session.Leave());
		}
	}
}
