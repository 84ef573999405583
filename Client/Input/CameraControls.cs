using UnityEngine;
using UnityEngine.InputSystem;

namespace Perimeter.Client.Input
{
    /// <summary>
    /// The camera gestures: pan, zoom, rotate and middle-button drag.
    /// </summary>
    public sealed class CameraControls
    {
        /// <summary>
        /// A cursor within this many pixels of a window edge pans the camera the way that
        /// edge points.
        /// </summary>
        public const float EdgePanPixels = 4f;

        /// <summary>
        /// Windows reports a standard mouse wheel as 120 units per notch. Read by
        /// WheelUnitsPerNotch(), which names the platform condition.
        /// </summary>
        const float WindowsWheelUnitsPerNotch = 120f;

        private readonly PerimeterActions _actions;
        private readonly PointerRouter _pointer;

        private bool _dragging;
        private float _dragPlaneY;
        private Vector3 _dragGrab;   // ground point captured when the drag begins

        /// <summary>
        /// Pan when the cursor rests at a window edge.
        /// </summary>
        public EdgePanMode EdgePan = EdgePanMode.Always;

        /// <summary>
        /// Pan by dragging with the middle button over the world.
        /// </summary>
        public bool DragPan = true;

        /// <summary>
        /// While off, the camera only ticks and no gesture is read.
        /// </summary>
        public bool Enabled = true;

        public CameraControls(PerimeterActions actions, PointerRouter pointer)
        {
            _actions = actions;
            _pointer = pointer;
        }

        public bool Dragging => _dragging;

        public bool PannedThisFrame { get; private set; }
        public bool ZoomedThisFrame { get; private set; }
        public bool RotatedThisFrame { get; private set; }

        /// <summary>
        /// The three ThisFrame flags are cleared first so they describe only this call, even when
        /// it returns early with no rig.
        /// </summary>
        public void Update(CameraRig rig, float dt)
        {
            PannedThisFrame = false;
            ZoomedThisFrame = false;
            RotatedThisFrame = false;
            if (rig == null || rig.Camera == null) return;
            if (!Enabled)
            {
                // Dropping the drag here means a gesture held across a disable starts over with a
                // fresh grab. It does not resume from the old ground point.
                _dragging = false;
                rig.Tick(dt);
                return;
            }

            // Wheel: zoom toward the cursor while it is over the world.
            float zoom = _actions.Zoom.ReadValue<float>();
            if (zoom != 0f && _pointer.OverWorld)
            {
                // One notch gives the same zoom step everywhere. A Windows notch reads 120 and
                // gives -120 * (100 / 120) = -100. A uniform or non-Windows notch reads 1 and
                // gives -1 * 100 = -100. Wheel forward reads positive, so it passes a negative
                // amount.
                rig.ZoomAt(_pointer.Position, -zoom * (100f / WheelUnitsPerNotch()));
                ZoomedThisFrame = true;
            }

            if (_actions.RotateLeft.WasPressedThisFrame())
            {
                rig.RotateQuarter(clockwise: true);
                RotatedThisFrame = true;
            }
            // Pressing both rotate keys in one frame turns twice, once each way.
            if (_actions.RotateRight.WasPressedThisFrame())
            {
                rig.RotateQuarter(clockwise: false);
                RotatedThisFrame = true;
            }

            rig.Tick(dt);

            // Keys and the dpad pan along the projected screen axes.
            var keys = _actions.Camera.enabled ? _actions.Pan.ReadValue<Vector2>() : Vector2.zero;
            var edge = EdgeAxes();
            // Keys and edge pushing the same way would sum to 2; the clamp keeps the speed that
            // either gives alone. Opposite directions cancel to 0.
            float v = Mathf.Clamp(keys.y + edge.y, -1f, 1f);
            float h = Mathf.Clamp(keys.x + edge.x, -1f, 1f);
            rig.PanKeys(v, h, dt);
            // This is assigned, not or-ed, because the drag below may still set it.
            PannedThisFrame = v != 0f || h != 0f;

            UpdateDrag(rig);
            // The grab frame counts too, even though nothing has moved yet.
            PannedThisFrame |= _dragging;
        }

        /// <summary>
        /// The edge-pan axes at the current cursor: ±1 along each axis while the cursor
        /// rests within <see cref="EdgePanPixels"/> of that window edge and this mode is
        /// live, zero otherwise. Right and top pan +1, left and bottom -1; per axis,
        /// independent like the keys. Zero while the cursor is outside the window.
        /// </summary>
        public Vector2 EdgeAxes()
        {
            if (EdgePan == EdgePanMode.Off || !_pointer.InWindow) return Vector2.zero;
            // WhenConfined pans only while the cursor is confined to the window.
            if (EdgePan == EdgePanMode.WhenConfined
                && Cursor.lockState != CursorLockMode.Confined)
            {
                return Vector2.zero;
            }
            // Panning while the cursor sits over a panel would move the world under it.
            if (_pointer.OverUiControl) return Vector2.zero;
            return EdgeAxes(_pointer.Position, Screen.width, Screen.height);
        }

        /// <summary>
        /// The pure edge-pan read. Pixel coordinates with the origin at the bottom-left,
        /// so y grows toward the top.
        /// </summary>
        public static Vector2 EdgeAxes(Vector2 position, float width, float height)
        {
            // Left and right each take their own band. With width 1920, x < 4 pans -1, x >= 1916
            // pans +1, and anything between is 0.
            float h = position.x < EdgePanPixels ? -1f : position.x >= width - EdgePanPixels ? 1f : 0f;
            float v = position.y < EdgePanPixels ? -1f : position.y >= height - EdgePanPixels ? 1f : 0f;
            return new Vector2(h, v);
        }

