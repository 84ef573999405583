using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Perimeter.Player;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>The player started as its own process, as the README starts it.</summary>
	public static class PlayerProcess
	{
		static readonly ConditionalWeakTable<Process, Task<string>> Outputs = new ConditionalWeakTable<Process, Task<string>>();

		/// <summary>The player with the game's flags, against the endpoint when one is given, its persistent data in the folder.</summary>
		public static Process Start(string endpoint, string data, params string[] args) =>
			StartFrom(typeof(Program).Assembly.Location, endpoint, data, args);

		/// <summary>The player of the program file given, as <see cref="Start"/> starts it.</summary>
		public static Process StartFrom(string program, string endpoint, string data, params string[] args)
		{
			var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
			start.Environment["PERIMETER_DATA"] = data;
			start.ArgumentList.Add(program);
			if (endpoint != null)
			{
				start.ArgumentList.Add("-server");
				start.ArgumentList.Add(endpoint);
			}
			foreach (string arg in args) start.ArgumentList.Add(arg);
			Process player = Process.Start(start);
			Outputs.Add(player, player.StandardOutput.ReadToEndAsync());
			player.StandardError.ReadToEndAsync();
			return player;
		}

		/// <summary>What the player printed, once it has quit.</summary>
		public static string Output(Process player) => Outputs.TryGetValue(player, out Task<string> output) ? output.Result : "";

		/// <summary>Waits for the player to quit; one still running after the time is killed and the test fails.</summary>
		public static void Quits(Process player, int seconds)
		{
			if (player.WaitForExit(seconds * 1000)) return;
			player.Kill();
			Assert.Fail("the player did not quit");
		}
	}
}
