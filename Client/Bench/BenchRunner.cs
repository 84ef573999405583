using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Perimeter.Client.Bench {
    // Plays the committed camera path against the same authored feed the web bench replays, with the same settle/
    // measure/station structure and the same POST destination, so the two runs are comparable.
    static class BenchRunner {
        /// <summary>
        /// One measuring point on the committed camera path. The fields mirror the JSON keys read
        /// in Run.
        /// </summary>
        sealed class Station {
            public string Id, Name;
            public float X, Z, ViewHeight, AzimuthDeg;
            public string StrategicIcons;           // "auto" | "on" | "off" — forces or frees the render mode
            public float[][] Path;                  // [x, z] control points; null = stay put
            public JToken Raw;                      // the station object as committed — echoed back in the result
        }

        sealed class Drive {
            public Station Station;                 // non-null only while measuring a moving station
            /// <summary>
            /// SpanMs starts at 1 so that Mover never divides by zero. StartMs and SpanMs are only
            /// read while Station is non-null.
            /// </summary>
            public double StartMs, SpanMs = 1;
        }

        const double MinPatchShare = 0.8;               // below this the client missed server patches
        /// <summary>
        /// Converts authored seconds into server ticks for the schedule. The patch-count check
        /// instead uses the tick rate the server reports.
        /// </summary>
        const double TickRateHz = 15;

        // The client has to be at the server tick before a station starts and before its window opens; otherwise the
        // two sides would measure different moments of the same feed. Yields until the authored tick is reached and
        // returns how long it arrived late, in ticks (0 when it was on time).
        static async Task<double> WaitForTick(GameSession session, double tick) {
            // A positive value means the client is already past the target. It returns at once
            // without waiting, so a late station never falls further behind.
            var behind = BenchFeed.EstimatedServerTick - tick;
            if (behind > 0) {
                Debug.LogWarning($"[bench] station start is {behind:F0} ticks late");
                return behind;
            }
            while (BenchFeed.EstimatedServerTick < tick) await Task.Yield();
            return 0;
        }

        public static async Task<int> Run(BenchMode boot) {
            var o = boot.Options;
            var session = boot.Session;

            // The replayed feed depends on scale, so both sides have to agree before anything is
            // measured. The 0.001 tolerance absorbs float noise from the command line.
            if (Math.Abs(BenchFeed.BenchScale - o.Scale) > 0.001)
                throw new Exception($"bench: the server runs scale {BenchFeed.BenchScale}, the command line asks for scale {o.Scale}. " +
                    $"Restart the server with PERIMETER_BENCH_SCALE matching -scale.");

            // -psoTour replaces the whole bench run. No stations are measured and no result is
            // posted here.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-psoTour") >= 0) return await PsoTour.Run(boot);

            var pathBody = await Get($"{o.HttpOrigin}/bench/results/camera-path");
            var path = JObject.Parse(pathBody);
            var seed = path.Value<double>("seed");
            // Seeds arrive as JSON doubles, so they are compared within 0.5 rather than exactly.
            if (Math.Abs(seed - BenchFeed.BenchSeed) > 0.5)
                throw new Exception($"bench: the camera path is for seed {seed}, the server plays seed {BenchFeed.BenchSeed}");
            var settle   = path.Value<double>("settleSeconds");
            var measure  = path.Value<double>("measureSeconds");
            var spacing  = path["stationSpacingSeconds"]?.Value<double>();
            var firstDelay = path["firstStationDelaySeconds"]?.Value<double>() ?? 0;

            var stations = new List<Station>();
            foreach (var s in (JArray)path["stations"]) {
                stations.Add(new Station {
                    Id = s.Value<string>("id"),
                    Name = s.Value<string>("name"),
                    X = s.Value<float>("x"),
                    Z = s.Value<float>("z"),
                    ViewHeight = s.Value<float>("viewHeight"),
                    AzimuthDeg = s.Value<float>("azimuthDeg"),
                    StrategicIcons = s.Value<string>("strategicIcons") ?? "auto",
                    Path = s["path"] is JArray p ? ToPath(p) : null,
                    Raw = s,
                });
            }

            // -benchDelay waits the given number of seconds before the first station; it extends the run without
            // disturbing the tick schedule, which is measured from the feed either way.
            var argv = System.Environment.GetCommandLineArgs();
            // The argument is ignored when -benchDelay is last or its value does not parse in
            // invariant culture.
            var di = Array.IndexOf(argv, "-benchDelay");
            if (di >= 0 && di + 1 < argv.Length && double.TryParse(argv[di + 1], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var delay)) {
                boot.SetStatus($"waiting {delay:F0} s before the first station (-benchDelay)");
                await BenchMode.Seconds(delay);
            }

            var drive = new Drive();
            var focus = default(Vector2);
            // Runs every frame before the systems do. It moves the camera only while a moving
            // station is measuring.
            void Mover(float dt) {
                var st = drive.Station;
                if (st == null) return;
                // Progress can exceed 1 if the window overruns. ViewAt clamps it, so the camera
                // holds at the path end.
                ViewAt(st, (Clock.NowMs - drive.StartMs) / drive.SpanMs, out focus);
                boot.Rig.SetView(focus.x, focus.y, st.ViewHeight, st.AzimuthDeg * Mathf.Deg2Rad);
            }
            boot.BeforeSystems += Mover;
            BenchFeed.ServerStats += OnServerStats;              // the server loop's own cost and tick timing
            var results = new JArray();
            try {
                // Start ticks are absolute, counted from ReadyTick. With spacing 40 s, firstDelay
                // 5 s and i = 2, the start is ReadyTick + round((5 + 80) × 15) = ReadyTick + 1275.
                // Without spacing or a ready tick, the stations run back to back on wall-clock
                // time.
                for (var i = 0; i < stations.Count; i++)
                    results.Add(await MeasureStation(boot, stations[i], i, stations.Count, settle, measure, drive,
                        spacing.HasValue && BenchFeed.ReadyTick > 0
                            ? BenchFeed.ReadyTick + Math.Round((firstDelay + i * spacing.Value) * TickRateHz)
                            : (double?)null));
            } finally {
                // The finally block unhooks the camera driver and the stats listener even when a
                // station throws. Otherwise they would keep running against a later session.
                boot.BeforeSystems -= Mover;
                BenchFeed.ServerStats -= OnServerStats;
                boot.Rig.StrategicIconOverride = null;           // hand strategic mode back to the player
                BenchOverlay.Station = "";
            }

            // Drops are read before MeasureResync, so its deliberate socket drop is not counted
            // against the run.
            var connectionDrops = session.ConnectionDrops;
            // This runs after the stations and after Mover is detached, so it never overlaps a
            // measured window.
            JObject resync = Array.IndexOf(argv, "-benchResync") >= 0 ? await MeasureResync(boot, session) : null;

            var valid = true;
            // This is an AND over all stations. An empty station list leaves the run valid.
            foreach (JObject r in results) valid &= r.Value<bool>("valid");

            var result = new JObject {
                ["valid"] = valid,                                       // whole-run gate: false ⇒ some station is invalid
                ["connectionDrops"] = connectionDrops,                   // socket losses over the whole run
                ["schema"] = "bench-result.v1",
                ["client"] = "unity",
                ["runId"] = o.RunId,
                ["createdAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                ["config"] = new JObject {
                    ["scale"] = o.Scale,
                    ["run"] = o.Run,
                    ["label"] = o.Label,
                    ["gpuTimestamps"] = true,
                    ["batchedEffects"] = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-batchedEffects") >= 0,
                },
                ["build"] = new JObject {
                    ["mode"] = Debug.isDebugBuild ? "development" : "release",
                    ["protocolVersion"] = boot.ProtocolVersion,
                    ["unityVersion"] = Application.unityVersion,
                    ["scriptingBackend"] = "mono",
                    ["graphicsDeviceType"] = SystemInfo.graphicsDeviceType.ToString(),
                },
                ["machine"] = MachineInfo(),
                ["scene"] = BenchFeed.BenchStatusJson != null ? JToken.Parse(BenchFeed.BenchStatusJson) : null,
                ["load"] = new JObject {
                    ["marksMs"] = Marks(),
                    ["phases"] = new JObject {
                        ["mapgen generate"] = boot.MapgenMs,             // mapgen wall time on this client
                        ["full state decode"] = session.Timing.FullStateMs,
                        ["pso warmup"] = PsoWarmup.WarmupMs,
                    },
                    ["psoWarmup"] = new JObject { ["states"] = PsoWarmup.WarmedStates, ["source"] = PsoWarmup.Source },
                    ["resync"] = resync,
                },
                ["cameraPath"] = new JObject { ["version"] = path["version"], ["seed"] = seed },
                ["poolOverflows"] = new JArray(),
                ["stations"] = results,
            };
            // Rounding is applied to the finished tree just before serialization. Anything added
            // after this point would go out unrounded.
            BenchStats.Round(result);
            // If this upload fails, the exception leaves Run and no status is set.
            await PostFile(boot, "result.json", Encoding.UTF8.GetBytes(result.ToString(Formatting.Indented)), "application/json");
            boot.SetStatus($"done: bench-results/{o.RunId}/result.json");
            return 0;
        }

        /// Drops the socket mid game and measures the catch-up: decode time for the replacement full snapshot, time
        /// from drop to snapshot applied, and the longest gap between frames while it happens.
        static async Task<JObject> MeasureResync(BenchMode boot, GameSession session) {
            boot.SetStatus("resync: dropping the socket");
            var resyncs = session.Resyncs;
            var entitiesBefore = World.Entities.Count;
            var start = Clock.NowMs;
            var longestFrameMs = 0d;
            try {
                // The drop is deliberate. Completion is detected by the Resyncs counter changing,
                // not by a connection event.
                session.Room.Connection.Drop();
                while (session.Resyncs == resyncs) {
                    // A resync that never completes becomes an error object after 60 s, so the
                    // rest of the result is still posted.
                    if (Clock.NowMs - start > 60000) throw new TimeoutException("no resync within 60 s");
                    await Task.Yield();
                    longestFrameMs = Math.Max(longestFrameMs, FrameProbe.LastFrameIntervalMs);
                }
                // one more second so a frame stalled by the reconnect itself is the one that shows up here
                var settleUntil = Clock.NowMs + 1000;
                while (Clock.NowMs < settleUntil) {
                    await Task.Yield();
                    longestFrameMs = Math.Max(longestFrameMs, FrameProbe.LastFrameIntervalMs);
                }
                return new JObject {
                    ["fullStateDecodeMs"] = session.Timing.LastFullStateMs,
                    ["reconnectMs"] = Clock.NowMs - start - 1000,        // drop → snapshot applied
                    ["longestFrameMs"] = longestFrameMs,
                    ["entitiesBefore"] = entitiesBefore,
                    ["entitiesAfter"] = World.Entities.Count,
                };
            } catch (Exception e) {
                Debug.LogWarning($"[bench] resync: {e.Message}");
                return new JObject { ["error"] = e.Message };
            }
        }

        static async Task<JObject> MeasureStation(BenchMode boot, Station st, int index, int count,
                double settle, double measure, Drive drive, double? startTick) {
            var session = boot.Session;

            // the station starts on the authored server tick, not on whenever the previous one ended
            var startLate = startTick.HasValue ? await WaitForTick(session, startTick.Value) : 0;

            // fix the camera and wait out the settle
            boot.Rig.StrategicIconOverride = st.StrategicIcons == "auto" ? (bool?)null : (st.StrategicIcons == "on");
            var scratch = default(Vector2);
            // At t = 0, a station with a path sits at its first control point rather than at X, Z.
            // The measured pan therefore starts without a jump.
            ViewAt(st, 0, out scratch);
            boot.Rig.SetView(scratch.x, scratch.y, st.ViewHeight, st.AzimuthDeg * Mathf.Deg2Rad);
            var label = $"station {index + 1}/{count} {st.Name}";
            BenchOverlay.Station = label;
            boot.SetStatus($"{label}: settling");
            var settleLate = 0d;
            // The settle is also scheduled in ticks. A 3 s settle ends at startTick + 45. The
            // result is not rounded, so a fractional tick target is possible.
            if (startTick.HasValue) settleLate = await WaitForTick(session, startTick.Value + settle * TickRateHz);
            else await BenchMode.Seconds(settle);

            var windowStartTick = BenchFeed.EstimatedServerTick;
            boot.SetStatus($"{label}: measuring");
            var enemiesStart = BenchFeed.EnemiesAlive;
            var dropsBefore = session.ConnectionDrops;

            // decode time of each server patch that reaches the client during the window
            var patchMs = new List<double>(8192);
            // The session appends each patch's decode time to this list only while the reference
            // is set. It is cleared right after the window.
            session.Timing.WindowPatchMs = patchMs;
            // The list is cleared before recording is enabled, so no message from the previous
            // station or the settle leaks in.
            ServerStatsWindow.Clear();          // greatest tick time and late ticks inside THIS station
            recordingStats = true;

            // pan the camera across the measured window — a station with no path stays put
            drive.Station = st.Path != null ? st : null;
            // The drive clock starts just before the frame window opens, so camera progress and
            // measured frames cover the same span.
            drive.StartMs = Clock.NowMs;
            drive.SpanMs = measure * 1000;
            FrameProbe.BeginWindow();
            DrawAudit.BeginWindow();
            await BenchMode.Seconds(measure);
            FrameProbe.EndWindow();
            // Stopping the drive leaves the camera at the path end for the screenshot.
            drive.Station = null;
            recordingStats = false;
            session.Timing.WindowPatchMs = null;

            var enemiesEnd = BenchFeed.EnemiesAlive;
            var drops = session.ConnectionDrops - dropsBefore;
            var closedAtEnd = session.Closed;

            var file = $"station-{index + 1}-{st.Id}.png";
            var png = await Screenshot(boot);
            // A failed capture uploads nothing. The station is still reported, with a null
            // screenshot.
            if (png != null) await PostFile(boot, file, png, "image/png");

            var n = FrameProbe.Frames;
            // How much of the measured scene actually drew this window; null when the client cannot say.
            var drawAudit = DrawAuditReport.EndWindow(n, BenchStats.Avg(FrameProbe.DrawCalls, n));
            BenchStats.FrameSummary(FrameProbe.FrameInterval, n, out var frameMs, out var fpsAvg, out var fps1, out var hitchN, out var hitchMax);
            var server = ServerSummary();

            // patches the server should have sent during the window at its reported tick rate
            var expectedPatches = (server?.Value<double>("tickRateHz") ?? 0) * FrameProbe.DurationMs / 1000;
            // A station is invalid on any socket drop, on a session closed at the window end, or
            // on too few patches.
            var valid = drops == 0 && !closedAtEnd && (expectedPatches == 0 || patchMs.Count >= MinPatchShare * expectedPatches);

            var gpu = BenchStats.Distribution(FrameProbe.GpuMs, FrameProbe.GpuFrames);
            var gcAllocMBps = 0.0;
            if (FrameProbe.GcAllocValid && FrameProbe.DurationMs > 0) {
                double total = 0;
                for (var i = 0; i < n; i++) total += FrameProbe.GcAllocBytes[i];
                // Bytes are converted to MB/s. For example, 52 428 800 bytes over 10 000 ms gives
                // 50 MB / 10 s = 5 MB/s. The result stays 0 when allocation sampling was not
                // valid.
                gcAllocMBps = total / (1024.0 * 1024.0) / (FrameProbe.DurationMs / 1000.0);
            }

            // total decode time of the window's patches
            var perPatch = patchMs.ToArray();
            var decodeTotal = 0.0;
            foreach (var b in perPatch) decodeTotal += b;

            var station = new JObject {
                ["id"] = st.Id,
                ["name"] = st.Name,
                ["view"] = new JObject { ["x"] = st.X, ["z"] = st.Z, ["viewHeight"] = st.ViewHeight, ["azimuthDeg"] = st.AzimuthDeg, ["strategicIcons"] = st.StrategicIcons, ["path"] = st.Raw["path"] ?? JValue.CreateNull() },
                ["valid"] = valid,
                ["schedule"] = new JObject {
                    ["startTick"] = startTick.HasValue ? (JToken)startTick.Value : JValue.CreateNull(),
                    ["windowStartTick"] = windowStartTick,             // the server tick the measured window opened at
                    ["lateTicks"] = Math.Max(startLate, settleLate),   // how far behind the client was, 0 when the window was on time
                },
                ["connection"] = new JObject {
                    ["drops"] = drops,
                    ["reconnectingAtEnd"] = closedAtEnd,
                    ["expectedPatches"] = expectedPatches,
                },
                ["durationMs"] = FrameProbe.DurationMs, ["frames"] = n, ["droppedSamples"] = FrameProbe.DroppedFrames,
                ["frameMs"] = frameMs,
                ["fps"] = new JObject { ["avg"] = fpsAvg, ["low1"] = fps1 },
                ["hitches"] = new JObject { ["overMs"] = BenchStats.HitchMs, ["count"] = hitchN, ["maxMs"] = hitchMax },
                // GPU time in ms, from FrameTimingManager.
                ["gpuMs"] = new JObject {
                    ["render"] = gpu,
                    ["compute"] = BenchStats.Distribution(Array.Empty<double>(), 0),           // Unity exposes no compute time
                    ["totalAvg"] = gpu.Value<double>("avg"),
                    ["source"] = "FrameTimingManager.gpuFrameTime",
                },
                ["drawCalls"] = BenchStats.Distribution(FrameProbe.DrawCalls, n),
                ["triangles"] = BenchStats.Distribution(FrameProbe.Triangles, n),
                ["cpu"] = CpuSplit(n, decodeTotal),
                ["frameLoopMs"] = BenchStats.Distribution(FrameProbe.FrameLoop, n),            // the loop the client owns
                ["renderMs"] = BenchStats.Distribution(FrameProbe.Render, n),
                ["decode"] = new JObject {
                    ["patches"] = perPatch.Length,
                    ["patchesPerS"] = FrameProbe.DurationMs > 0 ? perPatch.Length / (FrameProbe.DurationMs / 1000.0) : 0,
                    ["perPatchMs"] = BenchStats.Distribution(perPatch, perPatch.Length),
                },
                ["heap"] = BenchStats.HeapSummary(FrameProbe.HeapBytes, FrameProbe.HeapAtMs, FrameProbe.HeapCount,
                    gcAllocMBps, FrameProbe.GcAllocValid, System.GC.CollectionCount(0) - FrameProbe.GcCountStart),
                ["server"] = server,
                ["enemiesAlive"] = new JObject { ["start"] = enemiesStart, ["end"] = enemiesEnd },
                ["entities"] = World.Entities.Count,
                // null if the capture failed — the timing fields above still stand, a failed capture must not discard them.
                ["screenshot"] = png != null ? file : null,
            };
            if (drawAudit != null) station["drawAudit"] = drawAudit;   // parts the renderer had to leave out this window; absent when the client cannot say
            return station;
        }

        /// Per-frame CPU split of the measured window, from the client's own timed spans.
        static JObject CpuSplit(int frames, double decodeTotal) {
            // Zero frames divide by 1, so every stage reports 0 instead of NaN.
            var div = Math.Max(1, frames);
            var prep    = FrameProbe.Prep / div;
            var uploads = FrameProbe.Uploads / div;
            var interp  = FrameProbe.Interp / div;
            var aims    = FrameProbe.Aims / div;
            var rigs    = FrameProbe.Rigs / div;
            var effects = FrameProbe.Effects / div;
            var belts   = FrameProbe.Belts / div;
            var fog     = FrameProbe.Fog / div;
            var overlays = FrameProbe.Overlays / div;
            var input   = FrameProbe.Input / div;
            var game    = FrameProbe.Game / div;
            var audio   = FrameProbe.Audio / div;
            var hud     = FrameProbe.HudLeaves / div;
            var loopStages = interp + aims + rigs + effects + belts + fog + overlays + input + game + audio;
            var render  = FrameProbe.RenderTotal / div;
            var net     = FrameProbe.Net / div;
            // The hud figure includes the hud leaves, which are also reported on their own. Do not
            // add the two together.
            var hudTail = FrameProbe.Hud / div + hud;
            var decode  = decodeTotal / div;
            double frameMs = 0; for (var i = 0; i < frames; i++) frameMs += FrameProbe.FrameInterval[i]; frameMs /= div;
            // This must stay equal to the formula in "definitions" below, because the server reads
            // that text as the contract.
            var frameLoopMs = prep + loopStages + uploads + render;             // what the client owns are measured spans, not a residual
            // Tracked time excludes decode, because decode happens inside net.
            var tracked = frameLoopMs + net + hudTail;
            // The share is 0 when nothing was tracked, which avoids a division by zero.
            double Share(double ms) => tracked > 0 ? ms / tracked : 0;
            return new JObject {
                ["frameMs"] = frameMs, ["frameLoopMs"] = frameLoopMs,
                ["stages"] = new JObject {
                    ["prep"] = prep, ["callbacks"] = loopStages, ["interp"] = interp, ["aims"] = aims, ["rigs"] = rigs, ["effects"] = effects, ["belts"] = belts,
                    ["fog"] = fog, ["overlays"] = overlays, ["uploads"] = uploads, ["input"] = input, ["game"] = game, ["audio"] = audio, ["hudLeaves"] = hud,
                    ["matrixWorld"] = 0d, ["render"] = render, ["net"] = net, ["decode"] = decode, ["stateCallbacks"] = 0d,
                    ["hud"] = hudTail,
                },
                ["otherCallbacksMs"] = 0d,
                ["otherLoopMs"] = 0d,
                ["decodeOnlyMs"] = decode,
                ["messageHandlersMs"] = Math.Max(0d, net - decode),
                ["trackedMs"] = tracked,
                ["untrackedMs"] = Math.Max(0d, frameMs - tracked),
                ["renderShare"] = Share(render),
                ["matrixWorldShare"] = 0d,
                ["ownShare"] = Share(tracked - render),
                ["srpRenderMs"] = FrameProbe.SrpRender / div,
                ["mainThreadMs"] = BenchStats.Avg(FrameProbe.MainThreadMs, FrameProbe.ThreadFrames),      // FrameTimingManager
                ["renderThreadMs"] = BenchStats.Avg(FrameProbe.RenderThreadMs, FrameProbe.ThreadFrames),
                ["presentWaitMs"] = BenchStats.Avg(FrameProbe.PresentWaitMs, FrameProbe.ThreadFrames),
                ["definitions"] = "frameLoopMs = prep + callbacks + uploads + render; render = PostLateUpdate.FinishFrameRendering (main-thread render submission); net = Update.ScriptRunDelayedTasks (socket dispatch, decode, raw readers); trackedMs = frameLoopMs + net + hud; untrackedMs = frameMs - trackedMs; renderThreadMs, mainThreadMs and presentWaitMs from FrameTimingManager",
            };
        }

        static bool recordingStats;

        /// Server process statistics for the current station — greatest tick time and how many ticks the loop could
        /// not serve inside their deadline, recorded only while a station measures.
        static readonly List<JObject> ServerStatsWindow = new List<JObject>();

        static void OnServerStats(byte[] b, int offset, int count) {
            // Messages outside a measuring window are dropped. This keeps each station's server
            // figures to its own window.
            if (!recordingStats) return;
            ServerStatsWindow.Add(JObject.Parse(MsgPackJson.ToJson(b, offset, count)));
        }

        static JObject ServerSummary() {
            int known = ServerStatsWindow.Count;
            // With no samples, the summary is null. That also disables the patch-count check in
            // MeasureStation.
            if (known == 0) return null;
            // A missing key counts as 0 but still adds to the divisor, so a partly filled message
            // pulls the mean down.
            double Mean(string k) { double s = 0; foreach (var o in ServerStatsWindow) s += o.Value<double?>(k) ?? 0; return s / known; }
            double tickMax = 0, late = 0;
            // The tick maximum is a true max over messages, and late ticks are summed. Neither is
            // averaged.
            foreach (var o in ServerStatsWindow) { tickMax = Math.Max(tickMax, o.Value<double?>("tickMaxMs") ?? 0); late += o.Value<double?>("lateTicks") ?? 0; }
            return new JObject {
                ["samples"] = known,                    // server stats messages received this window
                ["tickRateHz"] = Mean("tickRateHz"),
                ["tickAvgMs"] = Mean("tickAvgMs"),
                ["tickMaxMs"] = tickMax,                // greatest time one tick took to simulate, this window
                ["lateTicks"] = late,                   // ticks the loop could not serve inside their deadline
                ["patchAvgMs"] = Mean("patchAvgMs"),    // CPU spent building + compressing patches
                ["cpuPercent"] = Mean("cpuPercent"),    // % of one core, this process
                ["loopBusyPercent"] = Mean("loopBusyPercent"),   // share of the assigned tick loop spent inside a tick
            };
        }

        static JObject Marks() {
            var o = new JObject();
            foreach (var kv in LoadMarks.All) o[kv.Key] = kv.Value;
            return o;
        }

        /// The machine the bundled Unity player runs on, so runs on different hardware say what they ran on.
        static JObject MachineInfo() {
            return new JObject {
                ["cpu"] = SystemInfo.processorType,
                ["cpuThreads"] = SystemInfo.processorCount,
                ["memoryMb"] = SystemInfo.systemMemorySize,
                ["os"] = SystemInfo.operatingSystem,
                ["platform"] = Application.platform.ToString(),
                ["temporaryCachePath"] = Application.temporaryCachePath,
                ["persistentDataPath"] = Application.persistentDataPath,
                ["gpu"] = new JObject {
                    ["name"] = SystemInfo.graphicsDeviceName,
                    ["vendor"] = SystemInfo.graphicsDeviceVendor,
                    ["version"] = SystemInfo.graphicsDeviceVersion,
                    ["memoryMb"] = SystemInfo.graphicsMemorySize,
                    ["deviceType"] = SystemInfo.graphicsDeviceType.ToString(),
                },
                ["screen"] = new JObject {
                    ["width"] = Screen.currentResolution.width,
                    ["height"] = Screen.currentResolution.height,
                    ["refreshHz"] = Screen.currentResolution.refreshRateRatio.value,
                },
                ["window"] = new JObject { ["width"] = Screen.width, ["height"] = Screen.height, ["fullScreenMode"] = Screen.fullScreenMode.ToString() },
                ["vSyncCount"] = QualitySettings.vSyncCount,
                ["targetFrameRate"] = Application.targetFrameRate,
            };
        }

        static float[][] ToPath(JArray p) {
            var r = new float[p.Count][];
            // Each control point must hold at least two numbers. A shorter entry throws and ends
            // the run.
            for (var i = 0; i < p.Count; i++) r[i] = new[] { p[i][0].Value<float>(), p[i][1].Value<float>() };
            return r;
        }

        /// Position along a station's path at t ∈ [0,1], moving at a constant ground speed.
        static void ViewAt(Station st, double t, out Vector2 o) {
            o.x = st.X; o.y = st.Z;
            var path = st.Path;
            // With fewer than two points there is no segment, so the view stays at X, Z.
            if (path == null || path.Length < 2) return;
            // Measuring the total length first makes t proportional to distance, not to the
            // control point index.
            double total = 0; for (var i = 1; i < path.Length; i++) total += Math.Sqrt(Sq(path[i][0] - path[i - 1][0]) + Sq(path[i][1] - path[i - 1][1]));
            // For a path (0,0), (3,4), (3,10), the total is 11. t = 0.5 gives s = 5.5, which falls
            // 0.5 into the second segment, giving (3, 4.5).
            var s = Math.Min(1, Math.Max(0, t)) * total;
            for (var i = 1; i < path.Length; i++) {
                var a = path[i - 1]; var b = path[i];
                var seg = Math.Sqrt(Sq(b[0] - a[0]) + Sq(b[1] - a[1]));
                // The last segment also takes any distance left over from float error, so t = 1
                // lands on the final point.
                if (s <= seg || i == path.Length - 1) {
                    // A zero-length segment gives u = 0 rather than dividing by zero.
                    var u = seg > 0 ? (float)Math.Min(1, s / seg) : 0f;
                    o.x = a[0] + (b[0] - a[0]) * u; o.y = a[1] + (b[1] - a[1]) * u; return;
                }
                s -= seg;
            }
        }
        static double Sq(double v) { return v * v; }

        static async Task<byte[]> Screenshot(BenchMode boot) {
            byte[] png = null;
            var done = false;
            // The callback always fires, with null on failure. Only the wait's own limit can end
            // this early.
            boot.StartCoroutine(Capture(b => { png = b; done = true; }));
            await BenchMode.WaitUntil(() => done, 30, "the screenshot");
            return png;
        }

        static IEnumerator Capture(Action<byte[]> done) {
            // The capture waits for end of frame so it reads the finished frame.
            yield return new WaitForEndOfFrame();
            byte[] png = null;
            try {                                                    // a failed capture must not reach the caller as an exception
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                png = tex.EncodeToPNG();
                // The texture is destroyed after encoding, so a capture per station does not
                // accumulate textures.
                UnityEngine.Object.Destroy(tex);
            } catch (Exception e) { Debug.LogWarning($"[bench] screenshot failed: {e.Message}"); }
            done(png);
        }

        static async Task<string> Get(string url) {
            using (var req = UnityWebRequest.Get(url)) {
                // The camera path is fetched without caching, so an edited path is always the one
                // used.
                req.SetRequestHeader("cache-control", "no-store");
                var op = req.SendWebRequest();
                while (!op.isDone) await Task.Yield();
                if (req.result != UnityWebRequest.Result.Success)
                    throw new Exception($"bench: GET {url} failed ({req.responseCode} {req.error})");
                return req.downloadHandler.text;
            }
        }

        /// Posts an error record for the run; a failure to post it is only logged.
        public static async Task PostError(BenchMode boot, string message) {
            var error = new JObject {
                ["schema"] = "bench-error.v1",
                ["client"] = "unity",
                ["runId"] = boot.Options.RunId,
                ["error"] = message,
            };
            try {
                // A failed upload of the error record is only logged, so reporting one error does
                // not raise another.
                await PostFile(boot, "error.json", Encoding.UTF8.GetBytes(error.ToString()), "application/json");
            } catch (Exception e) {
                Debug.LogError($"[bench] could not post error.json: {e.Message}");
            }
        }

        public static async Task PostFile(BenchMode boot, string file, byte[] body, string contentType) {
            var url = $"{boot.Options.HttpOrigin}/bench/results/{boot.Options.RunId}/{file}";
            using (var req = new UnityWebRequest(url, "POST")) {
                req.uploadHandler = new UploadHandlerRaw(body) { contentType = contentType };
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("content-type", contentType);
                var op = req.SendWebRequest();
                while (!op.isDone) await Task.Yield();
                // Failures throw. Callers that must not fail wrap this call, as PostError does.
                if (req.result != UnityWebRequest.Result.Success)
                    throw new Exception($"bench: POST {file} failed ({req.responseCode} {req.error})");
            }
        }
    }
}
