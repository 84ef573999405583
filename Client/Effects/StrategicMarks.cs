/*
 * Launch appends a mark to a fixed pool of eight, and Update advances an internal clock and drops
 * marks whose end time has passed. UploadAndDraw packs the live marks into a structured GPU buffer
 * and draws them as instanced procedural quads of six vertices each. Init must run before drawing,
 * since it creates the buffer, material and property block, and Shutdown releases them.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// Pulsing ground rings where strategic warheads will land, shown from launch
    /// until the flight time runs out, plus the silo plume at the launch pad.
    public sealed class StrategicMarks
    {
        public const int Capacity = 8;
        const uint MarkColor = 13911622u;               // 0xd44646.
        const float GroundEpsilon = 0.06f;
        const float PulseHz = 1.8f;
        const float AlphaMin = 0.3f;
        const float AlphaMax = 0.8f;
        public const float NuclearPlumeScale = 1.6f;

        static readonly int MarksId = Shader.PropertyToID("_TargetMarks");
        static readonly int ColorId = Shader.PropertyToID("_TargetMarkColor");

        readonly Mark[] marks = new Mark[Capacity];
        /// <summary>
        /// Staging array matching the buffer's 16-byte stride, with the centre in xyz and the
        /// radius in w.
        /// </summary>
        readonly Vector4[] gpu = new Vector4[Capacity];
        int live;
        GraphicsBuffer buffer;
        Material material;
        MaterialPropertyBlock props;
        /// <summary>
        /// Sum of every dt passed to Update; mark end times are measured on this clock.
        /// </summary>
        float clock;

        public int Live => live;

        public void Init()
        {
            // Seeded with the zeroed staging array so every slot starts empty.
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, 16);
            buffer.SetData(gpu);
            material = Fx.LoadMaterial("TargetMarksMaterial", "strategic marks");
            props = new MaterialPropertyBlock();
            live = 0;
            clock = 0f;
        }

        public void Shutdown()
        {
            buffer?.Release();
            buffer = null;
            if (material != null) Object.Destroy(material);
        }

        public void Clear() => live = 0;

        /// `impactGround` is the impact point on the ground, `flightS` the remaining
        /// flight time. When all slots are taken no mark is added, but the launch
        /// plume still shows.
        public void Launch(EffectsContext fx, Vector3 impactGround, float blastRadius, float flightS,
            Vector3 pad, bool nuclear)
        {
            if (live < Capacity)
                marks[live++] = new Mark
                {
                    Centre = impactGround + new Vector3(0f, GroundEpsilon, 0f),
                    Radius = Mathf.Max(0.5f, blastRadius),
                    Until = clock + Mathf.Max(1f / 60f, flightS),
                };

            if (!CoreBridge.VisibleAt(pad)) return;

            float k = nuclear ? NuclearPlumeScale : 1f;
            WebPresets.Emit(fx, WebPresets.SiloPlume, pad,
                Mathf.Max(1, Mathf.RoundToInt(WebPresets.SiloPlume.Count * k)));
        }

        public void Update(float dt)
        {
            clock += dt;
            // Removal swaps in the last live mark; walking backward means that mark was already
            // checked, so none is skipped, though mark order is not kept.
            for (int i = live - 1; i >= 0; i--)
                if (marks[i].Until <= clock)
                {
                    marks[i] = marks[live - 1];
                    live--;
                }
        }

        public void UploadAndDraw(Camera camera)
        {
            if (live == 0 || camera == null || material == null || buffer == null) return;

            for (int i = 0; i < Capacity; i++)
                gpu[i] = i < live
                    ? new Vector4(marks[i].Centre.x, marks[i].Centre.y, marks[i].Centre.z, marks[i].Radius)
                    : Vector4.zero;
            buffer.SetData(gpu);

            // Pulse runs from 0 to 1 at 1.8 cycles per second, so alpha swings between 0.3 and
            // 0.8; at pulse 0.5 alpha is 0.55.
            float pulse = (Mathf.Sin(clock * PulseHz * Mathf.PI * 2f) + 1f) * 0.5f;
            // The colour is converted to linear before it goes to the shader.
            Color line = Fx.ToColor(MarkColor).linear;
            props.SetBuffer(MarksId, buffer);
            props.SetVector(ColorId, new Vector4(line.r, line.g, line.b, AlphaMin + (AlphaMax - AlphaMin) * pulse));

            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
                matProps = props,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
            };
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, live);
            DrawAudit.Note(ref rp, null, 0, live, "procedural", "strategic marks");
        }

        struct Mark
        {
            public Vector3 Centre;
            public float Radius;
            public float Until;
        }
    }
}
