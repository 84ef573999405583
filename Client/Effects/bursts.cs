using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Effects
{
    /// Burst colour ramps. Each ramp is baked into Samples levels, one row per ramp, by
    /// interpolating between its stops in linear space.
    public static class BurstRamps
    {
        /// <summary>
        /// Column count of the ramp texture, and the number of samples baked per ramp. BurstPlayer
        /// sizes the ramp texture from it, so changing it changes the texture width too.
        /// </summary>
        public const int Samples = 32;

        /// One stop of a ramp: sRGB colour, light multiplier and cover (alpha).
        public readonly struct Stop
        {
            public readonly uint Rgb;
            public readonly float Light;
            public readonly float Cover;
            public Stop(uint rgb, float light, float cover)
            {
                Rgb = rgb;
                Light = light;
                Cover = cover;
            }
        }

        /// <summary>
        /// Cover defaults to 0, so stops that omit it bake alpha 0.
        /// </summary>
        private static Stop S(uint rgb, float light, float cover = 0f) => new Stop(rgb, light, cover);

        /// <summary>
        /// Order sets the row numbers: the row of each entry is its index here. Reordering
        /// renumbers every row. Each ramp needs at least one stop. If a name appears twice, the
        /// later row wins in the name map.
        /// </summary>
        public static readonly (string Name, Stop[] Stops)[] All =
        {
            ("flash",
                new[] { S(0xFFFFFF, 2.6f), S(0xFFF1C9, 1.8f), S(0xFFB347, 0.9f), S(0xE78000, 0.3f),
                        S(0x000000, 0f) }),
            ("flash-white",
                new[] { S(0xFFFFFF, 3.2f), S(0xFFFAF0, 2.4f), S(0xFFD9A0, 1.2f), S(0xE78000, 0.35f),
                        S(0x000000, 0f) }),
            ("afterglow",
                new[] { S(0xFFC070, 0.9f), S(0xFF9A30, 0.8f), S(0xE78000, 0.5f), S(0xA04000, 0.2f),
                        S(0x000000, 0f) }),
            ("fire",
                new[] { S(0xFFF4D6, 2f), S(0xFFC061, 1.6f), S(0xFF9A2A, 1.1f), S(0xE06A10, 0.55f, 0.08f),
                        S(0x40302A, 0.06f, 0.2f), S(0x202020, 0f) }),
            ("fire-dim",
                new[] { S(0xFFB050, 1f), S(0xFF8A24, 0.8f), S(0xC04A10, 0.4f, 0.1f), S(0x30282A, 0.03f, 0.25f),
                        S(0x202020, 0f) }),
            ("ember",
                new[] { S(0xFFFBE6, 2.4f), S(0xFFD27A, 1.8f), S(0xFF9A2E, 1.1f), S(0xE04A10, 0.5f),
                        S(0x000000, 0f) }),
            ("spark-white",
                new[] { S(0xFFFFFF, 2.4f), S(0xFFFFFF, 1.8f), S(0xFFFFFF, 1f), S(0xFFFFFF, 0.4f),
                        S(0x000000, 0f) }),
            ("ground-glow",
                new[] { S(0xFFD08A, 0.55f), S(0xFFA040, 0.35f), S(0xE78000, 0.14f),
                        S(0x000000, 0f) }),
            ("nuke-glow",
                new[] { S(0xFFF0D0, 1.1f), S(0xFFC070, 0.7f), S(0xE78000, 0.3f), S(0x803A08, 0.1f),
                        S(0x000000, 0f) }),
            ("ember-glow",
                new[] { S(0xFFB060, 0.6f), S(0xFF7A20, 0.45f), S(0xC04A10, 0.3f), S(0x802A08, 0.12f),
                        S(0x000000, 0f) }),
            ("shock",
                new[] { S(0xFFF6E0, 0.45f), S(0xFFE0B0, 0.28f), S(0xFFC080, 0.1f),
                        S(0x000000, 0f) }),
            ("shock-faint",
                new[] { S(0xFFF6E0, 0.25f), S(0xFFE8C8, 0.15f), S(0xFFD0A0, 0.05f),
                        S(0x000000, 0f) }),
            ("muzzle",
                new[] { S(0xFFFFFF, 2.6f), S(0xFFE2A0, 1.8f), S(0xFFA040, 0.8f),
                        S(0x000000, 0f) }),
            ("electric",
                new[] { S(0xFFFFFF, 2.6f), S(0xC8F8FF, 2f), S(0x0BE3FF, 1.4f), S(0x0A7FA8, 0.5f),
                        S(0x000000, 0f) }),
            ("electric-glow",
                new[] { S(0x9FF0FF, 0.6f), S(0x0BE3FF, 0.4f), S(0x0A7FA8, 0.12f),
                        S(0x000000, 0f) }),
            ("fusion",
                new[] { S(0xFFFFFF, 3f), S(0xF6C4FF, 2.2f), S(0xD808E7, 1.4f), S(0x6A0A80, 0.5f),
                        S(0x000000, 0f) }),
            ("fusion-glow",
                new[] { S(0xF0B0FF, 0.6f), S(0xD808E7, 0.4f), S(0x7A0A90, 0.15f),
                        S(0x000000, 0f) }),
            ("nuke-core",
                new[] { S(0xFFF0D0, 2f), S(0xFFC070, 1.6f), S(0xFF8A24, 1.1f), S(0xC04A10, 0.6f, 0.05f),
                        S(0x40302A, 0.1f, 0.2f), S(0x202020, 0f) }),
            ("smoke",
                new[] { S(0x80848A, 1f,0f), S(0x8A8E94, 1f,0.6f), S(0x989CA1, 1f,0.48f),
                        S(0xA4A7AB, 1f,0.3f), S(0xAEB0B3, 1f,0.13f), S(0xB4B6B8, 1f,0f) }),
            ("soot",
                new[] { S(0x4E5258, 1f,0f), S(0x585C62, 1f,0.74f), S(0x6A6E74, 1f,0.6f),
                        S(0x7C8085, 1f,0.4f), S(0x8A8D91, 1f,0.18f), S(0x909396, 1f,0f) }),
            ("dust",
                new[] { S(0xA8987E, 1f,0f), S(0xB0A086, 1f,0.45f), S(0xB6A890, 1f,0.33f),
                        S(0xBCB09C, 1f,0.18f), S(0xC0B6A6, 1f,0f) }),
            ("dirt",
                new[] { S(0x4A3D2E, 1f,1f), S(0x4A3D2E, 1f,1f), S(0x4A3D2E, 1f,1f),
                        S(0x4A3D2E, 1f,0.8f), S(0x4A3D2E, 1f,0f) }),
            ("rock",
                new[] { S(0x3B3631, 1f,1f), S(0x3B3631, 1f,1f), S(0x3B3631, 1f,1f),
                        S(0x3B3631, 1f,1f), S(0x3B3631, 1f,0f) }),
            ("debris",
                new[] { S(0x3A3F47, 1f,1f), S(0x3A3F47, 1f,1f), S(0x3A3F47, 1f,1f),
                        S(0x3A3F47, 1f,0.85f), S(0x3A3F47, 1f,0f) }),
            ("electric-ring",
                new[] { S(0xC8F8FF, 0.7f), S(0x0BE3FF, 0.45f), S(0x0A7FA8, 0.15f),
                        S(0x000000, 0f) }),
            ("fusion-ring",
                new[] { S(0xF6C4FF, 0.5f), S(0xD808E7, 0.3f), S(0x6A0A80, 0.1f),
                        S(0x000000, 0f) }),
            ("scorch",
                new[] { S(0x141210,1f,0.85f), S(0x141210,1f,0.85f), S(0x161412,1f,0.8f),
                        S(0x181614,1f,0.55f), S(0x1A1816,1f,0f) })
        };

        /// Bakes every ramp into RGBA floats, Samples per row, and outputs each name's row index.
        public static float[] Build(out Dictionary<string, int> rows)
        {
            rows = new Dictionary<string, int>();
            var pixels = new float[All.Length * Samples * 4];
            for (int r = 0; r < All.Length; r++)
            {
                rows[All[r].Name] = r;
                var stops = All[r].Stops;
                for (int i = 0; i < Samples; i++)
                {
                    // Spreads the samples evenly over the stop intervals. With 5 stops, i = 16
                    // gives f = 16/31*4 ≈ 2.06, so the sample sits 6% of the way from stop 2 to
                    // stop 3.
                    float f = i / (float)(Samples - 1) * (stops.Length - 1);
                    // The last sample lands exactly on the final stop (f = Length-1). The clamps
                    // keep a and b in range there, and for a single-stop ramp.
                    int a = Mathf.Min(stops.Length - 1, Mathf.FloorToInt(f));
                    int b = Mathf.Min(stops.Length - 1, a + 1);
                    // Stops are converted to linear before blending. Light can push channels above
                    // 1, which is why the bake is float rather than bytes.
                    Color c = Color.LerpUnclamped(Linear(stops[a]), Linear(stops[b]), f - a);
                    // Row-major, 4 floats per texel. Row 2, sample 5 starts at (2*32+5)*4 = 276.
                    int o = (r * Samples + i) * 4;
                    pixels[o] = c.r;
                    pixels[o + 1] = c.g;
                    pixels[o + 2] = c.b;
                    pixels[o + 3] = c.a;
                }
            }
            return pixels;
        }

        /// <summary>
        /// Light scales RGB only. Cover goes straight to alpha, with no gamma conversion. Bits
        /// above the low 24 of Rgb are ignored.
        /// </summary>
        private static Color Linear(Stop s) => new Color(
            Mathf.GammaToLinearSpace(((s.Rgb >> 16) & 0xFF) / 255f) * s.Light,
            Mathf.GammaToLinearSpace(((s.Rgb >> 8) & 0xFF) / 255f) * s.Light,
            Mathf.GammaToLinearSpace((s.Rgb & 0xFF) / 255f) * s.Light,
            s.Cover);
    }

    /// A value range. min == max is a fixed value; otherwise every Roll draws afresh in [min, max].
    public struct Span
    {
        public float Min;
        public float Max;
        public Span(float min, float max)
        {
            Min = min;
            Max = max;
        }
        /// <summary>
        /// When Min == Max the roll contributes nothing and Min comes back exactly.
        /// </summary>
        public float Roll() => Min + Fx.Rand() * (Max - Min);
        /// <summary>
        /// Lets a plain float stand for a fixed range, as in the field defaults below.
        /// </summary>
        public static implicit operator Span(float v) => new Span(v, v);
    }

    /// One layer of a burst.
    public sealed class BurstLayer
    {
        public string Id = "";
        public BurstKind Kind;

        /// Seconds until the layer fires, rolled for each copy.
        public Span Delay = 0f;

        /// How many independent hits this layer produces per launch.
        public int Copies = 1;

        /// Metres, scaled with the effect, spread around its position each burst.
        public float Spread;
        /// <summary>
        /// Zeroes the vertical part of the spread before the burst frame is applied, so an aimed
        /// burst spreads in a tilted plane.
        /// </summary>
        public bool Flat;
        public Vector3 Offset;

        /// Skipped when the burst is fired in the air.
        public bool GroundOnly;

        /// Atlas rectangles (UV 0..1, x y w h). Decal layers draw the first entry; particle
        /// layers pick one entry at random per particle.
        public Vector4[] Sprites;
        // particle only
        public Span Speed;
        public string Ramp = "";
        /// <summary>
        /// Rounded per emission and clamped to 1..64 particles.
        /// </summary>
        public Span Count = 1f;
        public Span Life = 1f;
        public float Drag = 0f;
        /// <summary>
        /// Multiplied by the burst scale when emitted. Drag, Grow and Ease are not scaled.
        /// </summary>
        public float Gravity;

        /// Launch axis in the burst's frame. Particles spread over a sphere when it is too short;
        /// quads fall back to up when it is zero.
        public Vector3 Axis;

        /// Half-angle in radians around the axis.
        public Span Cone = 0f;
        public Span Size = 1f;
        public Span Spin = 0f;
        public float Grow = 1f;
        public float Ease = 1f;
        public float Stretch;

        public float Lit;

        /// <summary>
        /// Multiplied by the burst scale per particle.
        /// </summary>
        public float Soft;
        /// <summary>
        /// Decal layers pass this to the record as 1 or 0.
        /// </summary>
        public bool Additive = true;

        /// Particles take the burst's tint when set.
        public bool Tintable;

        /// Row of the ramp texture this layer draws with.
        public int RampRow;

        /// Quad rects: the side (streak) sprite is drawn when Side has a width, the front
        /// sprite when Front has one.
        public Vector4 Front;
        public Vector4 Side;

        /// Streak length at size 1, in metres, rolled for each quad.
        public Span Length;

        /// Metres the front sprite sits ahead of the body.
        public float FrontOffset;

        /// The effect a spawn layer fires in its place.
        public string Effect;
    }

    public sealed class BurstEffect
    {
        public string Name;
        public BurstLayer[] Layers;
        /// <summary>
        /// Scorch radius is FlashRadius * 0.45 * scale. Zero or negative leaves no scorch.
        /// </summary>
        public float FlashRadius;

        /// 0xRRGGBB used as the tint when the burst is fired untinted.
        public uint DefaultTint;
    }

    /// A ring of structs in one GraphicsBuffer, drawn procedurally. Each frame uploads only the
    /// slots claimed since the last upload.
    public sealed class GpuRing<T> where T : struct
    {
        public readonly int Capacity;
        private readonly int verts;
        private readonly string label;
        private readonly string materialAsset;
        private readonly T[] cpu;
        /// <summary>
        /// Expiry time per slot, kept in step with cpu. Used only for LiveCount and never sent to
        /// the GPU.
        /// </summary>
        private readonly float[] expiry;
        private readonly int bufferId;
        private GraphicsBuffer buffer;
        private Material material;
        private MaterialPropertyBlock props;
        /// <summary>
        /// Next slot to claim. dirtyStart and dirtyCount describe the run claimed since the last
        /// upload, which may wrap past the end.
        /// </summary>
        private int head;
        private int dirtyStart;
        private int dirtyCount;

        /// <summary>
        /// Counts every claim and is never reset, not even by Clear.
        /// </summary>
        public int Spawned;

        public GpuRing(int capacity, int verts, string label, string materialAsset, string bufferName)
        {
            Capacity = capacity;
            this.verts = verts;
            this.label = label;
            this.materialAsset = materialAsset;
            bufferId = Shader.PropertyToID(bufferName);
            cpu = new T[capacity];
            expiry = new float[capacity];
        }

        public void Init()
        {
            // Stride comes from the managed struct layout and has to match the struct the shader
            // reads. The first SetData sends the zeroed array.
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, Marshal.SizeOf<T>());
            buffer.SetData(cpu);
            material = Fx.LoadMaterial(materialAsset, "Burst " + label);
            props = new MaterialPropertyBlock();
        }

        public void Shutdown()
        {
            buffer?.Release();
            buffer = null;
            if (material != null) UnityEngine.Object.Destroy(material);
        }

        /// Claims the next slot, overwriting the oldest, and returns it for writing.
        public ref T Next(float until)
        {
            int i = head;
            // A capacity of 0 would divide by zero here.
            head = (head + 1) % Capacity;
            // Consecutive claims take consecutive slots, so the dirty run only needs a start and a
            // length.
            if (dirtyCount == 0) dirtyStart = i;
            // More claims than Capacity between uploads saturate the count, and Upload then sends
            // the whole ring.
            if (dirtyCount < Capacity) dirtyCount++;
            Spawned++;
            expiry[i] = until;
            return ref cpu[i];
        }

        public int LiveCount(float now)
        {
            int n = 0;
            // Full scan of every slot. Never-claimed slots have expiry 0 and count as dead for any
            // now ≥ 0.
            for (int i = 0; i < Capacity; i++) if (expiry[i] > now) n++;
            return n;
        }

        public void Clear()
        {
            // head is left where it was. New claims continue from it and overwrite the cleared
            // slots in order.
            Array.Clear(cpu, 0, cpu.Length);
            Array.Clear(expiry, 0, expiry.Length);
            dirtyStart = 0;
            // Forces the next Upload to push the zeroed ring to the GPU.
            dirtyCount = Capacity;
        }

        /// Sends the claimed slots to the GPU. A run that wraps past the end takes two sends;
        /// a full ring uploads everything.
        public void Upload()
        {
            if (dirtyCount == 0 || buffer == null) return;
            if (dirtyCount >= Capacity)
            {
                buffer.SetData(cpu);
            }
            else
            {
                // Capacity 64, start 60, count 10: first = 4 (slots 60..63), rest = 6 (slots
                // 0..5).
                int first = Mathf.Min(dirtyCount, Capacity - dirtyStart);
                buffer.SetData(cpu, dirtyStart, dirtyStart, first);
                int rest = dirtyCount - first;
                if (rest > 0) buffer.SetData(cpu, 0, 0, rest);
            }
            dirtyCount = 0;
        }

        public void Draw(Camera camera, float time, Texture ramp, Texture atlas, float gain)
        {
            if (camera == null || material == null || buffer == null) return;
            props.SetBuffer(bufferId, buffer);
            props.SetFloat(BurstIds.Time, time);
            props.SetTexture(BurstIds.Ramp, ramp);
            props.SetTexture(BurstIds.Atlas, atlas);
            props.SetFloat(BurstIds.Gain, gain);
            var rp = new RenderParams(material)
            {
                // Bounds are worldwide: the vertex shader builds positions from a buffer, so
                // nothing on the CPU knows where a quad will end up.
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            // Draws all Capacity instances every frame, whether or not they are live or were ever
            // claimed.
            Graphics.RenderPrimitives(in rp, MeshTopology.Triangles, verts, Capacity);
            DrawAudit.Note(in rp, null, 0, Capacity, "procedural", label);
        }
    }

   internal static class BurstIds
    {
        /// <summary>
        /// These names must match the shader properties.
        /// </summary>
        public static readonly int Time = Shader.PropertyToID("_EffectsTime");
        public static readonly int Ramp = Shader.PropertyToID("_BurstRamp");
        public static readonly int Atlas = Shader.PropertyToID("_BurstAtlas");
        public static readonly int Gain = Shader.PropertyToID("_BurstGain");
    }
}
