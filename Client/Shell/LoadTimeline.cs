using System;
using UnityEngine;

namespace Perimeter.Client.Shell
{
    /// <summary>
    /// The load seen as frames, from the game's start to the loading screen closing: how many
    /// frames ran under it and the longest of them, logged when it closes.
    /// </summary>
    public static class LoadTimeline
    {
        static bool _running;
        static double _startMs;
        static double _lastMs;

        public static int Frames { get; private set; }
        public static double LongestFrameMs { get; private set; }

        public static void Begin()
        {
            _running = true;
            _startMs = _lastMs = Clock.NowMs;
            Frames = 0;
            LongestFrameMs = 0;
        }

        /// <summary>Once a frame; does nothing outside a load.</summary>
        public static void Frame()
        {
            if (!_running) return;
            var now = Clock.NowMs;
            Frames++;
            LongestFrameMs = Math.Max(LongestFrameMs, now - _lastMs);
            _lastMs = now;
        }

        public static void Dismissed()
        {
            if (!_running) return;
            _running = false;
            Debug.Log(string.Format("[shell] loading closed after {0:F0} ms: {1} frames, longest {2:F0} ms",
                Clock.NowMs - _startMs, Frames, LongestFrameMs));
        }
    }
}
