using System;
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client
{
    /// <summary>
    /// Counts the draws the client submits over a bench window, by frame system, kind, label, mesh,
    /// material and submesh, with the engine's render counters beside them, for the bench's
    /// draw-audit report. On with "-drawAudit" on the command line; off, every call returns at once.
    /// </summary>
    public static class DrawAudit
    {
        public static readonly bool Enabled = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-drawAudit") >= 0;

        /// <summary>The frame system now running, charged with each draw noted.</summary>
        public static string CurrentSystem = "outside frame systems";

        /// <summary>One row of the window: calls of one kind of draw and what they cost.</summary>
        public sealed class Tally
        {
            public string System, Kind, Label, Mesh, Material, Shader;
            public int Submesh;
            public bool Opaque, CastsShadows, DepthNormals;
            public long Calls, MainCalls, Instances;
        }

        static readonly Dictionary<(string, string, string, Mesh, Material, int), Tally> _tallies =
            new Dictionary<(string, string, string, Mesh, Material, int), Tally>();
        static bool _recording;

        static readonly string[] Counters =
            { "Draw Calls Count", "Batches Count", "SetPass Calls Count", "Triangles Count", "Vertices Count", "Shadow Casters Count" };
        static readonly ProfilerRecorder[] _recorders = new ProfilerRecorder[Counters.Length];
        static readonly double[] _sums = new double[Counters.Length];
        static readonly bool[] _sampled = new bool[Counters.Length];

        /// <summary>The window's rows.</summary>
        public static IEnumerable<Tally> WindowTallies => _tallies.Values;

        public static int CounterCount => Counters.Length;
        public static string CounterName(int i) => Counters[i];
        /// <summary>The counter's total over the window's sampled frames; -1 when it gave no value.</summary>
        public static double CounterSum(int i) => _sampled[i] ? _sums[i] : -1;

        /// <summary>Clears the tallies and starts counting.</summary>
        public static void BeginWindow()
        {
            if (!Enabled) return;
            StopRecording();
            _tallies.Clear();
            for (int i = 0; i < Counters.Length; i++)
            {
                _recorders[i] = ProfilerRecorder.StartNew(ProfilerCategory.Render, Counters[i]);
                _sums[i] = 0;
                _sampled[i] = false;
            }
            _recording = true;
        }

        /// <summary>Adds the frame's engine counters; called once per measured frame.</summary>
        public static void SampleFrame()
        {
            if (!_recording) return;
            for (int i = 0; i < Counters.Length; i++)
            {
                if (!_recorders[i].Valid) continue;
                _sums[i] += _recorders[i].LastValue;
                _sampled[i] = true;
            }
        }

        /// <summary>Stops counting; the tallies stay for the report.</summary>
        public static void StopRecording()
        {
            if (!_recording) return;
            _recording = false;
            for (int i = 0; i < Counters.Length; i++) _recorders[i].Dispose();
        }

        /// <summary>One draw call of <paramref name="count"/> instances. Kind "offscreen" draws
        /// outside the main pass.</summary>
        public static void Note(in RenderParams rp, Mesh mesh, int submesh, int count, string kind, string label = null)
        {
            if (!_recording) return;
            Material mat = rp.material;
            var key = (CurrentSystem, kind, label, mesh, mat, submesh);
            if (!_tallies.TryGetValue(key, out Tally t))
            {
                // Render queues below 2500 are opaque, as the report counts renderers.
                bool opaque = mat != null && mat.renderQueue < 2500;
                t = new Tally
                {
                    System = CurrentSystem,
                    Kind = kind,
                    Label = label ?? "",
                    Mesh = mesh != null ? mesh.name : "",
                    Material = mat != null ? mat.name : "",
                    Shader = mat != null && mat.shader != null ? mat.shader.name : "",
                    Submesh = submesh,
                    Opaque = opaque,
                    CastsShadows = rp.shadowCastingMode != ShadowCastingMode.Off && mat != null
                        && (mat.FindPass("ShadowCaster") >= 0 || HasLightMode(mat, "ShadowCaster")),
                    DepthNormals = opaque
                        && (mat.FindPass("DepthNormals") >= 0 || HasLightMode(mat, "DepthNormals") || HasLightMode(mat, "DepthNormalsOnly")),
                };
                _tallies.Add(key, t);
            }
            t.Calls++;
            if (kind != "offscreen") t.MainCalls++;
            t.Instances += count;
        }

        /// <summary>Whether any pass of the material's shader has this LightMode tag.</summary>
        public static bool HasLightMode(Material mat, string lightMode)
        {
            Shader shader = mat != null ? mat.shader : null;
            if (shader == null) return false;
            var tag = new ShaderTagId("LightMode");
            for (int i = 0; i < shader.passCount; i++)
                if (shader.FindPassTagValue(i, tag).name == lightMode) return true;
            return false;
        }
    }
}
