/*
 * Tests the client's core pieces without a server. RulesHost and RulesClient run against a tiny
 * JavaScript bundle written to a temp folder. Room-data frames, built from a type header plus a
 * MessagePack payload, go through GameSession.DispatchRoomData into ServerEvents' queues. The rest
 * covers RawMessages' type-length reading, the preference and seat stores, release stamps and
 * feeds, and join-refusal mapping. TinyHost must run the SubsystemRegistration initializers before
 * JsHostFactory.Create, and it points Application.streamingAssetsPath at the temp folder only
 * while RulesHost is constructed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Perimeter.Client;
using UnityEngine;
using Xunit;

namespace Perimeter.Tests
{
	// The tiny bundle is found through Application.streamingAssetsPath, which these tests move for a moment:
	// no other test may run meanwhile.
	[CollectionDefinition(nameof(CoreTests), DisableParallelization = true)]
	public class CoreTestsCollection { }

	/// <summary>
	/// The CollectionDefinition above disables parallelization for this collection, so nothing else
	/// runs while streamingAssetsPath is moved.
	/// </summary>
	[Collection(nameof(CoreTests))]
	public class CoreTests
	{
		// A tiny rules bundle: shims first, then the bundle, as RulesHost loads them.
		const string Shims = "globalThis.shim = 21;";
		/// <summary>
		/// Each client function returns a fixed comma- and semicolon-separated answer for
		/// RulesClient to parse. twice is 21 * 2 = 42 only if host-shims.js ran first.
		/// </summary>
		const string Bundle = @"
globalThis.PerimeterRules = {
	name: 'tiny',
	twice: shim * 2,
	grid: new Float32Array([1.5, -2]),
	bytes: new Uint8Array([7, 8, 9]),
	generate: (seed, players) => ({ size: 2, hq: { x: 1, y: 0 }, type: 'tiny', elevation: new Float32Array([1, 2, 3, 4]),
		classification: new Uint8Array([0, 1, 2, 3]), water: new Uint8Array(3), nodes: [seed, players] }),
	client: {
		version: 1,
		ghost: (type, x, y, rot, exitFor) => [2, 1, type, x + y, exitFor].join(','),
		wallRun: () => '1|3,4,0;4,4,1',
		beltPathRun: () => '2|5,6,1,1;6,6,3,0',
		undergroundRun: () => '2|1|5,5,1;6,5,0',
		undergroundSpan: (id) => id === 1 ? '1,2,3,4,1' : '',
		beltFacts: () => '7,1,3,0;8,2,1,1',
		machineStates: (rows, now) => rows.split(';').map((r) => r.split(',')).map((f) => [f[0], 1, 2, f[4], now > 0 ? 1 : 0].join(',')).join(';'),
	},
};";

		/// <summary>
		/// The caller owns and disposes the returned host. The bundle must already be loaded when
		/// the constructor returns, because the path is restored straight after.
		/// </summary>
		static RulesHost TinyHost()
		{
			// Registers the JS engine; the assert checks that ClearScript is the factory Create
			// will use.
			Player.Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration);
			Assert.Equal("ClearScript", JsHostFactory.Registered);
			string root = Directory.CreateTempSubdirectory("perimeter-rules").FullName;
			string rules = Path.Combine(root, "Perimeter", "Rules");
			Directory.CreateDirectory(rules);
			File.WriteAllText(Path.Combine(rules, "host-shims.js"), Shims);
			File.WriteAllText(Path.Combine(rules, "perimeter-rules.js"), Bundle);
			// The shipped path is restored in finally, even if the RulesHost constructor throws.
			string shipped = Application.streamingAssetsPath;
			try
			{
				Application.streamingAssetsPath = root;
				return new RulesHost(JsHostFactory.Create());
			}
			finally { Application.streamingAssetsPath = shipped; }
		}

		[Fact]
		public void RulesHostEvaluatesStringsNumbersAndTypedArrays()
		{
			using RulesHost host = TinyHost();
			Assert.Equal("tiny", host.EvalString("PerimeterRules.name"));
			// EvalString does not convert a number and gives null. EvalNumber converts: '1.5'
			// gives 1.5 and null gives 0.
			Assert.Null(host.EvalString("PerimeterRules.twice"));
			Assert.Equal(42, host.EvalNumber("PerimeterRules.twice"));
			Assert.Equal(1.5, host.EvalNumber("'1.5'"));
			Assert.Equal(0, host.EvalNumber("null"));
			Assert.Equal(new byte[] { 7, 8, 9 }, host.EvalBytes("PerimeterRules.bytes"));
			// A Float32Array comes back as its raw bytes, four per float, read here with
			// BitConverter. A plain array such as [1, 2] gives null.
			byte[] grid = host.EvalBytes("PerimeterRules.grid");
			Assert.Equal(new[] { 1.5f, -2f }, new[] { BitConverter.ToSingle(grid, 0), BitConverter.ToSingle(grid, 4) });
			Assert.Null(host.EvalBytes("[1, 2]"));
			// The script can call __host.log. The test checks only that the call does not throw.
			host.Execute("__host.log('warn', 'from the bundle');");
		}

		[Fact]
		public void RulesHostGeneratesMapAndReadsItBack()
		{
			using RulesHost host = TinyHost();
			// Map.Seed is the whole part of 12345.9, which is 12345. ExtraJson keeps nodes as
			// [12345.9, 3], so the generator received the unrounded seed.
			MapInfo map = host.GenerateMap(12345.9, 3);
			Assert.Equal((2, 12345, 3, 1, 0, "tiny"), (map.Size, map.Seed, map.Players, map.HqX, map.HqY, map.Type));
			Assert.Equal(new float[] { 1, 2, 3, 4 }, map.Elevation);
			Assert.Equal(new byte[] { 0, 1, 2, 3 }, map.Classification);
			// Water of the wrong length becomes an empty grid of one byte per cell.
			Assert.Equal(new byte[4], map.Water);
			Assert.Contains("\"nodes\":[12345.9,3]", map.ExtraJson);
			// No __map global is left behind after generation.
			Assert.Equal(0, host.EvalNumber("typeof __map === 'undefined' ? 0 : 1"));
		}

		[Fact]
		public void RulesClientParsesEachAnswerShape()
		{
			using RulesHost host = TinyHost();
			var client = new RulesClient(host.Js);
			Assert.Equal(1, client.BundleFacadeVersion);

			// The bundle answers "2,1,9,7,6". Verdict 2 is StalledDepot and reason 1 is
			// ExitOutOfReach. Reject is the type 9, the missing item is x + y = 3 + 4 = 7, and the
			// feeder is exitFor 6. LastRaw keeps the unparsed string.
			GhostAnswer ghost = client.Ghost(9, 3, 4, 1, exitFor: 6);
			Assert.Equal((PlacementVerdict.StalledDepot, GhostReason.ExitOutOfReach, 9, 7, 6), (ghost.Verdict, ghost.Reason, ghost.Reject, ghost.MissingItem, ghost.FeederId));
			Assert.Equal("2,1,9,7,6", client.LastRaw);

			var slots = new List<RowSlot>();
			// In '1|3,4,0;4,4,1' the count before the bar is returned and each row fills one slot.
			// The second row's verdict 1 is Invalid.
			Assert.Equal(1, client.WallRun(1, 0, 0, 4, 4, 0, slots));
			Assert.Equal(2, slots.Count);
			Assert.Equal((4, 4, PlacementVerdict.Invalid), (slots[1].X, slots[1].Y, slots[1].Verdict));

			// The list starts with one entry, yet holds exactly two tiles after BeltPathRun, so
			// the call replaces its contents. The second tile has rotation 3 and validity 0, which
			// reads as false.
			var tiles = new List<DragTile> { new DragTile() };
			Assert.Equal(2, client.BeltPathRun(1, 0, 0, 6, 6, 0, 0, tiles));
			Assert.Equal(2, tiles.Count);
			Assert.Equal((6, 6, 3, false), (tiles[1].X, tiles[1].Y, tiles[1].Rot, tiles[1].Valid));

			// In '2|1|5,5,1;6,5,0' the middle field 1 sets exit to true.
			Assert.Equal(2, client.UndergroundRun(0, 0, 6, 5, tiles, out bool exit));
			Assert.True(exit);
			Assert.Equal((6, 5, 2, false), (tiles[1].X, tiles[1].Y, tiles[1].Rot, tiles[1].Valid));

			// '1,2,3,4,1' gives the two ends and paired 1. Id 2 answers '', so TryUndergroundSpan
			// returns false.
			Assert.True(client.TryUndergroundSpan(1, out UndergroundSpan span));
			Assert.Equal((1, 2, 3, 4, true), (span.X0, span.Y0, span.X1, span.Y1, span.Paired));
			Assert.False(client.TryUndergroundSpan(2, out _));

			var facts = new List<BeltFact>();
			client.BeltFacts(facts);
			// The second row "8,2,1,1" gives id 8, shape 2, one step and unpaired 1.
			Assert.Equal((8, (BeltShape)2, 1, true), (facts[1].Id, facts[1].Shape, facts[1].Steps, facts[1].Unpaired));

			var states = new List<MachineState>();
			var rows = new[] { new MachineRow { Id = 11, Input = 5 }, new MachineRow { Id = 12, Input = 6 } };
			// Per row, the bundle echoes the first and fifth fields and returns fixed status 1
			// (Working) and need 2 (NoPower). Row 12's NeedItem is 6, its Input, so Input is the
			// fifth field RulesClient writes. The last field is 1 (Stop) because the time passed
			// is positive.
			client.MachineStates(rows, 2, 1000, states);
			Assert.Equal(2, states.Count);
			Assert.Equal((12, MachineStatus.Working, NeedCode.NoPower, 6, NeedSeverity.Stop),
				(states[1].Id, states[1].Status, states[1].Need, states[1].NeedItem, states[1].Severity));
		}

		[Fact]
		public void ServerEventsDecodeFramedMessageIntoItsQueue()
		{
			// Register hooks ServerEvents into DispatchRoomData, and ClearFrame empties the queues
			// so the count starts at zero.
			ServerEvents.Register();
			GameEvents.ClearFrame();
			var w = new MsgPackWriter();
			w.WriteNumberList(new double[] { 1.5, 2, 3 });
			Assert.True(GameSession.DispatchRoomData(Frame("beltItems", w.ToArray())));
			Assert.Equal(1, GameEvents.BeltItems.Count);
			NumberFeed feed = GameEvents.BeltItems[0];
			// The feed's Values may be longer than its contents, so only the first Count numbers
			// are compared.
			Assert.Equal(new[] { 1.5, 2, 3 }, feed.Values[..feed.Count]);

			// A payload that fails to decode leaves no half-filled entry behind.
			Assert.True(GameSession.DispatchRoomData(Frame("beltItems", new byte[] { 0xC1 })));
			// 0xC1 is never used in MessagePack, so decoding fails. DispatchRoomData still returns
			// true because the type is known.
			Assert.Equal(1, GameEvents.BeltItems.Count);
			// An unknown type is refused with false, whatever its payload.
			Assert.False(GameSession.DispatchRoomData(Frame("noSuchMessage", new byte[] { 0xC0 })));
			GameEvents.ClearFrame();
		}

		/// <summary>
		/// Builds a frame as DispatchRoomData reads it: the header bytes from TypeHeader, then the
		/// payload. BenchServerTests uses it as well.
		/// </summary>
		internal static byte[] Frame(string type, byte[] payload)
		{
			byte[] head = GameSession.TypeHeader(type);
			var frame = new byte[head.Length + payload.Length];
			head.CopyTo(frame, 0);
			payload.CopyTo(frame, head.Length);
			return frame;
		}

		[Fact]
		public void RawMessagesReadsLongTypeLengthsBigEndian()
		{
			// A 300-character MessagePack string takes the str16 form: a 0xda byte, then a
			// big-endian length of 0x012C. After the one padding byte at index 0, the text starts
			// at 1 + 1 + 2 = 4 and its length reads as 300.
			var w = new MsgPackWriter();
			w.WriteString(new string('t', 300));
			byte[] frame = new byte[1 + w.Length];
			Array.Copy(w.Buffer, 0, frame, 1, w.Length);
			Assert.True(RawMessages.TryReadType(frame, out int offset, out int length));
			Assert.Equal((4, 300), (offset, length));
		}

		[Fact]
		public void StoresSaveAndLoad()
		{
			string dir = Directory.CreateTempSubdirectory("perimeter-stores").FullName;
			var prefs = new PreferencesStore(Path.Combine(dir, "prefs.json"));
			// With no file yet, Load gives the defaults. Saving twice checks that the file is
			// overwritten, and the quotes in the name survive the JSON round trip.
			Assert.Equal(Preferences.DefaultServer, prefs.Load().ServerAddress);
			Preferences p = prefs.Load();
			p.PlayerName = "Ada \"Q\"";
			p.MasterVolume = 35;
			prefs.Save(p);
			prefs.Save(p);
			Assert.Equal(("Ada \"Q\"", 35), (prefs.Load().PlayerName, prefs.Load().MasterVolume));
			File.WriteAllText(prefs.FilePath, "{not json");
			// A file that is not valid JSON loads as defaults, whose volume is 80.
			Assert.Equal(80, prefs.Load().MasterVolume);

			var seat = new SeatStore(Path.Combine(dir, SeatStore.FileName("Ada Q")));
			// Nothing saved yet gives "".
			Assert.Equal("", seat.Load(1000));
			seat.Save("room:tok", 1000);
			// Within AliveMs another running instance holds it; after that, or once released, it is handed back.
			Assert.Equal("", seat.Load(1000 + SeatStore.AliveMs - 1));
			Assert.Equal("room:tok", seat.Load(1000 + SeatStore.AliveMs));
			seat.Release();
			Assert.Equal("room:tok", seat.Load(1001));
			// After Clear, a plain Save is not visible to Peek. Only Claim makes the token and its
			// alive time 2000 visible.
			seat.Clear();
			seat.Save("room:other", 2000);
			Assert.Null(seat.Peek(out _));
			seat.Claim("room:other", 2000);
			Assert.Equal("room:other", seat.Peek(out long aliveAt));
			Assert.Equal(2000, aliveAt);
		}

		[Fact]
		public void ReleasesParseStampAndFeed()
		{
			// A formatted stamp parses back to build 41, its commit and not dev. A fractional
			// build or text that is not JSON gives a dev stamp. Build 42 is newer than 41, but no
			// build counts as newer than a dev stamp.
			ReleaseStamp stamp = Releases.ParseStamp(Releases.FormatStamp(41, "abc1234"));
			Assert.Equal((41, "abc1234", false), (stamp.Build, stamp.Commit, stamp.IsDev));
			Assert.True(Releases.ParseStamp("{\"build\": 2.5}").IsDev);
			Assert.True(Releases.ParseStamp("not json").IsDev);
			Assert.True(Releases.IsNewer(42, stamp));
			Assert.False(Releases.IsNewer(42, ReleaseStamp.Dev));

			// The feed spells the hash in upper case, yet the entry holds it in lower case. The
			// Url is the rooted /downloads/ path, which DownloadUrl resolves against the feed's
			// own URL.
			string sha = new string('a', 64);
			string feed = "{\"mac\": {\"build\": 1}, \"windows\": {\"build\": 42, \"file\": \"Perimeter-windows-42-abc1234.zip\", \"sha256\": \""
				+ sha.ToUpperInvariant() + "\", \"size\": 1024}}";
			ReleaseEntry e = Releases.ParseLatest(feed, Releases.PlatformWindows);
			Assert.Equal((42, "abc1234", sha, 1024L, "/downloads/Perimeter-windows-42-abc1234.zip"), (e.Build, e.Commit, e.Sha256, e.Size, e.Url));
			Assert.Equal("https://host.example/downloads/Perimeter-windows-42-abc1234.zip",
				Releases.DownloadUrl("https://host.example/downloads/latest.json", e));
			// The file name must agree with the entry's build, and the mac entry lacks a file.
			Assert.Null(Releases.ParseLatest(feed.Replace("\"build\": 42", "\"build\": 43"), Releases.PlatformWindows));
			Assert.Null(Releases.ParseLatest(feed, Releases.PlatformMac));
		}

		[Fact]
		public void JoinRefusalCodesMapToLines()
		{
			// Invalid matchmaking criteria and an invalid room code both map to NoRoom, and a
			// protocol mismatch maps to ServerUpdated. An unlisted code such as 4999 becomes
			// Rejected, uses the raw message as its line and counts as a server rejection. Code 0
			// does not count as a server rejection.
			Assert.Equal("That room is full.", new JoinException(JoinRefusals.RoomFullCode, "raw", null).Line);
			Assert.Equal(JoinRefusal.NoRoom, JoinRefusals.Of(JoinRefusals.MatchmakeInvalidCriteria));
			Assert.Equal(JoinRefusal.NoRoom, JoinRefusals.Of(JoinRefusals.RoomCodeInvalidCode));
			Assert.Equal(JoinRefusal.ServerUpdated, JoinRefusals.Of(JoinRefusals.ProtocolMismatchCode));
			var other = new JoinException(4999, "kicked", null);
			Assert.Equal((JoinRefusal.Rejected, "kicked", true), (other.Refusal, other.Line, other.IsServerRejection));
			Assert.False(new JoinException(0, "socket", null).IsServerRejection);
		}
	}
}
