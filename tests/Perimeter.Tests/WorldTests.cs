/*
 * Checks the client's world code first in pieces and then together. WorldTests covers fog vision,
 * terrain noise and heights, the binary ground and prop formats and their cache, and the managed
 * walker gait against its pooled job. It also covers the height grid, missile tube reloads, belt
 * item paths, trunk widths, shield domes and structure timings. WorldFrameTests fills World with a
 * small map and five entities, runs the registered frame systems for 30 frames, and checks fog,
 * terrain and walkers with no exception logged. Both classes share the Player collection, so xUnit
 * runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Perimeter.Client;
using Perimeter.Client.Environment;
using Perimeter.Client.Structures;
using Perimeter.Client.Units;
using Unity.Collections;
using UnityEngine;
using Xunit;

namespace Perimeter.Tests
{
	/// <summary>The world parts: environment (004), units (009) and structures (012).</summary>
	[Collection("Player")]
	public class WorldTests
	{
		[Fact]
		public void FogOfWarRevealsAndHidesCellsAsSightSourcesMove()
		{
			var grid = new VisionGrid(32);
			grid.SetSource(1, 5, 5, 0, true, 0);              // type 0 sees 6 tiles
			// Source 1 stands at (5, 5), so (11, 5) is 6 tiles away and lit, while (12, 5) is 7
			// away and dark.
			Assert.True(grid.HasVision(11, 5));
			Assert.False(grid.HasVision(12, 5));
			Assert.False(grid.HasVision(10, 10));              // 25 + 25 > 36
			grid.SetSource(2, 8, 5, 0, true, 0);
			grid.SetSource(1, 25, 25, 0, true, 0);              // moved away: only source 2 keeps (8, 5) lit
			Assert.False(grid.HasVision(1, 5));
			Assert.True(grid.HasVision(8, 5));
			Assert.True(grid.HasVision(25, 25));
			grid.ClearSource(2);
			Assert.False(grid.HasVision(8, 5));
			Assert.Equal(1, grid.SourceCount);
			// A fitted piece that sees further wins over the table.
			grid.SetSource(1, 25, 25, 0, true, 3);
			Assert.False(grid.HasVision(25, 15));
			grid.SetSource(1, 25, 25, 0, true, 10);
			Assert.True(grid.HasVision(25, 15));
		}

		[Fact]
		public void TerrainNoiseFunctions()
		{
			float[] blurred = TerrainNoise.BoxBlur(new float[] { 0, 0, 0, 9 }, 2, 1);
			Assert.Equal(1f, blurred[0], 4);                    // (0+0+0)/3 across, then the rows mix
			Assert.Equal(4f, blurred[3], 4);
			// On a 4-wide grid, cell 5 is (1, 1); cell 6 is one step across and cell 10 one
			// diagonal step away.
			float[] dist = TerrainNoise.ChamferDistance(4, k => k == 5);
			Assert.Equal(0f, dist[5]);
			Assert.Equal(1f, dist[6]);
			Assert.Equal(1.4142135f, dist[10], 5);
			Assert.Equal(2.4142135f, dist[14], 5);              // one across, two down: 1 + sqrt 2
			// t = 0.25, so 3t² − 2t³ = 0.1875 − 0.03125 = 0.15625.
			Assert.Equal(0.15625, TerrainNoise.Smoothstep(0, 10, 2.5), 6);
			var a = new TerrainNoise.ValueNoise(7, 8, 0.5);
			var b = new TerrainNoise.ValueNoise(8, 8, 0.5);
			// A sample depends only on the constructor arguments: the same first argument gives
			// the same sample, and 8 instead of 7 gives another.
			Assert.Equal(a.Sample(3.3, 9.1), new TerrainNoise.ValueNoise(7, 8, 0.5).Sample(3.3, 9.1));
			Assert.NotEqual(a.Sample(3.3, 9.1), b.Sample(3.3, 9.1));
			for (int i = 0; i < 50; i++) Assert.InRange(a.Sample(i * 1.7, i * 0.3), -0.5, 0.5);
		}

		[Fact]
		public void TerrainFieldHeightsFromAnElevationGrid()
		{
			// A 2 by 2 grid of cell heights becomes a 3 by 3 vertex lattice. Edge midpoints
			// average two neighbours (1 and 2 give 1.5), and the centre, 2.5, averages all four.
			var field = new TerrainField(2, new float[] { 1, 2, 3, 4 }, new byte[4], new byte[4], 1, null);
			Assert.Equal(3, field.Verts);
			Assert.Equal(new float[] { 1, 1.5f, 2, 2, 2.5f, 3, 3, 3.5f, 4 }, field.Heights);
			Assert.Equal(1f, field.MinHeight);
			Assert.Equal(4f, field.MaxHeight);
			Assert.Equal(2.5f, field.SurfaceHeight(1f, 1f));
			Assert.Equal(field.LatticeHeight(2, 2), field.LatticeHeight(5, 9));
			// CellHeight(0, 0) averages its corners 1, 1.5, 2 and 2.5 to 1.75, the same as the
			// bilinear value at the cell's middle.
			Assert.Equal(1.75f, field.CellHeight(0, 0));
			Assert.Equal(1.75, field.Bilinear(0.5, 0.5), 5);

			// A pond on flat ground at 1: the water stands at 1, the bed sinks by its depth.
			var flat = new float[16 * 16];
			Array.Fill(flat, 1f);
			var ponds = new List<(double x, double z, double radius, double depth)> { (8, 8, 3, 0.5) };
			var pond = new TerrainField(16, flat, new byte[256], new byte[256], 1, ponds);
			// The pond's level is the ground it sits on, 1, and its waterline is 3. Its centre
			// lattice point sinks by 0.5 to 0.5, while (12, 8), 4 away, stays at 1.
			Assert.Equal(1.0, pond.Ponds[0].Level, 5);
			Assert.Equal(3.0, pond.Ponds[0].Waterline);
			Assert.Equal(0.5f, pond.LatticeHeight(8, 8), 5);
			Assert.Equal(1f, pond.LatticeHeight(12, 8));
			Assert.Equal(0.5f, pond.MinHeight, 5);
		}

		static byte[] Bytes(Action<BinaryWriter> write)
		{
			var stream = new MemoryStream();
			using (var w = new BinaryWriter(stream, Encoding.ASCII, true)) write(w);
			return stream.ToArray();
		}

		static void Floats(BinaryWriter w, params float[] values) { foreach (float v in values) w.Write(v); }

		/// <summary>
		/// Lays out a ground blob: the PGND tag, the version, two counts, four heights, normals and
		/// three scalar channels. Then come a 1 by 1 macro texture, four absent textures, the
		/// parameter uA = 2.5, no patches, and one site whose first branch ends at (5, 6). The
		/// version can be overridden to build an older blob.
		/// </summary>
		static byte[] Ground(uint version = GroundData.FormatVersion) => Bytes(w =>
		{
			w.Write(Encoding.ASCII.GetBytes("PGND")); w.Write(version); w.Write(1u); w.Write(2u);
			Floats(w, 1, 2, 3, 4);                             // heights
			for (int i = 0; i < 12; i++) w.Write(0.5f);         // normals
			for (int i = 0; i < 12; i++) w.Write(0.25f);        // wetness, temperature, sky
			w.Write(1u); w.Write(new byte[] { 1, 2, 3, 4 });    // a 1x1 macro texture
			for (int i = 0; i < 4; i++) w.Write(0u);            // the rest absent
			w.Write(1u); w.Write(2u); w.Write(Encoding.ASCII.GetBytes("uA")); w.Write(1u); w.Write(2.5f);
			w.Write(0u);                                        // patches
			w.Write(1u); w.Write(9u); Floats(w, 3, 4); w.Write(1u); w.Write(2u); Floats(w, 1, 2, 5, 6);
		});

		/// <summary>
		/// Lays out a prop blob for the given seed and two players: one pool named rock with flags
		/// 1 | 4 and a single triangle. It also holds one chunk whose bounds run from x0 to x1, and
		/// one instance written as three matrix rows, a tint and a second row.
		/// </summary>
		static byte[] Props(int seed, float x0 = 2, float x1 = 5) => Bytes(w =>
		{
			w.Write(Encoding.ASCII.GetBytes("PENV")); w.Write(PropData.FormatVersion); w.Write((uint)seed); w.Write(2u);
			w.Write(1u); w.Write(4u); w.Write(Encoding.UTF8.GetBytes("rock")); w.Write(1u | 4u); Floats(w, 80, 0.5f);
			w.Write(3u); w.Write(3u);
			Floats(w, 0, 0, 0, 0, 0, 1, 1, 0, 0);               // positions
			Floats(w, 0, 1, 0, 0, 1, 0, 0, 1, 0);               // normals
			Floats(w, 1, 1, 1, 1, 1, 1, 1, 1, 1);               // colours
			w.Write(0u); w.Write(1u); w.Write(2u);
			w.Write(1u); w.Write(1u); Floats(w, x0, 0, 0, x1, 1, 1); Floats(w, 3, 0, 0, 2);
			Floats(w, 1, 0, 0, 7, 0, 1, 0, 0, 0, 0, 1, 8);      // three matrix rows
			Floats(w, 0.1f, 0.2f, 0.3f, 4, 5, 6);               // tint, second row
		});

		[Fact]
		public void BinaryReadersParseWhatTheWritersLaidOut()
		{
			var g = GroundData.Parse(Ground());
			Assert.Equal(2, g.Verts);
			Assert.Equal(new float[] { 1, 2, 3, 4 }, g.Heights);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, g.Macro.Rgba);
			Assert.Null(g.Micro);
			Assert.Equal(2.5f, g.Param("uA"));
			Assert.Equal(7f, g.Param("missing", 7f));
			Assert.Equal(new Vector2(5, 6), g.Sites[0].Branches[0][1]);
			// An older version and one trailing byte both raise FormatException, so a parse must
			// end exactly at the last byte.
			Assert.Throws<FormatException>(() => GroundData.Parse(Ground(2)));
			var trailing = new List<byte>(Ground()) { 0 };
			Assert.Throws<FormatException>(() => GroundData.Parse(trailing.ToArray()));

			var p = PropData.Parse(Props(11), 11, 2);
			var pool = p.Pools[0];
			Assert.True(pool.CastShadow && pool.Transparent && !pool.DoubleSided);
			Assert.Equal(1, p.Instances);
			// Parsing mirrors x, so the bound of 5 becomes the minimum -5 and the sphere centre 3
			// becomes -3.
			Assert.Equal(-5f, pool.Chunks[0].Bounds.min.x);     // mirrored east-west
			Assert.Equal(-3f, pool.Chunks[0].SphereCenter.x);
			// Each instance is 20 floats. First come the three matrix rows with the first row
			// negated (1 and 7 become -1 and -7). Then come the tint padded with 0 and the second
			// row padded with 0.
			Assert.Equal(new float[] { -1, 0, 0, -7, 0, 1, 0, 0, 0, 0, 1, 8, 0.1f, 0.2f, 0.3f, 0, 4, 5, 6, 0 }, pool.Instances);
			// The mirror turns the triangle over, so its winding is flipped back.
			Assert.Equal(new[] { 0, 2, 1 }, pool.Indices);
			Assert.Throws<InvalidDataException>(() => PropData.Parse(Props(11), 12, 2));

			string root = Directory.CreateTempSubdirectory("perimeter-props").FullName;
			string streaming = Path.Combine(root, "streaming"), cache = Path.Combine(root, "cache");
			Directory.CreateDirectory(Path.Combine(streaming, "Generated"));
			Assert.Null(PropCache.FileFor(cache, streaming, 11, 2));
			File.WriteAllText(Path.Combine(streaming, "Generated", "perimeter-props.js"), "//");
			string file = PropCache.FileFor(cache, streaming, 11, 2);
			PropCache.Save(file, new PropScatter.Result { Seed = 11, Players = 2, Bytes = Props(11), GroundBytes = Ground(), ScatterMs = 3 });
			var loaded = PropCache.Load(file, 11, 2);
			Assert.True(loaded.FromCache);
			Assert.Equal(3, loaded.ScatterMs);
			Assert.Equal(1, loaded.Data.Instances);
			Assert.Equal(2, loaded.Ground.Verts);
			Assert.Null(PropCache.Load(file, 12, 2));           // another seed's entry is a miss, and goes
			Assert.False(File.Exists(file));
		}

		/// <summary>
		/// Four legs at azimuths near 45°, 135°, 225° and 315°, with phases a quarter apart.
		/// </summary>
		static WalkerSpec Walker() => new WalkerSpec
		{
			type = 200, bodyRestY = 0.5f, bobAmp = 0.02f, legCount = 4, height = 0.8f,
			muzzle = new SpecVector(), bodyMin = new SpecVector(), bodyMax = new SpecVector(),
			legs = new[] { 0.785f, 2.356f, 3.927f, 5.498f }.Select((az, i) => new WalkerLegSpec
			{
				hipX = 0.2f * Mathf.Cos(az), hipY = 0.1f, hipZ = 0.2f * Mathf.Sin(az), azimuth = az, reach = 0.7f,
				phase = i * 0.25f, strideBase = 0.4f, femurLength = 0.45f, tibiaLength = 0.55f,
			}).ToArray(),
			rotorHubs = new SpecVector[0], rackSeats = new SpecVector[0], bodyMuzzles = new SpecVector[0],
			hardpointMounts = new WalkerHardpointSpec[0],
		};

		[Fact]
		public void WalkerGaitAndTheStepJobAgree()
		{
			var spec = Walker();
			var layout = new WalkerLayout(spec);
			// Both versions walk on flat ground: the managed gait reads 0 everywhere, and the pool
			// reads a one-entry grid whose memory starts zeroed.
			WalkerGait.SurfaceHeight = (x, z) => 0f;
			var managed = WalkerGait.Create(1, layout, 10, 0, 10, 0, 1);
			using var pool = new WalkerPool(new WalkerTypeTable(new[] { spec }));
			var ground = new HeightGrid { Heights = new NativeArray<float>(1, Allocator.Persistent) };
			int slot = pool.Create(0, 10, 0, 10, 0, 1, ground);
			bool swung = false;
			// For 90 frames of 1/60 s, both move 0.05 along x and turn 0.01 per frame. After each
			// frame, every leg's plant point and swing flag, and the body height, must match to
			// three places.
			for (int f = 1; f <= 90; f++)
			{
				float x = 10 + f * 0.05f, yaw = f * 0.01f;
				WalkerGait.Place(managed, x, 0, 10, yaw, 1);
				WalkerGait.Step(managed, 1 / 60f);
				pool.Place(slot, x, 0, 10, yaw, 1, false, ground);
				// StepList names the slots the job steps; refilling it with this slot and waiting
				// on Complete makes the pool finish the frame before the comparison.
				pool.StepList.Clear();
				pool.StepList.Add(slot);
				pool.Schedule(1 / 60f, ground, default).Complete();
				for (int l = 0; l < 4; l++)
				{
					var a = managed.Legs[l];
					var b = pool.Legs[slot * pool.Table.MaxLegs + l];
					Assert.Equal(a.PlantWorldX, b.PlantWorldX, 3);
					Assert.Equal(a.PlantWorldZ, b.PlantWorldZ, 3);
					Assert.Equal(a.WasSwinging, b.WasSwinging);
					swung |= a.WasSwinging;
				}
				Assert.Equal(managed.BodyWorldY, pool.Cores[slot].BodyWorldY, 3);
			}
			Assert.True(swung);                                 // the feet stepped along
			ground.Dispose();
		}

		[Fact]
		public void TheGroundGridAndTheMissileRackAnswerForTheQueriedPlaceAndTube()
		{
			var ground = HeightGrid.Build(8, (x, z) => x * 0.5f + z, Allocator.Persistent);
			// The grid samples the plane y = x/2 + z, so (3, 2) gives 1.5 + 2 = 3.5 and (4.25,
			// 1.5) gives 2.125 + 1.5 = 3.625.
			Assert.Equal(3.5f, ground.Surface(3f, 2f), 4);       // a plane is met exactly, at the point asked
			Assert.Equal(3.625f, ground.Surface(4.25f, 1.5f), 4);
			ground.Dispose();

			var foundry = new FoundryState();
			FoundryRig.Clock = 0f;
			FoundryRig.NoteTubeFired(foundry, 0, 2f);
			FoundryRig.NoteTubeFired(foundry, 1, 2f);
			// Tubes 0 and 1 fired at 0 with reload 2. Tube 1 fires again at 1, and tube 0, still
			// reloading, is pushed back to 1 + 2 = 3.
			FoundryRig.Clock = 1f;
			FoundryRig.NoteTubeFired(foundry, 1, 2f);
			Assert.Equal(3f, foundry.EmptyUntil[0]);                 // a tube still reloading waits for the last shot
			FoundryRig.Clock = 4f;
			// At 4, tube 0's time of 3 has passed, so firing tube 2 does not push it back; tube 2
			// is empty until 6.
			FoundryRig.NoteTubeFired(foundry, 2, 2f);
			Assert.True(foundry.EmptyUntil[0] <= FoundryRig.Clock);   // a reloaded tube stays loaded
			Assert.Equal(6f, foundry.EmptyUntil[2]);
		}

		[Fact]
		public void BeltItemsSinkIntoTunnelsAndSplittersHandThemOn()
		{
			// Straight and diving: the item holds at the shaft (0.485) while it sinks, fully gone by 0.85.
			Assert.Equal(0f, BeltItemMath.TunnelItemDrop(true, false, 0.3f));
			// 0.6675 lies midway from 0.485 to 0.85, so the drop is half of the full 0.546; past
			// 0.85 the drop stays at 0.546.
			Assert.Equal(-0.273f, BeltItemMath.TunnelItemDrop(true, false, 0.6675f), 4);
			Assert.Equal(-0.546f, BeltItemMath.TunnelItemDrop(true, false, 0.95f), 4);
			Assert.Equal(0.485f, BeltItemMath.TunnelItemFrac(true, false, 0.7f), 4);
			// Rising runs the other way through the cell, and a bent mouth holds later.
			Assert.Equal(-0.273f, BeltItemMath.TunnelItemDrop(false, false, 1 - 0.6675f), 4);
			Assert.Equal(1 - 0.6295f, BeltItemMath.TunnelItemFrac(false, true, 0.1f), 4);
			BeltItemMath.SplitterMouth(3, 4, -1, out float mx, out float my);
			Assert.Equal((3.5f, 5f), (mx, my));
			BeltItemMath.SplitterOutputCell(3, 4, 6, out int cx, out int cy);
			Assert.Equal((2, 4), (cx, cy));
			BeltItemMath.CrossingPoint(0, 0, 1, 0, 1, 1, 0, 1, 2.5f, out float px, out float py);
			Assert.Equal((1f, 1.5f), (px, py));
		}

		[Fact]
		public void PowerTrunkWidthFollowsItsFlowCurve()
		{
			// Zero flow and NaN both give the 0.06 minimum, and 500 gives 0.06 + 0.28 = 0.34.
			Assert.Equal(0.06f, PowerTrunk.Width(0f), 5);
			Assert.Equal(0.06f, PowerTrunk.Width(float.NaN), 5);
			Assert.Equal(0.34f, PowerTrunk.Width(500f), 5);
			Assert.Equal(0.06f + 0.28f * 16f / 24f, PowerTrunk.Width(107.5f), 5);
		}

		[Fact]
		public void ShieldDomesFadeInterceptAndDropWhenUnseen()
		{
			var set = new ShieldDomeSet();
			set.BeginPass();
			set.SetGenerator(1, 0, 0, 5, 100, 50);
			set.SetGenerator(2, 30, 0, 4, 100, 0);              // no pool: not alive, no interceptor
			set.EndPass();
			Assert.Equal(2, set.GeneratorCount);
			Assert.Single(set.Interceptors);
			// A segment along z at height 1 meets the radius-5 dome where z = −√24 ≈ −4.899, which
			// is (10 − 4.899) / 20 ≈ 0.255 of the way along. At height −1 there is no crossing, so
			// the result is −1.
			Assert.Equal(0.255f, ShieldDomeSet.DomeCrossing(set.Interceptors, 0, 1, -10, 0, 1, 10), 3);
			Assert.Equal(-1f, ShieldDomeSet.DomeCrossing(set.Interceptors, 0, -1, -10, 0, -1, 10));
			Assert.True(ShieldDomeSet.PointInsideDome(set.Interceptors, 1, 1, 1));
			// Collapsing retracts over 0.4 s.
			set.Collapse(1);
			set.Update(0.2f, 0, 0);
			// Halfway through the 0.4 s retraction, 0.2 s in, Alive is 0.5 and the dome no longer
			// intercepts.
			Assert.Equal(0.5f, set.Generator(1).Alive, 4);
			Assert.Empty(set.Interceptors);
			// High quality carries the nearest generators into the field pass.
			set.High = true;
			// With High on, both generators become field lobes, with the one at x 0 first.
			Assert.Equal(2, set.FieldLobes.Count);
			Assert.Equal(0f, set.FieldLobes[0].X);
			set.BeginPass();
			set.Touch(2);
			set.EndPass();
			Assert.Null(set.Generator(1));
			Assert.NotNull(set.Generator(2));
		}

		[Fact]
		public void StructureTimingsAverageOverUploadFrames()
		{
			// Take returns the averages since the previous Take and resets them, so this first
			// call clears earlier counts.
			StructureTimings.Take();
			long t = StructureTimings.Start();
			System.Threading.Thread.Sleep(20);
			StructureTimings.Stop(StructureTimings.Belts, t);
			// Each Uploads stop counts one frame, so the 20 ms of belts averages over two frames
			// to about 10 ms, which the range of 9 to 500 allows for.
			StructureTimings.Stop(StructureTimings.Uploads, StructureTimings.Start());
			StructureTimings.Stop(StructureTimings.Uploads, StructureTimings.Start());
			string line = StructureTimings.Take();
			Assert.EndsWith("frames=2", line);
			double belts = double.Parse(line.Split("belts=")[1].Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
			Assert.InRange(belts, 9, 500);                      // 20+ ms over two frames
			Assert.Contains("belts=0.000", StructureTimings.Take());
		}
	}

	/// <summary>The world's frame systems on a loaded map, as the player registers and runs them.</summary>
	[Collection("Player")]
	public class WorldFrameTests
	{
		[Fact]
		public void TerrainFogUnitAndStructureSystemsRunFramesOnAMap()
		{
			var errors = new List<string>();
			// Exceptions logged during the frames are collected, and asserted only after finally
			// has reset World and removed the handler.
			Application.LogCallback log = (text, trace, type) => { if (type == LogType.Exception) errors.Add(text); };
			Application.logMessageReceived += log;
			try
			{
				// The initializers of all four load types that come before scene load run first.
				Player.Program.RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
					RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
				const int size = 48;
				var elevation = new float[size * size];
				// Elevation rises 0.05 per column, making a ramp along x across the 48 by 48 map.
				for (int i = 0; i < elevation.Length; i++) elevation[i] = (i % size) * 0.05f;
				World.Map = new MapInfo
				{
					Size = size, Seed = 7, Players = 1, HqX = 24, HqY = 24, Elevation = elevation,
					Classification = new byte[size * size], Water = new byte[size * size],
					ExtraJson = "{\"ponds\":[{\"x\":10,\"z\":10,\"radius\":3,\"depth\":0.6}],\"nodes\":[{\"x\":30,\"y\":12,\"resource\":\"ore\"}]," +
						"\"commanderZones\":[{\"axis\":0,\"x\":30,\"y\":30,\"w\":4,\"h\":3,\"spawn\":{\"x\":31,\"y\":31},\"floor\":\"111121111111\"}]}",
				};
				World.Entities.Clear();
				World.Entities.Add(new EntityRecord { Id = 1, Type = 8, Kind = EntityKind.Structure, X = 24, Y = 24, Hp = 500, OwnerSlot = 0, Powered = true });
				World.Entities.Add(new EntityRecord { Id = 2, Type = 151, Kind = EntityKind.Unit, X = 20, Y = 20, Hp = 50, OwnerSlot = 0 });
				World.Entities.Add(new EntityRecord { Id = 3, Type = 200, Kind = EntityKind.Enemy, X = 26, Y = 20, Hp = 30 });
				World.Entities.Add(new EntityRecord { Id = 4, Type = 220, Kind = EntityKind.Enemy, X = 22, Y = 27, Hp = 90 });
				World.Entities.Add(new EntityRecord { Id = 5, Type = 300, Kind = EntityKind.Corpse, X = 23, Y = 21 });
				FrameSystems.InitAll();
				for (int f = 0; f < 30; f++)
				{
					World.Entities[2].X = 26 - f * 0.05f;
					FrameLoop.Run(1 / 60f, null, null);
				}
				Assert.NotNull(EnvironmentState.Field);
				Assert.Equal(size + 1, EnvironmentState.Field.Verts);
				Assert.True(World.VisibleAt(20, 20));               // the unit's sight reached the fog
				Assert.False(World.VisibleAt(45, 45));
				Assert.True(UnitsState.Walkers.ContainsKey(3));
			}
			finally
			{
				FrameSystems.ShutdownAll();
				World.Map = null;
				World.Entities.Clear();
				Application.logMessageReceived -= log;
			}
			Assert.Empty(errors);
		}
	}
}
