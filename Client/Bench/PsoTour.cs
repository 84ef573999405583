/*
 * Runs an unattended benchmark tour and records the worst frame time of each named step. A
 * per-frame hook on the boot's BeforeSystems keeps the camera over a point and feeds each frame
 * interval into the open Window and the tour-wide maximum. Each step opens a fresh Window, runs
 * its body, then appends the window's longest frame and frame count to the step list. Steps place
 * structures around the HQ, wait for them to finish building, spawn enemies and a meteor field,
 * switch the shield dome tier, and fire every effect name. Non-builder roles run three steps and
 * return early, while builders run the full tour. Finish turns the step list into result.json and
 * posts it, and the finally block removes the hook and restores the shield dome tier even when a
 * step throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Colyseus.Schema;
using Newtonsoft.Json.Linq;
using Perimeter.Client.Effects;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Bench
{
    // bench=pso_tour: walks the whole visual surface once with no human looking;
    // the result is a JSON of per-step worst-frame spikes. The point is to make the absence
    // of the warm-up unmistakable (first use of a kind compiles its pipelines mid-frame) and
    // to show that, once warm, nothing spikes.
    internal static class PsoTour
    {
        /// <summary>
        /// Passed as the height to SetView on every frame, so every step is measured with the same
        /// framing.
        /// </summary>
        private const float ViewHeight = 36f;                   // comfortably wider than a siege on the HQ
        /// <summary>
        /// Seconds each effect step waits after firing, so each effect name gets a measured window
        /// at least this long.
        /// </summary>
        private const double EffectGapS = 1.5;

        /// <summary>
        /// Both paths return Finish's value, which is 0. Failed placements do not throw; they log a
        /// warning and return -1, and the tour carries on.
        /// </summary>
        public static async Task<int> Run(BenchMode boot)
        {
            // The hook captures view and reads it on every frame, so reassigning it, as the meteor
            // step does, moves the camera from the next frame on.
            var view = new Vector2(World.Map.HqX + 0.5f, World.Map.HqY + 0.5f);
            Window window = null;
            double tourLongest = 0;
            int gc0 = GC.CollectionCount(0), gc2 = GC.CollectionCount(2);
            Action<float> hold = dt =>
            {
                boot.Rig.SetView(view.x, view.y, ViewHeight, 0);
                // A mid-tour hitch is only actionable with its cause on record: which collector
                // ran and which system was slow.
                double interval = FrameProbe.LastFrameIntervalMs;
                int nowG0 = GC.CollectionCount(0), nowG2 = GC.CollectionCount(2);
                // Only frames longer than 100 ms get a hitch line; shorter frames still count
                // toward the maxima below.
                if (interval > 100)
                {
                    Debug.Log($"[psotour] hitch {interval.ToString("F0", System.Globalization.CultureInfo.InvariantCulture)} ms: " +
                              $"gc0 +{nowG0 - gc0}, gc2 +{nowG2 - gc2}, heap {GC.GetTotalMemory(false) >> 20} MB, " +
                              $"slowest systems{FrameSystems.Slowest(5)}");
                }

                // The baselines advance on every frame, so a hitch line reports only the
                // collections since the previous frame, not since the tour began.
                gc0 = nowG0;
                gc2 = nowG2;
                // window is null between steps, so frames outside any step, such as the upload in
                // Finish, count only toward tourLongest.
                if (window != null)
                {
                    window.LongestMs = Math.Max(window.LongestMs, interval);
                    window.Frames++;
                }

                // Because tourLongest also sees frames outside the steps, it can exceed every
                // step's own maximum, and then longestStep names a step that does not hold the
                // tour's longest frame.
                tourLongest = Math.Max(tourLongest, interval);
            };
            // The hook is registered before the first step so that the camera is pinned and
            // measured for the whole tour.
            boot.BeforeSystems += hold;

            var steps = new JArray();
            async Task Step(string name, Func<Task> body)
            {
                boot.SetStatus("pso tour: " + name);
                window = new Window();
                // w keeps this step's Window reachable after the shared field is cleared, so the
                // record below reads the numbers for the step that just ended.
                var w = window;
                await body();
                window = null;
                steps.Add(new JObject
                {
                    ["name"] = name,
                    ["longestFrameMs"] = Math.Round(w.LongestMs, 2),
                    ["frames"] = w.Frames,
                });
                Debug.Log($"[psotour] {name}: longest frame {w.LongestMs.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} ms over {w.Frames} frames");
            }

            var session = boot.Session;
            int hqX = World.Map.HqX, hqZ = World.Map.HqY;
            // Holds indexes into Offsets that have already produced a structure. It is shared by
            // every Place call, so each placement lands on a new slot, and with twelve offsets at
            // most twelve placements can succeed.
            var used = new HashSet<int>();
            async Task Settle(double s) => await BenchMode.Seconds(s);

            async Task<int> Finish()
            {
                // The step named as longest is the one with the longest frame inside its
                // measured window.
                string worstStep = "";
                double worst = 0;
                // The strict comparison keeps the earlier step on a tie. If every step reports 0
                // ms, worstStep stays empty.
                foreach (JToken step in steps)
                {
                    double ms = step.Value<double>("longestFrameMs");
                    if (ms > worst) { worst = ms; worstStep = step.Value<string>("name"); }
                }

                Debug.Log($"[psotour] done: longest frame {tourLongest.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} ms (step '{worstStep}'), " +
                          $"warm-up {PsoWarmup.WarmedStates} states from {PsoWarmup.Source}");
                var result = new JObject
                {
                    ["schema"] = "pso-tour.v1",
                    ["client"] = "unity",
                    ["runId"] = boot.Options.RunId,
                    ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    ["valid"] = true,
                    ["build"] = new JObject
                    {
                        ["mode"] = Debug.isDebugBuild ? "development" : "release",
                        ["graphicsDeviceType"] = SystemInfo.graphicsDeviceType.ToString(),
                    },
                    ["psoWarmup"] = new JObject
                    {
                        ["states"] = PsoWarmup.WarmedStates,
                        ["ms"] = Math.Round(PsoWarmup.WarmupMs, 1),
                        ["source"] = PsoWarmup.Source,
                    },
                    ["longestFrameMs"] = Math.Round(tourLongest, 2),
                    ["longestStep"] = worstStep,
                    ["steps"] = steps,
                    ["stations"] = new JArray(),
                };
                await BenchRunner.PostFile(boot, "result.json",
                    System.Text.Encoding.UTF8.GetBytes(result.ToString(Newtonsoft.Json.Formatting.Indented)),
                    "application/json");
                // The status names the path under bench-results built from the run id, the same id
                // written into the result.
                boot.SetStatus("done: bench-results/" + boot.Options.RunId + "/result.json");
                return 0;
            }

            // The shield dome lays its impact coverage once at build, per sector tier. The fast
            // tier is the release default for a reason (half the covered quads), but whether it
            // still reads as a shield is on whoever looked at both at ship time: the tour shows
            // them back to back.
            string tierBefore = Preferences.Active.ShieldDomeTier;
            bool builder = GameSession.BootRole == GameSession.RoleBuilder;
            try
            {
                // The fast tier is set before any step, so domes built later in the tour are laid
                // under fast until the tier steps switch it.
                Preferences.Active.ShieldDomeTier = "fast";
                await Step("settle", () => BenchMode.Seconds(3));

                if (!builder)
                {
                    int factory = -1;
                    await Step("site: FactoryT1", async () =>
                    {
                        factory = await Place(session, StructureType.FactoryT1, hqX, hqZ, used);
                        await Built(factory, 40);
                        await Settle(1);
                    });
                    await Step("unit in production", async () =>
                    {
                        // Produce three of the plainest unit so that a spike here is the lift's
                        // fault, not the mesh's.
                        if (factory >= 0)
                        {
                            // Three produce commands go out in the same frame, each stamped with
                            // the current state tick as its view tick.
                            foreach (UnitType t in new[]
                            {
                                UnitType.EngineerT1,
                                UnitType.EngineerT1,
                                UnitType.EngineerT1,
                            })
                            {
                                session.Sender.ViewTick = session.State.tick;
                                session.Sender.SendProduceUnit(factory, (int)t);
                            }
                        }

                        // The wait runs even when the factory was not placed, so the step still
                        // records a window of frames.
                        await Settle(6);
                    });
                    await Step("site: LightTurret", async () =>
                    {
                        await Place(session, StructureType.LightTurret, hqX, hqZ, used);
                        await Settle(3);
                    });
                    return await Finish();
                }

                // For the builder tour we need the shield dome near the hq so the traveling wave
                // and the projector are always inside the measured window.
                int shieldT2 = -1, shieldT3 = -1;
                await Step("site and dome: ShieldGeneratorT2", async () =>
                {
                    shieldT2 = await Place(session, StructureType.ShieldGeneratorT2, hqX, hqZ, used);
                    await Built(shieldT2, 40);
                    await Settle(2);
                });
                await Step("site and dome: ShieldGeneratorT3", async () =>
                {
                    shieldT3 = await Place(session, StructureType.ShieldGeneratorT3, hqX, hqZ, used);
                    await Built(shieldT3, 40);
                    await Settle(2);
                });

                await Step("shield dome tier high", async () =>
                {
                    Preferences.Active.ShieldDomeTier = "high";
                    await Settle(3);
                });
                await Step("shield dome tier fast", async () =>
                {
                    Preferences.Active.ShieldDomeTier = "fast";
                    await Settle(2);
                });

                await Step("sites: turrets and walls", async () =>
                {
                    foreach (var t in new[] { StructureType.LightTurret, StructureType.HeavyLaserTurret, StructureType.Wall })
                    {
                        await Place(session, t, hqX, hqZ, used);
                    }

                    await Settle(3);
                });

                await Step("enemies: one of each type", async () =>
                {
                    int n = 0;
                    foreach (EnemyType e in (EnemyType[])Enum.GetValues(typeof(EnemyType)))
                    {
                        session.Sender.ViewTick = session.State.tick;
                        // Spawns go in rows of six, 2 apart, starting 6 left of the HQ and 12
                        // ahead of it on Z. For example, n=0 lands at (hqX-6, hqZ+12), n=5 at
                        // (hqX+4, hqZ+12) and n=6 at (hqX-6, hqZ+14).
                        session.Sender.SendDebugSpawnEnemy((int)e, hqX - 6 + (n % 6) * 2, hqZ + 12 + (n / 6) * 2);
                        n++;
                    }

                    await Settle(5);
                });

                // The meteor field only exists once the sim spawns it: spawn it, then chase it
                // with the camera.
                await Step("meteor", async () =>
                {
                    // Taking a snapshot of the existing field keys first means a field that was
                    // already present is not mistaken for the new one.
                    var before = MeteorFieldIds(session);
                    session.Sender.ViewTick = session.State.tick;
                    session.Sender.SendDebugSpawnMeteor();
                    // Polls once per frame for up to 90 s. If no new field shows up, the camera
                    // stays over the HQ, and the step still settles and is recorded.
                    double deadline = Clock.NowMs + 90000;
                    while (Clock.NowMs < deadline)
                    {
                        Vector2Int? field = NewMeteorField(session, before);
                        if (field != null)
                        {
                            view = new Vector2(field.Value.x + 0.5f, field.Value.y + 0.5f);
                            Debug.Log($"[psotour] meteor field at {field.Value.x},{field.Value.y}");
                            break;
                        }

                        await Task.Yield();
                    }

                    await Settle(4);
                    // Moves the camera back over the HQ for the remaining steps.
                    view = new Vector2(hqX + 0.5f, hqZ + 0.5f);
                });

                // Every -fx name, fired above the HQ. A first use of a kind that the warm-up
                // missed shows as its own worst-frame number instead of being folded into the
                // long tail of the others.
                var fxNames = FxDevEntry.AllNames();
                Debug.Log($"[psotour] firing {fxNames.Count} -fx names");
                foreach (string name in fxNames)
                {
                    await Step("fx " + name, async () =>
                    {
                        FxDevEntry.FireAt(name, hqX, hqZ);
                        await Settle(EffectGapS);
                    });
                }

                // A trailing window that catches spikes which land after the last effect's own
                // window has closed.
                await Step("after effects", () => Settle(4));
            }
            finally
            {
                // The tour is a measurement, not a change of the player's image setting.
                boot.BeforeSystems -= hold;
                Preferences.Active.ShieldDomeTier = tierBefore;
            }

            return await Finish();
        }

        /// <summary>
        /// Twelve candidate placements relative to the HQ, tried in order. Place records the index
        /// of each one that succeeds in the shared used set.
        /// </summary>
        private static readonly Vector2Int[] Offsets =
        {
            new Vector2Int(9, -7), new Vector2Int(-10, -7), new Vector2Int(0, 10), new Vector2Int(10, 6),
            new Vector2Int(-10, 6), new Vector2Int(0, -11), new Vector2Int(13, 0), new Vector2Int(-13, 0),
            new Vector2Int(6, 13), new Vector2Int(-6, 13), new Vector2Int(6, -13), new Vector2Int(-6, -13),
        };

        /// <summary>
        /// Per-step accumulator that the frame hook writes while the step is the open window.
        /// </summary>
        private sealed class Window { public double LongestMs; public int Frames; }

        private static async Task<int> Place(GameSession session, StructureType type, int hqX, int hqZ, HashSet<int> used)
        {
            // Used slots are skipped. A slot that times out is not marked as used, so a later call
            // can try it again.
            for (int attempt = 0; attempt < Offsets.Length; attempt++)
            {
                if (used.Contains(attempt)) continue;
                int x = hqX + Offsets[attempt].x, y = hqZ + Offsets[attempt].y;
                session.Sender.ViewTick = session.State.tick;
                session.Sender.SendPlaceStructure((int)type, x, y, 0, null, null, null);
                // Each slot gets 1.5 s of per-frame polling for a matching structure before Place
                // moves on to the next offset.
                double deadline = Clock.NowMs + 1500;
                while (Clock.NowMs < deadline)
                {
                    // FindNear can match any structure of this type near the slot, including one
                    // that already existed there, and that structure's id would be returned.
                    int id = FindNear(type, x, y);
                    if (id >= 0)
                    {
                        used.Add(attempt);
                        Debug.Log($"[psotour] placed {type} at {x},{y} (id {id})");
                        return id;
                    }

                    await Task.Yield();
                }
            }

            Debug.LogWarning($"[psotour] could not place {type} near the HQ");
            return -1;
        }

        private static int FindNear(StructureType type, int x, int y)
        {
            var table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table[i];
                // The match is a box that extends less than 5 tiles on each axis from the
                // requested point, so distances of 0 to 4 match and 5 does not.
                if (e.Kind == EntityKind.Structure && e.Type == (int)type
                    && Mathf.Abs(e.X - x) < 5 && Mathf.Abs(e.Y - y) < 5)
                {
                    return e.Id;
                }
            }

            return -1;
        }

        private static async Task Built(int id, double timeoutS)
        {
            // A -1 id from a failed Place returns at once, with no wait and no warning.
            if (id < 0) return;
            double deadline = Clock.NowMs + timeoutS * 1000;
            while (Clock.NowMs < deadline)
            {
                var table = World.Entities;
                for (int i = 0; i < table.Count; i++)
                {
                    if (table[i].Id == id)
                    {
                        int s = table[i].State;
                        // Any state other than under construction or planned ends the wait.
                        // An id missing from the table keeps waiting until the timeout.
                        if (s != SimConstants.ENTITY_STATE_UNDER_CONSTRUCTION && s != SimConstants.ENTITY_STATE_PLANNED) return;
                        // The break ends only the scan of the table. The method then yields a
                        // frame and scans again until the deadline.
                        break;
                    }
                }

                await Task.Yield();
            }

            // The timeout only logs a warning, and the calling step goes on as if the structure
            // had been built.
            Debug.LogWarning($"[psotour] structure {id} not built after {timeoutS} s");
        }

        private static HashSet<string> MeteorFieldIds(GameSession session)
        {
            var set = new HashSet<string>();
            MapSchema<MeteorFieldState> fields = session.State?.meteorFields;
            if (fields == null) return set;
            // Each key is added through an as-cast, so a key that is not a string is stored as
            // null.
            foreach (DictionaryEntry e in fields.items) set.Add(e.Key as string);
            return set;
        }

        private static Vector2Int? NewMeteorField(GameSession session, HashSet<string> before)
        {
            MapSchema<MeteorFieldState> fields = session.State?.meteorFields;
            if (fields == null) return null;
            foreach (DictionaryEntry e in fields.items)
            {
                if (!before.Contains(e.Key as string) && e.Value is MeteorFieldState m)
                {
                    // Returns the first field whose key was not in the snapshot, with its
                    // coordinates truncated to whole tiles by the int casts.
                    return new Vector2Int((int)m.x, (int)m.y);
                }
            }

            return null;
        }
    }
}
