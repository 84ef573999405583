/*
 * Runs a RulesHost over a ClearScriptJsHost and checks two of its calls. GenerateMap must return
 * full-size grids and one commander zone per player. LoadTypeTable must fill World's name and kind
 * arrays so that they agree with TypeTables entry by entry.
 */
using Newtonsoft.Json.Linq;
using Perimeter.Client;
using Perimeter.Sim;
using Xunit;

namespace Perimeter.Tests
{
	// The stand-in rules bundle (stubs/Rules) as the client loads it: RulesHost over the JS host.
	public class RulesTests
	{
		[Fact]
		public void GenerateMapGivesGridsAndOneCommanderZonePerPlayer()
		{
			using var rules = new RulesHost(new ClearScriptJsHost());
			MapInfo map = rules.GenerateMap(12345, 3);
			// With the asserted size of 512, cells is 262144, which is the length each per-cell
			// grid must have.
			int cells = map.Size * map.Size;
			Assert.Equal(512, map.Size);
			Assert.Equal((12345, 3, "circle-defense"), (map.Seed, map.Players, map.Type));
			Assert.Equal(cells, map.Elevation.Length);
			Assert.Contains(map.Elevation, h => h > 0.5f);
			Assert.Equal(cells, map.Water.Length);
			Assert.Contains(map.Water, w => w != 0);
			Assert.Equal(cells, map.Classification.Length);

			var zones = (JArray)JObject.Parse(map.ExtraJson)["commanderZones"];
			Assert.Equal(3, zones.Count);
			// A zone's floor string holds one character per cell, so a 4 by 3 zone needs 12
			// characters.
			foreach (JToken zone in zones)
				Assert.Equal((int)zone["w"] * (int)zone["h"], ((string)zone["floor"]).Length);
			Assert.Equal("tutorial", rules.GenerateMap(1, 1, MapTypes.Tutorial).Type);
		}

		[Fact]
		public void LoadTypeTableNamesAndKindsTypesAsTheTypeTablesDo()
		{
			using var rules = new RulesHost(new ClearScriptJsHost());
			rules.LoadTypeTable();
			Assert.Equal("HQ", World.NameByType[8]);
			Assert.Equal(TypeTables.Size, World.NameByType.Length);
			for (int type = 0; type < TypeTables.Size; type++)
			{
				Assert.Equal(TypeTables.TypeName(type), World.NameByType[type] ?? "");
				Assert.Equal(TypeTables.KindOf(type), (int)World.KindByType[type]);
			}
		}
	}
}
