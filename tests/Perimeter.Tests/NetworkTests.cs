/*
 * Hosts the server in the test process on a free loopback port as a class fixture, and tests the
 * client's host, join, profile and room-list calls against it. LocalServer builds the app with
 * Perimeter.Server.Program.Build, starts it synchronously in its constructor and stops it in
 * Dispose; subclasses pass a bench scale and a data folder. NetworkTests waits on each async
 * client call through PlayerFrames, which steps frames and pumps the main-thread context until the
 * task completes or ten seconds pass. Hosted creates a room and waits for the lobby phase, and
 * each test leaves the rooms it opened.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Perimeter.Client;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>The stand-in server on a free local port, for the whole class.</summary>
	public class LocalServer : IDisposable
	{
		public readonly string Endpoint;
		public readonly string DataDir;
		readonly WebApplication _app;

		public LocalServer() : this(0) { }

		/// <summary>A bench server (as with PERIMETER_BENCH_SCALE) when benchScale is above 0; its data in a folder of its own unless one is given.</summary>
		protected LocalServer(double benchScale, string dataDir = null)
		{
			// Without a dataDir, each server gets a fresh temp folder, so fixtures never share
			// saved data.
			DataDir = dataDir ?? Directory.CreateTempSubdirectory("perimeter-server").FullName;
			int port = FreePort();
			// The parameterless constructor passes a scale of 0, which builds a plain server
			// rather than a bench one.
			_app = Perimeter.Server.Program.Build(port, DataDir, benchScale);
			_app.StartAsync().GetAwaiter().GetResult();
			// The start call above has finished before Endpoint is set, so clients can connect as
			// soon as the constructor returns.
			Endpoint = "ws://127.0.0.1:" + port;
		}

		/// <summary>A port on this machine that nothing listens on now.</summary>
		public static int FreePort()
		{
			// Port 0 lets the system pick an unused port, and the listener is stopped at once so
			// the server can bind that port.
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		public void Dispose() => _app.StopAsync().GetAwaiter().GetResult();
	}

	[CollectionDefinition("network", DisableParallelization = true)]
	public sealed class NetworkCollection { }

	[Collection("network")]
	public class NetworkTests : IClassFixture<LocalServer>, IDisposable
	{
		readonly string _endpoint;
		readonly PlayerFrames _frames = new PlayerFrames();

		public NetworkTests(LocalServer server) => _endpoint = server.Endpoint;

		public void Dispose() => _frames.Dispose();

		GameSession Hosted(string visibility = "private")
		{
			var session = new GameSession(_endpoint);
			_frames.Await(session.Host("Ada", visibility));
			// Host completing does not mean the lobby is there yet, because the lobby phase
			// arrives later in the session state, so it is waited for separately.
			_frames.Until(() => session.State?.session?.phase == GameSession.PhaseLobby, "the lobby");
			return session;
		}

		[Fact]
		public void HostReachesTheLobbyWithARoomCode()
		{
			GameSession host = Hosted();
			string code = host.State.session.code;
			Assert.Equal(GameSession.RoomCodeLength, code.Length);
			Assert.All(code, c => Assert.Contains(c, GameSession.RoomCodeAlphabet));
			_frames.Until(() => host.State.members.ContainsKey(host.SessionId), "the host as a member");
			Assert.Equal(host.SessionId, host.State.session.hostId);
			_frames.Await(host.Leave());
		}

		[Fact]
		public void JoinByCodeSeatsASecondMemberThatBothSee()
		{
			GameSession host = Hosted();
			var guest = new GameSession(_endpoint);
			// The code is lowercased on purpose, so the join must succeed no matter the letter
			// case.
			_frames.Await(guest.JoinByCode(host.State.session.code.ToLowerInvariant(), "Bob"));
			// Both the host's and the guest's state must list two members; the guest's state may
			// still be null at first, hence ?.
			_frames.Until(() => host.State.members.Count == 2 && guest.State?.members?.Count == 2, "two members on both sides");
			Assert.Equal(host.Room.RoomId, guest.Room.RoomId);
			Assert.Equal("Bob", host.State.members[guest.SessionId].name);
			_frames.Await(guest.Leave());
			_frames.Await(host.Leave());
		}

		[Fact]
		public void AWrongCodeIsRefusedAsNoRoom()
		{
			var guest = new GameSession(_endpoint);
			Task join = guest.JoinByCode("AAAAA", "Bob");
			_frames.Until(() => join.IsCompleted, "the refusal");
			// The refusal comes as the task's fault: Exception is an AggregateException whose
			// InnerException must be a JoinException.
			JoinException refusal = Assert.IsType<JoinException>(join.Exception?.InnerException);
			Assert.Equal(JoinRefusal.NoRoom, refusal.Refusal);
			Assert.True(refusal.IsServerRejection);
		}

		[Fact]
		public void ProfileIsCreatedThenFetchedAndAnUnknownOneIsNull()
		{
			ProfileData made = _frames.Await(ProfileApi.Create(_endpoint));
			Assert.False(string.IsNullOrEmpty(made.id));
			ProfileData fetched = _frames.Await(ProfileApi.Fetch(_endpoint, made.id));
			Assert.Equal(made.id, fetched.id);
			Assert.Equal(made.recoveryCode, fetched.recoveryCode);
			// An unknown id makes Fetch return null rather than throw.
			Assert.Null(_frames.Await(ProfileApi.Fetch(_endpoint, "no-such-profile")));
		}

		[Fact]
		public void ListRoomsShowsThePublicRoomOnly()
		{
			GameSession open = Hosted("public");
			GameSession closed = Hosted("private");
			RoomListing[] rooms = _frames.Await(ServerApi.ListRooms(_endpoint));
			// Single fails if the public room is listed more than once or not at all.
			RoomListing listed = Assert.Single(rooms, r => r.code == open.State.session.code);
			Assert.Equal("Ada", listed.hostName);
			// Only the host has joined, so the listing shows one player.
			Assert.Equal(1, listed.players);
			Assert.DoesNotContain(rooms, r => r.code == closed.State.session.code);
			_frames.Await(open.Leave());
			_frames.Await(closed.Leave());
		}
	}
}
