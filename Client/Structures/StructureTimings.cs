namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Coverage timings: rigs, belts and overlays each
    /// accumulate cpu milliseconds from their Present frame; the overlay
    /// system asks once per frame and gets the line the coverage gate logs.
    /// </summary>
    public static class StructureTimings
    {
        public const int Rigs = 0, Belts = 1, Overlays = 2, Uploads = 3;
        private static readonly string[] Names = { "rigs", "belts", "overlays", "uploads" };
        private static readonly double[] Ms = new double[4];
        private static int _frames;

        public static long Start() => System.Diagnostics.Stopwatch.GetTimestamp();
        public static void Stop(int slot, long start)
        {
            // Converts ticks to milliseconds: 50,000 ticks at a frequency of 10,000,000 add 5 ms.
            Ms[slot] += (System.Diagnostics.Stopwatch.GetTimestamp() - start) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (slot == Uploads) _frames++; // each pool uploads once a frame at most
        }

        public static string Take()
        {
            var b = new System.Text.StringBuilder("  cpu ms/frame:");
            // Frames count only Uploads stops. With none, n = 1 and the totals are shown
            // unaveraged.
            int n = _frames > 0 ? _frames : 1;
            for (int i = 0; i < Ms.Length; i++) {
                b.Append(' ').Append(Names[i]).Append('=').Append((Ms[i] / n).ToString("0.000"));
                // Read-and-reset: each Take covers only the time since the previous one.
                Ms[i] = 0;
            }
            b.Append(" frames=").Append(_frames);
            _frames = 0;
            return b.ToString();
        }
    }
}
