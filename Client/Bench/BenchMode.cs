/*
 * Boots the client and composes each frame. Awake fixes global runtime settings, reads the
 * command-line options and hooks cached step delegates into FrameLoop. Start then awaits Boot,
 * which connects as host or joiner, waits for the lobby seat and game start, generates the map
 * locally and starts the frame systems. After that it either hands over to BenchRunner and quits
 * with its code, runs the reconnect test, or leaves a dev loop running. Waiting is done by polling
 * with Task.Yield against a Stopwatch, and Shutdown is idempotent so each teardown path can call
 * it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Perimeter.Client.Bench
{
    /// <summary>
    /// The boot: run modes, the load order, and the per-frame composition. It
    /// connects with a lobby seat exactly as a browser player does, then in
    /// bench mode hands the fixture over and drives the measured run.
    /// </summary>
    public sealed class BenchMode : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so
        /// destroying an older instance cannot null out a newer one.
        /// </summary>
        public static BenchMode Instance { get; private set; }

        public BootOptions Options { get; private set; }
        public GameSession Session { get; private set; }
        public CameraRig Rig { get; private set; }
        /// <summary>
        /// Raised with the frame's delta time whenever FrameLoop fires Prep, through the _prepStep
        /// delegate that Awake subscribes.
        /// </summary>
        public event Action<float> BeforeSystems;
        public int ProtocolVersion { get; private set; }
        /// <summary>
        /// Changed only through SetStatus, which also logs it; BenchOverlay reads it for the
        /// on-screen line.
        /// </summary>
        public string Status { get; private set; } = "starting";

        /// <summary>Milliseconds the map prepass took for the current world.</summary>
        public double MapgenMs { get; private set; }

        private BenchOverlay _overlay;
        private bool _shutdown;
        /// <summary>
        /// Built once in Awake so LateUpdate passes the same instances every frame and Shutdown can
        /// remove the exact _prepStep that was added.
        /// </summary>
        private Action _mirrorStep, _hudStep;
        private Action<float> _prepStep;

        private void Awake()
        {
            Instance = this;
            // Invariant culture keeps "F0" output and default number parsing on '.' decimals
            // whatever the machine locale is.
            System.Globalization.CultureInfo.CurrentCulture
                = System.Globalization.CultureInfo.InvariantCulture;
            Application.runInBackground = true;
            // With vSync off and a target frame rate of -1, the frame rate is not capped by
            // display refresh.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;

            Options = BootOptions.FromCommandLine();
            // Set before Boot registers the placeholder system, so the option is in place when
            // that system is created.
            Placeholders.Disabled = Options.NoPlaceholders;
            LoadMarks.Mark("boot");
            UnityEngine.Debug.Log($"[perimeter] cache paths: temporaryCachePath="
                + Application.temporaryCachePath
                + " persistentDataPath=" + Application.persistentDataPath);
            RenderPipelineManager.endContextRendering += OnEndContextRendering;
            FrameProbe.Install();
            // Dereferences Session, which is null until Boot creates it; LateUpdate calls
            // FrameLoop.Run only after Session is set.
            _mirrorStep = () => Session.UpdateMirror(Clock.NowMs);
            _hudStep = () => _overlay?.Tick();
            _prepStep = dt => BeforeSystems?.Invoke(dt);
            FrameLoop.Prep += _prepStep;
            // Created in Awake so the status line shows during the whole boot.
            _overlay = new BenchOverlay(this);
        }

        /// <summary>
        /// Exit codes: bench mode quits with BenchRunner's result, the reconnect test with 0 on
        /// success and 1 otherwise. In plain dev mode Start returns after Boot and the app keeps
        /// running.
        /// </summary>
        private async void Start()
        {
            int code = 0;
            try
            {
                CheckGpu();
                await Boot();
                if (Options.Bench)
                {
                    code = await BenchRunner.Run(this);
                    PsoWarmup.SaveTrace();
                    Quit(code);
                }
                else if (!string.IsNullOrEmpty(Options.ReconnectTest))
                {
                    bool ok = await ReconnectTest.Run(Session, Options.ReconnectTest);
                    code = ok ? 0 : 1;
                    await Seconds(1);
                    Quit(code);
                }
            }
            catch (Exception e)
            {
                // A failure in bench or reconnect-test mode exits with 1, bench mode first posting
                // the message through BenchRunner; in dev mode the FAILED status stays on screen
                // and the app keeps running.
                SetStatus("FAILED: " + e.Message);
                UnityEngine.Debug.LogException(e);
                code = 1;
                if (Options.Bench)
                {
                    await BenchRunner.PostError(this, e.Message);
                    Quit(1);
                }
                else if (!string.IsNullOrEmpty(Options.ReconnectTest))
                {
                    Quit(1);
                }
            }
        }

        /// <summary>Fail fast on the wrong adapter: every measured run must be
        /// on the named device and its native API.</summary>
        private static void CheckGpu()
        {
            // A null device name becomes empty so the IndexOf check below cannot throw.
            string name = SystemInfo.graphicsDeviceName ?? "";
            var api = SystemInfo.graphicsDeviceType;
            UnityEngine.Debug.Log($"[perimeter] graphics device: {name}, {api}; "
                + $"compute {SystemInfo.supportsComputeShaders}, "
                + $"vertex buffer inputs "
                + $"{SystemInfo.maxComputeBufferInputsVertex}, "
                + $"instancing {SystemInfo.supportsInstancing}");
            string[] args = System.Environment.GetCommandLineArgs();
            // The check runs only when -requireGpu is followed by a value. That value must appear
            // in the device name, compared case-insensitively: "abc" matches a device named
            // "XABCX". The API must also be the platform default, or boot throws.
            int i = Array.IndexOf(args, "-requireGpu");
            if (i < 0 || i + 1 >= args.Length) return;
            string want = args[i + 1];
            var expected = ExpectedGraphicsApi();
            if (name.IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0 || api != expected)
                throw new InvalidOperationException(
                    $"wrong graphics device: {name} ({api}); this run requires "
                    + $"'{want}' on {expected}. "
                    + (expected == GraphicsDeviceType.Direct3D12
                        ? "Pass -force-device-index for the right adapter or set "
                        + "the Windows graphics preference."
                        : "Check the -requireGpu text against the GPU name in "
                        + "the player log."));
        }

        /// <summary>The API the player build uses by default on this
        /// platform: Metal on macOS, D3D12 elsewhere.</summary>
        public static GraphicsDeviceType ExpectedGraphicsApi()
        {
            // The macOS editor counts as macOS too; every other platform is expected to run
            // Direct3D12.
            if (Application.platform != RuntimePlatform.OSXPlayer
                && Application.platform != RuntimePlatform.OSXEditor)
                return GraphicsDeviceType.Direct3D12;
            return GraphicsDeviceType.Metal;
        }

        private async Task Boot()
        {
            SetStatus($"scale {Options.Scale}, {Options.Run}: loading rules");
            var rules = RulesHost.Instance;
            rules.LoadTypeTable();
            // A mismatch between the rules bundle and the generated protocol only logs a warning;
            // boot continues.
            int rulesProtocol = (int)rules.EvalNumber("PerimeterRules.protocol.PROTOCOL_VERSION");
            ProtocolVersion = Perimeter.Protocol.BuildInfo.ProtocolVersion;
            if (rulesProtocol != ProtocolVersion)
                UnityEngine.Debug.LogWarning($"[perimeter] the rules bundle has protocol "
                    + $"{rulesProtocol}, the generated code {ProtocolVersion}");
            // Register ignores repeat calls. Reset clears the previous report, so a stale
            // BenchReady cannot satisfy the waits below.
            BenchFeed.Register();
            BenchFeed.Reset();

            bool joining = !string.IsNullOrEmpty(Options.Join);
            SetStatus($"connecting to {Options.Server}");
            // A joiner must land on the lobby's seat: take the one the host
            // gave the name at room entry, and keep hold of it past the game
            // start so a menu round trip reuses it.
            Session = new GameSession(Options.Server,
                joining ? new SeatStore(SeatStore.DefaultPath(Options.Name)) : null);
            if (joining)
                await Session.JoinByCode(Options.Join,
                    string.IsNullOrEmpty(Options.Name) ? "Unity" : Options.Name);
            else
                await Session.Host("Bench", "private");
            LoadMarks.Mark("connected");

            // Sit down, then start the session on the server. A joiner's game
            // is the host's to start.
            Session.SendLobbyCommanderReady();
            // Each wait gives a timeout in seconds. WaitUntil throws TimeoutException on expiry,
            // and Start's catch turns that into a failure.
            await WaitUntil(() => Session.HasCommanderSeat(), 30, "the lobby seat");
            if (!joining) Session.Sender.SendStartGame();

            SetStatus("loading");
            // The map seed must be positive as well as the phase playing and not preparing,
            // because map generation below reads it.
            await WaitUntil(() => Session.State.session != null
                && Session.State.session.phase == "playing"
                && !Session.State.session.preparing
                && Session.State.mapSeed > 0, 300, "phase playing");
            LoadMarks.Mark("gameStart");

            var genClock = Stopwatch.StartNew();
            // The map is generated on the client from the server's seed and player count, and
            // timed into MapgenMs.
            World.Map = rules.GenerateMap(Session.State.mapSeed,
                (int)Session.State.mapPlayers, "");
            MapgenMs = genClock.Elapsed.TotalMilliseconds;
            UnityEngine.Debug.Log($"[perimeter] mapgen {World.Map.Size}x{World.Map.Size} "
                + $"seed {Session.State.mapSeed} in {MapgenMs:F0} ms");
            Rig = new CameraRig(World.Map.Size);
            // The +0.5 centres the camera on the HQ tile, at zoom 32 and rotation 0; ApplyDevView
            // may then replace this view from -view.
            Rig.SetView(World.Map.HqX + 0.5f, World.Map.HqY + 0.5f, 32f, 0f);
            ApplyDevView();

            // Registered before InitAll so the placeholder system is initialised along with the
            // rest.
            FrameSystems.Register(Placeholders.CreateSystem());
            FrameSystems.InitAll();
            LoadMarks.Mark("assetsReady");
            PsoWarmup.WarmUp();
            LoadMarks.Mark("warmupDone");

            // The scene is up, so the server may count this client as loaded.
            Session.SendClientLoaded();
            LoadMarks.Mark("gameReady");
            LoadMarks.MarkNextFrame("firstFrame");
            // The client reports itself loaded first, then waits up to 60 s for the server's first
            // tick.
            await WaitUntil(() => Session.State.tick > 0, 60, "the first tick");

            // Only the host turns the sandbox on. ViewTick is set to the current tick before the
            // debug-mode request goes out.
            if (!joining)
            {
                // -sandbox turns the server sandbox on, even without the bench
                // fixture. The view tick is set before the request.
                if (Options.Sandbox || Options.Bench)
                {
                    SetStatus("sandbox on, waiting for benchReady");
                    Session.Sender.ViewTick = Session.State.tick;
                    Session.Sender.SendDebugMode(true);
                }
            }

            if (!string.IsNullOrEmpty(Options.ReconnectTest))
            {
                SetStatus("reconnect test");
            }
            else if (Options.Bench)
            {
                // In bench mode Boot returns only after the server reports the fixture ready, so
                // BenchRunner starts on a ready fixture.
                await WaitUntil(() => BenchFeed.BenchReady, 300, "benchReady");
                LoadMarks.MarkNextFrame("sceneFull");
            }
            else
            {
                // In dev mode sceneFull is marked whenever the ready event fires. DevLoop is not
                // awaited, so Boot returns and Start completes while the loop runs on.
                BenchFeed.BenchBecameReady += () => LoadMarks.MarkNextFrame("sceneFull");
                SetStatus("dev mode: running");
                _ = DevLoop();
            }
        }

        /// <summary>
        /// Normal mode after boot: take -shot (and -shot2 with -view2) once the
        /// fixture is ready or after a minute, and log a status line every ten
        /// seconds.
        /// </summary>
        private async Task DevLoop()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int shotArg = Array.IndexOf(args, "-shot");
            // The screenshot path is the argument after -shot; with no following argument there is
            // no screenshot.
            string shot = shotArg >= 0 && shotArg + 1 < args.Length ? args[shotArg + 1] : null;
            var sw = Stopwatch.StartNew();
            int frames = Time.frameCount;
            double last = 0;
            // this != null uses Unity's destroyed-object check, so the loop stops after the
            // component is destroyed or once Shutdown has run.
            while (this != null && !_shutdown)
            {
                await Seconds(1);
                // The shot is taken 3 s after the fixture is ready or after 60 s, whichever comes
                // first. Clearing shot makes it happen once; an optional -shot2 follows 15 s later
                // under the -view2 camera.
                if (shot != null && (BenchFeed.BenchReady || sw.Elapsed.TotalSeconds > 60))
                {
                    await Seconds(3);
                    ScreenCapture.CaptureScreenshot(shot);
                    UnityEngine.Debug.Log("[perimeter] screenshot " + shot);
                    shot = null;
                    int shot2Arg = Array.IndexOf(args, "-shot2");
                    if (shot2Arg >= 0 && shot2Arg + 1 < args.Length)
                    {
                        await Seconds(15);
                        ApplyDevView("-view2");
                        await Seconds(3);
                        ScreenCapture.CaptureScreenshot(args[shot2Arg + 1]);
                        UnityEngine.Debug.Log("[perimeter] screenshot " + args[shot2Arg + 1]);
                    }
                }
                double now = sw.Elapsed.TotalSeconds;
                // The loop wakes about once a second, so each log covers at least 10 s. For
                // example, 1200 frames over 10.0 s logs 120 fps.
                if (now - last >= 10)
                {
                    UnityEngine.Debug.Log($"[perimeter] dev: {World.Entities.Count} entities, "
                        + $"tick {World.Tick}, {(Time.frameCount - frames) / (now - last):F0} fps, "
                        + $"benchReady {BenchFeed.BenchReady}");
                    frames = Time.frameCount;
                    last = now;
                }
            }
        }

        /// <summary>-view flag: "x,y,zoom,rotDeg", "vAXIS,zoom,rotDeg" or "zAXIS,zoom,rotDeg"</summary>
        private void ApplyDevView(string flag = "-view")
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int v = Array.IndexOf(args, flag);
            if (v < 0 || v + 1 >= args.Length) return;
            string[] p = args[v + 1].Split(',');
            // Returns the parsed value at index i, or the fallback when that part is missing or
            // empty; "10,,2" keeps y at the HQ default.
            float F(int i, float fb) => i < p.Length && p[i].Length > 0
                ? float.Parse(p[i], System.Globalization.CultureInfo.InvariantCulture) : fb;
            // For "v3,40,90", the first zone on axis 3 with a vent is used. The camera goes to
            // vent +1 on both axes at zoom 40, and 90° is converted to radians.
            if (p[0].StartsWith("v", StringComparison.Ordinal))
            {
                int axis = int.Parse(p[0].Substring(1), System.Globalization.CultureInfo.InvariantCulture);
                foreach (var z in CommanderZones.All)
                    if (z.Axis == axis && z.HasVent)
                    {
                        Rig.SetView(z.VentX + 1f, z.VentY + 1f, F(1, 32f), F(2, 0f) * Mathf.Deg2Rad);
                        UnityEngine.Debug.Log($"[perimeter] dev view on the vent of zone {axis} at {z.VentX},{z.VentY}");
                        return;
                    }
                UnityEngine.Debug.LogWarning($"[perimeter] dev view: no vent in zone {axis}");
            }
            else if (p[0].StartsWith("z", StringComparison.Ordinal))
            {
                // The "z" form centres the camera on the middle of the first zone rectangle on
                // that axis.
                int axis = int.Parse(p[0].Substring(1), System.Globalization.CultureInfo.InvariantCulture);
                foreach (var z in CommanderZones.All)
                    if (z.Axis == axis)
                    {
                        Rig.SetView(z.X + z.W / 2f, z.Y + z.H / 2f, F(1, 32f), F(2, 0f) * Mathf.Deg2Rad);
                        UnityEngine.Debug.Log($"[perimeter] dev view on zone {axis} at {z.X},{z.Y} {z.W}x{z.H}");
                        return;
                    }
                UnityEngine.Debug.LogWarning($"[perimeter] dev view: no zone on axis {axis}");
            }
            else
                Rig.SetView(F(0, World.Map.HqX), F(1, World.Map.HqY), F(2, 32f), F(3, 0f) * Mathf.Deg2Rad);
        }

        private void LateUpdate()
        {
            // Until boot has a session and the frame systems are ready, only the overlay ticks.
            // Afterwards FrameLoop gets the unscaled delta, so Time.timeScale does not affect it.
            if (Session == null || !FrameSystems.Ready)
            {
                _overlay?.Tick();
                return;
            }
            FrameLoop.Run(Time.unscaledDeltaTime, _mirrorStep, _hudStep);
        }

        /// <summary>Fires once per rendered frame and closes the load marks
        /// for that frame.</summary>
        private void OnEndContextRendering(ScriptableRenderContext context,
            System.Collections.Generic.List<Camera> cameras)
        {
            LoadMarks.EndOfFrame();
        }

        public void SetStatus(string text)
        {
            Status = text;
            UnityEngine.Debug.Log("[perimeter] " + text);
        }

        /// <summary>
        /// Checks the condition after each Task.Yield and measures the timeout in wall time from
        /// the call. A condition that is already true returns without yielding.
        /// </summary>
        public static async Task WaitUntil(Func<bool> condition, double timeoutS, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.Elapsed.TotalSeconds > timeoutS)
                    throw new TimeoutException(
                        $"timed out after {timeoutS} s waiting for {what}");
                await Task.Yield();
            }
        }

        /// <summary>
        /// Waits by yielding repeatedly until the Stopwatch passes s seconds, not by using a timer.
        /// </summary>
        public static async Task Seconds(double s)
        {
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < s) await Task.Yield();
        }

        private void Quit(int code)
        {
            Shutdown();
            UnityEngine.Debug.Log($"[perimeter] exit {code}");
            Application.Quit(code);
        }

        /// <summary>
        /// The flag makes later calls no-ops and also ends DevLoop. Quit, OnApplicationQuit and
        /// OnDestroy can all reach this method.
        /// </summary>
        private void Shutdown()
        {
            if (_shutdown) return;
            _shutdown = true;
            RenderPipelineManager.endContextRendering -= OnEndContextRendering;
            FrameLoop.Prep -= _prepStep;
            FrameSystems.ShutdownAll();
        }

        private void OnApplicationQuit() => Shutdown();

        private void OnDestroy()
        {
            Shutdown();
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// The on-screen status line: the boot status and the frame rate,
    /// counted over intervals of at least 200 ms.
    /// </summary>
    internal sealed class BenchOverlay
    {
        private const double IntervalMs = 200;
        public static string Station = "";

        private readonly BenchMode _boot;
        private readonly Text _text;
        private double _lastMs;
        private int _frames;

        /// <summary>
        /// Builds a persistent screen-space canvas at sorting order 1000, scaled against a
        /// 1920x1080 reference. The 900x24 text box is anchored to the bottom-right corner with an
        /// 8-unit inset.
        /// </summary>
        public BenchOverlay(BenchMode boot)
        {
            _boot = boot;
            var go = new GameObject("BenchOverlay");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            var t = new GameObject("Text");
            t.transform.SetParent(go.transform, false);
            var rt = t.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1, 0);
            rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(1, 0);
            rt.anchoredPosition = new Vector2(-8, 8);
            rt.sizeDelta = new Vector2(900, 24);
            _text = t.AddComponent<Text>();
            _text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _text.fontSize = 14;
            _text.alignment = TextAnchor.LowerRight;
            _text.color = new Color(0.91f, 0.93f, 0.95f);
            // Turned off so the status text does not catch UI pointer events.
            _text.raycastTarget = false;
        }

        /// <summary>
        /// Counts a frame on each call. Once at least 200 ms have passed, the rate is
        /// frames*1000/elapsed: 50 frames over 250 ms shows 200 fps. The first update measures from
        /// a _lastMs of 0.
        /// </summary>
        public void Tick()
        {
            _frames++;
            double now = Clock.NowMs;
            double elapsed = now - _lastMs;
            if (elapsed < IntervalMs) return;
            double fps = _frames * 1000.0 / elapsed;
            _frames = 0;
            _lastMs = now;
            _text.text = "BENCH " + _boot.Status
                + "  |  " + fps.ToString("F0") + " fps";
        }
    }
}
