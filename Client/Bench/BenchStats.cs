using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Perimeter.Client.Bench
{
    /// <summary>
    /// Pure statistics over the recorded samples.
    /// </summary>
    internal static class BenchStats
    {
        /// <summary>A frame over this duration is the hitch boundary used by the report.</summary>
        public const double HitchMs = 50.0;

        /// <summary>Nearest-rank percentile of an already sorted array.</summary>
        public static double Percentile(double[] sorted, int count, double p)
        {
            // An empty set reports 0 rather than indexing an empty array.
            if (count == 0) return 0.0;
            // Nearest rank is ceil(p/100 × count), clamped to 1..count. For example, count 200 and
            // p 95 gives rank 190, which is sorted[189]. A p of 0 still clamps to rank 1, the
            // minimum.
            int index = Math.Min(count, Math.Max(1, (int)Math.Ceiling(p / 100.0 * count)));
            return sorted[index - 1];
        }

        public static JObject Distribution(double[] values, int count)
        {
            // Works on a copy so the caller's buffer keeps its recording order. Only the first
            // count entries are read; the rest of the fixed-size buffer is ignored.
            double[] sorted = new double[count];
            Array.Copy(values, sorted, count);
            Array.Sort(sorted);
            double sum = 0;
            for (int i = 0; i < count; i++) sum += sorted[i];
            return new JObject
            {
                ["samples"] = count,
                ["avg"] = count == 0 ? 0.0 : sum / count,
                ["p50"] = Percentile(sorted, count, 50),
                ["p95"] = Percentile(sorted, count, 95),
                ["p99"] = Percentile(sorted, count, 99),
                ["max"] = count == 0 ? 0.0 : sorted[count - 1],
            };
        }

        public static double Avg(double[] values, int count)
        {
            if (count == 0) return 0.0;
            double sum = 0;
            for (int i = 0; i < count; i++) sum += values[i];
            return sum / count;
        }

        /// <summary>
        /// Frame-rate numbers in the two forms FPS overlays use: the average of the
        /// frame times and the low-1% figure from the slowest 1% of frames.
        /// </summary>
        public static void FrameSummary(double[] intervals, int count, out JObject frameMs,
            out double fpsAvg, out double fpsLow1, out int hitchCount, out double hitchMax)
        {
            var usable = new double[count];
            int n = 0;
            // Non-positive intervals are dropped. The first frame after start has no interval and
            // stores 0, which would otherwise drag the averages.
            for (int i = 0; i < count; i++) if (intervals[i] > 0) usable[n++] = intervals[i];
            frameMs = Distribution(usable, n);

            var sorted = new double[n];
            Array.Copy(usable, sorted, n);
            Array.Sort(sorted);
            // The slowest 1% rounds up and is never fewer than one frame. For example, n = 250
            // gives the 3 slowest frames.
            int low = Math.Max(1, (int)Math.Ceiling(n / 100.0));
            double slow = 0;
            for (int i = Math.Max(0, n - low); i < n; i++) slow += sorted[i];
            double total = 0;
            hitchCount = 0;
            hitchMax = 0;
            for (int i = 0; i < n; i++)
            {
                total += usable[i];
                if (usable[i] > HitchMs) { hitchCount++; hitchMax = Math.Max(hitchMax, usable[i]); }
            }
            // Frames over total time, not the mean of per-frame fps. For example, 100 frames
            // summing to 2000 ms give 50 fps.
            fpsAvg = total > 0 ? n * 1000.0 / total : 0;
            // If those 3 frames sum to 150 ms, the low-1% figure is 1000 × 3 / 150 = 20 fps.
            fpsLow1 = slow > 0 ? 1000.0 * low / slow : 0;
        }

        /// <summary>
        /// GC pressure. Positive step growth is attributed to allocation, steps down
        /// by more than 1 MB are counted as collections.
        /// </summary>
        public static JObject HeapSummary(double[] bytes, double[] atMs, int count, double gcAllocMbPerS, bool gcAllocValid, int gcCount)
        {
            // With no heap samples the result is null rather than an object of zeros.
            if (count == 0) return null;
            double min = double.PositiveInfinity, max = 0, rises = 0;
            int drops = 0;
            for (int i = 0; i < count; i++)
            {
                double b = bytes[i];
                if (b < min) min = b;
                if (b > max) max = b;
                if (i > 0)
                {
                    double delta = b - bytes[i - 1];
                    // Falls of up to 1 MB, and zero steps, are counted neither as allocation nor
                    // as a collection.
                    if (delta > 0) rises += delta; else if (delta < -1048576.0) drops++;
                }
            }
            // Span from the first to the last heap sample. A single sample gives 0 s and so a
            // growth rate of 0.
            double durationS = (atMs[count - 1] - atMs[0]) / 1000.0;
            double growthRate = durationS > 0 ? rises / 1048576.0 / durationS : 0;
            return new JObject
            {
                ["samples"] = count,
                ["startMb"] = bytes[0] / 1048576.0,
                ["endMb"] = bytes[count - 1] / 1048576.0,
                ["minMb"] = min / 1048576.0,
                ["maxMb"] = max / 1048576.0,
                // The recorder counter is the allocation-pressure figure when it is
                // available; the heap-rise rate is kept alongside it.
                ["allocMbPerS"] = gcAllocValid ? gcAllocMbPerS : growthRate,
                ["allocMbPerSFromHeapRises"] = growthRate,
                ["allocSource"] = gcAllocValid ? "GC Allocated In Frame" : "heap rises",
                ["gcDrops"] = drops,
                ["gcCollections"] = gcCount,
            };
        }

        /// <summary>Rounds every float in a report to 3 places so the file diffs cleanly.</summary>
        public static void Round(JToken token)
        {
            switch (token)
            {
                case JObject obj: foreach (var p in obj.Properties()) Round(p.Value); break;
                case JArray arr: foreach (var child in arr) Round(child); break;
                case JValue val when val.Type == JTokenType.Float:
                    double d = val.Value<double>();
                    // JSON has no NaN or Infinity, so such a value becomes a null.
                    if (double.IsNaN(d) || double.IsInfinity(d)) { val.Value = null; break; }
                    // Only Float tokens reach here; integer counts stay as they are. For example,
                    // 1.23456 becomes 1.235.
                    val.Value = Math.Round(d, 3);
                    break;
            }
        }
    }
}
