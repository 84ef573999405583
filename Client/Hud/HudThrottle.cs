using System;

namespace Perimeter.Client.Hud
{
    /// <summary>Commits the coupled HUD data model at most once per 200 ms (5 commits/s), which is faster than a
    /// human reads numbers. Two entry points, one window: <see cref="MarkDirty"/> is the event path — a wave or
    /// chat drain has no per-frame data poll to ride on, so the flush rides the throttle's own timer loop — and
    /// <see cref="Flush"/> is the coalesced commit handing over the slice bits dirtied since the last one, used by
    /// the polling feed.
    /// </summary>
    public sealed class HudThrottle
    {
        /// <summary>Commit window in milliseconds.</summary>
        public const double CommitIntervalMs = 200;

        private readonly IHudClock clock;
        private readonly IHudTimer timer;
        private readonly Action beforeCommit;
        private readonly Action<int> commit;
        private readonly Func<bool> watching;
        private readonly Action flushAction;

        private int dirty;
        private int handle = -1;
        /// <summary>
        /// Starts at negative infinity, so the first MarkDirty flushes at once.
        /// </summary>
        private double lastCommitMs = double.NegativeInfinity;

        public HudThrottle(IHudClock clock, IHudTimer timer, Action beforeCommit, Action<int> commit, Func<bool> watching)
        {
            this.clock = clock;
            this.timer = timer;
            this.beforeCommit = beforeCommit;
            this.commit = commit;
            this.watching = watching;
            flushAction = Flush;
        }

        public int CommitCount { get; private set; }
        public bool HasTimer => handle >= 0;
        public int Dirty => dirty;

        /// <summary>The event path: either the write goes out now — the coalescing window from the last commit has
        /// elapsed — or the throttle's timer flushes it within the remaining window. An event marked while the
        /// timer is already armed rides that existing expiry, so the write never waits longer than one window.</summary>
        public void MarkDirty(int slices)
        {
            dirty |= slices;
            double since = clock.NowMs - lastCommitMs;
            // For example, with the last commit at 1000 ms, a mark at 1150 arms a 50 ms timer and
            // a mark at 1250 flushes now.
            if (since >= CommitIntervalMs)
            {
                Flush();
            }
            else if (handle < 0)
            {
                handle = timer.Schedule(CommitIntervalMs - since, flushAction);
            }
        }

        /// <summary>The polling feed's change detection: marks the slices dirty without scheduling; the next
        /// coalesced commit picks them up.</summary>
        public void AddDirty(int slices) => dirty |= slices;

        /// <summary>Guarantees the flush loop is scheduled — the polling feed's per frame re-assertion. Idempotent:
        /// either an event already armed the loop within its window, or this arms it for one.</summary>
        public void EnsurePoll()
        {
            if (handle < 0) handle = timer.Schedule(CommitIntervalMs, flushAction);
        }

        /// <summary>One commit: pending timer cancelled, the before-commit hook run, the dirty bits handed to
        /// <c>commit</c> once when any are set, then the loop re-armed while the consumer watches so in-window
        /// marks always ride a scheduled expiry.</summary>
        public void Flush()
        {
            // Cancelling first keeps a direct Flush from leaving a second pending expiry.
            if (handle >= 0) { timer.Cancel(handle); handle = -1; }
            beforeCommit?.Invoke();   // the feed stamps the controller's current snapshot into the model before the handoff
            // lastCommitMs moves only when something is committed, so an empty flush does not open
            // a new window.
            if (dirty != 0)
            {
                lastCommitMs = clock.NowMs;
                int bits = dirty;
                // dirty is cleared before commit runs, so slices marked during the commit go into
                // the next one.
                dirty = 0;
                CommitCount++;
                commit(bits);
            }
            // Re-arms only while watching. Otherwise the loop stops until MarkDirty or EnsurePoll
            // arms it again.
            if (watching())
                handle = timer.Schedule(CommitIntervalMs, flushAction);
        }

        /// <summary>
        /// Pending dirty bits are kept and go out with the next flush.
        /// </summary>
        public void Cancel()
        {
            if (handle >= 0) { timer.Cancel(handle); handle = -1; }
        }
    }
}
