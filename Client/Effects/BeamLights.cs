/*
 * Collects beam segments as candidate lights, keeps the 32 nearest a point the camera looks at,
 * uploads them as global shader arrays with a bounding box, and draws every candidate as an
 * instanced procedural glow. Init must run first, then callers Add segments and call
 * PublishAndDraw once per frame. Only Clear resets the candidate count; PublishAndDraw does not.
 * Add keys each segment by its distance to the view centre from the previous PublishAndDraw, and
 * Publish sorts on that key.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Perimeter.Client.Effects {

// <summary>Real light for the weapons that fire beams.</summary>
// <remarks>
// "-beamLight 0" on the command line switches the lights off.
// Segments are published as world-space globals: the nearest 32 to the view centre are lit.
// </remarks>
public sealed class BeamLights {
    public const int MaxLights = 32;
    private const int Capacity = 512;
    private const float GlowGain = 0.35f;
    private const float GlowWidth = 0.55f;
    /// <summary>
    /// Lights stay on unless "-beamLight" is directly followed by "0"; a trailing "-beamLight" with
    /// nothing after it, or any other value, leaves them on.
    /// </summary>
    private static bool ReadSwitch() {
        var a = System.Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, "-beamLight");
        return i < 0 || i + 1 >= a.Length || a[i + 1] != "0";
    }
    public static readonly bool Enabled = ReadSwitch();

    private static readonly int SphereId = Shader.PropertyToID("_BeamLightSphere");
    private static readonly int AId = Shader.PropertyToID("_BeamLightA");
    private static readonly int BId = Shader.PropertyToID("_BeamLightB");
    private static readonly int ColorId = Shader.PropertyToID("_BeamLightColor");
    private static readonly int MinId = Shader.PropertyToID("_BeamLightBoundsMin");
    private static readonly int MaxId = Shader.PropertyToID("_BeamLightBoundsMax");
    private static readonly int GlowId = Shader.PropertyToID("_BeamGlows");

    // Candidates that lose the nearest-32 sort light nothing.
    private struct Candidate {
        public Vector3 A, B, Color;
        public float Radius, Key;
    }
    /// <summary>
    /// Every segment accepted since the last Clear; Add takes no more once 512 are stored.
    /// </summary>
    private readonly Candidate[] candidates = new Candidate[Capacity];
    /// <summary>
    /// Indices into candidates for the lit segments, kept in ascending Key order, so the last
    /// filled slot is the farthest.
    /// </summary>
    private readonly int[] picked = new int[MaxLights];

    /// <summary>
    /// Per-slot shader data; slots at or beyond the lit count keep whatever an earlier publish
    /// wrote.
    /// </summary>
    private readonly Vector4[] sphere = new Vector4[MaxLights];
    private readonly Vector4[] segA = new Vector4[MaxLights];
    private readonly Vector4[] segB = new Vector4[MaxLights];
    private readonly Vector4[] color = new Vector4[MaxLights];

    private int count;
    /// <summary>
    /// True while the globals hold segments from a publish, so a run of empty frames zeroes the
    /// bounds only once.
    /// </summary>
    private bool published;
    private Vector3 viewCentre;

    public int Count => count;
    /// <summary>
    /// Peak is the largest candidate count seen; Lit is how many slots the last Publish filled.
    /// </summary>
    public int Peak, Lit;

    public void Init() {
        Clear();
        // A zeroed bounds vector fails the renderer's AABB early-out, so stale copies from a
        // previous run can never waste a fragment loop before the first publish.
        Shader.SetGlobalVectorArray(SphereId, sphere);
        Shader.SetGlobalVectorArray(AId, segA);
        Shader.SetGlobalVectorArray(BId, segB);
        Shader.SetGlobalVectorArray(ColorId, color);
        Shader.SetGlobalVector(MinId, Vector4.zero);
        Shader.SetGlobalVector(MaxId, Vector4.zero);
        if (!Enabled) return;
        // One structured element per candidate slot, so Draw can upload the whole candidate list.
        buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity,
            Marshal.SizeOf<GpuBeamGlow>());
        material = Fx.LoadMaterial("BeamGlowMaterial", "EffectBeamGlow");
        props = new MaterialPropertyBlock();
    }

    private GraphicsBuffer buffer;
    private Material material;
    private MaterialPropertyBlock props;
    private readonly GpuBeamGlow[] glow = new GpuBeamGlow[Capacity];
    private const int GlowVertices = 144;

    // Per-kind strength, and the radius used when the caller gives none.
    private static readonly float[] Intensity = { 0.5f, 0.6f, 0.7f, 0.7f, 0.6f, 1.2f, 0.2f, 0.2f, 0.2f };
    /// <summary>
    /// Both tables are indexed by (int)kind, so a kind must map to 0 through 8; kind 5, for
    /// example, gives strength 1.2 and default radius 3.5.
    /// </summary>
    private static readonly float[] Radius = { 1.6f, 1.8f, 2.2f, 2.2f, 2f, 3.5f, 1.1f, 1f, 1f };

    public void Shutdown() {
        // Nothing reads a zeroed bounds vector, whether or not this run published.
        Shader.SetGlobalVector(MinId, Vector4.zero);
        // The null-conditional release and the null test let Shutdown run even when Init returned
        // early with lights disabled.
        buffer?.Release();
        buffer = null;
        if (material != null) UnityEngine.Object.Destroy(material);
    }

    public void Clear() => count = 0;

    public void Add(Vector3 a, Vector3 b, uint packed, BeamLightKind kind, float level) =>
        Add(a, b, packed, kind, level, Radius[(int)kind]);
    public void Add(Vector3 a, Vector3 b, uint packed, BeamLightKind kind, float level, float radius) {
        // The segment is dropped when lights are off, the list is full, level is at or below 0.01,
        // or neither end passes CoreBridge.VisibleAt.
        if (!Enabled || count >= Capacity || level <= 0.01f) return;
        if (!CoreBridge.VisibleAt(a) && !CoreBridge.VisibleAt(b)) return;
        // Level is capped at 1 and byte channels are divided by 255: for kind 0 at level 1, a
        // channel byte of 255 gives 255 × 0.5 / 255 = 0.5.
        float scale = Intensity[(int)kind] * Mathf.Min(level, 1f) / 255f;
        ref var c = ref candidates[count++];
        c.A = a; c.B = b;
        // Bits 0–7, 8–15 and 16–23 of packed become x, y and z; the top byte is ignored.
        c.Color = new Vector3((packed & 0xFFu) * scale, (packed >> 8 & 0xFFu) * scale, (packed >> 16 & 0xFFu) * scale);
        c.Radius = radius;
        // Uses the viewCentre from the last PublishAndDraw, so keys lag the camera by one call.
        c.Key = SegmentDistanceSq(viewCentre, a, b);
    }

    public void PublishAndDraw(Camera camera) {
        if (!Enabled) return;
        if (camera != null) {
            var t = camera.transform;
            Vector3 f = t.forward; Vector3 eye = t.position;
            // 20 m ahead if the camera is level or aiming away from the ground.
            viewCentre = f.y < -0.05f ? eye + f * (-eye.y / f.y) : eye + f * 20f;
        }
        // Recorded before the early-out or a frame with no beams reads as zero lights that were asked for.
        if (count > Peak) Peak = count;
        Publish();
        Draw(camera);
    }

    /// <summary>
    /// Clamps the projection of p onto a–b: for p = (0,1,0), a = (−1,0,0), b = (1,0,0), t = 2 / 4 =
    /// 0.5, so the closest point is the origin and the result is 1. A segment no longer than 0.001
    /// counts as the point a.
    /// </summary>
    private static float SegmentDistanceSq(Vector3 p, Vector3 a, Vector3 b) {
        var ab = b - a;
        float len = ab.sqrMagnitude;
        float t = len > 1.0e-6f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / len) : 0f;
        return (a + ab * t - p).sqrMagnitude;
    }

    private void Publish() {
        int n = 0;
        // Bounded insertion sort: once full, a candidate that is not strictly nearer than the
        // farthest kept one is skipped. Otherwise it takes the last slot and shifts down past
        // farther entries. On equal keys, the earlier-added segment stays ahead.
        for (int i = 0; i < count; i++) {
            float key = candidates[i].Key;
            if (n == MaxLights && key >= candidates[picked[n - 1]].Key) continue;
            int slot = n < MaxLights ? n++ : MaxLights - 1;
            while (slot > 0 && candidates[picked[slot - 1]].Key > key) { picked[slot] = picked[slot - 1]; slot--; }
            picked[slot] = i;
        }
        Lit = n;
        if (n == 0) {
            // No-beam frames cost nothing: no fill, no array upload, no draw. A zero bounds
            // vector fails the renderer's AABB early-out, so stale segments cannot light anything.
            if (published) Shader.SetGlobalVector(MinId, Vector4.zero);
            published = false;
            return;
        }
        var lo = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        var hi = -lo;
        // The box is the union of each segment's endpoint box grown by its radius. The sphere w is
        // the squared reach: a 4-unit segment with radius 2 gives (2 + 2)² = 16.
        for (int k = 0; k < n; k++) {
            var c = candidates[picked[k]];
            var r = new Vector3(c.Radius, c.Radius, c.Radius);
            lo = Vector3.Min(lo, Vector3.Min(c.A, c.B) - r);
            hi = Vector3.Max(hi, Vector3.Max(c.A, c.B) + r);
            var m = (c.A + c.B) * 0.5f;
            float outer = (c.B - c.A).magnitude * 0.5f + c.Radius;
            sphere[k] = new Vector4(m.x, m.y, m.z, outer * outer);
            segA[k] = new Vector4(c.A.x, c.A.y, c.A.z, 0f);
            // w holds 1 / radius².
            segB[k] = new Vector4(c.B.x, c.B.y, c.B.z, 1f / (c.Radius * c.Radius));
            color[k] = new Vector4(c.Color.x, c.Color.y, c.Color.z, 0f);
        }
        Shader.SetGlobalVectorArray(SphereId, sphere);
        Shader.SetGlobalVectorArray(AId, segA);
        Shader.SetGlobalVectorArray(BId, segB);
        Shader.SetGlobalVectorArray(ColorId, color);
        // The lower bound's w carries the lit count n.
        Shader.SetGlobalVector(MinId, new Vector4(lo.x, lo.y, lo.z, n));
        Shader.SetGlobalVector(MaxId, new Vector4(hi.x, hi.y, hi.z, 0f));
        published = true;
    }

    private void Draw(Camera camera) {
        if (count == 0 || camera == null || material == null || EffectsContext.NoVfxDraw) return;
        // Every candidate glows, not only the nearest 32, at GlowWidth of its light radius and
        // GlowGain of its colour.
        for (int i = 0; i < count; i++) {
            var c = candidates[i];
            ref var g = ref glow[i];
            g.A = c.A; g.B = c.B;
            g.Radius = c.Radius * GlowWidth;
            g.Color = c.Color * GlowGain;
        }
        buffer.SetData(glow, 0, 0, count);
        props.SetBuffer(GlowId, buffer);
        var rp = new RenderParams(material) {
            camera = camera,
            worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
            shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
            receiveShadows = false,
            matProps = props,
        };
        // Draws GlowVertices non-indexed triangle vertices per instance. The oversized world
        // bounds keep the draw from being culled.
        Graphics.RenderPrimitives(rp, MeshTopology.Triangles, GlowVertices, count);
        DrawAudit.Note(rp, null, 0, count, "procedural", "beam glow");
    }
}
}
