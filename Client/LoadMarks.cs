using System.Collections.Generic;

namespace Perimeter.Client
{
    /// <summary>
    /// Named moments of the load, in milliseconds since the first mark (the boot). A mark set
    /// again keeps its latest time; a next-frame mark is stamped when the frame that follows
    /// it has rendered.
    /// </summary>
    public static class LoadMarks
    {
        private static readonly Dictionary<string, double> Marks = new Dictionary<string, double>();
        private static readonly List<string> Pending = new List<string>();
        private static double _originMs = -1;

        public static IEnumerable<KeyValuePair<string, double>> All => Marks;

        public static void Mark(string name)
        {
            double now = Clock.NowMs;
            if (_originMs < 0) _originMs = now;
            Marks[name] = now - _originMs;
        }

        public static void MarkNextFrame(string name)
        {
            if (!Pending.Contains(name)) Pending.Add(name);
        }

        /// <summary>Once per rendered frame: stamps the marks waiting for it.</summary>
        public static void EndOfFrame()
        {
            if (Pending.Count == 0) return;
            foreach (string name in Pending) Mark(name);
            Pending.Clear();
        }

        /// <summary>A clock reading in milliseconds since the first mark.</summary>
        public static double Since(double nowMs) => _originMs < 0 ? 0 : nowMs - _originMs;
    }
}
