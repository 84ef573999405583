using System;
using Perimeter.Client;
using Perimeter.Client.Packed;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// The camera and its channel, split by who owns a fact.
    ///
    /// The transform is a render field, and it moves every frame, so it belongs to
    /// the per-frame driver. The focus, the view height and the azimuth are
    /// published to <see cref="World"/> whenever the camera is applied and read
    /// by everyone else. The four-way orientation is kept so camera-relative
    /// input can be rotated into world terms.
    /// </summary>
    public sealed class CameraRig
    {
        /// <summary>World units across the screen that the camera ratios are tuned for.</summary>
        public const float DefaultViewHeight = 56f;

        /// <summary>Boot zoom factor.</summary>
        public const float BootZoom = 1.75f;

        /// <summary>The closest the ground may be framed: a handful of cells across.</summary>
        public const float MinViewHeight = 12f;

        /// <summary>
        /// Zoom ratio per wheel notch. A deltaY of 100 multiplies the view height by 1.12 (zoom
        /// out); -200 divides it by 1.2544.
        /// </summary>
        public const float ZoomStep = 1.12f;

        /// <summary>The wheel notch the <see cref="ZoomStep"/> ratio is defined over: web deltaY = 100.</summary>
        public const float WheelNotchDeltaY = 100f;

        /// <summary>
        /// Keyboard pan speed, in view heights per second: the ground moves at this
        /// fraction of the view's height per second.
        ///
        /// The fraction is constant in the view's own terms, so a full window
        /// crossing costs the same time at every zoom.
        /// </summary>
        public const float PanViewFractionPerS = 0.9f;

        /// <summary>A camera may look this many cells past any edge of the field.</summary>
        public const float PanMargin = 6f;

        /// <summary>Rotation turns 90 degrees per step.</summary>
        public const float QuarterTurn = Mathf.PI / 2f;

        /// <summary>
        /// Yaw eases toward its new angle rather than snapping.
        ///
        /// The eased value drives the render matrix only; the target azimuth is
        /// the settled angle, so a click mid-swing resolves against the angle the
        /// command will be issued in, not the one being passed through.
        /// </summary>
        public const float RotateSmoothTau = 0.05f;

        /// <summary>Deltas are clamped to this so a hitch is not delivered as a lurch.</summary>
        public const float MaxFrameDelta = 0.1f;

        // The shot is top-down with a slight tilt, looking toward the far corner.
        // Distance per unit view height is the ratio that gives that tilt.
        private const float CameraOffsetFactor = 30f / DefaultViewHeight;
        /// <summary>
        /// At the default view height of 56 these give an offset of 30 and a height of 40.
        /// </summary>
        private const float CameraHeightFactor = 40f / DefaultViewHeight;

        // The floors keep the camera at a sane distance when zoomed all the way in.
        private const float CameraOffsetMin = 30f;
        /// <summary>
        /// The floors equal the factors' values at 56, so at any view height of 56 or less the
        /// camera distance stays fixed.
        /// </summary>
        private const float CameraHeightMin = 40f;

        // Step for the ground march under the cursor.
        private const float GroundMarchStep = 0.5f;

        // The strategic-icon hysteresis band: icons go on above the upper
        // threshold and off below the lower, so a halt right at a threshold
        // cannot flicker.
        public const float StrategicIconsOnViewHeight = 150f;
        /// <summary>
        /// Between 130 and 150 the icon mode keeps whatever it was last.
        /// </summary>
        public const float StrategicIconsOffViewHeight = 130f;

        private readonly Camera _camera;

        // The directions camera-relative pan input moves in, rotated into the
        // current quarter so a single -1/0/+1 element still moves along the
        // view at any orientation.
        private static readonly Vector2 PanForward = new Vector2(-0.70710677f, -0.70710677f);
        /// <summary>
        /// Both are unit length and perpendicular, so combined input has a length equal to the
        /// input's own magnitude.
        /// </summary>
        private static readonly Vector2 PanRight = new Vector2(0.70710677f, -0.70710677f);

        // Cosine and sine of each quarter turn.
        private static readonly int[] QuadrantCos = { 1, 0, -1, 0 };
        /// <summary>
        /// Indexed by k &amp; 3, so any quarter count maps into the table.
        /// </summary>
        private static readonly int[] QuadrantSin = { 0, 1, 0, -1 };

        /// <summary>The rig playing now.</summary>
        public static CameraRig Active { get; private set; }

        // The focus point, on the ground, in web coordinates.
        private float _focusX;
        private float _focusZ;

        public Camera Camera => _camera;
        /// <summary>
        /// Starts at 32, which matches the initial value of World.ViewHeight.
        /// </summary>
        private float _viewHeight = 32f;

        /// <summary>The field's size in cells; the focus is clamped to it.</summary>
        public int GridSize = 512;

        // The yaw rotation about the up axis, held as azimuth and target so a
        // quarter-turn press is consumed over the smoothing interval.
        // _azimuth is the render field the transform follows; _targetAzimuth is
        // where it is heading. Keeping them apart stops the easing from reading
        // its own output.
        private float _azimuth;
        private float _targetAzimuth;

        // The quarter (0-3) the view is turned to.
        private int _orientation;

        // An in-flight pan animation.
        private bool _flying;
        private float _flyElapsed;
        private float _flySeconds;
        private float _flyFromX, _flyFromZ, _flyFromHeight;
        private float _flyToX, _flyToZ, _flyToHeight;

        // The icon hysteresis state.
        private bool _iconMode;

        // Screen size the projection was last computed for.
        private int _screenWidth;
        private int _screenHeight;

        // The bench takes the strategic mode outright rather than asking it to
        // climb the band. Null for the player: the rig decides.
        public bool? StrategicIconOverride;

        public CameraRig(int gridSize)
        {
            GridSize = gridSize;

            var go = new GameObject("GameCamera");
            // The camera survives scene loads along with the rig.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _camera = go.AddComponent<Camera>();
            _camera.orthographic = true;
            _camera.nearClipPlane = MaxFrameDelta;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // Opaque: post-processing reads the camera's alpha channel
            // and would knock the field out everywhere else.
            _camera.backgroundColor = new Color(0.05f, 0.06f, 0.07f, 1f);
            _camera.allowMSAA = true;
            _camera.allowHDR = true;

            go.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>().renderPostProcessing = true;

            go.tag = "MainCamera";
            // Only this constructor publishes the camera and Active; the adopting constructor
            // leaves both as they were.
            World.Camera = _camera;
            Active = this;
            Apply();
        }

        /// <summary>
        /// Adopts an existing camera: the rig drives it, so pan, zoom and the
        /// eased yaw all work unchanged.
        /// </summary>
        public CameraRig(int gridSize, Camera camera)
        {
            GridSize = gridSize;
            _camera = camera;
            _camera.orthographic = true;
            _camera.nearClipPlane = MaxFrameDelta;
            // The adopted camera's clear flags, colour and tag are left as they are.
            Apply();
        }

        // Active must not outlive its play session, or the next session's rig
        // would inherit this one.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay() => Active = null;

        /// <summary>
        /// A 512-cell grid allows a view height of up to 307.2.
        /// </summary>
        public float MaxViewHeight => GridSize * 0.6f;

        // The focused point and the rig's facts. The transform underneath is a
        // render field the eased yaw drives every frame.
        public float FocusX => _focusX;
        public float FocusZ => _focusZ;
        public float ViewHeight => _viewHeight;

        /// <summary>The render orientation actually on screen.</summary>
        public float Azimuth => _azimuth;

        /// <summary>Where the smoothing is heading: what input resolves against.</summary>
        public float TargetAzimuth => _targetAzimuth;

        /// <summary>The quarter (0-3): what camera-relative input is rotated by.</summary>
        public int Orientation => _orientation;

        /// <summary>
        /// Moves the view to an exact place at an exact zoom.
        ///
        /// This is what a save restores: the focus and height as they stood when the
        /// game was saved. <see cref="Apply"/> computes everything the camera shows
        /// from the focus alone, so none of it need be stored.
        ///
        /// <paramref name="azimuthRad"/> seeds the yaw and its target together,
        /// with the orientation quarter following it, so a restore neither swings
        /// the picture nor misaligns camera-relative input.
        /// </summary>
        public void SetView(float x, float z, float viewHeight, float azimuthRad)
        {
            _flying = false;
            _focusX = x;
            _focusZ = z;
            ClampFocus();
            // The upper bound is applied last, so on a grid under 20 cells it beats MinViewHeight.
            _viewHeight = Mathf.Min(MaxViewHeight, Mathf.Max(MinViewHeight, viewHeight));
            _azimuth = azimuthRad;
            _targetAzimuth = azimuthRad;
            // The angle is rounded to the nearest quarter and wrapped into 0-3 even when negative:
            // -π/2 gives -1 and then 3.
            _orientation = ((Mathf.RoundToInt(azimuthRad / QuarterTurn) % 4) + 4) % 4;
            Apply();
        }

        /// <summary>Moves the view so the given point is at its centre.</summary>
        public void PanTo(float x, float z)
        {
            _flying = false;
            _focusX = x;
            _focusZ = z;
            ClampFocus();
            Apply();
        }

        /// <summary>
        /// Shifts the focus by a world-frame ground offset, then applies.
        ///
        /// A zero offset returns before anything moves; the result is clamped by
        /// <see cref="ClampFocus"/>.
        /// </summary>
        public void ShiftFocus(float dx, float dz)
        {
            // A zero offset also leaves any running flight alone.
            if (dx == 0f && dz == 0f) return;
            _flying = false;
            _focusX += dx;
            _focusZ += dz;
            ClampFocus();
            Apply();
        }

        /// <summary>
        /// Moves the ground anywhere in the compass plane, with the axes rotated
        /// into the current quarter, and frame-rate-independent.
        ///
        /// The focus is clamped by <see cref="ClampFocus"/>.
        /// </summary>
        public void PanKeys(float forward, float right, float dt)
        {
            if (forward == 0f && right == 0f) return;

            var f = RotateQuadrant(PanForward, _orientation);
            var r = RotateQuadrant(PanRight, _orientation);
            float wx = f.x * forward + r.x * right;
            float wz = f.y * forward + r.y * right;

            if (wx == 0f && wz == 0f) return; // opposing keys cancel exactly
            _flying = false;

            // Normalised so every direction covers one speed; dt clamped so a
            // stalled frame is not delivered as one enormous step.
            float norm = Mathf.Sqrt(wx * wx + wz * wz);
            // At view height 56 and dt 1/60 this is 0.84 cells per frame. Dividing by norm gives
            // diagonal input (1,1), norm √2, the same speed as a single key.
            float step = _viewHeight * PanViewFractionPerS * Mathf.Min(dt, MaxFrameDelta) / norm;
            _focusX += wx * step;
            _focusZ += wz * step;
            ClampFocus();
            Apply();
        }

        /// <summary>
        /// Zooms by a wheel delta, keeping the ground under the cursor where it was.
        /// </summary>
        public void ZoomAt(Vector2 screen, float webDeltaY)
        {
            if (webDeltaY == 0f) return;
            _flying = false;

            // The plane height is kept so the after-point is taken on the same plane, not found by
            // a new march.
            bool anchored = GroundUnderScreen(screen, out var before, out float planeY);
            float factor = Mathf.Pow(ZoomStep, webDeltaY / WheelNotchDeltaY);
            _viewHeight = Mathf.Min(MaxViewHeight, Mathf.Max(MinViewHeight, _viewHeight * factor));
            // Apply runs here so ScreenOnPlane projects through the new zoom.
            Apply();

            // With nothing under the cursor the zoom stays centred on the focus.
            if (anchored && ScreenOnPlane(screen, planeY, out var after))
            {
                // Shifting by the drift puts the same ground back under the cursor, unless the
                // clamp stops the shift at an edge.
                _focusX += before.x - after.x;
                _focusZ += before.z - after.z;
                ClampFocus();
                Apply();
            }
        }

        /// <summary>
        /// Turns the view a quarter. The orientation changes at once; the
        /// rendered yaw eases toward the new target in <see cref="Tick"/>.
        /// </summary>
        public void RotateQuarter(bool clockwise)
        {
            _flying = false;
            // Adding 3 turns counter-clockwise without a negative modulo.
            _orientation = clockwise ? (_orientation + 1) % 4 : (_orientation + 3) % 4;
            // The target is never wrapped; four clockwise turns leave it at 2π while the
            // orientation is back at 0.
            _targetAzimuth += clockwise ? QuarterTurn : -QuarterTurn;
        }

        /// <summary>Whether a fly-to animation is running.</summary>
        public bool Flying => _flying;

        /// <summary>Animates the focus and height to a new view over the given time.</summary>
        public void FlyTo(float x, float z, float viewHeight, float seconds)
        {
            _flyFromX = _focusX;
            _flyFromZ = _focusZ;
            _flyFromHeight = _viewHeight;
            _flyToX = x;
            _flyToZ = z;
            _flyToHeight = Mathf.Min(MaxViewHeight, Mathf.Max(MinViewHeight, viewHeight));
            _flyElapsed = 0f;
            // The 0.01 s floor keeps the division in Tick finite for zero or negative durations.
            _flySeconds = Mathf.Max(0.01f, seconds);
            _flying = true;
        }

        public void CancelFlight()
        {
            _flying = false;
        }

        /// <summary>
        /// Advances the flight and the eased yaw, and re-applies when anything
        /// moved or the screen was resized.
        /// </summary>
        public void Tick(float dt)
        {
            // A resize alone is enough to re-apply, so the aspect and projection follow the
            // window.
            bool dirty = Screen.width != _screenWidth || Screen.height != _screenHeight;

            if (_flying)
            {
                // Clamped, so a hitch slows the flight instead of jumping it forward.
                _flyElapsed += Mathf.Min(dt, MaxFrameDelta);
                float t = Mathf.Min(1f, _flyElapsed / _flySeconds);
                // Cubic ease in and out.
                float eased = t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
                // The eased value is 0.0625 at t 0.25 and 0.5 at t 0.5, where the two branches
                // meet.
                _focusX = Mathf.Lerp(_flyFromX, _flyToX, eased);
                _focusZ = Mathf.Lerp(_flyFromZ, _flyToZ, eased);
                _viewHeight = Mathf.Lerp(_flyFromHeight, _flyToHeight, eased);
                ClampFocus();
                // At t 1 the ease is exactly 1, so the flight ends on its target.
                if (t >= 1f) _flying = false;
                dirty = true;
            }

            if (_azimuth != _targetAzimuth)
            {
                // With dt 1/60 and tau 0.05 the blend is about 0.28 of the remaining angle per
                // frame.
                float blend = 1f - Mathf.Exp(-Mathf.Min(dt, MaxFrameDelta) / RotateSmoothTau);
                _azimuth += (_targetAzimuth - _azimuth) * blend;
                // The snap ends the easing, so Tick stops re-applying once the turn has settled.
                if (Mathf.Abs(_targetAzimuth - _azimuth) < 0.0001f) _azimuth = _targetAzimuth;
                dirty = true;
            }

            if (dirty) Apply();
        }

        /// <summary>
        /// Computes the projection and the camera's placement from the focus,
        /// the view height and the yaw, and publishes them to <see cref="World"/>.
        /// </summary>
        public void Apply()
        {
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
            // A zero-height screen falls back to 16:9 instead of dividing by zero.
            float aspect = Screen.height > 0 ? (float)Screen.width / Screen.height : 16f / 9f;
            _camera.aspect = aspect;
            _camera.orthographicSize = _viewHeight * 0.5f;
            // At view height 56 the far plane is 848.
            _camera.farClipPlane = _viewHeight * 8f + 400f;

            float cos = Mathf.Cos(_azimuth);
            float sin = Mathf.Sin(_azimuth);
            float height = Mathf.Max(CameraHeightMin, CameraHeightFactor * _viewHeight);
            // Raised terrain pushes the camera back along its line of sight.
            float lift = 1f + Mathf.Max(0f, World.GroundMaxHeight) / height;
            // Both distances scale by the same lift, so the tilt is kept. With max ground 10 and
            // height 40 the lift is 1.25: camera Y 50, offset 37.5.
            float offset = Mathf.Max(CameraOffsetMin, CameraOffsetFactor * _viewHeight) * lift;
            float cameraY = height * lift;
            // At azimuth 0 the camera sits offset units off the focus in both x and z.
            float offsetX = offset * cos + offset * sin;
            float offsetZ = -offset * sin + offset * cos;

            var transform = _camera.transform;
            transform.position = Coords.WorldToUnity(_focusX + offsetX, cameraY, _focusZ + offsetZ);
            transform.LookAt(Coords.WorldToUnity(_focusX, 0f, _focusZ), Vector3.up);

            if (_viewHeight > StrategicIconsOnViewHeight) _iconMode = true;
            else if (_viewHeight < StrategicIconsOffViewHeight) _iconMode = false;

            // The band state keeps updating under an override, so clearing the override returns to
            // it at once.
            World.StrategicIcons = StrategicIconOverride ?? _iconMode;
            World.ViewHeight = _viewHeight;
            World.Azimuth = _azimuth;
            World.Focus = new Vector2(_focusX, _focusZ);
        }

        /// <summary>The distance from the camera to the focus point on the ground.</summary>
        public float FocusDistance =>
            Vector3.Distance(_camera.transform.position, Coords.WorldToUnity(_focusX, 0f, _focusZ));

        /// <summary>
        /// A screen point's ray in the world frame.
        ///
        /// The world and Unity frames differ by the sign of x, so the ray's origin
        /// and direction have their x negated and pass y and z through unchanged.
        /// </summary>
        public void ScreenRay(Vector2 screen, out Vector3 origin, out Vector3 dir)
        {
            Ray ray = _camera.ScreenPointToRay(new Vector3(screen.x, screen.y, 0f));
            origin = new Vector3(-ray.origin.x, ray.origin.y, ray.origin.z);
            dir = new Vector3(-ray.direction.x, ray.direction.y, ray.direction.z);
        }

        /// <summary>The world point under a screen position, and the height of the ground there.</summary>
        public bool GroundUnderScreen(Vector2 screen, out Vector3 hit, out float planeY)
        {
            ScreenRay(screen, out var origin, out var dir);

            if (GroundSurface.March(origin, dir, GroundMarchStep, out hit))
            {
                planeY = hit.y;
                return true;
            }

            // Off the terrain the cursor is over nothing built; anchor at sea level.
            planeY = 0f;
            // The result comes from RayPlane, so an upward or horizontal ray still reports no hit.
            return RayPlane(origin, dir, 0f, out hit);
        }

        /// <summary>Where a screen position falls on a horizontal plane.</summary>
        public bool ScreenOnPlane(Vector2 screen, float planeY, out Vector3 hit)
        {
            ScreenRay(screen, out var origin, out var dir);
            return RayPlane(origin, dir, planeY, out hit);
        }

        /// <summary>The screen position of a world point (the overlay's projection).</summary>
        public Vector3 WorldToScreen(Vector3 web)
        {
            return _camera.WorldToScreenPoint(new Vector3(-web.x, web.y, web.z));
        }

        private static bool RayPlane(Vector3 origin, Vector3 dir, float planeY, out Vector3 hit)
        {
            hit = default;
            // A horizontal ray never meets the plane, and t below zero would be behind the camera.
            if (Mathf.Abs(dir.y) < 1e-6f) return false;
            float t = (planeY - origin.y) / dir.y;
            if (t < 0f) return false;
            hit = origin + dir * t;
            return true;
        }

        /// <summary>
        /// Keeps the focus on the field, with an edge margin so the corners
        /// stay reachable.
        /// </summary>
        private void ClampFocus()
        {
            // On a 512 grid the focus stays within -6 to 518 on each axis.
            _focusX = Mathf.Min(GridSize + PanMargin, Mathf.Max(-PanMargin, _focusX));
            _focusZ = Mathf.Min(GridSize + PanMargin, Mathf.Max(-PanMargin, _focusZ));
        }

        /// <summary>
        /// Rotates a compass-plane x-z vector by <c>k</c> quarter-turns (0-3)
        /// about +y.
        /// </summary>
        public static Vector2 RotateQuadrant(Vector2 v, int k)
        {
            // The & 3 maps negative counts as well: -1 becomes 3.
            int cos = QuadrantCos[k & 3];
            int sin = QuadrantSin[k & 3];
            // One quarter turn maps (x, y) to (y, -x).
            return new Vector2(v.x * cos + v.y * sin, -v.x * sin + v.y * cos);
        }
    }
}
