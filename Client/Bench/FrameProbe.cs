using System.Diagnostics;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace Perimeter.Client.Bench
{
    /// <summary>
    /// Per-frame measurement. Installed for the whole process lifetime and sampled only
    /// while a measurement window is open, so the steady state pays one flag test per
    /// region.
    ///
    /// Everything here is existing public API: the player loop (to time the network
    /// drain and the render step), <c>RenderPipelineManager.beginContextRendering</c>
    /// (for the SRP-owned share of the render step), <c>CaptureFrameTimings</c> (GPU
    /// frame time and the CPU/GPU split) and <c>ProfilerRecorder</c> (draw calls,
    /// triangles and GC allocation).
    /// </summary>
    internal static partial class FrameProbe
    {
        /// <summary>
        /// Buffers are allocated once so recording never allocates. Frames past this cap only
        /// increment DroppedFrames.
        /// </summary>
        public const int MaxFrames = 32768;
        /// <summary>
        /// At one sample per 250 ms this holds about 128 s of heap history; later samples are not
        /// taken.
        /// </summary>
        public const int MaxHeapSamples = 512;

        // ---- per-frame buffers (filled while Recording) ----------------------
        public static readonly double[] FrameInterval = new double[MaxFrames];
        public static readonly double[] FrameLoop = new double[MaxFrames];
        public static readonly double[] Render = new double[MaxFrames];
        public static readonly double[] DrawCalls = new double[MaxFrames];
        public static readonly double[] Triangles = new double[MaxFrames];
        public static readonly double[] GpuMs = new double[MaxFrames];
        public static readonly double[] MainThreadMs = new double[MaxFrames];
        public static readonly double[] RenderThreadMs = new double[MaxFrames];
        public static readonly double[] PresentWaitMs = new double[MaxFrames];
        public static readonly double[] GcAllocBytes = new double[MaxFrames];
        public static readonly double[] HeapBytes = new double[MaxHeapSamples];
        public static readonly double[] HeapAtMs = new double[MaxHeapSamples];

        // ---- step accumulators (sum over the window) --------------------------
        public static double Prep, Net, Hud, RenderTotal, SrpRender;
        public static double Interp, Aims, Rigs, Effects, Belts, Fog, Overlays, Uploads;
        public static double Input, Game, HudLeaves, Audio;

        public static int Frames, GpuFrames, ThreadFrames, DroppedFrames, HeapCount, GcCountStart;
        public static bool Recording;
        public static double WindowStartMs, DurationMs;

        // ---- last-frame values, valid immediately after EndFrame ---------------
        public static double LastNetMs, LastRenderMs, LastSrpRenderMs, LastFrameIntervalMs;

        /// <summary>
        /// -1 means no previous frame, so the first interval is recorded as 0.
        /// </summary>
        private static double _lastFrameTime = -1;
        private static long _netStart, _renderStart, _srpStart;
        private static double _srpAccum;
        private static double _lastHeapSampleMs;
        private static bool _installed;
        /// <summary>
        /// One reused element avoids allocating an array every frame.
        /// </summary>
        private static readonly FrameTiming[] Timings = new FrameTiming[1];

        // Player-loop system types that name the inserted brackets.
        private struct NetBegin { }
        private struct NetEnd { }
        private struct RenderBegin { }
        private struct RenderEnd { }

        private static ProfilerRecorder _drawCalls;
        private static ProfilerRecorder _triangles;
        private static ProfilerRecorder _gcAlloc;

        public static void Install()
        {
            // A second install would insert the player-loop brackets and render-pipeline handlers
            // twice.
            if (_installed) return;
            _installed = true;

            Perimeter.Client.FrameLoop.EndOfFrame += EndFrame;

            // Network drain: bracketed around the delayed-tasks step of Update.
            var loop = PlayerLoop.GetCurrentPlayerLoop();
            InsertAround(ref loop, typeof(UnityEngine.PlayerLoop.Update),
                typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedTasks),
                typeof(NetBegin), () => _netStart = Stopwatch.GetTimestamp(),
                typeof(NetEnd), () => LastNetMs = Clock.MsSince(_netStart));

            // Render: bracketed around FinishFrameRendering.
            InsertAround(ref loop, typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering),
                typeof(RenderBegin), () => { _srpAccum = 0; _renderStart = Stopwatch.GetTimestamp(); },
                typeof(RenderEnd), () => { LastRenderMs = Clock.MsSince(_renderStart); LastSrpRenderMs = _srpAccum; });
            PlayerLoop.SetPlayerLoop(loop);

            // These handlers are never removed; they live as long as the process.
            RenderPipelineManager.beginContextRendering += (ctx, cams) => _srpStart = Stopwatch.GetTimestamp();
            RenderPipelineManager.endContextRendering += (ctx, cams) => _srpAccum += Clock.MsSince(_srpStart);

            _drawCalls = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Draw Calls Count");
            _triangles = ProfilerRecorder.StartNew(ProfilerCategory.Render, "Triangles Count");
            _gcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame");
        }

        public static bool GcAllocValid => _gcAlloc.Valid;

        public static void BeginWindow()
        {
            // Buffers are not cleared; resetting the counts is enough because readers use only the
            // first Frames, GpuFrames, ThreadFrames and HeapCount entries.
            Frames = GpuFrames = ThreadFrames = DroppedFrames = HeapCount = 0;
            Prep = RenderTotal = SrpRender = Hud = Net = 0;
            Interp = Aims = Rigs = Effects = Belts = Fog = Overlays = Uploads = 0;
            Input = Game = HudLeaves = Audio = 0;
            GcCountStart = System.GC.CollectionCount(0);
            WindowStartMs = Clock.NowMs;
            // Together with HeapCount == 0 this forces a heap sample on the first recorded frame.
            _lastHeapSampleMs = 0;
            Recording = true;
        }

        public static void EndWindow()
        {
            Recording = false;
            DurationMs = Clock.NowMs - WindowStartMs;
        }

        /// <summary>
        /// Called from the <see cref="Perimeter.Client.FrameLoop.EndOfFrame"/> bracket at
        /// the end of the frame, where the ProfilerRecorders hold the frame's values.
        /// </summary>
        public static void EndFrame(double prepMs, double[] stageMs, double hudMs)
        {
            // The interval and the timing capture run even when not recording, so the first
            // recorded frame already has a real interval and captured timings.
            double now = Time.realtimeSinceStartupAsDouble * 1000.0;
            double interval = _lastFrameTime < 0 ? 0 : now - _lastFrameTime;
            _lastFrameTime = now;
            LastFrameIntervalMs = interval;

            FrameTimingManager.CaptureFrameTimings();

            if (!Recording) return;
            // A frame over the cap adds nothing to any accumulator.
            if (Frames >= MaxFrames) { DroppedFrames++; return; }
            int i = Frames++;

            double loopMs = prepMs;
            for (int s = 0; s < stageMs.Length; s++) loopMs += stageMs[s];

            FrameInterval[i] = interval;
            Render[i] = LastRenderMs;
            FrameLoop[i] = loopMs + LastRenderMs;
            DrawCalls[i] = _drawCalls.Valid ? _drawCalls.LastValue : 0;
            DrawAudit.SampleFrame();
            Triangles[i] = _triangles.Valid ? _triangles.LastValue : 0;
            GcAllocBytes[i] = _gcAlloc.Valid ? _gcAlloc.LastValue : 0;

            Prep += prepMs;
            Net += LastNetMs;
            Hud += hudMs;
            RenderTotal += LastRenderMs;
            SrpRender += LastSrpRenderMs;
            // Stage order is fixed by index, and index 1 is fog. Arrays shorter than 8 entries
            // throw here.
            Interp += stageMs[0];
            Fog += stageMs[1];
            Aims += stageMs[2];
            Rigs += stageMs[3];
            Effects += stageMs[4];
            Belts += stageMs[5];
            Overlays += stageMs[6];
            Uploads += stageMs[7];
            // Shorter stage arrays leave these at zero.
            if (stageMs.Length >= 12)
            {
                Input += stageMs[8];
                Game += stageMs[9];
                HudLeaves += stageMs[10];
                Audio += stageMs[11];
            }

            if (FrameTimingManager.GetLatestTimings(1, Timings) > 0)
            {
                var t = Timings[0];
                // GPU time is 0 where it is not supported; such frames are skipped.
                if (t.gpuFrameTime > 0) GpuMs[GpuFrames++] = t.gpuFrameTime;
                // ThreadFrames counts only frames for which timings were returned.
                MainThreadMs[ThreadFrames] = t.cpuMainThreadFrameTime;
                RenderThreadMs[ThreadFrames] = t.cpuRenderThreadFrameTime;
                PresentWaitMs[ThreadFrames] = t.cpuMainThreadPresentWaitTime;
                ThreadFrames++;
            }

            double elapsed = Clock.NowMs - WindowStartMs;
            // The first frame of a window always samples; after that, at most one sample per 250
            // ms.
            if (HeapCount < MaxHeapSamples && (HeapCount == 0 || elapsed - _lastHeapSampleMs >= 250))
            {
                HeapBytes[HeapCount] = Profiler.GetMonoUsedSizeLong();
                HeapAtMs[HeapCount] = elapsed;
                HeapCount++;
                _lastHeapSampleMs = elapsed;
            }
        }

        /// <summary>
        /// Inserts <paramref name="before"/> immediately ahead of <paramref name="target"/>
        /// and <paramref name="after"/> immediately behind it, inside the same loop
        /// phase. The delegate runs on the main thread at that point in the frame.
        /// </summary>
        private static void InsertAround(ref PlayerLoopSystem root, System.Type phase,
            System.Type target, System.Type beforeType, PlayerLoopSystem.UpdateFunction before,
            System.Type afterType, PlayerLoopSystem.UpdateFunction after)
        {
            var phases = root.subSystemList;
            for (int p = 0; p < phases.Length; p++)
            {
                if (phases[p].type != phase) continue;
                var steps = phases[p].subSystemList;
                for (int s = 0; s < steps.Length; s++)
                {
                    if (steps[s].type != target) continue;
                    var list = new List<PlayerLoopSystem>(steps);
                    // The after-step goes in first at s + 1 while index s is still the target.
                    // Inserting the before-step at s then shifts the target to s + 1.
                    list.Insert(s + 1, new PlayerLoopSystem { type = afterType, updateDelegate = after });
                    list.Insert(s, new PlayerLoopSystem { type = beforeType, updateDelegate = before });
                    // The new step array is stored in the phase, and the phase array is stored
                    // back on the root before SetPlayerLoop applies it.
                    phases[p].subSystemList = list.ToArray();
                    root.subSystemList = phases;
                    return;
                }
            }
            // When the step is missing, its Last value is never written by this bracket.
            UnityEngine.Debug.LogWarning("[bench] player loop step " + target.Name + " not found; its time is not measured");
        }
    }
}