        /// <summary>
        /// How many Input System mouse-scroll units make one mouse notch: 120 in the
        /// Windows player and Editor while platform-specific scroll ranges are kept,
        /// 1 otherwise.
        /// </summary>
        public static float WheelUnitsPerNotch()
        {
            // Uniform scroll already reports one notch as 1.
            if (InputSystem.settings.scrollDeltaBehavior
                == InputSettings.ScrollDeltaBehavior.UniformAcrossAllPlatforms)
            {
                return 1f;
            }
            // Platform-specific ranges: only Windows reports one notch as 120 units.
            if (Application.platform != RuntimePlatform.WindowsPlayer
                && Application.platform != RuntimePlatform.WindowsEditor)
            {
                return 1f;
            }
            return WindowsWheelUnitsPerNotch;
        }

        private void UpdateDrag(CameraRig rig)
        {
            // Releasing the button or turning DragPan off ends the drag at once.
            bool held = DragPan && _pointer.WorldHeld(PointerButton.Middle);
            if (!held)
            {
                _dragging = false;
                return;
            }

            if (!_dragging)
            {
                // Grab the ground under the cursor and keep that point under the cursor
                // for as long as the button is down.
                if (!rig.GroundUnderScreen(_pointer.Position, out _dragGrab, out _dragPlaneY)) return;
                _dragging = true;
                // The grab frame itself does not move the camera.
                return;
            }

            // If the ray never meets the plane, the camera holds still this frame.
            if (rig.ScreenOnPlane(_pointer.Position, _dragPlaneY, out var now))
            {
                // The focus moves by how far the grabbed point has slid from the cursor. Grabbed
                // at x = 10 and now under x = 12, the focus shifts by -2, which puts the grabbed
                // point back under the cursor.
                rig.ShiftFocus(_dragGrab.x - now.x, _dragGrab.z - now.z);
            }
        }
    }

    /// <summary>
    /// The software cursor: one texture per cursor kind, loaded from
    /// Resources/Cursors, with its hotspot.
    /// </summary>
    public static class CursorShapes
    {
        /// <summary>
        /// Texture names under Resources/Cursors, in <see cref="CursorKind"/> order.
        /// </summary>
        static readonly string[] Files =
        {
            "rts_pointer", "rts_route", "rts_select", "rts_move", "rts_attack",
            "rts_repair", "rts_build", "rts_reclaim", "rts_demolish",
        };

        /// <summary>
        /// Hotspots per kind, measured from the texture's top-left corner.
        /// </summary>
        static readonly Vector2[] Hotspots =
        {
            new Vector2(3f, 2f), new Vector2(16f, 16f), new Vector2(16f, 16f),
            new Vector2(3f, 2f), new Vector2(16f, 16f), new Vector2(16f, 16f),
            new Vector2(16f, 16f), new Vector2(16f, 16f), new Vector2(16f, 16f),
        };

        static Texture2D[] _textures;
        static CursorKind? _shown;

        /// <summary>What the cursor showed last, for tests.</summary>
        public static CursorKind? Shown => _shown;

        /// <summary>
        /// Both arrays are indexed by (int)kind, so Files and Hotspots must stay in CursorKind
        /// order and have the same length. A kind past the end throws.
        /// </summary>
        public static string ResourcePathOf(CursorKind kind) => "Cursors/" + Files[(int)kind];
        public static Vector2 HotspotOf(CursorKind kind) => Hotspots[(int)kind];

        /// <summary>
        /// The default cursor over UI, the <see cref="Requested"/> one elsewhere.
        /// </summary>
        public static void Apply(bool overUi) => Show(overUi ? CursorKind.Default : Requested);

        /// <summary>
        /// The cursor shown while the pointer is not over UI.
        /// </summary>
        public static CursorKind Requested = CursorKind.Default;

        /// <summary>
        /// Cursor.SetCursor only on change, so the same texture is not set every frame.
        /// </summary>
        public static void Show(CursorKind kind)
        {
            // _shown is set before the texture check, so a kind whose texture is missing is not
            // looked up again every frame. In that case the cursor keeps whatever was set before.
            if (_shown == kind) return;
            _shown = kind;
            var t = TextureOf(kind);
            if (t == null) return;
            UnityEngine.Cursor.SetCursor(t, Hotspots[(int)kind], CursorMode.Auto);
        }

        /// <summary>
        /// The OS cursor back and nothing shown.
        /// </summary>
        public static void Reset()
        {
            // Null compares unequal to every kind, so the next Show sets the texture again.
            _shown = null;
            Requested = CursorKind.Default;
            UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }

        /// <summary>The cursor image a kind resolves to, loaded on first use.</summary>
        public static Texture2D TextureOf(CursorKind kind)
        {
            // All textures load together on the first call. A missing one stays null and is warned
            // about only once, since the array is never built again.
            if (_textures == null)
            {
                _textures = new Texture2D[Files.Length];
                for (int i = 0; i < Files.Length; i++)
                {
                    _textures[i] = Resources.Load<Texture2D>("Cursors/" + Files[i]);
                    if (_textures[i] == null)
                    {
                        UnityEngine.Debug.LogWarning(
                            "CursorShapes: missing Resources/Cursors/" + Files[i]);
                    }
                }
            }
            return _textures[(int)kind];
        }

