/*
 * A static façade that owns the runtime input clients for the session. Initialize builds
 * PerimeterActions first, then passes it to the gate, pointer router, camera controls and hotkey
 * reader in dependency order, and enables the asset. Tick runs those clients each frame in a fixed
 * sequence, and Shutdown disposes them and nulls the references so Initialize can run again.
 * InputFrameSystem connects all three to the frame loop: it registers before the first scene
 * loads, unless -bench is given on the command line.
 */
using System;
using UnityEngine;

namespace Perimeter.Client.Input
{
    /// <summary>Façade: owns the runtime input clients and ticks them once
    /// a frame.</summary>
    public static class PerimeterInput
    {
        public static PerimeterActions Actions { get; private set; }
        public static InputGate Gate { get; private set; }
        public static PointerRouter Pointer { get; private set; }
        public static CameraControls Camera { get; private set; }
        /// <summary>
        /// Ready depends only on Actions. Initialize returns early while it is set, and Shutdown
        /// clears it.
        /// </summary>
        public static bool Ready => Actions != null;

        // The ground cell under the pointer right now.
        public static bool PointerCell(out Vector2Int cell)
        {
            // When no cell is picked, cell stays at its default of (0, 0) and the method returns
            // false.
            cell = default;
            var rig = CameraRig.Active;
            return rig != null && Pointer != null
                && GroundPicker.PickCell(rig, Pointer.Position, out cell);
        }
        private static HotkeyReader _hotkeys;
        private static InputScript _script;

        // '-inputLog' logs every new hotkey and viewport click, with the
        // ground cell under the pointer when there is one, and each change of
        // the camera view.
        public static bool LogInput = Array.IndexOf(System.Environment.GetCommandLineArgs(),
            "-inputLog") >= 0;

        // Last logged focus or view, so the camera line marks change, not time.
        static Vector4 _loggedView;
        /// <summary>
        /// Time of the last camera line, in Clock.NowMs milliseconds.
        /// </summary>
        static double _loggedAt;

        private static void WriteInputLog()
        {
            for (int i = 0; i < InputEvents.Hotkeys.Count; i++)
            {
                var k = InputEvents.Hotkeys[i];
                Debug.Log($"[input] hotkey {k.Id} slot {k.Slot} {k.Group} shift {k.Shift} ctrl {k.Ctrl} alt {k.Alt}");
            }
            for (int i = 0; i < InputEvents.WorldPointer.Count; i++)
            {
                var p = InputEvents.WorldPointer[i];
                string cell = PointerCell(out var c) ? c.ToString() : "none";
                Debug.Log($"[input] pointer {p.Phase} {p.Button} at {p.Screen} cell {cell} alt {p.Alt}");
            }
            var rig = CameraRig.Active;
            if (rig == null) return;
            var view = new Vector4(rig.FocusX, rig.FocusZ, rig.ViewHeight, rig.Azimuth);
            double now = Clock.NowMs;
            // A camera line needs a changed view and at least 250 ms since the last line. A change
            // 100 ms after a line is held back, then logged on the first frame past 250 ms if the
            // view still differs.
            if (view == _loggedView || now - _loggedAt < 250) return;
            _loggedView = view;
            _loggedAt = now;
            // Azimuth is multiplied by Rad2Deg, so it is logged in degrees.
            Debug.Log($"[input] camera focus ({view.x:F2}, {view.y:F2}) view {view.z:F2} azimuth {view.w * Mathf.Rad2Deg:F1} overUi {Pointer.OverUi} typing {Gate.Typing}");
        }

        public static void Initialize()
        {
            if (Ready) return;
            // Construction order follows the constructors: the gate takes Actions, the pointer
            // takes Actions and the gate, and the camera takes the pointer.
            Actions = new PerimeterActions();
            Gate = new InputGate(Actions);
            Pointer = new PointerRouter(Actions, Gate);
            Camera = new CameraControls(Actions, Pointer);
            _hotkeys = new HotkeyReader(Actions);
            // The asset is enabled only after every client holds its actions.
            Actions.EnableAll();
            // May be null; Tick calls it with ?. for that reason.
            _script = InputScript.FromCommandLine();
        }

        public static void Tick(float dt)
        {
            if (!Ready) return;
            // The gate is polled first and the pointer is updated before the hotkeys, so the
            // hotkey reader receives this frame's Shift, Ctrl and Alt from the pointer.
            Gate.Poll();
            Pointer.Update();
            _hotkeys.Update(Pointer.Shift, Pointer.Ctrl, Pointer.Alt);
            Camera.Update(CameraRig.Active, dt);
            CursorLock.Apply();
            CursorShapes.Apply(Pointer.OverUi);
            if (LogInput) WriteInputLog();
            _script?.Tick();
        }

        public static void Shutdown()
        {
            if (!Ready) return;
            // The pointer is disposed before the asset whose actions it holds is destroyed.
            Pointer.Dispose();
            Actions.Dispose();
            CursorLock.Release();
            CursorShapes.Reset();
            Actions = null;
            Gate = null;
            Pointer = null;
            Camera = null;
            _hotkeys = null;
            _script = null;
        }

        // Static state is cleared at the start of each play session.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            Actions = null;
            Gate = null;
            Pointer = null;
            Camera = null;
            _hotkeys = null;
        }
    }

    internal sealed class InputFrameSystem : IFrameSystem
    {
        public int Order => 0;
        public string Stage => "input";
        public void Init()
        {
            PerimeterInput.Initialize();
            // Footprints are reloaded from the rules, then the picker and ground caches are
            // invalidated.
            EntityPicker.Footprints = FootprintTable.Load(RulesHost.Instance);
            EntityPicker.Invalidate();
            GroundSurface.Invalidate();
            GroundPicker.Invalidate();
        }
        public void Frame(float dt) => PerimeterInput.Tick(dt);
        public void Shutdown() => PerimeterInput.Shutdown();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // With -bench, the input system never reaches FrameSystems, so Initialize, Tick and
            // Shutdown are not called from here.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0) return;
            FrameSystems.Register(new InputFrameSystem());
        }
    }
}
