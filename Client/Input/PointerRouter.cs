/*
 * Each frame, Update reads the pointer position and modifiers and hit-tests the point against
 * registered UI Toolkit documents and panels. It then turns button presses that begin over the
 * game world into Down, Up and Cancel events on InputEvents.WorldPointer. Documents are found by a
 * scene scan on the first Update and after every scene load, and their panels are handed to the
 * gate, which is blurred whenever a world press starts. A press that begins over UI is never held
 * for the world, but a held press produces Up wherever it is released. Dispose unhooks the
 * scene-loaded handler.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using IPanel = UnityEngine.UIElements.IPanel;

namespace Perimeter.Client.Input
{
    public sealed class PointerRouter
    {
        public const string ControlClass = "hud-tip-target";

        private readonly PerimeterActions _actions;
        private readonly InputGate _gate;
        private readonly List<UIDocument> _documents = new();
        private readonly List<IPanel> _panels = new();
        /// <summary>
        /// Per button, true from a pushed Down until its Up or Cancel; indexed by
        /// (int)PointerButton, so the three slots match the enum.
        /// </summary>
        private readonly bool[] _worldHeld = new bool[3];
        /// <summary>
        /// Frame edges, overwritten by Route on every Update; both can be true in the same frame.
        /// </summary>
        private readonly bool[] _pressed = new bool[3];
        private readonly bool[] _released = new bool[3];

        /// <summary>
        /// Starts true so the first Update scans the scene; OnSceneLoaded sets it again.
        /// </summary>
        private bool _scanDocuments = true;
        private bool _hadFocus = true;
        /// <summary>
        /// Keeps Delta at zero on the first Update, when Position still holds no earlier sample.
        /// </summary>
        private bool _first = true;

        public PointerRouter(PerimeterActions actions, InputGate gate)
        {
            _actions = actions;
            _gate = gate;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        public void Dispose()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        public Vector2 Position { get; private set; }
        public Vector2 Delta { get; private set; }
        public bool Moved => Delta != Vector2.zero;
        public bool OverUi { get; private set; }
        public bool OverUiControl { get; private set; }
        public bool InWindow { get; private set; }
        public bool OverWorld => InWindow && !OverUi;
        public bool Shift { get; private set; }
        public bool Ctrl { get; private set; }
        public bool Alt { get; private set; }

        /// <summary>
        /// Reads the action live, unlike WorldHeld, which counts only presses that began over the
        /// world.
        /// </summary>
        public bool IsHeld(PointerButton button) => ActionFor(button).IsPressed();
        public bool Pressed(PointerButton button) => _pressed[(int)button];
        public bool Released(PointerButton button) => _released[(int)button];
        public bool WorldHeld(PointerButton button) => _worldHeld[(int)button];

        /// <summary>
        /// When set, Update treats the application as focused whatever Application.isFocused says.
        /// </summary>
        public bool AssumeFocus;

        public void Register(UIDocument document)
        {
            if (document == null || _documents.Contains(document))
                return;

            _documents.Add(document);
        }

        /// <summary>
        /// Panels given here are watched at once; document panels are watched each frame in
        /// RefreshPanels, since a document's panel can appear after registration.
        /// </summary>
        public void Register(IPanel panel)
        {
            if (panel == null || _panels.Contains(panel))
                return;

            _panels.Add(panel);
            _gate.Watch(panel);
        }

        public void Unregister(UIDocument document) => _documents.Remove(document);

        /// <summary>
        /// Documents and panels are refreshed before hit testing, and modifiers are read before
        /// Route, so pushed events carry this frame's modifier state.
        /// </summary>
        public void Update()
        {
            if (_scanDocuments)
                ScanDocuments();
            RefreshPanels();

            Vector2 point = _actions.Point.ReadValue<Vector2>();
            // Example: previous Position (100, 50) and new point (103, 48) give Delta (3, -2).
            Delta = _first ? Vector2.zero : point - Position;
            Position = point;
            _first = false;

            Shift = _actions.Shift.IsPressed();
            Ctrl = _actions.Ctrl.IsPressed();
            Alt = _actions.Alt.IsPressed();

            bool focused = AssumeFocus || Application.isFocused;
            // Bounds are exclusive at width and height: with Screen.width 1920, x = 1920 is
            // outside.
            InWindow = focused && point.x >= 0 && point.y >= 0 &&
                       point.x < Screen.width && point.y < Screen.height;

            var hit = UiAt(point);
            OverUi = hit != null;
            OverUiControl = IsControl(hit);

            // Losing focus mid-press must not leave the world thinking a gesture is live.
            if (_hadFocus && !focused)
                CancelWorldPresses();
            _hadFocus = focused;

            // Buttons are routed left, middle, right, so events from one frame are pushed in that
            // order.
            Route(PointerButton.Left, _actions.Primary);
            Route(PointerButton.Middle, _actions.Middle);
            Route(PointerButton.Right, _actions.Secondary);
        }

        /// <summary>
        /// Clearing the held flag before pushing Cancel means a later release of that button
        /// produces no Up.
        /// </summary>
        public void CancelWorldPresses()
        {
            for (int i = 0; i < _worldHeld.Length; i++)
            {
                if (!_worldHeld[i])
                    continue;
                _worldHeld[i] = false;
                Push(WorldPointerPhase.Cancel, (PointerButton)i);
            }
        }

        public bool HitsUi(Vector2 screen) => UiAt(screen) != null;

        /// <summary>
        /// Searches documents in registration order, then standalone panels; the first hit wins,
        /// and inactive documents or ones without a panel are skipped.
        /// </summary>
        public VisualElement UiAt(Vector2 screen)
        {
            for (int i = 0; i < _documents.Count; i++)
            {
                var document = _documents[i];
                if (document == null || !document.isActiveAndEnabled)
                    continue;
                var root = document.rootVisualElement;
                if (root?.panel == null)
                    continue;
                var hit = PanelHit(root.panel, root, screen);
                if (hit != null)
                    return hit;
            }

            for (int i = 0; i < _panels.Count; i++)
            {
                var hit = PanelHit(_panels[i], null, screen);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>Buttons, fields and anything tagged <see cref="ControlClass"/>, or inside one.</summary>
        public static bool IsControl(VisualElement e)
        {
            // Walks up the parent chain, so a label inside a Button counts; a null element returns
            // false.
            for (var node = e; node != null; node = node.parent)
            {
                if (node is Button || node is Toggle || node is TextField || node is Slider
                    || node is SliderInt || node is DropdownField || node.ClassListContains(ControlClass))
                    return true;
            }
            return false;
        }

        private static VisualElement PanelHit(IPanel panel, VisualElement documentRoot, Vector2 screen)
        {
            // Input System screen y grows upward while the conversion expects it from the top, so
            // y is flipped: height 1080 and y 80 become 1000.
            var point = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
            var element = panel.Pick(point);
            // Picks that land only on the panel's tree root, the document root or a top-level
            // child of the tree count as no hit, so these background layers let the pointer reach
            // the world.
            if (element == null || element == panel.visualTree || element == documentRoot || element.parent == panel.visualTree)
                return null;
            return element;
        }

        /// <summary>
        /// Releases always reach the world once a press is live, wherever the cursor is.
        /// </summary>
        private void Route(PointerButton button, InputAction action)
        {
            int i = (int)button;
            _pressed[i] = action.WasPressedThisFrame();
            _released[i] = action.WasReleasedThisFrame();

            // A world gesture starts only for a fresh press inside the window and off UI; the gate
            // is blurred before Down is pushed.
            if (_pressed[i] && !_worldHeld[i] && InWindow && !OverUi)
            {
                _worldHeld[i] = true;
                _gate.Blur();
                Push(WorldPointerPhase.Down, button);
            }

            // Runs after the press check, so a press and release in one frame push both Down and
            // Up.
            if (_released[i] && _worldHeld[i])
            {
                _worldHeld[i] = false;
                Push(WorldPointerPhase.Up, button);
            }
        }

        /// <summary>
        /// Uses the current Position and modifiers rather than those at press time; Consumed stays
        /// false.
        /// </summary>
        private void Push(WorldPointerPhase phase, PointerButton button) =>
            InputEvents.WorldPointer.Push(new WorldPointerEvent
            {
                Phase = phase,
                Button = button,
                Screen = Position,
                Shift = Shift,
                Ctrl = Ctrl,
                Alt = Alt,
                TimeMs = Clock.NowMs,
            });

        /// <summary>
        /// Any value other than Right or Left falls to the middle action.
        /// </summary>
        private InputAction ActionFor(PointerButton button) => button switch
        {
            PointerButton.Right => _actions.Secondary,
            PointerButton.Left => _actions.Primary,
            _ => _actions.Middle,
        };

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => _scanDocuments = true;

        /// <summary>
        /// Includes inactive objects; Register skips documents already listed, so rescans add no
        /// duplicates.
        /// </summary>
        private void ScanDocuments()
        {
            _scanDocuments = false;
            foreach (var document in Object.FindObjectsByType<UIDocument>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Register(document);
        }

        private void RefreshPanels()
        {
            // Iterates backwards so RemoveAt does not skip the next entry; destroyed documents
            // compare equal to null and are dropped.
            for (int i = _documents.Count - 1; i >= 0; i--)
            {
                var document = _documents[i];
                if (document == null)
                {
                    _documents.RemoveAt(i);
                    continue;
                }
                if (document.rootVisualElement?.panel is {} panel)
                    _gate.Watch(panel);
            }
        }
    }
}