        /// <remarks>Static fields survive entering play mode without a domain reload.</remarks>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            // Without this, a kind remembered from the last play session would make Show treat the
            // cursor as already set.
            _shown = null;
            Requested = CursorKind.Default;
        }
    }

    /// <summary>
    /// Confines the OS mouse to the window while enabled and focused, so the cursor
    /// can rest at the screen edge and edge pan
    /// (<see cref="CameraControls.EdgePanPixels"/>) works there.
    /// Released on focus loss.
    /// </summary>
    public static class CursorLock
    {
        /// <summary>
        /// Null means nothing has been applied yet, so the first Apply always writes lockState.
        /// </summary>
        static bool? _applied;

        /// <summary>Whether confinement is wanted.</summary>
        public static bool Enabled;

        /// <summary>
        /// Hold the confinement while focused (re-applied only on change, not every
        /// frame).
        /// </summary>
        public static void Apply()
        {
            // Losing focus makes want false, which releases the cursor; regaining focus confines
            // it again.
            bool want = Enabled && Application.isFocused;
            if (_applied == want) return;
            _applied = want;
            Cursor.lockState = want ? CursorLockMode.Confined : CursorLockMode.None;
        }

        /// <summary>
        /// Drop the confinement whether or not this class last applied it.
        /// </summary>
        public static void Release()
        {
            // Cleared so that the next Apply writes lockState even if want has not changed.
            _applied = null;
            Cursor.lockState = CursorLockMode.None;
        }

        /// <remarks>Static fields survive entering play mode without a domain reload.</remarks>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            _applied = null;
            Enabled = false;
        }
    }

    /// <summary>
    /// Ground picking: the terrain cell under a screen point, found by marching the
    /// view ray against the height of each cell.
    /// </summary>
    public static class GroundPicker
    {
        /// <summary>March step along the ray, in world units.</summary>
        public const float MarchStep = 0.25f;

        /// <summary>Upper bound on march steps.</summary>
        public const int MarchMaxSteps = 4096;

        /// <summary>Finer step used to re-check the last march step.</summary>
        public const float RefineStep = 0.02f;

        /// <summary>
        /// <see cref="PickCell"/> of the same cursor under the same camera, answered once.
        /// The view is part of the key: a camera that moves under a still cursor must
        /// pick again.
        /// </summary>
        static Vector4 _memoView;
        static bool _memoHit;
        static Vector2Int _memoCell;
        /// <summary>
        /// NaN never compares equal, so a NaN screen point always misses the memo; Invalidate
        /// relies on this.
        /// </summary>
        static Vector2 _memoScreen = new Vector2(float.NaN, float.NaN);

        /// <summary>The ground cell under a screen point. False off the world.</summary>
        public static bool PickCell(CameraRig rig, Vector2 screen, out Vector2Int cell)
        {
            var view = new Vector4(
                rig.FocusX, rig.FocusZ, rig.ViewHeight, rig.Azimuth);
            // Unity's vector == is approximate, so a tiny cursor or camera movement reuses the
            // memo. Terrain heights are not in the key; a change to them needs Invalidate.
            if (screen == _memoScreen && view == _memoView)
            {
                cell = _memoCell;
                return _memoHit;
            }
            rig.ScreenRay(screen, out var origin, out var dir);
            _memoHit = PickCell(origin, dir, out _memoCell);
            _memoScreen = screen;
            _memoView = view;
            cell = _memoCell;
            return _memoHit;
        }

        /// <summary>Drop the memo.</summary>
        public static void Invalidate() => _memoScreen = new Vector2(float.NaN, float.NaN);

        /// <summary>The ray arm of <see cref="PickCell"/>: the first cell whose height
        /// the descending ray has reached.</summary>
        public static bool PickCell(Vector3 origin, Vector3 dir, out Vector2Int cell)
        {
            cell = default;
            if (dir.y >= 0f) return false; // straight ahead or up never meets the ground
            int size = GroundSurface.Size;

            // The surface lies between MinHeight and MaxHeight and y(t) is linear, so
            // the crossings of those two planes bound the march.
            float tMin = Mathf.Max(0f,
                (GroundSurface.MaxHeight + 0.001f - origin.y) / dir.y);
            // Both bounds rely on dir.y < 0. Each plane is pushed 0.001 outward so a cell lying
            // exactly at MinHeight or MaxHeight is still crossed inside tMin..tMax. A ray starting
            // below MaxHeight gives a negative tMin, which is clamped to 0.
            float tMax = (GroundSurface.MinHeight - 0.001f - origin.y) / dir.y;
            int steps = 0;
            // One extra step past tMax lets the last sample land below MinHeight. The loop takes
            // at most 4096 steps of 0.25, so at most about 1024 units of ray are marched.
            for (float t = tMin; t <= tMax + MarchStep && steps < MarchMaxSteps;
                 t += MarchStep, steps++)
            {
                int hit = CellBelow(origin, dir, t, size);
                if (hit >= 0)
                {
                    // Re-step the last gap finer so the first crossing is the one taken.
                    float floor = Mathf.Max(tMin, t - MarchStep);
                    // This gives about 0.25 / 0.02 = 13 samples from the previous step. The first
                    // sample at or below its cell wins; if none is, the coarse hit stands.
                    for (float rt = floor; rt < t; rt += RefineStep)
                    {
                        int r = CellBelow(origin, dir, rt, size);
                        if (r >= 0) { hit = r; break; }
                    }
                    // Where the ray meets the hit cell's height, a neighbour at the same
                    // height keeps the pick; otherwise the hit cell stands.
                    int x = hit % size, z = hit / size;
                    float hh = GroundSurface.CellHeight(x, z);
                    // This is the t at which the ray sits exactly at the hit cell's height. The
                    // marched sample is already below the surface, usually past the point where
                    // the ray entered.
                    float rt2 = (hh - origin.y) / dir.y;
                    int sx = Mathf.FloorToInt(origin.x + rt2 * dir.x);
                    int sz = Mathf.FloorToInt(origin.z + rt2 * dir.z);
                    // The 0.01 tolerance treats cells of equal height as one flat surface, so
                    // there the pick follows the exact crossing. Across a height step, the cell
                    // found by the march is kept.
                    if (sx >= 0 && sx < size && sz >= 0 && sz < size
                        && Mathf.Abs(GroundSurface.CellHeight(sx, sz) - hh) < 0.01f)
                    {
                        cell = new Vector2Int(sx, sz);
                        return true;
                    }
                    cell = new Vector2Int(x, z);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The tile a ray is over at parameter <paramref name="t"/> when the
        /// ray has reached the cell's surface, or -1 off the world / still above.</summary>
        static int CellBelow(Vector3 origin, Vector3 dir, float t, int size)
        {
            int gx = Mathf.FloorToInt(origin.x + t * dir.x);
            int gz = Mathf.FloorToInt(origin.z + t * dir.z);
            if (gx < 0 || gx >= size || gz < 0 || gz >= size) return -1;
            // At or below the tile's surface.
            if (origin.y + t * dir.y > GroundSurface.CellHeight(gx, gz)) return -1;
            return gz * size + gx;
        }
    }

    /// <summary>New-input-system translator for the command slots, control groups and
    /// global hotkeys. Modifier flags are passed in per frame.</summary>
    public sealed class HotkeyReader
    {
        private readonly PerimeterActions _actions;

        public HotkeyReader(PerimeterActions actions)
        {
            _actions = actions;
        }

        /// <summary>
        /// Call once per frame before the UI reads <see cref="InputEvents.Hotkeys"/>.
        /// Does nothing while the hotkey map is disabled or the keyboard is taken.
        /// </summary>
        public void Update(bool shift, bool ctrl, bool alt)
        {
            if (!_actions.Hotkeys.enabled || KeyBindings.KeyboardTaken) return;

            // Shift with chat still opens chat; only ctrl or alt blocks it.
            if (Pressed(_actions.EnterChat) && !alt && !ctrl)
            {
                Push(HotkeyId.EnterChat, 0, shift, ctrl, alt);
            }

            for (int i = 0; i < _actions.Groups.Length; i++)
            {
                if (!Pressed(_actions.Groups[i])) continue;
                // Alt selects a build category instead of a group. A ctrl+alt combo is
                // neither and does nothing.
                if (!alt)
                {
                    // Groups are numbered from 1 in the event, while the commands below keep their
                    // 0-based slot.
                    Push(HotkeyId.ControlGroup, i + 1, shift, ctrl, alt);
                }
                else if (!ctrl)
                {
                    Push(HotkeyId.BuildCategory, i + 1, shift, ctrl, alt);
                }
            }

            // These fire under any modifier, and the modifiers travel in the event.
            if (Pressed(_actions.Escape)) Push(HotkeyId.Escape, 0, shift, ctrl, alt);
            if (Pressed(_actions.StatusLine)) Push(HotkeyId.StatusLine, 0, shift, ctrl, alt);
            if (Pressed(_actions.Upgrades)) Push(HotkeyId.Upgrades, 0, shift, ctrl, alt);
            if (Pressed(_actions.PowerOverlay)) Push(HotkeyId.PowerOverlay, 0, shift, ctrl, alt);
            if (Pressed(_actions.Demolish)) Push(HotkeyId.Demolish, 0, shift, ctrl, alt);
            if (Pressed(_actions.Rotate)) Push(HotkeyId.Rotate, 0, shift, ctrl, alt);
            // Without ctrl or alt only.
            if (Pressed(_actions.CycleGroup) && !ctrl && !alt)
            {
                Push(HotkeyId.CycleGroup, 0, shift, ctrl, alt);
            }

            // The rest are plain keys: a ctrl/alt chord must not fire them.
            if (ctrl || alt) return;
            if (Pressed(_actions.IdleEngineer)) Push(HotkeyId.IdleEngineer, 0, shift, ctrl, alt);
            if (Pressed(_actions.SelectArmy)) Push(HotkeyId.SelectArmy, 0, shift, ctrl, alt);

            for (int i = 0; i < _actions.Commands.Length; i++)
            {
                if (Pressed(_actions.Commands[i]))
                {
                    Push(HotkeyId.Command, i, shift, ctrl, alt);
                }
            }
        }

        private static bool Pressed(InputAction action) => action.WasPressedThisFrame();

        private static void Push(HotkeyId id, int slot, bool shift, bool ctrl, bool alt)
        {
            // Group is decided ctrl first: ctrl assigns even with shift held, shift alone adds,
            // and neither selects. Every event carries this value, including those that are not
            // group keys.
            InputEvents.Hotkeys.Push(new HotkeyEvent
            {
                Id = id,
                Slot = slot,
                Group = ctrl ? GroupAction.Replace : shift ? GroupAction.Add : GroupAction.Recall,
                Shift = shift,
                Ctrl = ctrl,
                Alt = alt,
            });
        }
    }

    /// <summary>
    /// Queues between input capture and the UI.
    /// </summary>
    public static class InputEvents
    {
        public static readonly GameEventQueue<HotkeyEvent> Hotkeys = new(8);
        public static readonly GameEventQueue<WorldPointerEvent> WorldPointer = new(8);
    }

    /// <summary>
    /// Structure footprints per type: four quarter-turn rectangles each, plus whether
    /// the type is a tower. Loaded from the rules bundle.
    /// </summary>
    public sealed class FootprintTable
    {
        /// <summary>
        /// _rects holds 16 values per type, four states of four corners each, so its length stays
        /// 16 * _tower.Length.
        /// </summary>
        bool[] _tower = new bool[0];
        sbyte[] _rects = new sbyte[0]; // x0 y0 x1 y1 per (type, state), inclusive

        public int Count => _tower.Length;

        /// <summary>The footprint at a position: a tower turns by its base rotation,
        /// anything else by its rotation. Unknown types are 1x1.</summary>
        public RectInt RectAt(int type, int x, int y, float rot, float baseRot)
        {
            // Negative or unloaded types, and every type in an empty table, fall back to a single
            // tile at the anchor.
            if (type < 0 || type >= _tower.Length) return new RectInt(x, y, 1, 1);
            // & 3 wraps any whole turn count into 0..3, negatives included: 5 gives 1 and -1 gives
            // 3.
            int state = (_tower[type]
                ? Mathf.RoundToInt(baseRot) : Mathf.RoundToInt(rot)) & 3;
            // This is the offset of the corner quadruple: type 3 in state 2 starts at (3 * 4 + 2)
            // * 4 = 56.
            int o = (type * 4 + state) * 4;
            int x0 = _rects[o], y0 = _rects[o + 1], x1 = _rects[o + 2], y1 = _rects[o + 3];
            // Corners are inclusive, while RectInt's width is a count. x0 = -1 and x1 = 1 give
            // xMin = x - 1 and width 3, so xMax is one past the last tile.
            return new RectInt(x + x0, y + y0, x1 - x0 + 1, y1 - y0 + 1);
        }

        /// <summary>Set one structure type's four quarter-turn footprint states.</summary>
        public void Set(int type, bool tower, int[] rects)
        {
            // Growing to type + 1 leaves the types between the old Count and this one with
            // all-zero corners. RectAt reads those as 1x1 at the anchor.
            if (type >= _tower.Length)
            {
                int old = _tower.Length;
                System.Array.Resize(ref _tower, type + 1);
                System.Array.Resize(ref _rects, (type + 1) * 16);
                for (int i = old; i <= type; i++)
                {
                    for (int k = 0; k < 16; k++) _rects[i * 16 + k] = 0;
                }
            }
            _tower[type] = tower;
            // rects needs at least 16 values in state-major order: x0, y0, x1, y1 for rotation 0,
            // then 1, 2 and 3. The cast to sbyte keeps only values in -128..127 as given.
            for (int k = 0; k < 16; k++) _rects[type * 16 + k] = (sbyte)rects[k];
        }

        /// <summary>
        /// Read the footprint table off the rules bundle.
        /// </summary>
        public static FootprintTable Load(RulesHost rules)
        {
            var table = new FootprintTable();
            string report;
            try
            {
                // The script returns entries of the form 'type:tower:sixteen ints' joined by ';',
                // with tower as 1 or 0. It returns an empty string when footprintRect is missing.
                // Each footprint is taken at origin 0,0, so the corners are offsets from the
                // anchor.
                report = rules.EvalString(
                    "(() => {\n" +
                    "  const sim = PerimeterRules.sim;\n" +
                    "  if (typeof sim.footprintRect !== 'function') return '';\n" +
                    "  const out = [];\n" +
                    "  for (const k of Object.keys(sim.StructureType)) {\n" +
                    "    const t = sim.StructureType[k];\n" +
                    "    if (typeof t !== 'number') continue;\n" +
                    "    const r = [];\n" +
                    "    for (let rot = 0; rot < 4; rot++) { const f = sim.footprintRect(t, 0, 0, rot); r.push(f.minX, f.minY, f.maxX, f.maxY); }\n" +
                    "    out.push(t + ':' + (sim.isTowerType && sim.isTowerType(t) ? 1 : 0) + ':' + r.join(','));\n" +
                    "  }\n" +
                    "  return out.join(';');\n" +
                    "})()");
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning(
                    "FootprintTable: rules bundle call failed, every structure picks as 1x1: " +
                    e.Message);
                // Any failure leaves the table empty, and RectAt then gives 1x1 for every type.
                return table;
            }
            if (string.IsNullOrEmpty(report))
            {
                UnityEngine.Debug.LogWarning(
                    "FootprintTable: the rules bundle has no footprintRect; " +
                    "every structure picks as 1x1");
                return table;
            }
            var corners = new int[16];
            foreach (var entry in report.Split(';'))
            {
                var parts = entry.Split(':');
                // Invariant culture keeps parsing independent of the player's locale.
                int type = int.Parse(
                    parts[0], System.Globalization.CultureInfo.InvariantCulture);
                var r = parts[2].Split(',');
                for (int k = 0; k < 16; k++)
                {
                    corners[k] = int.Parse(r[k], System.Globalization.CultureInfo.InvariantCulture);
                }
                // Anything but "1" in parts[1] is not a tower. corners is reused across entries
                // because Set copies its values.
                table.Set(type, parts[1] == "1", corners);
            }
            return table;
        }
    }

    /// <summary>
    /// Entity picking over the live entity table, with a bucket grid as broad phase.
    /// </summary>
    public static class EntityPicker
    {
        /// <summary>Default pick bounds: a low cylinder for corpses, a standing one
        /// for everything else.</summary>
        public static PickBounds DefaultBounds(in EntityRecord e)
        {
            switch (e.Kind)
            {
                case EntityKind.Corpse:
                    return new PickBounds { Radius = CorpsePickRadius, Height = 0.4f };
                default:
                    return new PickBounds { Radius = 0.6f, Height = 1.4f };
            }
        }

        #region spatial bucketing

        /// <summary>The side of one bucket of the broad-phase grid, in cells.</summary>
        public const int BucketCells = 4;

        static readonly System.Collections.Generic.List<int> Candidates =
            new System.Collections.Generic.List<int>(64);
        /// <summary>Bucket head per grid cell: first entry index, -1 when empty.</summary>
        static int[] _heads = new int[0];
        /// <summary>Chain links per entry; a structure footprint adds one entry per
        /// bucket its rectangle touches.</summary>
        static int[] _next = new int[0];
        /// <summary>Entry -> record index.</summary>
        static int[] _entry = new int[0];
        static int _entries;
        static int _bucketsPerSide;
        static int _builtFrame = -1, _builtCount = -1;
        static int _seenStamp;
        static int[] _seen = new int[0];

        /// <summary>
        /// The buckets are rebuilt at most once per frame unless the entity count
        /// changes; this forces the next query to rebuild.
        /// </summary>
        public static void Invalidate() => _builtFrame = -1;

        static void Build()
        {
            var t = World.Entities;
            // The grid is rebuilt once per frame, or again in the same frame if the entity count
            // changed. Entities that move within a frame without a count change keep their old
            // buckets until Invalidate.
            if (_builtFrame == Time.frameCount && _builtCount == t.Count && _builtFrame >= 0) return;
            _builtFrame = Time.frameCount;
            _builtCount = t.Count;
            int size = GroundSurface.Size;
            // Buckets per side are rounded up: a size of 130 gives (130 + 3) / 4 = 33.
            int side = (size + BucketCells - 1) / BucketCells;
            // The heads are reallocated only when the grid size changes, but reset either way.
            if (side != _bucketsPerSide || _heads.Length != side * side)
            {
                _bucketsPerSide = side;
                _heads = new int[side * side];
            }
            for (int i = 0; i < _heads.Length; i++) _heads[i] = -1;
            _entries = 0;

            for (int i = 0; i < t.Count; i++)
            {
                ref var e = ref t[i];
                if (e.Kind == EntityKind.Structure)
                {
                    var r = Footprints.RectAt(e.Type,
                        Mathf.RoundToInt(e.X), Mathf.RoundToInt(e.Y), e.Rot, e.BaseRot);
                    // RectAt's max is exclusive; subtracting one gives the inclusive last tile
                    // that InsertRange expects.
                    InsertRange(i, r.xMin, r.yMin, r.xMax - 1, r.yMax - 1);
                }
                else
                {
                    // Non-structures cover the square of their pick radius around the position:
                    // radius 0.6 at x = 5.2 spans tiles 4..5.
                    float rad = BoundsOf(e).Radius;
                    InsertRange(i,
                        Mathf.FloorToInt(e.X - rad), Mathf.FloorToInt(e.Y - rad),
                        Mathf.FloorToInt(e.X + rad), Mathf.FloorToInt(e.Y + rad));
                }
            }
        }

        /// <summary>One entry per (bucket, record) the inclusive rectangle
        /// touches.</summary>
        static void InsertRange(int index, int x0, int y0, int x1, int y1)
        {
            int side = _bucketsPerSide;
            // Clamping files an entity lying off the grid in the nearest edge bucket, so a
            // rectangle never indexes outside _heads.
            int bx0 = Mathf.Clamp(Div(x0), 0, side - 1);
            int by0 = Mathf.Clamp(Div(y0), 0, side - 1);
            int bx1 = Mathf.Clamp(Div(x1), 0, side - 1);
            int by1 = Mathf.Clamp(Div(y1), 0, side - 1);
            for (int by = by0; by <= by1; by++)
            {
                for (int bx = bx0; bx <= bx1; bx++)
                {
                    if (_entries == _entry.Length)
                    {
                        // The arrays grow by doubling from 1024. Entries restart from 0 on each
                        // Build, so the arrays never shrink.
                        int grown = Mathf.Max(1024, _entry.Length * 2);
                        System.Array.Resize(ref _entry, grown);
                        System.Array.Resize(ref _next, grown);
                    }
                    int bucket = by * side + bx;
                    _entry[_entries] = index;
                    // Each entry is pushed at the head, so a chain lists the latest insert first.
                    _next[_entries] = _heads[bucket];
                    _heads[bucket] = _entries++;
                }
            }
        }

        /// <summary>The first entry of the bucket a cell falls in, -1 off the
        /// grid.</summary>
        static int Bucket(int x, int y)
        {
            int bx = Div(x), by = Div(y);
            // Unlike InsertRange, there is no clamp here: a cell off the grid has no bucket.
            if (bx < 0 || by < 0 || bx >= _bucketsPerSide || by >= _bucketsPerSide) return -1;
            return _heads[by * _bucketsPerSide + bx];
        }

        /// <summary>Candidates from the buckets a world rectangle touches, each
        /// entity once (de-duped by a stamp table — a structure straddling several
        /// buckets would otherwise be tested per bucket). Clamped to the grid.</summary>
        static void CollectBuckets(float x0, float y0, float x1, float y1)
        {
            Candidates.Clear();
            // _seen is indexed by record index, so it must cover the whole table.
            if (_seen.Length < World.Entities.Count)
            {
                _seen = new int[Mathf.Max(1024, World.Entities.Count * 2)];
            }
            // A fresh stamp marks every record unseen without clearing the array. A new array
            // holds zeros, and the stamp is already 1 or more at this point.
            _seenStamp++;
            int side = _bucketsPerSide;
            int bx0 = Mathf.Clamp(Div(Mathf.FloorToInt(x0)), 0, side - 1);
            int by0 = Mathf.Clamp(Div(Mathf.FloorToInt(y0)), 0, side - 1);
            int bx1 = Mathf.Clamp(Div(Mathf.FloorToInt(x1)), 0, side - 1);
            int by1 = Mathf.Clamp(Div(Mathf.FloorToInt(y1)), 0, side - 1);
            for (int by = by0; by <= by1; by++)
            {
                for (int bx = bx0; bx <= bx1; bx++)
                {
                    int e = _heads[by * side + bx];
                    while (e >= 0)
                    {
                        int i = _entry[e];
                        if (_seen[i] != _seenStamp)
                        {
                            _seen[i] = _seenStamp;
                            Candidates.Add(i);
                        }
                        e = _next[e];
                    }
                }
            }
        }

        /// <summary>Cell -> bucket, floor division (also for negative cells).</summary>
        static int Div(int v) => v >= 0 ? v / BucketCells : (v - BucketCells + 1) / BucketCells;
        #endregion

        /// <summary>How high above the ground a pickable body can reach.</summary>
        public static float MaxPickHeight = 6f;

        /// <summary>The pick bounds of an entity; <see cref="DefaultBounds"/> unless
        /// replaced.</summary>
        public static BoundsSampler BoundsOf = DefaultBounds;

        /// <summary>The structure footprints used by the structure reads.</summary>
        public static FootprintTable Footprints = new FootprintTable();

        /// <summary>Pick radius of a corpse.</summary>
        public const float CorpsePickRadius = 0.75f;

        /// <summary>
        /// The id of the structure whose footprint covers a tile, -1 when none.
        /// </summary>
        public static int StructureAt(int x, int y)
        {
            // Bucket reads only the bucket holding this tile. That is enough because Build files
            // each structure in every bucket its footprint touches.
            Build();
            var table = World.Entities;
            int e = Bucket(x, y);
            while (e >= 0)
            {
                ref var s = ref table[_entry[e]];
                if (s.Kind == EntityKind.Structure)
                {
                    var r = Footprints.RectAt(s.Type,
                        Mathf.RoundToInt(s.X), Mathf.RoundToInt(s.Y), s.Rot, s.BaseRot);
                    // xMax and yMax are exclusive, matching RectAt.
                    if (x >= r.xMin && x < r.xMax && y >= r.yMin && y < r.yMax) return s.Id;
                }
                e = _next[e];
            }
            return -1; // no structure covers this tile
        }

        /// <summary>
        /// The entity id of an accepted unit whose position lies in a tile, -1 when
        /// none.
        /// </summary>
        public static int UnitAt(int x, int y, EntityFilter accept)
        {
            Build();
            var table = World.Entities;
            int e = Bucket(x, y);
            while (e >= 0)
            {
                ref var u = ref table[_entry[e]];
                // Only the unit's own tile, the floor of its position, counts. A unit whose radius
                // merely reaches into this tile does not.
                if (u.Kind == EntityKind.Unit && Mathf.FloorToInt(u.X) == x
                    && Mathf.FloorToInt(u.Y) == y)
                {
                    if (accept == null || accept(in u)) return u.Id;
                }
                e = _next[e];
            }
            return -1; // no unit here
        }

        #region queries

        /// <summary>
        /// Nearest entity of a kind within a world radius of a world position
        /// (ground-plane distance; entity coordinates are world units).
        /// </summary>
        public static int Nearest(
            EntityKind kind, float x, float y, float radius, EntityFilter accept)
        {
            Build();
            var table = World.Entities;
            // This square encloses the circle; candidates outside the circle are rejected by
            // distance below.
            CollectBuckets(x - radius, y - radius, x + radius, y + radius);
            int best = -1;
            // Starting at radius squared makes the result -1 when nothing lies within the radius.
            // An entity exactly on the circle can still win.
            float bestSqr = radius * radius;
            for (int j = 0; j < Candidates.Count; j++)
            {
                ref var e = ref table[Candidates[j]];
                if (e.Kind != kind) continue;
                float dx = e.X - x, dy = e.Y - y;
                float sqr = dx * dx + dy * dy;
                // Equal distance replaces the best, so among ties the later candidate wins. accept
                // is called only for entities in range.
                if (sqr > bestSqr || (accept != null && !accept(in e))) continue;
                bestSqr = sqr;
                best = e.Id;
            }
            return best;
        }

        /// <summary>
        /// Pick the entity a screen ray through the cursor hits first, nearest along
        /// the ray. Structures are not ray-picked.
        /// </summary>
        public static int RayPick(CameraRig rig, Vector2 screen, EntityFilter accept)
        {
            Build();
            rig.ScreenRay(screen, out var origin, out var dir);
            if (dir.y >= 0f) return -1; // a ray that does not descend hits nothing
            // Only buckets under the ray between the highest pick top and the lowest
            // ground can hold a hit (y(t) is linear, so the ends bound it).
            float yTop = GroundSurface.MaxHeight + MaxPickHeight;
            float yLow = GroundSurface.MinHeight;
            // This is the t where the ray is at the top of the tallest possible body, clamped to 0
            // when the origin is already below it.
            float tA = Mathf.Max(0f, (yTop - origin.y) / dir.y);
            float tB = (yLow - origin.y) / dir.y;
            // The rectangle spans the ray's ground track between the two heights, widened by 3
            // units each way.
            CollectBuckets(
                Mathf.Min(origin.x + dir.x * tA, origin.x + dir.x * tB) - 0.5f - 3f,
                Mathf.Min(origin.z + dir.z * tA, origin.z + dir.z * tB) - 0.5f - 3f,
                Mathf.Max(origin.x + dir.x * tA, origin.x + dir.x * tB) - 0.5f + 3f,
                Mathf.Max(origin.z + dir.z * tA, origin.z + dir.z * tB) - 0.5f + 3f);
            var table = World.Entities;
            int best = -1;
            float nearest = float.MaxValue;
            for (int j = 0; j < Candidates.Count; j++)
            {
                ref var e = ref table[Candidates[j]];
                if (e.Kind == EntityKind.Structure) continue;
                var bounds = BoundsOf(e);
                float cx = e.X + 0.5f;
                float cz = e.Y + 0.5f;
                float cy = World.HeightAt(e.X, e.Y);
                if (!RayCylinder(origin, dir, cx, cz, bounds.Radius,
                        cy, cy + bounds.Height, out float t) || t >= nearest) continue;
                if (accept != null && !accept(in e)) continue;
                nearest = t;
                best = e.Id;
            }
            return best;
        }

        /// <summary>Box-select membership: entities whose screen position falls
        /// inside the rect (pixel coordinates, y up from the bottom — Screen.width/height
        /// space).</summary>
        public static void InScreenRect(
            CameraRig rig, Rect rect, EntityFilter accept, System.Collections.Generic.List<int> ids)
        {
            var table = World.Entities;
            // This scans the whole table rather than the buckets and does not call Build, so
            // structures are included.
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table[i];
                var p = rig.WorldToScreen(new Vector3(
                    e.X + 0.5f, World.HeightAt(e.X, e.Y), e.Y + 0.5f));
                if (p.z < 0f) continue; // behind the camera
                if (!rect.Contains(new Vector2(p.x, p.y))) continue;
                if (accept != null && !accept(in e)) continue;
                ids.Add(e.Id);
            }
        }

        #endregion

        #region screen nearest

        /// <summary>
        /// The nearest entity to a screen point within a pixel radius, never a
        /// structure.
        /// </summary>
        public static int NearestOnScreen(
            CameraRig rig, Vector2 screen, float maxPixels, EntityFilter accept)
        {
            var table = World.Entities;
            int best = -1;
            float bestSqr = maxPixels * maxPixels;
            for (int i = 0; i < table.Count; i++)
            {
                ref var e = ref table[i];
                if (e.Kind == EntityKind.Structure) continue;
                // At the entity's own ground height.
                var p = rig.WorldToScreen(new Vector3(
                    e.X + 0.5f, World.HeightAt(e.X, e.Y), e.Y + 0.5f));
                // The entity is behind the camera.
                if (p.z < 0f) continue;
                float dx = p.x - screen.x, dy = p.y - screen.y;
                float sqr = dx * dx + dy * dy;
                // Equal distance replaces the best, as in Nearest.
                if (sqr > bestSqr) continue;
                if (accept != null && !accept(in e)) continue;
                bestSqr = sqr;
                best = e.Id;
            }
            return best;
        }

        #endregion

        #region geometry

        /// <summary>
        /// Ray vs a vertical cylinder: axis through (cx, cz) with the given radius,
        /// spanning y0..y1.
        /// </summary>
        public static bool RayCylinder(
            Vector3 o, Vector3 d, float cx, float cz, float radius, float y0, float y1, out float t)
        {
            t = 0f;

            // Radial part: solve |o + t d - c|^2 = r^2 for t (infinite cylinder).
            float ox = o.x - cx, oz = o.z - cz;
            float a = d.x * d.x + d.z * d.z;
            float lo, hi;
            // A near-zero horizontal direction means the ray runs along the axis.
            if (a < 1e-9f)
            {
                // Ray parallel to the axis: inside the base disc or a miss.
                if (ox * ox + oz * oz > radius * radius) return false;
                // Inside the disc, the whole ray is radially inside.
                lo = float.NegativeInfinity; hi = float.PositiveInfinity;
            }
            else
            {
                float b = 2f * (ox * d.x + oz * d.z);
                float c = ox * ox + oz * oz - radius * radius;
                // A negative discriminant means the ray's ground track misses the circle.
                float disc = b * b - 4f * a * c;
                if (disc < 0f) return false;
                float s = Mathf.Sqrt(disc);
                // lo <= hi holds since a > 0 and s >= 0.
                lo = (-b - s) / (2f * a);
                hi = (-b + s) / (2f * a);
            }

            // Height part: (y0..y1) as a t-interval.
            float tlo, thi;
            if (Mathf.Abs(d.y) < 1e-9f)
            {
                // A horizontal ray is inside the height span either everywhere or nowhere.
                if (o.y < y0 || o.y > y1) return false;
                tlo = float.NegativeInfinity; thi = float.PositiveInfinity;
            }
            else
            {
                float ta = (y1 - o.y) / d.y, tb = (y0 - o.y) / d.y;
                // Min and max order the two planes, since d.y may have either sign.
                tlo = Mathf.Min(ta, tb); thi = Mathf.Max(ta, tb);
            }

            // Enter is the later of the two entries, clamped to 0. A ray starting inside the
            // cylinder therefore hits at t = 0, and one lying wholly behind the origin misses.
            float enter = Mathf.Max(Mathf.Max(lo, tlo), 0f);
            float exit = Mathf.Min(hi, thi);
            if (enter > exit) return false;
            t = enter;
            return true;
        }
        #endregion
    }

}
