// Stand-in server's bench fixture (a server started with PERIMETER_BENCH_SCALE): when a room's sandbox is turned on,
// it lays out bases of structures in rings around the HQ, as many as the scale asks, and reports them in `benchStatus`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Perimeter.Sim;

namespace Perimeter.Server
{
	sealed class BenchFixture
	{
		const int BasesAtScale1 = 8;
		const int BasesPerRing = 8;
		const int FirstRing = 48;
		const int RingStep = 40;
		const int BaseWidth = 24;

		/// <summary>One base: what it holds, in the order it is laid out, row by row.</summary>
		static readonly (StructureType Type, int Count)[] Base =
		{
			(StructureType.GunTurret, 6), (StructureType.SolarGeneratorT1, 8), (StructureType.Pylon, 4), (StructureType.Smelter, 4),
			(StructureType.MunitionsPlant, 2), (StructureType.Depot, 2), (StructureType.FactoryT1, 1), (StructureType.Belt, 12),
		};

		sealed class Planned
		{
			public int Type;
			public double Count, Placed;
			public readonly Dictionary<string, object> Refused = new Dictionary<string, object>();
		}

		public readonly double Scale;
		readonly List<Planned> _plan = new List<Planned>();
		int _bases;
		double _readyTick, _readySeconds;

		public BenchFixture(double scale) { Scale = scale; }

		public bool Ready { get; private set; }

		/// <summary>Lays out every base through the room's own placement; a refused structure is counted by its reason.</summary>
		public void Lay(Func<int, int, int, RejectReason?> place, double tick)
		{
			if (Ready) return;
			var clock = Stopwatch.StartNew();
			_bases = Math.Max(1, (int)Math.Round(BasesAtScale1 * Scale));
			foreach (var kind in Base) _plan.Add(new Planned { Type = (int)kind.Type });
			for (int b = 0; b < _bases; b++)
			{
				double angle = 2 * Math.PI * (b % BasesPerRing) / BasesPerRing, radius = FirstRing + RingStep * (b / BasesPerRing);
				int left = Balance.HQ_CELL_X + (int)Math.Round(radius * Math.Cos(angle)) - BaseWidth / 2;
				int x = left, y = Balance.HQ_CELL_Y + (int)Math.Round(radius * Math.Sin(angle)) - BaseWidth / 2, rowHeight = 0;
				for (int i = 0; i < Base.Length; i++)
				{
					Planned planned = _plan[i];
					TypeTables.FootprintRect(planned.Type, 0, 0, 0, out int minX, out int maxX, out int minY, out int maxY);
					for (int n = 0; n < Base[i].Count; n++)
					{
						if (x + maxX - minX >= left + BaseWidth) { x = left; y += rowHeight + 1; rowHeight = 0; }
						planned.Count++;
						RejectReason? refused = place(planned.Type, x - minX, y - minY);
						if (refused == null) planned.Placed++;
						else planned.Refused[refused.Value.ToString()] = (planned.Refused.TryGetValue(refused.Value.ToString(), out object c) ? (double)c : 0) + 1;
						x += maxX - minX + 2;
						rowHeight = Math.Max(rowHeight, maxY - minY + 1);
					}
				}
			}
			Ready = true;
			_readyTick = tick;
			_readySeconds = clock.Elapsed.TotalSeconds;
		}

		/// <summary>The `benchStatus` message: the room's seed and tick, the enemies in its state, what the fixture placed.</summary>
		public Dictionary<string, object> Status(double seed, double tick, int enemiesAlive)
		{
			return new Dictionary<string, object>
			{
				["scale"] = Scale, ["seed"] = seed, ["seeded"] = seed > 0, ["ready"] = Ready, ["readySeconds"] = _readySeconds,
				["tick"] = tick, ["readyTick"] = _readyTick, ["enemiesAlive"] = enemiesAlive,
				["placement"] = new Dictionary<string, object>
				{
					["bases"] = _bases,
					["structures"] = _plan.Select(p => (object)new Dictionary<string, object>
					{
						["type"] = p.Type, ["planned"] = p.Count, ["placed"] = p.Placed, ["refused"] = p.Refused,
					}).ToList(),
				},
			};
		}
	}
}
