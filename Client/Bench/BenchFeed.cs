using System;
using System.Text;
using Perimeter.Sim;

namespace Perimeter.Client.Bench
{
    /// <summary>
    /// Decodes the server's own claims about its simulation: the bench
    /// fixture's published status and world stats. Hand-written, since these
    /// messages ride the raw-message escape hatch.
    /// </summary>
    public static class BenchFeed
    {
        private static bool _registered;

        /// <summary>The server's bench report as JSON.</summary>
        public static string BenchStatusJson { get; private set; }
        public static bool BenchReady { get; private set; }
        public static double BenchSeed { get; private set; }
        public static double BenchScale { get; private set; }
        public static double EnemiesAlive { get; private set; }
        public static double StatusTick { get; private set; }

        /// <summary>Client wall time when the last status arrived, for estimating
        /// the current server tick between reports.</summary>
        public static double StatusAtMs { get; private set; }
        public static double ReadyTick { get; private set; }

        /// <summary>The server tick now, extrapolated from the last report.</summary>
        public static double EstimatedServerTick =>
            StatusTick + (Clock.NowMs - StatusAtMs) * Balance.TICK_RATE_HZ / 1000.0;

        /// <summary>Fires once, when the server first reports the fixture ready.</summary>
        public static event Action BenchBecameReady;

        /// <summary>The server's world snapshot as JSON.</summary>
        public static string ServerStatsJson { get; private set; }

        /// <summary>Fires with the raw payload span for each server stats packet.</summary>
        public static event RawHandler ServerStats;

        // The handlers and subscribers are static, so they survive a domain
        // reload while the scene does not; reset both at play start.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay()
        {
            _registered = false;
            BenchBecameReady = null;
            ServerStats = null;
            Reset();
        }

        public static void Register()
        {
            // Registering twice would add the handlers twice. ResetForPlay clears the flag for
            // each play session.
            if (_registered) return;
            _registered = true;
            RawMessages.Register("benchStatus", OnBenchStatus);
            RawMessages.Register("serverStats", OnServerStats);
        }

        /// <summary>
        /// Clears only the decoded values; event subscribers stay attached.
        /// </summary>
        public static void Reset()
        {
            BenchStatusJson = null;
            ServerStatsJson = null;
            BenchReady = false;
            BenchSeed = BenchScale = EnemiesAlive = StatusTick = StatusAtMs = ReadyTick = 0;
        }

        private static void OnBenchStatus(byte[] b, int offset, int count)
        {
            // The JSON copy is taken before parsing, so it is kept even if the parse below throws.
            BenchStatusJson = MsgPackJson.ToJson(b, offset, count);
            var r = new MsgPackReader(b, offset, count);
            int n = r.ReadMapHeader();
            bool ready = false;
            int sOff = 0, sLen = 0;
            for (int i = 0; i < n; i++)
            {
                r.ReadStringSpan(out sOff, out sLen);
                // Keys are compared as ASCII, and unknown keys are skipped so extra fields do not
                // stop the parse.
                switch (Encoding.ASCII.GetString(b, sOff, sLen))
                {
                    case "ready":
                        if (r.PeekKind() == MsgPackKind.Bool) ready = r.ReadBool(); else r.Skip();
                        break;
                    case "seed": BenchSeed = r.ReadDouble(); break;
                    case "scale": BenchScale = r.ReadDouble(); break;
                    case "enemiesAlive": EnemiesAlive = r.ReadDouble(); break;
                    // The client time is stamped with the tick so EstimatedServerTick extrapolates
                    // from the moment this report arrived.
                    case "tick": StatusTick = r.ReadDouble(); StatusAtMs = Clock.NowMs; break;
                    case "readyTick": ReadyTick = r.ReadDouble(); break;
                    default: r.Skip(); break;
                }
            }
            // Each report sets BenchReady again, and a report without "ready" clears it. A later
            // true report then raises BenchBecameReady again.
            bool was = BenchReady;
            BenchReady = ready;
            if (ready && !was) BenchBecameReady?.Invoke();
        }

        private static void OnServerStats(byte[] b, int offset, int count)
        {
            ServerStatsJson = MsgPackJson.ToJson(b, offset, count);
            ServerStats?.Invoke(b, offset, count);
        }
    }
}
