/*
 * Add writes streaks into a CPU array up to Capacity, and Upload copies the filled prefix to a
 * structured GPU buffer. Draw renders each streak as a six-vertex procedural quad that reads the
 * buffer. Init must run first, since it creates the buffer and the material, and, depending on
 * mode, a glow copy of the material or one property block per slot. Count is reset only by Clear,
 * and Peak keeps the highest Count seen at upload.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// A capped list of streaks, uploaded to a GPU buffer and drawn procedurally:
    /// in one batch, one draw per streak, or as a core pass plus a glow pass.
    public sealed class StreakList
    {
        static readonly int StreaksId = Shader.PropertyToID("_Streaks");
        static readonly int BaseId = Shader.PropertyToID("_Base");

        public readonly int Capacity;
        readonly string label;
        /// <summary>
        /// Fixed at construction; Init and Draw branch on it.
        /// </summary>
        readonly StreakDraw mode;

        readonly GpuStreak[] cpu;
        GraphicsBuffer buffer;
        Material material;
        Material glowMaterial;
        MaterialPropertyBlock props;
        MaterialPropertyBlock[] perStreak;
        public int Count;
        public int Peak;

        public StreakList(int capacity = 4096, string label = "streaks", StreakDraw mode = StreakDraw.Batched)
        {
            Capacity = capacity;
            this.label = label;
            this.mode = mode;
            cpu = new GpuStreak[capacity];
        }

        public void Init()
        {
            // The stride is the marshalled size of GpuStreak, so each element lines up with the
            // struct the shader reads.
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, Marshal.SizeOf<GpuStreak>());
            material = Fx.LoadMaterial("StreaksMaterial", "EffectStreaks " + label);
            props = new MaterialPropertyBlock();
            if (material != null && mode == StreakDraw.CoreAndGlow)
            {
                // _Part is set on the main material before it is copied, then overridden on the
                // copy, so the core pass uses 1 and the glow pass uses 2.
                material.SetFloat("_Part", 1f);
                glowMaterial = new Material(material) { name = material.name + " glow" };
                glowMaterial.SetFloat("_Part", 2f);
            }
            if (mode == StreakDraw.PerStreak)
            {
                // One block per slot, each fixing _Base to its index so a single-instance draw
                // reads streak i; all of them are built here once, not in Draw.
                perStreak = new MaterialPropertyBlock[Capacity];
                for (int i = 0; i < Capacity; i++)
                {
                    perStreak[i] = new MaterialPropertyBlock();
                    perStreak[i].SetFloat(BaseId, i);
                }
            }
        }

        public void Shutdown()
        {
            buffer?.Release();
            buffer = null;
            if (material != null) Object.Destroy(material);
            if (glowMaterial != null) Object.Destroy(glowMaterial);
        }

        public void Clear() => Count = 0;
        public GpuStreak At(int i) => cpu[i];

        public void Add(Vector3 a, Vector3 b, float width, float core, uint color, float intensity, float alphaA, float alphaB)
        {
            // Streaks beyond capacity are dropped without notice.
            if (Count >= Capacity) return;
            ref var s = ref cpu[Count++];
            s.A = a; s.B = b; s.Width = width; s.Core = core; s.Color = color;
            s.Intensity = intensity; s.AlphaA = alphaA; s.AlphaB = alphaB;
        }

        public void Upload()
        {
            if (Count > Peak) Peak = Count;
            // Only the first Count entries are copied; with Count 0 the buffer keeps its earlier
            // contents.
            if (Count > 0) buffer.SetData(cpu, 0, 0, Count);
        }

        public void Draw(Camera camera)
        {
            // Draw uses whatever Upload last sent, so Upload has to follow the frame's Add calls.
            if (Count == 0 || camera == null || material == null) return;
            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
            };
            if (mode == StreakDraw.PerStreak)
            {
                for (int i = 0; i < Count; i++)
                {
                    var pb = perStreak[i];
                    // The buffer is bound on every draw because each slot has its own block.
                    pb.SetBuffer(StreaksId, buffer);
                    rp.matProps = pb;
                    Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, 1);
                    DrawAudit.Note(ref rp, null, 0, 1, "procedural", label);
                }
                return;
            }

            props.SetBuffer(StreaksId, buffer);
            // _Base 0 lets instance i read element i within a single draw of Count instances.
            props.SetFloat(BaseId, 0f);
            rp.matProps = props;
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, Count);
            DrawAudit.Note(ref rp, null, 0, Count, "procedural", label);
            // The glow material exists only in core-and-glow mode when the main material loaded;
            // it draws the same instances again after the core pass.
            if (glowMaterial != null)
            {
                rp.material = glowMaterial;
                Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, Count);
                DrawAudit.Note(ref rp, null, 0, Count, "procedural", label + " glow");
            }
        }
    }
}
