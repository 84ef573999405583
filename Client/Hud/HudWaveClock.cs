using System;
using System.Collections.Generic;

namespace Perimeter.Client.Hud
{
    // The display controller's countdown ledger. Deadlines are held as absolute local times;
    // pausing freezes the local reading and resuming shifts every deadline by the frozen span.
    public sealed class WaveClock
    {
        private readonly Dictionary<int, double> intelDeadlines = new Dictionary<int, double>();
        // While paused, Now reads pausedAtMs instead of the live clock.
        private double waveDeadlineMs = double.PositiveInfinity;
        /// <summary>
        /// NaN marks "not paused"; test it with IsNaN, since NaN never compares equal.
        /// </summary>
        private double pausedAtMs = double.NaN;

        public void SetPaused(bool paused, double nowMs)
        {
            if (paused)
            {
                if (double.IsNaN(pausedAtMs)) pausedAtMs = nowMs;  // a repeated pause keeps the first instant
                return;
            }
            // A resume without a prior pause is ignored.
            if (double.IsNaN(pausedAtMs)) return;
            double frozen = nowMs - pausedAtMs;
            pausedAtMs = double.NaN;
            // An unset deadline stays at +Infinity, because adding a finite span to it does not
            // change it.
            waveDeadlineMs += frozen;
            // Re-base the open intel deadlines by the frozen span as well.
            foreach (int slot in new List<int>(intelDeadlines.Keys)) intelDeadlines[slot] += frozen;
        }

        /// <summary>
        /// Wave 3 maps to slot 6, or 7 with radar, so each (radar, wave) pair gets its own slot
        /// when waves are non-negative.
        /// </summary>
        public static int Slot(bool radar, int waveNumber) => waveNumber * 2 + (radar ? 1 : 0);

        private double Now(double nowMs) => double.IsNaN(pausedAtMs) ? nowMs : pausedAtMs;

        /// <summary>
        /// Synced during a pause, the deadline is based on the pause instant. If paused at 1000 ms,
        /// a 5 s sync gives 6000; a resume at 3000 shifts it to 8000, leaving 5000 ms.
        /// </summary>
        public void SyncWaveDeadline(double seconds, double nowMs) =>
            waveDeadlineMs = Now(nowMs) + seconds * 1000.0;

        public void SyncIntelDeadline(int slot, double seconds, double nowMs) =>
            intelDeadlines[slot] = Now(nowMs) + seconds * 1000.0;

        public void DropIntelDeadline(int slot) => intelDeadlines.Remove(slot);

        public double RemainingWaveMs(double nowMs) => waveDeadlineMs - Now(nowMs);

        public double RemainingIntelMs(int slot, double nowMs) =>
            intelDeadlines.TryGetValue(slot, out double d) ? d - Now(nowMs) : double.PositiveInfinity;

        public int IntelDeadlineCount => intelDeadlines.Count;

        // Disconnect/reset only.
        public void Reset()
        {
            waveDeadlineMs = double.PositiveInfinity;
            intelDeadlines.Clear();
            pausedAtMs = double.NaN;
        }
    }

    // The server tick, extrapolated between snapshots from the last synced tick.
    public sealed class TickClock
    {
        public const double MaxExtrapolationMs = 400.0;
        /// <summary>
        /// 1000/15, so 15 ticks per second.
        /// </summary>
        private const double TickMs = 66.66666666666667;

        private double lastTick;
        private double lastTickMs;
        private bool synced;

        public bool Synced => synced;

        public void Sync(double tick, double nowMs)
        {
            lastTick = tick;
            lastTickMs = nowMs;
            synced = true;
        }

        // Cap the extrapolation so a stalled worker freezes the clock instead of counting on.
        public double EstimatedTick(double nowMs)
        {
            // NaN until the first Sync.
            if (!synced) return double.NaN;
            // Elapsed time below 0 is clamped to 0 and above 400 ms is capped. After Sync(100) at
            // 0 ms, 200 ms reads 103 and 1000 ms reads 106.
            double extra = Math.Min(Math.Max(nowMs - lastTickMs, 0.0), MaxExtrapolationMs);
            return lastTick + extra / TickMs;
        }

        public void Reset()
        {
            lastTick = 0.0;
            lastTickMs = 0.0;
            synced = false;
        }
    }
}
