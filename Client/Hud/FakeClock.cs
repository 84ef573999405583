namespace Perimeter.Client.Hud
{
    // HUD code never reads Time.realtimeSinceStartup — it reads an injected clock, so a test
    // owns time exactly. (UITK timers run on Panel.visualTree, Play-mode only; Edit-mode tests
    // must be able to call a callback without waiting ~16-21 ms per pulse.)
    public sealed class RealtimeClock : IHudClock
    {
        /// <summary>
        /// Double precision keeps sub-millisecond resolution late in a long session, where a float
        /// seconds reading would lose it.
        /// </summary>
        public double NowMs => UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0;
    }

    // Shared Edit/Play-mode-testable frame timer.
    public sealed class FrameTimer : IHudTimer
    {
        private struct Entry { public int Handle; public double DueMs; public System.Action Callback; }

        private readonly IHudClock clock;
        private readonly System.Collections.Generic.List<Entry> entries = new System.Collections.Generic.List<Entry>(4);
        private int next;

        public FrameTimer(IHudClock clock) { this.clock = clock; }

        public int Count => entries.Count;

        public int Schedule(double delayMs, System.Action callback)
        {
            // Handles count up from 0 and are not reused until the int wraps, so cancelling a
            // stale handle cannot hit a newer entry.
            int handle = next++;
            entries.Add(new Entry { Handle = handle, DueMs = clock.NowMs + delayMs, Callback = callback });
            return handle;
        }

        public void Cancel(int handle)
        {
            // Cancelling an unknown or already-fired handle is a no-op.
            for (int i = entries.Count - 1; i >= 0; i--) if (entries[i].Handle == handle) entries.RemoveAt(i);
        }

        private readonly System.Collections.Generic.List<System.Action> due = new System.Collections.Generic.List<System.Action>(4);

        public void Pump()
        {
            double now = clock.NowMs;
            // Collect first and remove, so a callback that schedules again does not disturb the walk.
            due.Clear();
            for (int i = 0; i < entries.Count; i++)
                if (entries[i].DueMs <= now) { due.Add(entries[i].Callback); entries.RemoveAt(i); i--; }
            // Callbacks run after removal, so anything they schedule waits for the next Pump, even
            // at zero delay, and cancelling an already-collected handle here does not stop it.
            for (int i = 0; i < due.Count; i++) due[i]();
            due.Clear();
        }
    }
}
