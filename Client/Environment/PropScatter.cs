using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Environment
{
    /// <summary>
    /// Where the ground props come from: the generated placement script
    /// <c>Perimeter/Generated/perimeter-props.js</c>, run for the room's seed
    /// and player count in the JavaScript host.
    ///
    /// The pass runs on a background worker thread; finished results are kept
    /// in a disk cache (<see cref="PropCache"/>) so a seed scattered before
    /// against the same script loads from disk instead.
    /// </summary>
    public static class PropScatter
    {
        public sealed class Result
        {
            public int Seed;
            public int Players;
            public PropData Data;
            public byte[] Bytes;
            public byte[] GroundBytes;
            public string Error;
            public double ScatterMs;
            public double TotalMs;
            public GroundData Ground;
            public double GroundMs;
            public bool FromCache;

            /// <summary>Distinguishes the two prop streams with the same seed.</summary>
            public string MapType = "";
        }

        private static readonly object Gate = new object();
        private static bool _hasWanted;
        private static int _wantedSeed;
        private static int _wantedPlayers;
        private static string _wantedType = "";
        private static bool _running;
        private static int _runningSeed;
        private static int _runningPlayers;

        private static bool _runningFromCache;
        private static double _runStartedMs;
        private static Result _done;
        private static string _dir;
        private static string _cacheDir;
        private static string _badCacheFile;

        /// <summary>Keeps the raw result bytes on the finished result.</summary>
        public static bool KeepBytes;

        /// <summary>Disk cache on/off.</summary>
        public static bool UseCache = true;

        /// <summary>
        /// Called when the room's seed and player count are known. A changed
        /// declaration supersedes whatever is running; a declaration that is
        /// already running or finished is a no-op.
        /// </summary>
        public static void Request(int seed, int players, string mapType = "")
        {
            if (seed <= 0 || players <= 0) return;
            lock (Gate)
            {
                _hasWanted = true;
                _wantedSeed = seed;
                _wantedPlayers = players;
                _wantedType = mapType ?? "";
            }
            Update();
        }

        /// <summary>The finished pass for exactly this seed/player pair, or null.</summary>
        public static Result TryGet(int seed, int players)
        {
            lock (Gate)
            {
                return Matches(_done, seed, players) ? _done : null;
            }
        }

        /// <summary>
        /// What the declared pass is doing, and — for the two working stages —
        /// how long it has been at it.
        /// </summary>
        public enum Stage
        {
            /// <summary>Finished.</summary>
            Done = 0,

            /// <summary>The result is being read off the disk cache.</summary>
            ReadingCache = 1,

            /// <summary>The JS pass is running on the worker.</summary>
            Running = 2,

            /// <summary>No pass for this pair is running or finished yet.</summary>
            Waiting = 3,
        }

        /// <summary>
        /// Where the declared pass stands, and how long it has been waiting.
        /// </summary>
        public static Stage StageOf(int seed, int players, out double elapsedMs)
        {
            lock (Gate)
            {
                elapsedMs = 0;
                if (Matches(_done, seed, players)) return Stage.Done;
                if (!_running) return Stage.Waiting;

                if (_runningSeed != seed || _runningPlayers != players)
                {
                    // Superseded. Its own clock means nothing for this one.
                    elapsedMs = _runningFromCache ? double.MaxValue : Clock.NowMs - _runStartedMs;
                    return Stage.Waiting;
                }

                elapsedMs = Clock.NowMs - _runStartedMs;
                return _runningFromCache ? Stage.ReadingCache : Stage.Running;
            }
        }

        /// <summary>
        /// True while a pass (cache read or JS) is running for this
        /// seed/player pair.
        /// </summary>
        public static bool IsRunning(int seed, int players)
        {
            lock (Gate)
            {
                return _running && _runningSeed == seed && _runningPlayers == players;
            }
        }

        /// <summary>
        /// A result only counts for the map type it was built for, so a
        /// tutorial seed never latches an ordinary layout or the other way round.
        /// </summary>
        private static bool Matches(Result done, int seed, int players)
        {
            return done != null
                && done.Seed == seed
                && done.Players == players
                && done.MapType == _wantedType;
        }

        /// <summary>
        /// Starts the scatter for the declared pair if it is not already
        /// running or finished. Called from Request, and also every frame by
        /// the watcher.
        /// </summary>
        public static void Update()
        {
            int seed;
            int players;
            string mapType;
            IJsHost host;
            lock (Gate)
            {
                if (!_hasWanted || _running) return;
                if (Matches(_done, _wantedSeed, _wantedPlayers)) return;
                seed = _wantedSeed;
                players = _wantedPlayers;
                mapType = _wantedType;
                _running = true;
                _runningSeed = seed;
                _runningPlayers = players;
                _runningFromCache = false;
                _runStartedMs = Clock.NowMs;
            }

            // A seed scattered before against the same script loads from the
            // disk cache; the JS engine is not started at all.
            string cacheFile = null;
            try
            {
                _dir ??= Path.Combine(Application.streamingAssetsPath, "Perimeter");
                _cacheDir ??= Path.Combine(Application.persistentDataPath, "PropCache");
                cacheFile = UseCache ? PropCache.FileFor(_cacheDir, _dir, seed, players, mapType) : null;
                if (cacheFile != null && cacheFile != _badCacheFile && File.Exists(cacheFile))
                {
                    lock (Gate) _runningFromCache = true;
                    StartWorker(() =>
                    {
                        var cached = PropCache.Load(cacheFile, seed, players);
                        // A read that fails must not be retried every frame.
                        if (cached == null)
                        {
                            lock (Gate) { _badCacheFile = cacheFile; _running = false; }
                            return;
                        }
                        cached.MapType = mapType;
                        Finish(cached);
                    });
                    return;
                }
                host = JsHostFactory.Create();
            }
            catch (Exception e)
            {
                Finish(new Result { Seed = seed, Players = players, MapType = mapType, Error = e.Message });
                return;
            }

            // The pass runs on its own thread from here on.
            string dir = _dir;
            StartWorker(() =>
            {
                var result = RunCore(host, dir, seed, players, keepRaw: cacheFile != null, mapType);
                // Only a real result is worth a cache entry; an error is
                // retried every session by design.
                if (cacheFile != null && result.Error == null && result.Bytes != null
                    && result.GroundBytes != null)
                {
                    PropCache.Save(cacheFile, result);
                }
                if (!KeepBytes)
                {
                    result.Bytes = null;
                    result.GroundBytes = null;
                }
                Finish(result);
            });
        }

        private static void StartWorker(ThreadStart work)
        {
            new Thread(work)
            {
                IsBackground = true,
                Name = "Perimeter prop scatter",
                // Below the main thread, so a running pass does not slow the frame.
                Priority = ThreadPriority.BelowNormal,
            }.Start();
        }

        private static void Finish(Result result)
        {
            lock (Gate)
            {
                _running = false;
                _done = result;
            }
            if (result.Error != null)
            {
                Debug.LogError($"Environment: prop scatter for seed {result.Seed} failed: {result.Error}");
                return;
            }
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "Environment: prop scatter seed {0}, {1} players: {2} pools, {3} instances, scatter {4:F0} ms " +
                "(ground {6:F0} ms{7}), total {5:F0} ms ({8}), done at {9:F0} ms",
                result.Seed, result.Players, result.Data.Pools.Length, result.Data.Instances, result.ScatterMs,
                result.TotalMs, result.GroundMs, result.Ground != null ? "" : ", missing",
                result.FromCache ? "disk cache" : "worker thread",
                LoadMarks.Since(Clock.NowMs)));
        }

        /// <summary>
        /// Feeds the seed through the JS host and parses the byte result.
        /// Nothing here touches Unity objects.
        /// </summary>
        public static Result Run(IJsHost host, string streamingDir, int seed, int players)
        {
            return RunCore(host, streamingDir, seed, players, keepRaw: false, mapType: "");
        }

        private static Result RunCore(IJsHost host, string streamingDir, int seed, int players, bool keepRaw, string mapType)
        {
            var result = new Result { Seed = seed, Players = players, MapType = mapType ?? "" };
            var total = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                string artifact = Path.Combine(streamingDir, "Generated", "perimeter-props.js");
                if (!File.Exists(artifact))
                    throw new FileNotFoundException(
                        $"no {artifact}; run pnpm unity:assets");

                host.Execute(File.ReadAllText(Path.Combine(streamingDir, "Rules", "host-shims.js")), "host-shims.js");
                host.Execute(File.ReadAllText(artifact), "perimeter-props.js");

                string mapTypeArg = mapType == "tutorial" ? ", \"tutorial\"" : "";
                host.Execute(string.Format(CultureInfo.InvariantCulture,
                    "PerimeterProps.start({0}, {1}{2});", seed, players, mapTypeArg), "props-start");
                int status = 0;
                for (int guard = 0; guard < 100000 && status == 0; guard++)
                    status = (int)host.EvalNumber("PerimeterProps.pump()");
                if (status == 2)
                    throw new InvalidOperationException(host.EvalString("PerimeterProps.error"));
                if (status != 1)
                    throw new InvalidOperationException("the scatter did not settle");

                result.ScatterMs = host.EvalNumber("PerimeterProps.ms");
                var raw = host.EvalBytes("PerimeterProps.result")
                          ?? throw new InvalidOperationException("no result bytes");
                result.Data = PropData.Parse(raw, seed, players);
                if (KeepBytes || keepRaw) result.Bytes = raw;

                // The ground pass rides the same pump but is not load-bearing:
                // a failure is logged and the props still render.
                try
                {
                    result.GroundMs = host.EvalNumber("PerimeterProps.groundMs");
                    var ground = host.EvalBytes("PerimeterProps.ground");
                    result.Ground = ground != null ? GroundData.Parse(ground) : null;
                    if ((KeepBytes || keepRaw) && result.Ground != null) result.GroundBytes = ground;
                }
                catch (Exception e)
                {
                    Debug.LogWarning($"Environment: ground data for seed {seed} failed: {e.Message}");
                }
            }
            catch (Exception e)
            {
                result.Error = e.ToString();
                result.Data = null;
            }
            finally
            {
                // The host is disposed on every exit.
                try { host.Dispose(); }
                catch (Exception e) { Debug.LogWarning("Environment: prop scatter engine dispose: " + e.Message); }
            }
            result.TotalMs = total.Elapsed.TotalMilliseconds;
            return result;
        }

        /// <summary>PlayMode support: forget the finished result so a test can run again.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                _hasWanted = false;
                _done = null;
                _badCacheFile = null;
            }
        }

        /// <summary>
        /// Hidden persistent object that declares the room's seed from the
        /// session state every frame and keeps the pass going.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
            private static void Install()
            {
                var host = new GameObject("PerimeterPropScatter");
                host.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent<Watcher>();
            }

            private void Update()
            {
                var state = GameSession.Current?.State;
                var session = state?.session;
                if (session != null)
                {
                    if (session.phase == "playing" && state.mapSeed > 0)
                    {
                        Request((int)state.mapSeed, (int)state.mapPlayers, state.mapType ?? "");
                    }
                    else if (session.phase == "lobby" && session.plannedSeed > 0
                             && string.IsNullOrEmpty(session.tutorialChapter))
                    {
                        Request((int)session.plannedSeed, state.members?.Count ?? 0, "");
                    }
                }
                PropScatter.Update();
            }
        }
    }
}
