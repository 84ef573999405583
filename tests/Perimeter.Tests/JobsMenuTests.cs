using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Perimeter.Client;
using Perimeter.Player;
using Xunit;

namespace Perimeter.Tests
{
	[CollectionDefinition(nameof(JobsMenuTests), DisableParallelization = true)]
	public class JobsMenuTestsCollection { }

	/// <summary>
	/// The README's play scripts for the menus and the tutorial (examples/), run by the player against the stand-in server
	/// started on examples/menus-data, as the README runs them.
	/// </summary>
	[Collection(nameof(JobsMenuTests))]
	public class JobsMenuTests : IDisposable
	{
		static readonly string Examples = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "examples"));
		static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-menus").FullName;
		readonly SynchronizationContext _outer = SynchronizationContext.Current;
		readonly MainThreadContext _main = new MainThreadContext();
		readonly WebApplication _server;
		readonly string _endpoint;

		public JobsMenuTests()
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_server = Perimeter.Server.Program.Build(port, Path.Combine(Examples, "menus-data"));
			_server.StartAsync().GetAwaiter().GetResult();
			_endpoint = "ws://127.0.0.1:" + port;
			SynchronizationContext.SetSynchronizationContext(_main);
		}

		public void Dispose()
		{
			SynchronizationContext.SetSynchronizationContext(_outer);
			_server.StopAsync().GetAwaiter().GetResult();
		}

		/// <summary>The player run with the script and flags until it quits, this thread's sessions pumped meanwhile; its exit code and log.</summary>
		(int code, string log) Play(string script, params string[] flags)
		{
			using Process player = JobsHostTests.Start(_endpoint, Path.Combine(_dir, "data"), new[] { "-noBackdrop", "-prefs", Path.Combine(_dir, "prefs.json"),
				"-playScript", Path.Combine(Examples, script), "-playOut", _dir }.Concat(flags).ToArray());
			if (!Until(() => player.WaitForExit(10), 120)) player.Kill();
			player.WaitForExit();
			return (player.ExitCode, File.ReadAllText(Path.Combine(_dir, Path.GetFileNameWithoutExtension(script) + ".play.txt")));
		}

		/// <summary>Frames of this thread's player loop until done or the seconds are up.</summary>
		bool Until(Func<bool> done, double seconds)
		{
			var clock = Stopwatch.StartNew();
			while (!done())
			{
				if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) return false;
				_main.Pump();
				UnityEngine.PlayerHost.Step(1f / 60f);
			}
			return true;
		}

		[Fact]
		public void TheMenusScriptGoesThroughEveryMenuAndEndsWithZero()
		{
			// The public room menus.play finds on the join screen, hosted here as menus-host.play hosts it in a second player.
			var host = new GameSession(_endpoint);
			var hosting = host.Host("Bea", "public");
			Assert.True(Until(() => hosting.IsCompleted, 10), "the host's room");
			try
			{
				(int code, string log) = Play("menus.play");
				Assert.True(code == 0, log);
				Assert.Contains("ok text 'Builder' in #tutorial-card-builder", log);
				Assert.Contains("end: 0 failed checks", log);
			}
			finally
			{
				var leaving = host.Leave();
				Until(() => leaving.IsCompleted, 5);
				host.Dispose();
			}
		}

		[Fact]
		public void TheTutorialStartShowsTheCoachsFirstStep()
		{
			(int code, string log) = Play("tutorial.play", "-tutorial", "commander");
			Assert.True(code == 0, log);
			Assert.Contains("ok text 'Camera' in .tutorial-coach-title", log);
		}
	}
}
