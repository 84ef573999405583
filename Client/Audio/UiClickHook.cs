/*
 * Plays the UI click cue when a pointer goes down on an enabled button in any UI Toolkit document.
 * Install stores the engine; Tick, called repeatedly, rescans for documents at most once per
 * second of unscaled time and hooks each new panel root; Uninstall unhooks them all and drops the
 * engine.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Audio {
    internal static class UiClickHook {
        private const float RescanSeconds = 1f;

        private static AudioEngine _engine;
        private static float _nextScan;
        private static readonly List<VisualElement> Roots = new();

        public static void Install(AudioEngine engine) {
            _engine = engine;
            _nextScan = 0f;
        }

        public static void Uninstall() {
            foreach (var root in Roots)
                root?.UnregisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            Roots.Clear();
            _engine = null;
        }

        public static void Tick() {
            if (_engine == null || Time.unscaledTime < _nextScan)
                return;
            _nextScan = Time.unscaledTime + RescanSeconds;
            // Roots whose panel is gone are removed, so the Contains check below does not skip a
            // tree that comes back.
            for (var i = Roots.Count - 1; i >= 0; i--)
                if (Roots[i] == null || Roots[i].panel == null)
                    Roots.RemoveAt(i);
            var documents = Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            foreach (var document in documents) {
                var root = document != null ? document.rootVisualElement?.panel?.visualTree : null;
                if (root == null || Roots.Contains(root))
                    continue;
                // Trickle-down lets the handler see the press before any element below can stop
                // it.
                root.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
                Roots.Add(root);
            }
        }

        /// <summary>
        /// One static delegate, so Uninstall unregisters the same instance that was registered.
        /// </summary>
        private static readonly EventCallback<PointerDownEvent> OnPointerDown = PointerDown;

        private static void PointerDown(PointerDownEvent evt) {
            // Walks up from the hit element so presses on a button's children count; the nearest
            // Button decides, and a disabled one stays silent.
            for (var element = evt.target as VisualElement; element != null; element = element.parent)
                if (element is Button button) {
                    if (button.enabledInHierarchy)
                        _engine?.PlayFlat(Cues.UiClick);
                    return;
                }
        }
    }
}
