/*
 * Checks BenchStats: nearest-rank percentiles, a distribution summary over a prefix of samples,
 * and frame summaries with fps, a 1% low and hitches.
 */
using Newtonsoft.Json.Linq;
using Perimeter.Client.Bench;
using Xunit;

namespace Perimeter.Tests
{
	public class BenchTests
	{
		[Fact]
		public void PercentilesAreNearestRankOverTheRecordedPart()
		{
			var sorted = new double[200];
			for (int i = 0; i < sorted.Length; i++) sorted[i] = i + 1;
			// Nearest rank: 95% of 200 entries is rank 190, value 190; 0% gives the first value,
			// and a count of 0 gives 0.
			Assert.Equal(190, BenchStats.Percentile(sorted, 200, 95));
			Assert.Equal(1, BenchStats.Percentile(sorted, 200, 0));
			Assert.Equal(0, BenchStats.Percentile(sorted, 0, 50));
			var recorded = new double[] { 5, 1, 3, 2, 4, 99 };
			// Only the first 5 samples count, so 99 is left out: avg 3, p50 3, p95 and max 5.
			// recorded[0] still being 5 shows the input is not reordered.
			JObject d = BenchStats.Distribution(recorded, 5);
			Assert.Equal((5, 3.0, 3.0, 5.0, 5.0), (d.Value<int>("samples"), d.Value<double>("avg"), d.Value<double>("p50"), d.Value<double>("p95"), d.Value<double>("max")));
			Assert.Equal(5, recorded[0]);
		}

		[Fact]
		public void FrameSummaryGivesFpsLowsAndHitches()
		{
			var intervals = new double[101];
			for (int i = 1; i <= 97; i++) intervals[i] = 10;
			intervals[98] = intervals[99] = 60;
			intervals[100] = 100;
			// 100 samples come from 101 entries, and 970 + 120 + 100 = 1190 ms gives about 84.03
			// fps. low1 = 10 equals 1000 / 100, and the 60, 60 and 100 ms frames are the three
			// hitches.
			BenchStats.FrameSummary(intervals, intervals.Length, out JObject frameMs, out double fps, out double low1, out int hitches, out double hitchMax);
			Assert.Equal(100, frameMs.Value<int>("samples"));
			Assert.Equal(100 * 1000.0 / 1190, fps, 6);
			Assert.Equal(10, low1, 6);
			Assert.Equal((3, 100.0), (hitches, hitchMax));
		}
	}
}
