using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Hud
{
    /// World to topbar, local player only. Rescans the entity table at most once every 200 ms, never
    /// per frame.
    public sealed class EconomyFeed
    {
        const int CommanderType = (int)UnitType.Commander;

        readonly HudBridge bridge;
        // NegativeInfinity guarantees the first frame scans.
        double nextScanMs = double.NegativeInfinity;

        public EconomyFeed(HudBridge bridge) { this.bridge = bridge; }

        /// The per-frame entry for the local player.
        public void Frame(double nowMs, string localPlayerId)
        {
            // There is no scan without a player id, and nextScanMs is left as is, so the first
            // frame that has an id scans at once.
            if (nowMs < nextScanMs || string.IsNullOrEmpty(localPlayerId)) return;
            // Timed from now rather than from the old deadline, so a late frame pushes later scans
            // out instead of bunching them.
            nextScanMs = nowMs + 200.0;
            Scan(World.Entities, localPlayerId, bridge);
        }

        /// One pass over the table: counts the local player's generators and fabricators, sums the
        /// engineer rating, and reports the first commander's refit contents.
        public static void Scan(EntityTable table, string localPlayerId, HudBridge bridge)
        {
            int gens = 0, facs = 0, rating = 0;
            bool sawCommander = false;
            for (int i = 0, n = table.Count; i < n; i++)
            {
                ref var r = ref table[i];
                if (r.Owner != localPlayerId) continue;
                string cap = TypeTables.EconomyCapClass(r.Type);
                if (cap == "generator") gens++;
                else if (cap == "fabricator") facs++;

                rating += RatingOf(r.Type);

                var raw = r.Raw;
                // Entities without raw data still count toward the totals above.
                if (raw == null) continue;

                // The factory's queued units count too; the head is left out once the factory has started it.
                rating += QueuedRating(raw.factoryQueue, started: raw.factoryBuildingId != 0);

                // The local player's refit contents and in-flight exports, read off the first commander.
                if (r.Type == CommanderType && !sawCommander)
                {
                    sawCommander = true;
                    // Exports and amount are reported only in state 4; otherwise they go out empty
                    // and zero.
                    bool docked = r.State == (int)StructureState.Refit;
                    bridge.SetLocalRefit(
                        raw.contents ?? "",
                        docked ? (raw.exports ?? "") : "",
                        docked ? raw.amount : 0);
                }
            }

            // With no commander, the refit is cleared so earlier values do not persist.
            if (!sawCommander) bridge.SetLocalRefit("", "", 0);
            bridge.SetEconomyCounts(gens, facs);
            bridge.SetEngineerRating(rating);
        }

        /// Reads the sim's own rating table rather than carrying a second copy.
        public static int RatingOf(int type) => (int)TypeTables.EngineerRatingCost(type);

        /// Rating for a comma-separated build queue, excluding the head once the structure has started it.
        public static int QueuedRating(string queue, bool started)
        {
            if (string.IsNullOrEmpty(queue)) return 0;
            int rating = 0, n = 0, id = 0;
            bool inNum = false;
            for (int i = 0; i <= queue.Length; i++)
            {
                // A trailing comma is fed in to flush the last number.
                char c = i < queue.Length ? queue[i] : ',';
                if (c >= '0' && c <= '9') { id = (id * 10) + (c - '0'); inNum = true; continue; }
                // A token with any non-digit is dropped up to the next comma.
                if (c != ',') { inNum = false; id = 0; while (i < queue.Length && queue[i] != ',') i++; continue; }
                // Zero and empty tokens are skipped and not counted in n, so the head is the first
                // positive id. "12,x,7" with started rates only 7.
                if (inNum && id > 0) { if (!(n == 0 && started)) rating += RatingOf(id); n++; }
                id = 0; inNum = false;
            }
            return rating;
        }
    }
}
