using System;
using System.Collections.Generic;
using Perimeter.Client.Input;
using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// Which overlay gets the one Escape this frame. Each overlay OFFERS to close and the topmost
    /// offer wins -- a panel across a dialog closes the panel, a second Escape closes the dialog.
    public static class HudEscape
    {
        /// <summary>
        /// Newest handler last; Offer walks from the end, so the overlay added most recently is
        /// treated as topmost.
        /// </summary>
        static readonly List<Func<bool>> Handlers = new List<Func<bool>>(4);

        public static void Add(Func<bool> handler)
        {
            // Null and an already-listed delegate are ignored, so a handler added twice is still
            // offered only once per Escape.
            if (handler != null && !Handlers.Contains(handler)) Handlers.Add(handler);
        }

        public static void Remove(Func<bool> handler) => Handlers.Remove(handler);

        /// Runs overlays top-down until one takes it. Exposed so the policy is testable without a
        /// hotkey.
        public static bool Offer()
        {
            // Stops at the first handler that returns true; later-added overlays always get first
            // refusal.
            for (int i = Handlers.Count - 1; i >= 0; i--)
                if (Handlers[i]()) return true;
            return false;
        }

        static void Frame()
        {
            // No overlay listening, so the queue is not even walked.
            if (Handlers.Count == 0) return;
            var q = InputEvents.Hotkeys;
            for (int i = 0; i < q.Count; i++)
            {
                ref var e = ref q[i];
                // An Escape already consumed by an earlier system is never offered, and one no
                // overlay takes stays unconsumed for later systems.
                if (e.Consumed || e.Id != HotkeyId.Escape) continue;
                if (Offer()) e.Consumed = true;
            }
        }

        /// A stale Escape handler from an earlier Play session must not resurrect with the new scene.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay() => Handlers.Clear();

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            // Simulation only never builds an overlay, so this would only ever poll an empty list.
            if (Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0) return;
            FrameSystems.Register(new EscapeSystem());
        }

        sealed class EscapeSystem : IFrameSystem
        {
            public int Order => 49;
            public string Stage => "game";
            public void Init() { }
            public void Frame(float dt) => HudEscape.Frame();
            public void Shutdown() { }
        }
    }
}
