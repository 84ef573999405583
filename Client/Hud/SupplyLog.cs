/*
 * Turns successive readiness snapshots into a newest-first list of supply events. Update keys each
 * consumer by id and serial, works out its status text with Status, and compares it with the
 * status recorded on the previous call; two dictionaries are swapped after each call, so the map
 * just built becomes the baseline for the next. A new match id drops both the baseline and the
 * list. Version rises whenever the list changes, and on Reset, so a view can decide whether to
 * redraw by comparing a single number. Alerts is a static count over one snapshot and does not
 * read or change the log.
 */
using System.Collections.Generic;
using System.Text;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Durable supply announcements derived from readiness snapshots. An entry
    /// is logged when a consumer's status text changes; an empty status after
    /// a known problem is logged as a recovery.
    /// </summary>
    public sealed class SupplyLog
    {
        /// <summary>
        /// Entries are inserted at the front and the tail is trimmed, so the newest 80 survive.
        /// </summary>
        public const int MaxEntries = 80;
        /// <summary>
        /// Strict bound: with no other blocker, a reserve of 29.9 s is reported and one of exactly
        /// 30 s is not.
        /// </summary>
        public const double LowReserveSeconds = 30;

        public string MatchId { get; private set; } = "";
        public IReadOnlyList<SupplyEvent> Entries { get { return entries; } }
        public int Version { get; private set; }

        /// <summary>
        /// Status text per consumer key from the last Update, used as the baseline for spotting
        /// changes.
        /// </summary>
        Dictionary<string, string> previous
            = new Dictionary<string, string>();
        /// <summary>
        /// Scratch map rebuilt during Update and then swapped with previous, so no dictionary is
        /// allocated per call.
        /// </summary>
        Dictionary<string, string> next
            = new Dictionary<string, string>();
        /// <summary>
        /// Spare capacity lets a few inserts go past the cap before Update trims the list.
        /// </summary>
        readonly List<SupplyEvent> entries = new List<SupplyEvent>(MaxEntries + 8);
        /// <summary>
        /// Shared buffer for Status; it is cleared on entry and its contents are copied into a new
        /// string before returning.
        /// </summary>
        readonly StringBuilder sb = new StringBuilder();

        /// <summary>
        /// The blockers joined into one line. Ammunition recharging belongs on
        /// the machine's own row and is omitted; without any other blocker a
        /// low reserve is reported.
        /// </summary>
        public string Status(Packed.SupplyConsumerView c)
        {
            sb.Clear();
            for (int i = 0; i < c.Blockers.Count; i++)
            {
                string label = c.Blockers[i];
                if (label == "Magazine refilling") continue;
                // Example: blockers ["Power offline", "Magazine refilling", "No ammo"] give "Power
                // offline · No ammo".
                if (sb.Length > 0) sb.Append(" · ");
                sb.Append(label);
            }
            if (sb.Length > 0) return sb.ToString();
            // Only reached when every blocker was skipped or there were none; an empty result
            // means the consumer has no problem to report.
            if (c.HasReserveS && c.ReserveS < LowReserveSeconds)
                return "Low supply reserve";
            return "";
        }

        public bool Update(Packed.SupplyReadinessView data)
        {
            // A null id counts as "", so on a fresh log a report without an id is treated as the
            // same match.
            string matchId = data.MatchId ?? "";
            bool sameMatch = matchId == MatchId;
            bool changed = false;
            // With the baseline cleared, every consumer in this snapshot is compared as if first
            // seen; changed is set only if entries were actually removed.
            if (!sameMatch)
            {
                previous.Clear();
                if (entries.Count > 0)
                {
                    entries.Clear();
                    changed = true;
                }
            }

            next.Clear();
            for (int index = 0; index < data.Consumers.Count; index++)
            {
                Packed.SupplyConsumerView c = data.Consumers[index];
                // Example: id 7 with serial 2 gives "7:2". The serial keeps a reused id from
                // inheriting the old entity's status.
                string key = c.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ":" + c.Serial.ToString(System.Globalization.CultureInfo.InvariantCulture);
                string status = Status(c);
                next[key] = status;

                // old stays null when the key was absent, which the next check uses to tell a
                // first sighting from a change.
                if (!previous.TryGetValue(key, out string old) || old != status)
                {
                    // A consumer seen for the first time with an empty status is not logged; one
                    // already known whose text becomes empty is logged as "Supply restored". A
                    // consumer missing from a snapshot drops out of the baseline, so if it returns
                    // it counts as new.
                    if (old != null || status.Length > 0)
                    {
                        // Insert at index 0 keeps the list newest first. The unchecked casts wrap
                        // instead of throwing if a value does not fit in an int.
                        entries.Insert(0, new SupplyEvent
                        {
                            Key = data.Tick.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                + ":" + key + ":" + status,
                            Tick = data.Tick,
                            Id = unchecked((int)c.Id),
                            Serial = unchecked((int)c.Serial),
                            Type = unchecked((int)c.Type),
                            Sector = unchecked((int)c.Sector),
                            X = c.X, Y = c.Y,
                            // Opening supply after no known problem is an
                            // initial fact, not a recovery to announce.
                            Message = status.Length > 0 ? status : "Supply restored",
                            Recovered = status.Length == 0,
                        });
                        changed = true;
                    }
                }
            }

            if (entries.Count > MaxEntries)
                entries.RemoveRange(MaxEntries, entries.Count - MaxEntries);
            // The id is stored after the loop, so sameMatch above always compared against the id
            // from the previous call.
            MatchId = matchId;
            Dictionary<string, string> swap = previous;
            previous = next;
            next = swap;
            // Version only moves when the list actually changed, so unchanged snapshots cause no
            // redraw.
            if (changed) Version++;
            return changed;
        }

        /// <summary>
        /// Counts consumers with at least one blocker other than refilling; break stops at the
        /// first such blocker, so each consumer adds at most one. A low reserve alone adds nothing
        /// here.
        /// </summary>
        public static int Alerts(Packed.SupplyReadinessView data)
        {
            int alerts = 0;
            for (int i = 0; i < data.Consumers.Count; i++)
            {
                List<string> blockers = data.Consumers[i].Blockers;
                for (int j = 0; j < blockers.Count; j++)
                {
                    if (blockers[j] == "Magazine refilling") continue;
                    alerts++;
                    break;
                }
            }
            return alerts;
        }

        public void Reset()
        {
            previous.Clear();
            entries.Clear();
            MatchId = "";
            // Version is bumped even when nothing was held, so a bound view always redraws after a
            // reset. next needs no clearing because Update clears it first.
            Version++;
        }
    }
}
