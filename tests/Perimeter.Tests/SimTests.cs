/*
 * Checks SimTables loading, both from a temporary folder of hand-written JSON and from the shipped
 * folder. Also checks TypeTables lookups for structure footprints under rotation and for IO ports.
 */
using System.IO;
using Perimeter.Sim;
using Xunit;

namespace Perimeter.Tests
{
	public class SimTests
	{
		[Fact]
		public void KeyedTableLoadsFromTheFolderAndLooksUpByKey()
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(folder, "WEAPON_PROFILES.json"),
				"{\"entries\":[{\"key\":\"cannon\",\"value\":{}},{\"key\":\"laser\",\"value\":{}}]}");
			// The extra unknown field does not stop AEGIS_SHIELD from loading.
			File.WriteAllText(Path.Combine(folder, "AEGIS_SHIELD.json"), "{\"pool\":400,\"radiusTiles\":6.5,\"unknown\":1}");
			// Folder is static, so it is saved first and restored in finally, with Reset, leaving
			// the shipped tables for later tests.
			string old = SimTables.Folder;
			try
			{
				SimTables.Folder = folder;
				SimTables.Reset();
				Assert.Equal(6.5, SimTables.AEGIS_SHIELD.radiusTiles);
				Assert.True(SimTables.WEAPON_PROFILES.TryGet("laser", out var laser));
				Assert.NotNull(laser);
				Assert.False(SimTables.WEAPON_PROFILES.TryGet("railgun", out _));
				// Get throws KeyNotFoundException for a key where TryGet returns false.
				Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => SimTables.WEAPON_PROFILES.Get("railgun"));
			}
			finally
			{
				SimTables.Folder = old;
				SimTables.Reset();
			}
		}

		[Fact]
		public void EveryShippedTableLoadsWithContent()
		{
			SimTables.Reset();
			foreach (string name in SimTables.Names)
			{
				// Each table is read as the static property named in Names; list tables keep their
				// rows in an entries or items array.
				object table = typeof(SimTables).GetProperty(name).GetValue(null);
				Assert.NotNull(table);
				var list = (table.GetType().GetField("entries") ?? table.GetType().GetField("items"))?.GetValue(table) as System.Array;
				// A single-object table is filled when some field differs from its default.
				bool filled = list != null ? list.Length > 0 : System.Array.Exists(table.GetType().GetFields(), f =>
					!Equals(f.GetValue(table), f.FieldType.IsValueType ? System.Activator.CreateInstance(f.FieldType) : null));
				Assert.True(filled, name + " is empty");
			}
			Assert.Equal(3, SimTables.COMMANDER_BAYS.items.Length);
			Assert.True(SimTables.PERSONAL_RESEARCH.TryGet("supply-drones", out _));
		}

		[Fact]
		public void FootprintsTurnWithRotation()
		{
			TypeTables.StructureFootprint(43, 0, out int w, out int h);
			Assert.Equal((4, 2), (w, h));
			// Rotation -1 swaps the 4 by 2 footprint to 2 by 4.
			TypeTables.StructureFootprint(43, -1, out w, out h);
			Assert.Equal((2, 4), (w, h));
			// Type 8 placed at (10, 20) with rotation 1 covers x 10 to 13 and y 19 to 21.
			TypeTables.FootprintRect(8, 10, 20, 1, out int minX, out int maxX, out int minY, out int maxY);
			Assert.Equal((10, 13, 19, 21), (minX, maxX, minY, maxY));
			TypeTables.FootprintCenterOffset(8, 0, out float dx, out float dy);
			Assert.Equal((0f, 1.5f), (dx, dy));
		}

		[Fact]
		public void IoPortsFollowTheRotationAndUnknownTypesHaveNone()
		{
			IoPort[] ports = TypeTables.StructureIoPorts(3, 0);
			Assert.Equal(2, ports.Length);
			Assert.Equal((1, 1, 1, true), (ports[0].Dx, ports[0].Dy, ports[0].Side, ports[0].Input));
			Assert.False(ports[1].Input);
			Assert.Empty(TypeTables.StructureIoPorts(-5, 0));
			// Unknown types 9999 and -1 return the very same array instance.
			Assert.Same(TypeTables.StructureIoPorts(9999, 0), TypeTables.StructureIoPorts(-1, 2));
		}
	}
}
