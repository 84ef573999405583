/*
 * Collects beam records in a CPU array during the frame, copies them into a structured
 * GraphicsBuffer and draws them all with a single procedural call. Each frame the caller should
 * Clear, Add the beams, Upload and then Draw. When LaserLook is disabled, Init creates no buffer,
 * so Add drops every beam and Draw returns early. Peak records the largest count seen at upload.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Effects
{
    public sealed class LaserBeamList
    {
        public readonly int Capacity;
        private static readonly int LasersId = Shader.PropertyToID("_Lasers");

        private readonly GpuLaser[] cpu;
        private GraphicsBuffer buffer;
        private Material material;
        private MaterialPropertyBlock props;

        /// <summary>
        /// Number of filled entries at the front of cpu; Clear resets it without touching the data.
        /// </summary>
        public int Count;
        public int Peak;

        public LaserBeamList(int capacity = 2048)
        {
            Capacity = capacity;
            cpu = new GpuLaser[capacity];
        }

        public void Init()
        {
            if (!LaserLook.Enabled)
                return;
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity,
                System.Runtime.InteropServices.Marshal.SizeOf<GpuLaser>());
            material = Fx.LoadMaterial("LaserBeamsMaterial", "EffectLaserBeams");
            props = new MaterialPropertyBlock();
        }

        public void Shutdown()
        {
            buffer?.Release();
            buffer = null;
            if (material != null)
                UnityEngine.Object.Destroy(material);
        }

        public void Clear() => Count = 0;

        public void Add(Vector3 a, Vector3 b, float width, float core, uint color,
            float intensity, float alphaA, float alphaB, float seed, float noise,
            float scroll, float motes, float swirl, float flat)
        {
            // Beams past capacity, or any beam when no buffer exists, are dropped silently.
            if (Count >= Capacity || buffer == null)
                return;
            ref var v = ref cpu[Count++];
            v.A = a; v.B = b; v.Width = width; v.Core = core; v.Color = color;
            v.Intensity = intensity; v.AlphaA = alphaA; v.AlphaB = alphaB;
            v.Seed = seed; v.Noise = noise; v.Scroll = scroll; v.Motes = motes;
            v.Swirl = swirl; v.Flat = flat;
        }

        public void Upload()
        {
            if (Count > Peak)
                Peak = Count;
            // Only the first Count entries are copied to the GPU.
            if (Count > 0)
                buffer.SetData(cpu, 0, 0, Count);
        }

        public void Draw(Camera camera)
        {
            if (Count == 0 || camera == null || material == null)
                return;
            props.SetBuffer(LasersId, buffer);
            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000, 100000, 100000)),
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false,
                matProps = props,
            };
            // Six triangle-list vertices per instance, one instance per beam.
            Graphics.RenderPrimitives(in rp, MeshTopology.Triangles, 6, Count);
            DrawAudit.Note(in rp, null, 0, Count, "procedural", "laser beams");
        }
    }
}
