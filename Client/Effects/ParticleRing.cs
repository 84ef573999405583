/*
 * Keeps a fixed-size ring of particles on the CPU, copies it into a structured GraphicsBuffer, and
 * draws every slot each frame as procedural triangles. Callers take slots from Next and fill them.
 * Upload then copies only the slots written since the last upload, and Draw binds the buffer and a
 * time value for the shader. Init must run before Upload or Draw because it creates the buffer and
 * materials; Shutdown frees them.
 */
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
namespace Perimeter.Client.Effects
{
    public sealed class ParticleRing
    {
        /// <summary>
        /// Set once at construction. After head wraps, the oldest slots are handed out again.
        /// </summary>
        public readonly int Capacity;
        public const int DefaultCapacity = 8192;
        static readonly int ParticlesId = Shader.PropertyToID("_Particles");
        static readonly int TimeId = Shader.PropertyToID("_EffectsTime");
        readonly string label;
        /// <summary>
        /// When set, Init makes a second material that culls front faces, so both sides of each
        /// particle are drawn.
        /// </summary>
        readonly bool twoSided;
        readonly GpuParticle[] cpu;
        GraphicsBuffer buffer;
        Material material;
        Material backMaterial;
        MaterialPropertyBlock props;
        int head;
        /// <summary>
        /// Together with dirtyCount, marks the run of slots written since the last Upload. The run
        /// starts at the first slot written and may wrap past the end of the array.
        /// </summary>
        int dirtyStart;
        int dirtyCount;
        public int Spawned;
        public ParticleRing(int capacity = DefaultCapacity, string label = "vfxParticles", bool twoSided = false)
        {
            Capacity = capacity;
            this.label = label;
            this.twoSided = twoSided;
            cpu = new GpuParticle[capacity];
        }
        public void Init()
        {
            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, Capacity, Marshal.SizeOf<GpuParticle>());
            // Uploads the zeroed array first, so slots that were never written hold defined data.
            buffer.SetData(cpu);
            material = Fx.LoadMaterial("ParticlesMaterial", "EffectParticles " + label);
            if (twoSided && material != null)
            {
                backMaterial = new Material(material)
                {
                    name = material.name + " back"
                };
                // The back material culls front faces and the main one culls back faces; Draw uses
                // them in two passes.
                backMaterial.SetFloat("_Cull", (float)CullMode.Front);
                material.SetFloat("_Cull", (float)CullMode.Back);
            }
            props = new MaterialPropertyBlock();
        }
        public void Shutdown()
        {
            buffer?.Release();
            buffer = null;
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            if (backMaterial != null)
            {
                UnityEngine.Object.Destroy(backMaterial);
            }
        }
        /// <summary>
        /// Returns a reference into the CPU array, which the caller fills before the next Upload.
        /// dirtyCount stops at Capacity, because at that point the whole array is sent anyway.
        /// </summary>
        public ref GpuParticle Next()
        {
            int slot = head;
            head = (head + 1) % Capacity;
            if (dirtyCount == 0)
            {
                dirtyStart = slot;
            }
            if (dirtyCount < Capacity)
            {
                dirtyCount++;
            }
            Spawned++;
            return ref cpu[slot];
        }
        public void Upload()
        {
            if (dirtyCount == 0)
            {
                return;
            }
            if (dirtyCount >= Capacity)
            {
                buffer.SetData(cpu);
            }
            else
            {
                // Splits a wrapped run into two copies. For example, with Capacity 8192,
                // dirtyStart 8190 and dirtyCount 5, run is 2 and copies slots 8190–8191, and
                // wrapped is 3 and copies slots 0–2.
                int run = Mathf.Min(dirtyCount, Capacity - dirtyStart);
                buffer.SetData(cpu, dirtyStart, dirtyStart, run);
                int wrapped = dirtyCount - run;
                if (wrapped > 0)
                {
                    buffer.SetData(cpu, 0, 0, wrapped);
                }
            }
            dirtyCount = 0;
        }
        public void Draw(Camera camera, float time)
        {
            if (camera == null || material == null)
            {
                return;
            }
            props.SetBuffer(ParticlesId, buffer);
            props.SetFloat(TimeId, time);
            // The very large bounds keep the draw from being culled, since particle positions come
            // from the buffer and not from a mesh.
            var rp = new RenderParams(material)
            {
                camera = camera,
                worldBounds = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f)),
                matProps = props,
                shadowCastingMode = ShadowCastingMode.Off,
                receiveShadows = false
            };
            if (backMaterial != null)
            {
                var back = rp;
                back.material = backMaterial;
                // Every slot is drawn, written or not, with six vertices each. The back faces are
                // drawn first and the front pass follows.
                Graphics.RenderPrimitives(back, MeshTopology.Triangles, 6, Capacity);
                DrawAudit.Note(back, null, 0, Capacity, "procedural", label);
            }
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, 6, Capacity);
            DrawAudit.Note(rp, null, 0, Capacity, "procedural", label);
        }
    }
}
