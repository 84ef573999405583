using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Perimeter.Client
{
    /// <summary>
    /// Pipeline-state warm-up: the states an earlier run traced are compiled during the load, so
    /// their first use does not stall a frame, and this run traces its own for the next one. The
    /// trace lives in the persistent data folder.
    /// </summary>
    public static class PsoWarmup
    {
        public const string TraceFile = "pso-trace.graphicsstate";

        private static GraphicsStateCollection _trace;

        public static double WarmupMs { get; private set; }
        public static int WarmedStates { get; private set; }
        /// <summary>The trace the warmed states came from, or "none".</summary>
        public static string Source { get; private set; } = "none";

        private static string TracePath => Path.Combine(Application.persistentDataPath, TraceFile);

        public static void WarmUp()
        {
            var clock = Stopwatch.StartNew();
            if (File.Exists(TracePath))
            {
                var states = new GraphicsStateCollection(TracePath);
                WarmedStates = states.totalGraphicsStateCount;
                states.WarmUp().Complete();
                Source = TraceFile;
            }
            if (_trace == null)
            {
                _trace = new GraphicsStateCollection();
                _trace.BeginTrace();
            }
            WarmupMs = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>Ends the trace and saves it for the next run's warm-up.</summary>
        public static void SaveTrace()
        {
            if (_trace == null) return;
            _trace.EndTrace();
            _trace.SaveToFile(TracePath);
            _trace = null;
        }
    }
}
