using System;
using System.Diagnostics;
using Unity.Profiling;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Perimeter.Client
{
    /// <summary>
    /// Drives one client frame in a fixed sequence: Prep, then PreMirror handlers and systems
    /// ordered below 100, the mirror callback, systems ordered 100 and up, the event clears, and
    /// finally the hud callback.
    /// </summary>
    public static class FrameLoop
    {
        private static readonly ProfilerMarker PrepMarker = new ProfilerMarker("Perimeter.prep.FrameLoop");
        private static readonly ProfilerMarker PreMirrorMarker = new ProfilerMarker("Perimeter.game.PreMirror");
        private static readonly ProfilerMarker MirrorMarker = new ProfilerMarker("Perimeter.interp.EntityMirror");
        private static readonly ProfilerMarker HudMarker = new ProfilerMarker("Perimeter.hud.Commit");

        /// <summary>Raised first each frame with the frame's dt.</summary>
        public static event Action<float> Prep;
        /// <summary>Raised with the frame's dt before the frame systems ordered below 100.</summary>
        public static event Action<float> PreMirror;
        /// <summary>End of frame, after the hud callback: Prep's milliseconds, the per-stage
        /// milliseconds (indexed like FrameStage.All) and the hud callback's milliseconds.</summary>
        public static event EndOfFrameHandler EndOfFrame;

        public static void Run(float dt, Action mirror, Action hud)
        {
            // Zero the per-stage totals before anything can add to them this frame.
            FrameSystems.BeginFrame();
            long t0 = Stopwatch.GetTimestamp();
            Prep?.Invoke(dt);
            double prepMs = Clock.MsSince(t0);

            t0 = Stopwatch.GetTimestamp();
            PreMirror?.Invoke(dt);
            // Time spent in PreMirror handlers is counted as the game stage.
            FrameSystems.AddStageMs(FrameStage.Game, Clock.MsSince(t0));
            FrameSystems.FramePreMirror(dt);

            t0 = Stopwatch.GetTimestamp();
            mirror?.Invoke();
            FrameSystems.AddStageMs(FrameStage.Interp, Clock.MsSince(t0));
            FrameSystems.FrameAll(dt);
            // Queues are cleared only after every frame system has run, so each system sees this
            // frame's events. The hud callback and EndOfFrame then see every queue with a Count of
            // zero.
            WorldEvents.ClearFrame();
            GameEvents.ClearFrame();

            t0 = Stopwatch.GetTimestamp();
            hud?.Invoke();
            double hudMs = Clock.MsSince(t0);
            // StageMs is passed as the live array and is zeroed by the next BeginFrame, so a
            // handler that keeps it must copy it.
            EndOfFrame?.Invoke(prepMs, FrameSystems.StageMs, hudMs);
        }
    }
}
