using System;
using Perimeter.Client.Game;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Pure rules for when the end-of-match overlay is shown.
    /// </summary>
    public static class DefeatRules
    {
        /// <summary>Seconds between the death and the overlay.</summary>
        public const double DelaySeconds = 12.0;

        /// <summary>
        /// Milliseconds a victory waits after the result is first seen.
        /// </summary>
        public const double VictoryDelayMs = 1200.0;

        /// <summary>
        /// defeatedAtMs &lt;= 0 means no death time is known, so this returns false. Example: a
        /// death at 5000 ms with the 12 s delay is visible from 17000 ms.
        /// </summary>
        public static bool Visible(double defeatedAtMs, double nowMs, double delaySeconds = DelaySeconds)
        {
            return defeatedAtMs > 0 && nowMs - defeatedAtMs >= delaySeconds * 1000.0;
        }

        public static double DelayMs(double defeatedAtMs, double nowMs, double delaySeconds = DelaySeconds)
        {
            if (defeatedAtMs <= 0) return 0;
            // Milliseconds left before the overlay, clamped at 0 once overdue. Also 0 when no
            // death time is known.
            return Math.Max(0, defeatedAtMs + delaySeconds * 1000.0 - nowMs);
        }

        /// <summary>
        /// Whether the overlay may be shown: victory after its delay, a defeat
        /// after <see cref="DelaySeconds"/> from the death, or at once when no
        /// death time is known.
        /// </summary>
        public static bool Ready(string outcome, double defeatedAtMs, double resultSeenMs, double nowMs)
        {
            // A victory ignores the death time and waits only on when the result was first seen.
            if (outcome == "victory") return nowMs - resultSeenMs >= VictoryDelayMs;
            // A defeat with no death time shows at once.
            return defeatedAtMs <= 0 || Visible(defeatedAtMs, nowMs);
        }
    }
}
