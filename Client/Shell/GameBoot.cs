using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Perimeter.Client.Game;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client.Shell
{
    /// <summary>
    /// Boots the client: reads the command line, builds the shell flow, and drives
    /// a session from the menu into a running game and back out again. The scene
    /// holds one copy of this.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class GameBoot : MonoBehaviour, IGameScene
    {
        public static GameBoot Instance { get; private set; }

        ShellFlow _flow;
        ShellArgs _args;
        BootOptions _options;
        ScriptedRun _script;

        GameSession _gameSession;
        CameraRig _rig;
        LoadProgress _progress;
        Action _mirrorStep;
        Action<float> _prepStep;
        int _generation;
        bool _running;
        bool _ready;
        bool _shutdown;
        bool _placeholdersRegistered;

        const double PropsTimeoutMs = 180_000;
        const double PropsRunDefaultMs = 15_000;
        const double PropsCacheDefaultMs = 1_500;
        const double PropsUploadMs = 300;

        const int WarmFrames = 3;

        public ShellFlow Flow => _flow;
        public CameraRig Rig => _rig;
        public bool Ready => _ready;

        HudHost _hud;
        int _reportedPercent = -1;
        int _settleFrame;
        bool _focusCommanderPending;
        Task _sceneOps = Task.CompletedTask;
        int _settleCommits = -1;

        /// <summary>
        /// The first framebuffer is only reused once the snapshot has run: every
        /// entity spawned, posed from the server, and one interface commit made from
        /// it. Ready is not that; it is flipped before this, so the loading driver
        /// could release the capture on a first frame with none of it in.
        /// </summary>
        public bool Settled
        {
            get
            {
                // Settled needs three things in turn: the ready flag, a state with a positive
                // tick, and a later interface commit. Until all hold it stays false.
                if (!_ready) return false;
                var state = _gameSession?.State;
                if (state == null || state.tick <= 0) return false;
                // With no HUD or store there is no interface commit to wait for, so a positive
                // tick is enough.
                if (_hud == null || _hud.Store == null) return true;
                // The first call after Enter or Exit only records the commit count and frame as a
                // baseline and returns false. It becomes true once a newer commit exists and at
                // least two frames have passed. For example, a baseline at frame 100 passes from
                // frame 102 on.
                if (_settleCommits < 0)
                {
                    _settleCommits = _hud.Store.CommitCount;
                    _settleFrame = Time.frameCount;
                    return false;
                }
                return _hud.Store.CommitCount > _settleCommits && Time.frameCount > _settleFrame + 1;
            }
        }

        // Awake, not Start: the bench never loads this scene, but its own Start has
        // to find World.Map already cleared while the player scene is still alive
        // and Start order between two scenes is not specified.
        void Awake()
        {
            var cliArgs = System.Environment.GetCommandLineArgs();
            if (ShellArgs.WantsBench(cliArgs))
            {
                // Disabled, and _flow left null, so Start returns early. Instance is never set on
                // this path.
                enabled = false;
                SceneManager.LoadScene("Assets/Perimeter/Core/Scenes/Bench.unity");
                return;
            }

            Instance = this;
            // Invariant culture keeps number formatting such as "F1" the same on every locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // A window that stops ticking while it loses focus shows up as a hang in
            // automation, and in practice as a frozen player in the store.
            Application.runInBackground = true;

            _options = BootOptions.FromCommandLine();
            _args = ShellArgs.Parse(cliArgs);
            Placeholders.Disabled = _options.NoPlaceholders;
            LoadMarks.Mark("boot");
            Debug.Log("[shell] boot: persistentDataPath=" + Application.persistentDataPath);
            UnityEngine.Rendering.RenderPipelineManager.endContextRendering += OnEndContextRendering;
            // An empty path means the default preferences file.
            var prefs = new PreferencesStore(_args.PrefsPath != "" ? _args.PrefsPath : PreferencesStore.DefaultPath());
            var seat = new SeatStore(SeatStore.DefaultPath(_options.Name));
            _flow = new ShellFlow(prefs, seat, this, _args.ServerOverride, CleanName) { Scripted = _args.Scripted };
            _flow.Updater.RelaunchArgs = _args.RelaunchArgs;
            if (_args.ServerOverrideSource != "")
                Debug.Log("[shell] server override from " + _args.ServerOverrideSource + ": " + _args.ServerOverride);
            if (!string.IsNullOrEmpty(_options.Name))
                _flow.SetPlayerName(CleanName(_options.Name));
            VideoSettings.Apply(_flow.Prefs, atBoot: true);
            _progress = new LoadProgress(OnLoadProgress, () => Clock.NowMs, LoadProgress.DefaultPath());
            _mirrorStep = () => _gameSession?.UpdateMirror(Clock.NowMs);
            _prepStep = FeedGameFlags;
            // Removed again in Shutdown, which holds onto the same delegate.
            FrameLoop.Prep += _prepStep;
            GameBuild.StateSource = () => GameSession.Current?.State;
            OrdersCore.StateSource = () => GameSession.Current?.State;
            Debug.Log("[shell] server " + _flow.Endpoint + ", seat file " + seat.FilePath);
        }

        async void Start()
        {
            // Awake declared the bench scene instead; this boot never runs.
            if (_flow == null) return;
            try
            {
                RulesHost.Instance.LoadTypeTable();
                TutorialDirector.InGame = () => _flow.State.Screen == AppScreen.Game;
                TutorialShots.QuitApp = () => _flow.Quit(0);
                TutorialShots.Restart = (chapter, section) => _flow.SwitchTutorial(chapter, section);
                await SwitchScenes(false);
                _flow.Start();
                if (_args.Scripted)
                {
                    _script = new ScriptedRun(_flow, this, _args, _options);
                    _script.Run();
                }
                else if (_args.Tutorial == "menu")
                {
                    // The button, as the player reaches it: Solo Play first.
                    // Dumped after a margin for the lobby to announce itself, so
                    // the frame shows home plus the chapter list rather than a
                    // blank screen.
                    _flow.ShowView(MenuView.Tutorial);
                    var dir = TutorialShots.DirFromArgs(System.Environment.GetCommandLineArgs());
                    if (dir != "")
                    {
                        await Task.Delay(4000);
                        System.IO.Directory.CreateDirectory(dir);
                        UnityEngine.ScreenCapture.CaptureScreenshot(
                            System.IO.Path.Combine(dir, "chapter-screen.png"));
                        // A moment for the frame to land on disk before the run
                        // that replaces the screen.
                        await Task.Delay(1000);
                        // The same path the Play button takes: Preparing, the
                        // Commander dock, then the first messages on screen.
                        // The extra wait lets the latest Synced reach the HUD.
                        _flow.HostTutorial("commander", "");
                        await Task.Delay(1500);
                        UnityEngine.ScreenCapture.CaptureScreenshot(
                            System.IO.Path.Combine(dir, "chapter-screen-preparing.png"));
                        if (Array.IndexOf(System.Environment.GetCommandLineArgs(),
                                "-tutorialShotsQuit") >= 0)
                        {
                            await Task.Delay(1500);
                            _flow.Quit(0);
                        }
                    }
                }
                else if (_args.Tutorial != "")
                {
                    await _flow.HostTutorial(_args.Tutorial, _args.TutorialSection);
                }
            }
            catch (Exception e) { Debug.LogException(e); }
        }

        void Update()
        {
            LoadTimeline.Frame();
            _flow?.Tick(Clock.NowMs);
        }

        void LateUpdate()
        {
            // The frame loop runs only between Enter's systems init and Exit, and only while
            // systems are ready.
            if (!_running || !FrameSystems.Ready) return;
            FrameLoop.Run(Time.unscaledDeltaTime, _mirrorStep, hud: null);
        }

        /// The scene is loaded and logged in; drive the session into a running game.
        public async Task Enter(GameSession session, ShellFlow flow)
        {
            // Every Enter takes a new generation, and Exit bumps it too. Stale() then makes an
            // older Enter return at its next check instead of acting on a game that has been
            // replaced or closed.
            int gen = ++_generation;
            bool Stale() => gen != _generation || flow.Session != session || session.Closed;
            _gameSession = session;
            // Reset to -1 so that 0 % is sent again to the new session rather than deduplicated
            // against the last game.
            _reportedPercent = -1;
            _ready = false;
            _settleCommits = -1;
            flow.ReportLoadStage("Waiting for host...", 0f);

            // Hold until Preparing clears.
            while (!MapReady(session))
            {
                if (Stale()) return;
                await Task.Yield();
            }
            LoadMarks.Mark("gameStart");
            LoadTimeline.Begin();
            var st = session.State;
            int seed = (int)st.mapSeed, players = (int)st.mapPlayers;
            Environment.PropScatter.Request(seed, players, st.mapType ?? "");
            _progress.Begin();
            // Estimated while the counter has only its floor: after it, the
            // estimate would track whatever each run happened to show and the bar
            // would come to rest at the right point by construction.
            double propsWeight = PropsEstimateMs(seed, players);
            _progress.SetWeight(LoadPhase.Props, propsWeight);
            _progress.Update(LoadPhase.Map, "Generating map...", 0f);
            await NextFrame();
            if (Stale()) return;

            var sw = Stopwatch.StartNew();
            World.Map = RulesHost.Instance.GenerateMap(st.mapSeed, (int)st.mapPlayers, st.mapType ?? "");
            Debug.Log(string.Format("[shell] mapgen {0}x{1} seed {2} in {3:F0} ms",
                World.Map.Size, World.Map.Size, st.mapSeed, sw.Elapsed.TotalMilliseconds));

            _progress.Update(LoadPhase.Scene, "Loading the map...", 0f);
            await SwitchScenes(true);
            if (Stale()) return;

            _progress.Update(LoadPhase.Systems, "Building terrain and units...", 0f);
            await NextFrame();
            if (Stale()) return;
            var hud = UnityEngine.Object.FindFirstObjectByType<HudHost>();
            _hud = hud;
            if (hud != null)
            {
                hud.StateSource = () => GameSession.Current?.State;
                // Game only: the shell has its own number and its own slider.
                hud.uiScale = Preferences.Active.UiScale / 100f;
            }
            _rig = new CameraRig(World.Map.Size);
            // Starts over the HQ tile centre. The pan to the commander comes later from the frame
            // prep.
            _rig.SetView(World.Map.HqX + 0.5f, World.Map.HqY + 0.5f, 32, 0);
            _focusCommanderPending = true;

            GameCore.Attach(session);
            // Registered once per boot, not per game, so a second Enter does not add it twice.
            if (!_placeholdersRegistered)
            {
                _placeholdersRegistered = true;
                FrameSystems.Register(Placeholders.CreateSystem());
            }
            FrameSystems.InitAll();
            VideoSettings.ApplyGame(Preferences.Active, gameStart: true);
            _rig.Apply();
            if (RulesSession.Client == null) Debug.LogWarning("[shell] no rules session after Init");
            // Set before props load so LateUpdate already runs the frame systems that do the
            // loading.
            _running = true;

            _progress.Update(LoadPhase.Props, "Placing rocks, trees and ore...", 0f);
            var propsStart = Clock.NowMs;
            string pending;
            // An empty string means no loads are pending, which ends the wait.
            while ((pending = FrameSystems.PendingLoads()) != "")
            {
                var elapsed = Clock.NowMs - propsStart;
                // After 180 s the game starts with whatever is still outstanding rather than
                // waiting forever.
                if (elapsed > PropsTimeoutMs)
                {
                    Debug.LogWarning(string.Format(
                        "[shell] still loading after {0:F0} s: {1}; starting without them",
                        elapsed / 1000, pending));
                    break;
                }
                _progress.Update(LoadPhase.Props, "Placing rocks, trees and ore...",
                    (float)Math.Min(0.97, elapsed / propsWeight));
                await NextFrame();
                if (Stale()) return;
            }
            RememberScatter(seed, players);
            Debug.Log(string.Format(
                "[shell] props and ground in after {0:F0} ms (estimate {1:F0} ms)",
                Clock.NowMs - propsStart, propsWeight));
            LoadMarks.Mark("assetsReady");

            _progress.Update(LoadPhase.Shaders, "Compiling shaders...", 0f);
            await NextFrame();
            if (Stale()) return;
            PsoWarmup.WarmUp();
            for (int i = 0; i < WarmFrames; i++)
            {
                await NextFrame();
                if (Stale()) return;
                // With three warm frames this reports 0.25, 0.5 and 0.75. Complete is what closes
                // the bar.
                _progress.Update(LoadPhase.Shaders, "Compiling shaders...", (i + 1f) / (WarmFrames + 1));
            }
            LoadMarks.Mark("warmupDone");

            _progress.Complete("Joining the game...");
            // The server is told the client is loaded before input is enabled and before Ready,
            // which Settled depends on, is set.
            session.SendClientLoaded();
            // Held until now so the loading screen could not be crossed with a click.
            GameCore.Controller?.SetGameReady(true);
            LoadMarks.Mark("gameReady");
            LoadMarks.MarkNextFrame("firstFrame");
            // Set only at the very end, so Settled cannot pass during any earlier stage.
            _ready = true;
            Debug.Log($"[shell] game ready: {FrameSystems.Count} frame systems, {World.Entities.Count} entities");
        }

        /// Drop back to the menu: tear the scene down and sweep the entities. The
        /// session and socket are the flow's, closed there.
        public void Exit(bool toShell)
        {
            _generation++;                      // any Enter still in flight now notices
            // Used only to decide whether to log, so an Exit with nothing up stays quiet.
            var was = _running || FrameSystems.Ready || _rig != null;
            _running = false;
            _ready = false;
            _hud = null;
            _settleCommits = -1;
            _focusCommanderPending = false;
            // Guarded so a second Exit, or Shutdown after Exit, does not shut the frame systems
            // down twice.
            if (FrameSystems.Ready) FrameSystems.ShutdownAll();
            GameCore.Shutdown();
            GameCore.CommandResults = null;
            _gameSession = null;
            if (_rig != null)
            {
                if (_rig.Camera != null) Destroy(_rig.Camera.gameObject);
                _rig = null;
            }
            World.Map = null;
            if (was) Debug.Log("[shell] game scene down");
            // The task is not awaited here. It is kept in _sceneOps, so a failure is logged when
            // the next switch awaits it.
            if (toShell) _ = SwitchScenes(false);
        }

        /// What this load is expected to take, for apportioning its slice of the
        /// bar. Only the assets counter reports progress, so the weight has to come
        /// from somewhere else; it is the previous run with this terrain, or a guess
        /// on a first run, and the slice clamps short of it.
        double PropsEstimateMs(int seed, int players)
        {
            switch (Environment.PropScatter.StageOf(seed, players, out var done))
            {
                case Environment.PropScatter.Stage.Done:
                    // The scatter is already done, so only the upload remains.
                    return PropsUploadMs;        // cache already holding it: apply only
                case Environment.PropScatter.Stage.ReadingCache:
                    // Only what is left of the cache estimate counts, floored at zero when it has
                    // already overrun.
                    return Math.Max(0, _progress.Estimate("propsCache", PropsCacheDefaultMs) - done)
                        + PropsUploadMs;         // in flight: the rest, then apply
                case Environment.PropScatter.Stage.Running:
                    // Here the remainder is floored at one second instead of zero.
                    return Math.Max(1000, _progress.Estimate("propsRun", PropsRunDefaultMs) - done)
                        + PropsUploadMs;
            }
            // Run and apply.
            var estimate = _progress.Estimate("propsRun", PropsRunDefaultMs);
            // With 4 000 ms done and a 15 000 ms estimate: 11 000 + 15 000 + 300 = 26 300 ms.
            return Math.Max(0, estimate - done) + estimate + PropsUploadMs;
        }

        void RememberScatter(int seed, int players)
        {
            var run = Environment.PropScatter.TryGet(seed, players);
            // Failed or missing runs are not remembered, so they never skew the next estimate.
            if (run == null || run.Error != null) return;
            // Cache hits and fresh runs are timed under separate keys because they differ greatly
            // in length.
            _progress.Remember(run.FromCache ? "propsCache" : "propsRun", run.TotalMs);
        }

        static bool MapReady(GameSession session)
        {
            var state = session.State;
            // A seed of 0 counts as not yet set, so the map is never generated from it.
            return state?.session is { phase: "playing", preparing: false } && state.mapSeed > 0;
        }

        /// Posted upward only when the outer value moves, so a slow step costs no
        /// traffic.
        void OnLoadProgress(string label, float progress)
        {
            _flow.ReportLoadStage(label, progress);
            // The label goes to the flow on every call. Only the server message is deduplicated by
            // whole percent.
            var percent = Mathf.RoundToInt(Mathf.Clamp01(progress) * 100);
            if (percent == _reportedPercent || _gameSession == null) return;
            _reportedPercent = percent;
            _gameSession.Sender.SendClientLoadProgress(percent);
        }

        /// Frame gating flags from the session, once a frame.
        void FeedGameFlags(float dt)
        {
            var controller = GameCore.Controller;
            var st = _gameSession?.State;
            if (controller == null || st == null) return;
            // The role is set only when the local player is in the player table.
            if (st.players != null && st.players.TryGetValue(_gameSession.SessionId, out var player))
                controller.SetLocalRole((int)player.role);
            controller.SetSandbox(st.debugMode);
            controller.SetDefeated(st.defeated);

            // Retried every frame until a match is found, since the commander may not have spawned
            // yet.
            if (_focusCommanderPending) FocusOwnCommander();
        }

        void FocusOwnCommander()
        {
            // A commander owned by someone else is never taken.
            if (_rig == null || _gameSession == null) return;
            // While a tutorial runs, the focus is dropped rather than retried.
            if (TutorialFeed.Active) { _focusCommanderPending = false; return; }
            var session = _gameSession.SessionId;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref var e = ref entities[i];
                // Only a unit of this type owned by this session qualifies. The first match wins.
                if (e.Kind != EntityKind.Unit || e.Type != (int)Perimeter.Sim.UnitType.Commander || e.Owner != session) continue;
                _rig.PanTo(e.X + 0.5f, e.Y + 0.5f);
                _focusCommanderPending = false;
                Debug.Log($"[shell] camera on own Commander {e.Id} at {e.X:F1},{e.Y:F1}");
                return;
            }
        }

        // ===== Scenes =====
        // Scene switches are chained, so each one waits for the one before it.

        Task SwitchScenes(bool toGame)
        {
            _sceneOps = SwitchAfter(_sceneOps, toGame);
            return _sceneOps;
        }

        static async Task SwitchAfter(Task previous, bool toGame)
        {
            // A failed earlier switch is logged and does not stop this one.
            try { await previous; } catch (Exception e) { Debug.LogException(e); }
            var want = toGame ? "Assets/Perimeter/Shell/Scenes/Game.unity" : "Assets/Perimeter/Shell/Scenes/Shell.unity";
            var drop = toGame ? "Assets/Perimeter/Shell/Scenes/Shell.unity" : "Assets/Perimeter/Shell/Scenes/Game.unity";
            var scene = SceneManager.GetSceneByPath(want);
            if (!scene.isLoaded)
            {
                // Loaded additively so both scenes exist until the old one is unloaded below. The
                // new one is made active first.
                await Await(SceneManager.LoadSceneAsync(want, LoadSceneMode.Additive));
                scene = SceneManager.GetSceneByPath(want);
            }
            if (scene.IsValid()) SceneManager.SetActiveScene(scene);
            var unload = SceneManager.GetSceneByPath(drop);
            if (unload.isLoaded) await Await(SceneManager.UnloadSceneAsync(unload));
        }

        static Task Await(AsyncOperation op)
        {
            // A null or already finished operation resolves at once.
            if (op == null) return Task.CompletedTask;
            if (op.isDone) return Task.CompletedTask;
            var tcs = new TaskCompletionSource<bool>();
            // TrySetResult tolerates the event firing more than once.
            op.completed += _ => tcs.TrySetResult(true);
            return tcs.Task;
        }

        /// Resolves on the next frame. Used to breathe between steps, so the bar is
        /// first offered the painted frame instead of the whole build.
        public static async Task NextFrame()
        {
            // Compares frame counts, so a yield that resumes within the same frame keeps waiting.
            var frame = Time.frameCount;
            while (Time.frameCount == frame) await Task.Yield();
        }

        /// The client's name rule, through the tested implementation.
        public static string CleanName(string raw)
        {
            // Null and empty both give an empty name without calling the rules.
            if (string.IsNullOrEmpty(raw)) return "";
            try
            {
                // The extra 48 characters leave room for the call text around the quoted name.
                var sb = new StringBuilder(raw.Length + 48);
                sb.Append("PerimeterRules.protocol.sanitisePlayerName(");
                Preferences.AppendString(sb, raw);
                sb.Append(')');
                // A null result from the rules becomes an empty name.
                return RulesHost.Instance.EvalString(sb.ToString()) ?? "";
            }
            catch (Exception e)
            {
                Debug.LogWarning("[shell] name rule unavailable: " + e.Message);
                // If evaluation throws, the name is only trimmed, not cleaned.
                return raw.Trim();
            }
        }

        void OnEndContextRendering(UnityEngine.Rendering.ScriptableRenderContext context, List<Camera> cameras) => LoadMarks.EndOfFrame();

        void Shutdown()
        {
            // Both OnApplicationQuit and OnDestroy call this, so the second call must do nothing.
            if (_shutdown) return;
            _shutdown = true;
            UnityEngine.Rendering.RenderPipelineManager.endContextRendering -= OnEndContextRendering;
            if (_prepStep != null) FrameLoop.Prep -= _prepStep;
            _running = false;
            if (FrameSystems.Ready) FrameSystems.ShutdownAll();
            _flow?.Dispose();
        }

        /// Covers builds and the editor's play button.
        void OnApplicationQuit() => Shutdown();
        /// <summary>
        /// Instance is cleared only if it still points here.
        /// </summary>
        void OnDestroy() { Shutdown(); if (Instance == this) Instance = null; }
    }
}
