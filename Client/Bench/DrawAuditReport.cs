/*
 * Builds the draw-audit report at the end of a measurement window and returns null when the audit
 * is disabled. Per-call tallies that DrawAudit collected, sampled once per recorded frame from
 * FrameProbe.EndFrame, are divided by the frame count and split by pass into main, depth-normals
 * prepass, shadow and offscreen draws. A scan of the scene's enabled, active Renderers adds a
 * static per-renderer estimate, and the active Canvases and averaged Unity counters are listed
 * alongside. The total estimate is compared with the recorder's measured draw calls per frame.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Perimeter.Client.Bench
{
    /// <summary>
    /// The <c>draw-audit.unity.v1</c> report: the per-material/per-submesh call
    /// table the recorder sampled over the window, converted to estimated draws a
    /// frame, plus the static part of the audit (every active Renderer and
    /// which Canvases are up).
    /// </summary>
    internal static class DrawAuditReport
    {
        public static JObject EndWindow(int frames, double recorderDrawCalls)
        {
            if (!DrawAudit.Enabled) return null;
            DrawAudit.StopRecording();
            // A zero frame count is treated as one, so the per-frame figures become window totals
            // instead of infinity or NaN; for example, 600 calls over 300 frames gives 2 per
            // frame.
            double n = Math.Max(1, frames);
            // The quality setting gives the cascade count, and a URP pipeline asset replaces it
            // with its own value; every shadow-casting draw is multiplied by this count.
            int cascades = QualitySettings.shadowCascades;
            var pipe = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (pipe != null) cascades = pipe.shadowCascadeCount;

            var entries = new List<JObject>();
            double submitted = 0, mainCalls = 0, depthNormals = 0, shadow = 0, offscreen = 0;
            foreach (var e in DrawAudit.WindowTallies)
            {
                double callsPerFrame = e.Calls / n;
                double mainPerFrame = e.MainCalls / n;
                // Only entries with a depth-normals pass are counted again, and only for their
                // main-pass calls.
                double depthNormalsPerFrame = e.DepthNormals ? mainPerFrame : 0;
                // Shadow draws count all of an entry's calls, not just the main-pass ones: with 2
                // calls a frame and 4 cascades this gives 8.
                double shadowPerFrame = e.CastsShadows ? callsPerFrame * cascades : 0;
                double offscreenPerFrame = e.Kind == "offscreen" ? callsPerFrame : 0;
                submitted += callsPerFrame;
                mainCalls += mainPerFrame;
                depthNormals += depthNormalsPerFrame;
                shadow += shadowPerFrame;
                offscreen += offscreenPerFrame;
                entries.Add(new JObject
                {
                    ["system"] = e.System,
                    ["kind"] = e.Kind,
                    ["label"] = e.Label,
                    ["mesh"] = e.Mesh,
                    ["material"] = e.Material,
                    ["shader"] = e.Shader,
                    ["submesh"] = e.Submesh,
                    ["opaque"] = e.Opaque,
                    ["castsShadows"] = e.CastsShadows,
                    ["depthNormalsPass"] = e.DepthNormals,
                    ["callsPerFrame"] = callsPerFrame,
                    ["mainCallsPerFrame"] = mainPerFrame,
                    ["instancesPerFrame"] = e.Instances / n,
                    ["estDrawsPerFrame"] = mainPerFrame + depthNormalsPerFrame + shadowPerFrame + offscreenPerFrame,
                });
            }
            // Entries are sorted in descending order of estimated draws, so the heaviest material
            // and submesh pairs come first.
            entries.Sort((a, b) => b.Value<double>("estDrawsPerFrame").CompareTo(a.Value<double>("estDrawsPerFrame")));

            var renderers = new JArray();
            double gameObjectRenderers = 0;
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                // Disabled renderers and inactive objects are left out of the list entirely.
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                int slots = r.sharedMaterials.Length;
                var mat = r.sharedMaterial;
                // Opaque, shadow casting and depth-normals are decided from the first material
                // only, using render queue 2500 as the opaque boundary, yet the draw count is
                // multiplied by all material slots.
                bool opaque = mat != null && mat.renderQueue < 2500;
                bool casts = r.shadowCastingMode != ShadowCastingMode.Off && mat != null
                    && (mat.FindPass("ShadowCaster") >= 0 || DrawAudit.HasLightMode(mat, "ShadowCaster"));
                bool depth = opaque && mat != null
                    && (mat.FindPass("DepthNormals") >= 0 || DrawAudit.HasLightMode(mat, "DepthNormals") || DrawAudit.HasLightMode(mat, "DepthNormalsOnly"));
                // A renderer that is not visible stays in the list with zero draws. A visible one
                // with 2 slots, a depth-normals pass and 4 shadow cascades gives 2 × (1 + 1 + 4) =
                // 12.
                double draws = r.isVisible ? slots * (1 + (depth ? 1 : 0) + (casts ? cascades : 0)) : 0;
                gameObjectRenderers += draws;
                renderers.Add(new JObject
                {
                    ["name"] = r.gameObject.name,
                    ["type"] = r.GetType().Name,
                    ["materials"] = slots,
                    ["material"] = mat != null ? mat.name : "",
                    ["shader"] = mat != null && mat.shader != null ? mat.shader.name : "",
                    ["visible"] = r.isVisible,
                    ["castsShadows"] = casts,
                    ["depthNormalsPass"] = depth,
                    ["estDrawsPerFrame"] = draws,
                });
            }

            // Every enabled Canvas, not just the HUD root.
            var canvases = new JArray();
            foreach (var canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (canvas.isActiveAndEnabled) canvases.Add(canvas.gameObject.name);

            var counters = new JObject();
            for (int i = 0; i < DrawAudit.CounterCount; i++)
            {
                double sum = DrawAudit.CounterSum(i);
                // A negative sum marks a counter with no value; it is reported as -1 rather than
                // averaged.
                counters[DrawAudit.CounterName(i)] = sum >= 0 ? sum / n : -1;
            }
            // The urpRemainder is the recorder's draw calls minus this estimate, so it goes
            // negative when the estimate is too high.
            double estimated = mainCalls + depthNormals + shadow + offscreen + gameObjectRenderers;
            return new JObject
            {
                ["schema"] = "draw-audit.unity.v1",
                ["frames"] = frames,
                ["recorderDrawCallsPerFrame"] = recorderDrawCalls,
                ["unityCountersPerFrame"] = counters,
                ["submittedCallsPerFrame"] = submitted,
                ["estimate"] = new JObject
                {
                    ["mainPass"] = mainCalls,
                    ["depthNormalsPrepass"] = depthNormals,
                    ["shadowPass"] = shadow,
                    ["offscreen"] = offscreen,
                    ["gameObjectRenderers"] = gameObjectRenderers,
                    ["total"] = estimated,
                    ["urpRemainder"] = recorderDrawCalls - estimated,
                    ["shadowCascades"] = cascades,
                },
                ["entries"] = new JArray(entries),
                ["renderers"] = renderers,
                ["canvases"] = canvases,
            };
        }
    }
}
