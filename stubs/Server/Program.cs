// Stand-in for the game's server: `dotnet run --project stubs/Server -- PORT [DATA_DIR]` listens on
// 127.0.0.1:PORT; DATA_DIR (default ./server-data) holds shell.json, profiles.json, bench/camera-path.json (else the one shipped beside
// the server) and the posted bench results. With PERIMETER_BENCH_SCALE set it is a bench server (BenchFixture).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Perimeter.Server
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: Perimeter.Server PORT [DATA_DIR]");
				return 2;
			}
			double.TryParse(System.Environment.GetEnvironmentVariable("PERIMETER_BENCH_SCALE"), System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out double benchScale);
			WebApplication app = Build(port, args.Length > 1 ? args[1] : "server-data", benchScale);
			Console.WriteLine($"[server] listening on http://127.0.0.1:{port}");
			app.Run();
			return 0;
		}

		/// <summary>The server, not yet started: the routes and the game room on 127.0.0.1:port; a bench server when benchScale &gt; 0.</summary>
		public static WebApplication Build(int port, string dataDir, double benchScale = 0)
		{
			WebApplicationBuilder builder = WebApplication.CreateBuilder();
			builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
			builder.Logging.SetMinimumLevel(LogLevel.Warning);
			WebApplication app = builder.Build();
			app.UseWebSockets();

			string bench = Path.Combine(dataDir, "bench");
			string cameraPath = Path.Combine(bench, "camera-path.json");
			if (!File.Exists(cameraPath)) cameraPath = Path.Combine(AppContext.BaseDirectory, "camera-path.json");
			var rooms = new Matchmaker { BenchScale = benchScale, BenchSeed = benchScale > 0 ? JObject.Parse(File.ReadAllText(cameraPath)).Value<double>("seed") : 0 };
			var profiles = new Profiles(Path.Combine(dataDir, "profiles.json"));

			app.MapPost("/matchmake/create/game", async (HttpRequest c) => await Seat(c, o => rooms.Create(o, profiles)));
			app.MapPost("/matchmake/join/game", async (HttpRequest c) => await Seat(c, o => rooms.Join(o, profiles)));
			app.MapGet("/rooms", () => Json(new JObject { ["rooms"] = rooms.Listing() }));
			app.MapGet("/shell", () =>
			{
				string file = Path.Combine(dataDir, "shell.json");
				return File.Exists(file) ? Results.Text(File.ReadAllText(file), "application/json")
					: Json(new JObject { ["commit"] = "", ["fieldLog"] = new JArray(), ["message"] = null });
			});

			app.MapPost("/profile", () => Json(profiles.Create()));
			app.MapGet("/profile/{id}", (string id) => profiles.Find(id) is JObject p ? Json(p) : Results.NotFound());
			app.MapPost("/profile/recover", async (HttpRequest c) =>
				profiles.Recover((await Body(c)).Value<string>("code")) is JObject p ? Json(p) : Results.NotFound());
			app.MapPost("/profile/{id}/pick", async (HttpRequest c, string id) =>
			{
				JObject body = await Body(c);
				if (profiles.Find(id) == null) return Results.NotFound();
				JObject picked = profiles.Pick(id, body.Value<string>("offerId"), body.Value<string>("card"));
				return picked != null ? Json(picked) : Results.BadRequest();
			});

			app.MapGet("/bench/results/camera-path", () =>
				File.Exists(cameraPath) ? Results.Text(File.ReadAllText(cameraPath), "application/json") : Results.NotFound());
			app.MapPost("/bench/results/{runId}/{file}", async (HttpRequest c, string runId, string file) =>
			{
				string dir = Path.Combine(bench, Path.GetFileName(runId));
				Directory.CreateDirectory(dir);
				using (FileStream f = File.Create(Path.Combine(dir, Path.GetFileName(file)))) await c.Body.CopyToAsync(f);
				return Results.Ok();
			});

			// The room socket: ws://127.0.0.1:PORT/{roomId}?token=… (the token the matchmaking route gave).
			app.Map("/{roomId}", async (HttpContext c, string roomId) =>
			{
				if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 404; return; }
				await rooms.Serve(roomId, c.Request.Query["token"], await c.WebSockets.AcceptWebSocketAsync());
			});
			return app;
		}

		static async Task<IResult> Seat(HttpRequest c, Func<JObject, JObject> take)
		{
			try { return Json(take(await Body(c))); }
			catch (Refusal r) { return Results.Text(new JObject { ["code"] = r.Code, ["error"] = r.Message }.ToString(), "application/json", Encoding.UTF8, 400); }
		}

		static async Task<JObject> Body(HttpRequest c)
		{
			string text = await new StreamReader(c.Body).ReadToEndAsync();
			try { return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text); }
			catch (JsonException) { return new JObject(); }
		}

		static IResult Json(JToken json) => Results.Text(json.ToString(Formatting.None), "application/json");
	}

	/// <summary>A join the server turns down, with the code the client knows.</summary>
	public sealed class Refusal : Exception
	{
		public const int ProtocolMismatch = 4000;
		public const int RoomFull = 4001;
		public const int AlreadyStarted = 4002;
		public const int NoRoom = 4003;

		public readonly int Code;
		public Refusal(int code, string message) : base(message) { Code = code; }
	}
}
