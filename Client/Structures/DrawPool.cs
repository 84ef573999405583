/*
 * Collects one frame's instances of a mesh, submesh and material and draws them in one of two
 * ways, fixed at construction. When the material's shader has a buffer path, matrices and
 * per-instance data go into a segment of the shared InstanceStore and are drawn with
 * RenderMeshPrimitives from that buffer. Otherwise they fill fixed-size arrays, and each batch is
 * drawn with its own RenderMeshInstanced call. Jobs may fill reserved space; the next Add,
 * Reserve, Count change or Submit first completes the store's writers. Release hands the segments
 * back to the store.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    public sealed partial class DrawPool
    {
        private static readonly int OwnerColorId = Shader.PropertyToID("_OwnerColor");
        private static readonly int StateId = Shader.PropertyToID("_State");
        private static readonly int StructInstId = Shader.PropertyToID("_StructInst");
        private static readonly int StructInstBaseId = Shader.PropertyToID("_StructInstBase");
        /// <summary>
        /// Bounds large enough that neither draw path is culled by its world bounds, wherever the
        /// instances stand.
        /// </summary>
        private static readonly Bounds Everywhere = new Bounds(Vector3.zero, new Vector3(100000f, 100000f, 100000f));
        /// <summary>
        /// Instances per batch on the instanced path, where each batch is one draw call: 2500
        /// instances cost three calls, of 1023, 1023 and 454.
        /// </summary>
        public const int Batch = 1023;

        public readonly string Name;
        public readonly Mesh Mesh;
        public readonly int Submesh;
        public readonly Material Material;

        private DrawPool _ghost;
        /// <summary>
        /// Set on the first read even when no ghost can be built, so a failed build is not retried.
        /// </summary>
        private bool _ghostTried;
        public Material BackFaces;
        public readonly ShadowCastingMode Shadows;
        public readonly bool ReceiveShadows;
        /// <summary>
        /// When false, the instanced path drops owner and state, and its batches draw without a
        /// property block.
        /// </summary>
        public readonly bool PerInstanceData;
        public readonly bool Procedural;

        private InstanceSegment _segment;
        private readonly List<Matrix4x4[]> _matrices = new List<Matrix4x4[]>();
        // The per-instance data (owner color, visual state), kept parallel
        // to the matrices, one array per batch.
        private readonly List<Vector4[]> _owner = new List<Vector4[]>();
        private readonly List<Vector4[]> _state = new List<Vector4[]>();
        private readonly List<MaterialPropertyBlock> _blocks = new List<MaterialPropertyBlock>();
        private readonly MaterialPropertyBlock _procBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Instances written by Add on the instanced path. It also serves as the write cursor, so
        /// lowering Count makes later Adds overwrite the old slots.
        /// </summary>
        private int _instancedCount;

        // Instances written by jobs, which must complete before anything
        // else reads or writes this pool.
        private InstanceSegment _jobSegment;
        private bool _jobWriting;

        public int LastCount;

        /// <summary>
        /// The ghost overlay's pool, built lazily on first use: the same mesh
        /// with the hologram material for this pool's material.
        /// </summary>
        public DrawPool Ghost
        {
            get
            {
                if (_ghostTried)
                {
                    return _ghost;
                }
                _ghostTried = true;
                // Only buffer-path pools get a ghost. It is built with receiveShadows on and is
                // registered through PoolRegistry.
                if (!Procedural || Mesh == null)
                {
                    return null;
                }
                Material ghostMaterial = StructureAssets.HologramFor(Material);
                if (ghostMaterial == null)
                {
                    return null;
                }
                _ghost = PoolRegistry.Add(new DrawPool(Name + " ghost", Mesh, Submesh,
                    ghostMaterial, Shadows == ShadowCastingMode.On, true));
                return _ghost;
            }
        }

        /// <summary>Instances placed this frame. Writable down, so a caller overlaying a base pool across frames can undo instances that were not repeated rather than leaving them where they last stood.</summary>
        public int Count
        {
            get
            {
                if (!Procedural)
                {
                    // On the instanced path, job-written instances live in their own segment and
                    // count after the Add-written ones.
                    return _instancedCount + (_jobSegment != null ? _jobSegment.Count : 0);
                }
                // On the buffer path, Add and job writes share one segment, so its count is the
                // whole total.
                return _segment == null ? 0 : _segment.Count;
            }
            set
            {
                // Jobs may still be writing into the segments being truncated, so they must finish
                // first.
                if (_jobWriting)
                {
                    WaitForJobs();
                }
                if (Procedural)
                {
                    _segment?.Truncate(value);
                    return;
                }
                // Trimming within the job part keeps every Add-written instance. With 10 added and
                // 5 from jobs, Count = 12 leaves 2 job instances, while Count = 7 drops all job
                // instances and moves the cursor back to 7.
                if (value >= _instancedCount)
                {
                    _jobSegment?.Truncate(value - _instancedCount);
                    return;
                }
                _instancedCount = value;
                _jobSegment?.Clear();
            }
        }

        public DrawPool(string name, Mesh mesh, int submesh, Material material, bool castShadows,
            bool receiveShadows = true, bool perInstanceData = true)
        {
            Name = name;
            Mesh = mesh;
            Submesh = submesh;
            Material = material;
            Shadows = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            ReceiveShadows = receiveShadows;
            PerInstanceData = perInstanceData;
            // Readonly and derived from the shader, so every other member branches on this one
            // value.
            Procedural = material != null && StructureAssets.HasBufferPath(material.shader);
        }

        public void Add(in Matrix4x4 matrix, in Vector4 owner, in Vector4 state)
        {
            if (_jobWriting)
            {
                WaitForJobs();
            }
            if (Procedural)
            {
                Segment.Add(in matrix, in owner, in state);
                return;
            }
            AddInstanced(in matrix, in owner, in state);
        }

        private void AddInstanced(in Matrix4x4 matrix, in Vector4 owner, in Vector4 state)
        {
            // Splits the running count into batch and slot. Instance 1023 goes to batch 1, slot 0,
            // which triggers Grow while only one batch exists.
            int batch = _instancedCount / Batch;
            int slot = _instancedCount - batch * Batch;
            if (batch == _matrices.Count)
            {
                Grow();
            }
            _matrices[batch][slot] = matrix;
            if (PerInstanceData)
            {
                _owner[batch][slot] = owner;
                _state[batch][slot] = state;
            }
            _instancedCount++;
        }

        /// <summary>
        /// Procedural matrices and per-instance data share one segment.
        /// </summary>
        private InstanceSegment Segment
        {
            get
            {
                // Created on first use from the shared store; it holds matrices, owner and state
                // together.
                return _segment ?? (_segment = InstanceStore.Shared.CreateSegment(256));
            }
        }

        /// <summary>
        /// Space in the buffer segment to write directly.
        /// </summary>
        public NativeArray<InstanceData> Reserve(int count)
        {
            // Direct reservation exists only on the buffer path; instanced pools take Add or
            // ReserveForJob.
            if (!Procedural)
            {
                throw new System.InvalidOperationException(Name + " has no buffer path");
            }
            if (_jobWriting)
            {
                WaitForJobs();
            }
            return Segment.Reserve(count);
        }

        /// <summary>
        /// Reserve for a job to fill; the next access to this pool waits for
        /// the writers to complete.
        /// </summary>
        public NativeArray<InstanceData> ReserveForJob(int count)
        {
            if (_jobWriting)
            {
                WaitForJobs();
            }
            // Set before reserving, so the next call on this pool waits for the job that fills
            // this space.
            _jobWriting = true;
            if (Procedural)
            {
                return Segment.Reserve(count);
            }
            if (_jobSegment == null)
            {
                // Instanced pools have no segment of their own, so job output gets a separate one
                // on first use.
                _jobSegment = InstanceStore.Shared.CreateSegment(256);
            }
            return _jobSegment.Reserve(count);
        }

        private void WaitForJobs()
        {
            // Completes the shared store's writers as a whole, then clears the flag so later calls
            // skip the wait.
            InstanceStore.Shared.CompleteWriters();
            _jobWriting = false;
        }

        public void Add(in Matrix4x4 matrix)
        {
            // Defaults to a white, fully opaque owner color and a state of (1, 1, 1, 0).
            Vector4 owner = new Vector4(1f, 1f, 1f, 1f), state = new Vector4(1f, 1f, 1f, 0f);
            Add(in matrix, in owner, in state);
        }

        private void Grow()
        {
            // Adds one entry to every parallel list, including owner and state when
            // PerInstanceData is off, so batch indices line up across all four.
            _matrices.Add(new Matrix4x4[Batch]);
            _owner.Add(new Vector4[Batch]);
            _state.Add(new Vector4[Batch]);
            _blocks.Add(new MaterialPropertyBlock());
        }

        /// <summary>
        /// Draws what Add placed this frame and reports the draw calls it
        /// cost. No-op while empty.
        /// </summary>
        public int Submit(Camera camera)
        {
            if (_jobWriting)
            {
                WaitForJobs();
            }
            // Waiting first ensures the count read here includes everything the jobs wrote.
            int count = Count;
            if (count == 0 || Mesh == null || Material == null)
            {
                return 0;
            }
            if (!Procedural && _jobSegment != null && _jobSegment.Count > 0)
            {
                // The batch loop below walks only the first _instancedCount matrices, so
                // job-written instances are handed to TakeJobInstances before it runs.
                TakeJobInstances();
            }

            if (Procedural)
            {
                // Place yields the buffer and this segment's first index in it, and both passes
                // read the instances through that one block.
                InstanceStore.Shared.Place(_segment, out GraphicsBuffer buffer, out int baseInstance);
                _procBlock.SetBuffer(StructInstId, buffer);
                _procBlock.SetInteger(StructInstBaseId, baseInstance);
                // Back faces, when set, draw first from the same instances, which makes the call
                // count two.
                if (BackFaces != null)
                {
                    var backParams = new RenderParams(BackFaces)
                    {
                        camera = camera,
                        shadowCastingMode = Shadows,
                        receiveShadows = ReceiveShadows,
                        worldBounds = Everywhere,
                        matProps = _procBlock
                    };
                    Graphics.RenderMeshPrimitives(in backParams, Mesh, Submesh, count);
                    DrawAudit.Note(in backParams, Mesh, Submesh, count, "primitives", Name);
                }
                var frontParams = new RenderParams(Material)
                {
                    camera = camera,
                    shadowCastingMode = Shadows,
                    receiveShadows = ReceiveShadows,
                    worldBounds = Everywhere,
                    matProps = _procBlock
                };
                Graphics.RenderMeshPrimitives(in frontParams, Mesh, Submesh, count);
                DrawAudit.Note(in frontParams, Mesh, Submesh, count, "primitives", Name);
                return BackFaces != null ? 2 : 1;
            }

            int calls = 0;
            // Because calls grows by one per batch, it also indexes the matrix arrays and blocks.
            for (int i = 0; i < _instancedCount; i += Batch)
            {
                int run = Mathf.Min(Batch, _instancedCount - i);
                var batchParams = new RenderParams(Material)
                {
                    camera = camera,
                    shadowCastingMode = Shadows,
                    receiveShadows = ReceiveShadows,
                    worldBounds = Everywhere
                };
                if (PerInstanceData)
                {
                    int batch = calls;
                    var block = _blocks[batch];
                    // Each batch owns its block and is sent full Batch-length arrays; slots beyond
                    // run are sent but not drawn.
                    block.SetVectorArray(OwnerColorId, _owner[batch]);
                    block.SetVectorArray(StateId, _state[batch]);
                    batchParams.matProps = block;
                }
                Graphics.RenderMeshInstanced(in batchParams, Mesh, Submesh, _matrices[calls], run, 0);
                DrawAudit.Note(in batchParams, Mesh, Submesh, run, "instanced", Name);
                calls++;
            }
            return calls;
        }

        /// <summary>
        /// The pool is free, not pinned: its buffer returns to the store.
        /// </summary>
        public void Release()
        {
            // Both segments go back to the store and are recreated on next use, and the job flag
            // is cleared so no wait is attempted on them.
            _jobWriting = false;
            if (_jobSegment != null)
            {
                InstanceStore.Shared.Release(_jobSegment);
                _jobSegment = null;
            }
            if (_segment == null)
            {
                return;
            }
            InstanceStore.Shared.Release(_segment);
            _segment = null;
        }
    }
}
