using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>The shell screens' gallery fixtures (019), registered at the player's start into the HUD gallery's run.</summary>
	public class JobsShotsTests
	{
		[Fact]
		public void TheShellGalleryFixturesRenderEveryStateOfTheirScreen()
		{
			string dir = Directory.CreateTempSubdirectory("perimeter-shell-gallery").FullName;
			using Process player = PlayerProcess.Start(null, dir, "-hudGalleryOut", dir, "-hudGalleryFilter", "shell-lobby",
				"-hudGalleryWidth", "320", "-hudGalleryHeight", "180");
			PlayerProcess.Quits(player, 60);
			Assert.Equal(0, player.ExitCode);

			// One case per lobby state, the colour and model modals included, each with its picture.
			var cases = (JArray)JObject.Parse(File.ReadAllText(Path.Combine(dir, "report.json")))["cases"];
			Assert.Equal(new[] { "host", "guest", "all-ready", "preparing", "colours", "models" }, cases.Select(c => (string)c["state"]));
			foreach (JToken c in cases)
				Assert.True(File.Exists(Path.Combine(dir, (string)c["png"] ?? "-")), (string)c["state"] + " has no picture");
		}
	}
}
