// Live test of the connection loss path, run once the placement session is active. It waits for the
// game to run, snapshots the structures, then:
//
//   1. writes the chat line `rt:blackhole`;
//   2. stops reading incoming frames;
//   3. after four seconds kills the socket and waits for the reconnect and the new full state;
//   4. records, for each structure that left the mirror while away, whether the placement session
//      still holds it and what the rules now say about its tile;
//   5. checks that state patches advance again and that pauseReason clears;
//   6. compares the mirror's entity ids with the state's and checks the owner slot of every entity.
//
// The result is written as JSON to the output path, and `rt:done` is sent at the end, pass or fail.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Perimeter.Client
{
    public static class ReconnectTest
    {
        public const string BlackholeLine = "rt:blackhole";
        public const string DoneLine = "rt:done";
        private const double BlackholeSeconds = 4;

        /// <summary>
        /// Returns whether every check passed. The JSON result is written on every path: a timeout
        /// or any other exception lands in the catch, which records its message and sets ok to
        /// false.
        /// </summary>
        public static async Task<bool> Run(GameSession session, string outPath)
        {
            JObject result = new JObject { ["started"] = DateTime.UtcNow.ToString("o") };
            JObject checks = new JObject();
            result["checks"] = checks;
            bool ok = false;
            try
            {
                // The placement feed and rules client are captured before the connection is cut,
                // so that after the resync ReferenceEquals can report whether they survived or
                // were replaced.
                await Until(() => RulesSession.Feed != null && RulesSession.Feed.Active, 30, "the placement session");
                IPlacementFeedProbe placement = RulesSession.Feed;
                // Without a session client, a fresh RulesClient over the host's script is used, so
                // rulesClientAfterResync can then only read "none" or "replaced".
                RulesClient rules = RulesSession.Client ?? new RulesClient(RulesHost.Instance.Js);
                UnityEngine.Debug.Log("[perimeter] reconnect test: placement session holds " + placement.StructureCount + " structures");
                // Running means an empty pauseReason and a tick past zero. The six seconds after
                // that let the mirror fill before the snapshot.
                await Until(() => session.State.session.pauseReason == "" && session.State.tick > 0, 60, "the game to run");
                await Seconds(6);

                Dictionary<int, Before> before = SnapshotStructures(placement, rules);
                List<int> idsBefore = SortedIds();
                int patchesBefore = session.TotalPatches;
                result["entitiesBefore"] = idsBefore.Count;
                result["tickBefore"] = session.State.tick;

                JObject times = new JObject();
                result["timesMs"] = times;

                // Every entry in timesMs is measured in rounded milliseconds from this moment, the
                // chat send.
                double chatAt = Clock.NowMs;
                session.Sender.SendChat(BlackholeLine);
                await Seconds(0.5);
                // The half-second wait puts a gap between sending the chat line and starting to
                // discard incoming frames.
                session.Room.Connection.DropIncoming = true;
                times["dropIncoming"] = Math.Round(Clock.NowMs - chatAt);
                UnityEngine.Debug.Log("[perimeter] reconnect test: reading nothing for " + BlackholeSeconds + " s");
                await Seconds(BlackholeSeconds);

                // The resync count is taken just before the kill, so the wait below ends on the
                // first full-state resync that follows it, or throws after 60 s.
                int resyncs = session.Resyncs;
                UnityEngine.Debug.Log("[perimeter] reconnect test: killing the socket");
                times["kill"] = Math.Round(Clock.NowMs - chatAt);
                session.Room.Connection.Drop();
                await Until(() => session.Resyncs > resyncs, 60, "the reconnect and the new full state");
                double resyncedAt = Clock.NowMs;
                times["resync"] = Math.Round(resyncedAt - chatAt);

                result["reconnects"] = session.Reconnects;
                result["drops"] = session.ConnectionDrops;
                result["resyncRemoved"] = session.LastResyncRemoved;
                result["feedAfterResync"] = RulesSession.Feed == null ? "none"
                    : ReferenceEquals(RulesSession.Feed, placement) ? "same" : "replaced";
                result["rulesClientAfterResync"] = RulesSession.Client == null ? "none"
                    : ReferenceEquals(RulesSession.Client, rules) ? "same" : "replaced";

                JArray gone = new JArray();
                bool allWent = true;
                foreach (KeyValuePair<int, Before> pair in before)
                {
                    // Structures still in the mirror are skipped, so only those that disappeared
                    // across the resync are judged.
                    if (World.Entities.TryGetIndex(pair.Key, out _)) continue;
                    Before b = pair.Value;
                    int verdict = rules.Validate(b.Type, b.X, b.Y, b.Rot);
                    bool heldNow = placement.Holds(pair.Key);
                    gone.Add(new JObject
                    {
                        ["id"] = pair.Key, ["type"] = b.Type, ["x"] = b.X, ["y"] = b.Y,
                        ["heldBefore"] = b.Held, ["verdictBefore"] = b.Verdict,
                        ["heldAfter"] = heldNow, ["verdictAfter"] = verdict,
                    });
                    // Any verdict other than Occupied counts as a free tile, including other
                    // rejection reasons.
                    bool tileFree = verdict != (int)Perimeter.Sim.RejectReason.Occupied;
                    // A gone structure passes only if the session held it before, no longer holds
                    // it, and its tile is not reported occupied. Any failure clears the flag for
                    // the whole check.
                    if (!b.Held || heldNow || !tileFree) allWent = false;
                    UnityEngine.Debug.Log("[perimeter] reconnect test: structure " + pair.Key + " left while away: held before " + b.Held
                        + ", held after " + heldNow + ", verdict before " + b.Verdict + ", after " + verdict);
                }
                if (gone.Count == 0)
                    UnityEngine.Debug.LogWarning("[perimeter] reconnect test: none of the " + before.Count + " structures left the mirror");
                result["gone"] = gone;
                // With no gone structures this check fails even though allWent is still true.
                checks["structureGoneFromMirrorAndSession"] = gone.Count > 0 && allWent;

                int patchesAtResync = session.TotalPatches;
                await Seconds(3);
                // Three conditions must all hold: the patch count grew during the three seconds,
                // the last patch is under 2.5 s old, and it arrived after the resync. Example:
                // resync at 10000 ms, now 13000, last patch 12500 gives an age of 500 and passes
                // if the count grew.
                bool patchesAdvance = session.TotalPatches > patchesAtResync && Clock.NowMs - session.LastPatchMs < 2500 && session.LastPatchMs > resyncedAt;
                result["patches"] = new JObject
                {
                    ["before"] = patchesBefore, ["atResync"] = patchesAtResync, ["after3s"] = session.TotalPatches,
                    ["lastPatchAgeMs"] = Clock.NowMs - session.LastPatchMs,
                };
                checks["patchesAdvance"] = patchesAdvance;

                // Unlike Until this does not throw; it yields false after 30 s.
                bool pauseDropped = await TryUntil(() => session.State.session.pauseReason == "", 30);
                result["pauseReason"] = session.State.session.pauseReason;
                checks["pauseClears"] = pauseDropped;

                await Seconds(0.5);
                // Both id lists are sorted because Same compares them position by position.
                List<int> idsAfter = SortedIds();
                List<int> stateIds = new List<int>();
                session.State.entities.ForEach((k, e) => stateIds.Add((int)e.id));
                stateIds.Sort();
                result["tick"] = session.State.tick;
                result["entityIds"] = new JArray(idsAfter);
                checks["mirrorMatchesState"] = Same(idsAfter, stateIds);

                JArray members = new JArray();
                Dictionary<string, int> colorBySession = new Dictionary<string, int>();
                // colorBySession maps each member's session key to its colour index, which
                // OwnerSlotsMatch uses as the expected owner slot.
                session.State.members.ForEach((k, m) => { colorBySession[k] = (int)m.colorIndex; members.Add(new JObject
                {
                    ["sessionId"] = k, ["name"] = m.name, ["colorIndex"] = m.colorIndex,
                    ["connected"] = m.connected, ["loaded"] = m.loaded,
                }); });
                result["members"] = members;
                checks["ownerSlots"] = OwnerSlotsMatch(colorBySession);
                result["sessionId"] = session.SessionId;

                ok = true;
                // Each check value is cast to bool and all of them are ANDed together, so a single
                // false fails the run.
                foreach (KeyValuePair<string, JToken> c in checks) ok &= (bool)c.Value;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                result["error"] = e.Message;
                ok = false;
            }
            result["ok"] = ok;
            // GetDirectoryName returns null for a root path, in which case "." is created instead.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)) ?? ".");
            File.WriteAllText(outPath, result.ToString());
            UnityEngine.Debug.Log("[perimeter] reconnect test " + (ok ? "passed" : "FAILED") + ": " + outPath);
            // The done line has its own try, so a send failure is only logged and cannot change
            // the result already written.
            try { session.Sender.SendChat(DoneLine); }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[perimeter] reconnect test: " + e.Message); }
            return ok;
        }

        /// <summary>
        /// One structure's placement before the drop, plus whether the session held it and the
        /// rules verdict at that time.
        /// </summary>
        private struct Before { public int Type, X, Y, Rot; public bool Held; public int Verdict; }

        private static Dictionary<int, Before> SnapshotStructures(IPlacementFeedProbe placement, RulesClient rules)
        {
            Dictionary<int, Before> map = new Dictionary<int, Before>();
            EntityTable table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref EntityRecord e = ref table.Items[i];
                if (e.Kind != EntityKind.Structure) continue;
                // BaseRot is used when it is nonzero, otherwise Rot. The value is rounded and
                // masked to 0–3; for example 5.0 gives 1 and -1 gives 3.
                int rot = (int)Math.Round(e.BaseRot != 0 ? e.BaseRot : e.Rot) & 3;
                map[e.Id] = new Before
                {
                    Type = e.Type, X = (int)e.X, Y = (int)e.Y, Rot = rot,
                    Held = placement.Holds(e.Id),
                    Verdict = rules.Validate(e.Type, (int)e.X, (int)e.Y, rot),
                };
            }
            return map;
        }

        private static bool OwnerSlotsMatch(Dictionary<string, int> colorBySession)
        {
            for (int i = 0; i < World.Entities.Count; i++)
            {
                ref EntityRecord e = ref World.Entities.Items[i];
                // The expected slot is the owner's member colour index, or -1 when the owner is
                // empty or not in the roster. The method returns false at the first entity that
                // differs.
                int expected = !string.IsNullOrEmpty(e.Owner) && colorBySession.TryGetValue(e.Owner, out int c) ? c : -1;
                if (e.OwnerSlot != expected) return false;
            }
            return true;
        }

        private static List<int> SortedIds()
        {
            List<int> ids = new List<int>(World.Entities.Count);
            for (int i = 0; i < World.Entities.Count; i++) ids.Add(World.Entities.Items[i].Id);
            ids.Sort();
            return ids;
        }

        /// <summary>
        /// Same relies on both lists already being sorted; lengths are compared first.
        /// </summary>
        private static bool Same(List<int> a, List<int> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Time is measured with a Stopwatch, not frames, and the loop yields between checks so the
        /// caller's context keeps running.
        /// </summary>
        private static async Task Seconds(double s)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < s) await Task.Yield();
        }

        private static async Task<bool> TryUntil(Func<bool> condition, double timeoutS)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is tested before the timeout, so a condition that becomes true at the
            // last moment still returns true.
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > timeoutS) return false;
                await Task.Yield();
            }
            return true;
        }

        private static async Task Until(Func<bool> condition, double timeoutS, string what)
        {
            // The thrown TimeoutException is caught by Run, which records its message as the
            // result's error.
            if (!await TryUntil(condition, timeoutS)) throw new TimeoutException("timed out after " + timeoutS + " s waiting for " + what);
        }
    }
}
