using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Perimeter.Client;
using Xunit;

namespace Perimeter.Tests
{
	[CollectionDefinition(nameof(JobsMenuTests), DisableParallelization = true)]
	public class JobsMenuTestsCollection { }

	/// <summary>The stand-in server started on examples/menus-data, as the README starts it for the menus.</summary>
	public sealed class MenusServer : LocalServer
	{
		public MenusServer() : base(0, Path.Combine(JobsMenuTests.Examples, "menus-data")) { }
	}

	/// <summary>
	/// The README's play scripts for the menus and the tutorial (examples/), run by the player against the stand-in server
	/// started on examples/menus-data, as the README runs them.
	/// </summary>
	[Collection(nameof(JobsMenuTests))]
	public class JobsMenuTests : IClassFixture<MenusServer>, IDisposable
	{
		internal static readonly string Examples = Path.GetFullPath(Path.Combine(SourceDir(), "..", "..", "examples"));
		static string SourceDir([CallerFilePath] string file = "") => Path.GetDirectoryName(file);

		readonly string _dir = Directory.CreateTempSubdirectory("perimeter-menus").FullName;
		readonly PlayerFrames _frames = new PlayerFrames(dt: 1f / 60f);
		readonly string _endpoint;

		public JobsMenuTests(MenusServer server) => _endpoint = server.Endpoint;

		public void Dispose() => _frames.Dispose();

		/// <summary>The player run with the script and flags until it quits, this thread's sessions pumped meanwhile; its exit code and log.</summary>
		(int code, string log) Play(string script, params string[] flags)
		{
			using Process player = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "data"), new[] { "-noBackdrop", "-prefs", Path.Combine(_dir, "prefs.json"),
				"-playScript", Path.Combine(Examples, script), "-playOut", _dir }.Concat(flags).ToArray());
			if (!_frames.Within(() => player.WaitForExit(10), 120)) player.Kill();
			player.WaitForExit();
			return (player.ExitCode, File.ReadAllText(Path.Combine(_dir, Path.GetFileNameWithoutExtension(script) + ".play.txt")));
		}

		[Fact]
		public void TheMenusScriptGoesThroughEveryMenuAndEndsWithZero()
		{
			// The public room menus.play finds on the join screen, hosted here as menus-host.play hosts it in a second player.
			var host = new GameSession(_endpoint);
			var hosting = host.Host("Bea", "public");
			Assert.True(_frames.Within(() => hosting.IsCompleted, 10), "the host's room");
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
				_frames.Within(() => leaving.IsCompleted, 5);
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

		[Fact]
		public void TheTutorialShotsWriteTheFirstStepsPictureAndQuit()
		{
			string shots = Path.Combine(_dir, "shots");
			using Process player = PlayerProcess.Start(_endpoint, Path.Combine(_dir, "shots-data"), "-noBackdrop", "-tutorial", "builder",
				"-tutorialShots", shots, "-tutorialShotsQuit");
			PlayerProcess.Quits(player, 120);
			Assert.Equal(0, player.ExitCode);
			Assert.True(File.Exists(Path.Combine(shots, "builder-00-b.camera.png")));
		}
	}
}
