using System;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The server's live figures as display text. Text is cached;
    /// <see cref="Refresh"/> reports whether it changed.
    /// </summary>
    public sealed class ServerStatsMeter
    {
        public const double StaleAfterMs = 3000;
        string text = "server: waiting for stats";
        long shownStaleSeconds = -1;

        public string Text { get { return text; } }

        ServerStatsMessage latest;
        bool has;
        double receivedAtMs;
        bool dirty;

        public void Receive(in ServerStatsMessage m, double nowMs)
        {
            latest = m;
            has = true;
            receivedAtMs = nowMs;
            dirty = true;
        }

        /// <summary>
        /// Re-reads the clock. Besides new figures, the only reason to rebuild
        /// the text is that the figures have become stale, which is tracked
        /// in whole seconds.
        /// </summary>
        public bool Refresh(double nowMs)
        {
            // Until the first figures arrive, the initial waiting text stays and nothing is
            // reported as changed.
            if (!has) return false;
            double ageMs = nowMs - receivedAtMs;
            // Age is tracked in whole seconds only past 3000 ms, so fresh figures never rebuild on
            // the clock alone. For example, 4400 ms rounds to 4 and 4600 ms to 5, one rebuild per
            // shown second.
            long staleSeconds = ageMs > StaleAfterMs
                ? (long)System.Math.Round(ageMs / 1000) : -1;
            if (!dirty && staleSeconds == shownStaleSeconds) return false;

            dirty = false;
            shownStaleSeconds = staleSeconds;
            text = Copy.ServerStatsLines(in latest, ageMs, StaleAfterMs);
            return true;
        }

        public void Reset()
        {
            has = false;
            dirty = false;
            // -1 is the same value Refresh uses for figures that are not stale.
            shownStaleSeconds = -1;
            text = "server: waiting for stats";
        }
    }
}
