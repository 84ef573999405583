using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client
{
    /// <summary>
    /// One instance's GPU record: three rows of the affine matrix and the per-instance
    /// owner colour and state.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InstanceData
    {
        /// <summary>
        /// Field order is the GPU layout. Five float4 take 5 x 16 = 80 bytes, which Stride must
        /// match. The matrix's fourth row is not stored.
        /// </summary>
        public float4 r0, r1, r2, owner, state;
        public const int Stride = 80;

        public InstanceData(in Matrix4x4 m, in Vector4 owner, in Vector4 state)
        {
            r0 = new float4(m.m00, m.m01, m.m02, m.m03);
            r1 = new float4(m.m10, m.m11, m.m12, m.m13);
            r2 = new float4(m.m20, m.m21, m.m22, m.m23);
            this.owner = owner;
            this.state = state;
        }

        public Matrix4x4 Matrix
        {
            get
            {
                var m = new Matrix4x4();
                // The bottom row is rebuilt as (0,0,0,1), so only affine matrices survive the
                // round trip.
                m.SetRow(0, r0); m.SetRow(1, r1); m.SetRow(2, r2); m.SetRow(3, new Vector4(0, 0, 0, 1));
                return m;
            }
        }
    }

    /// <summary>
    /// A growable persistent run of InstanceData: Reserve hands out a NativeArray subarray
    /// view to a writer, and Add writes single records on the main thread.
    /// </summary>
    public sealed class InstanceSegment : IDisposable
    {
        NativeArray<InstanceData> _data;
        /// <summary>
        /// This raw pointer into _data must be refreshed on every reallocation, as Grow does.
        /// </summary>
        unsafe InstanceData* _ptr;

        public int Count { get; private set; }
        public NativeArray<InstanceData> Data => _data;

        internal unsafe InstanceSegment(int capacity)
        {
            // The memory is uninitialised, so records past Count hold garbage. A Reserve view must
            // be fully written or cut back with Truncate. Capacity is never below one.
            _data = new NativeArray<InstanceData>(Math.Max(1, capacity), Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            _ptr = (InstanceData*)NativeArrayUnsafeUtility.GetUnsafePtr(_data);
        }

        public bool IsCreated => _data.IsCreated;

        public unsafe void Add(in InstanceData instance)
        {
            if (Count == _data.Length) Grow(Count + 1);
            _ptr[Count++] = instance;
        }

        /// <summary>Convenience main-thread writer; the hot job path operates on Reserve's span.</summary>
        public unsafe void Add(in Matrix4x4 world, in Vector4 owner, in Vector4 state)
        {
            if (Count == _data.Length) Grow(Count + 1);
            InstanceData* p = _ptr + Count++;
            p->r0 = new float4(world.m00, world.m01, world.m02, world.m03);
            p->r1 = new float4(world.m10, world.m11, world.m12, world.m13);
            p->r2 = new float4(world.m20, world.m21, world.m22, world.m23);
            p->owner = owner; p->state = state;
        }

        /// <summary>
        /// A `count`-record writable view at this segment's end, for a job to write in
        /// place - no per-instance Add call on the main thread.
        /// </summary>
        public NativeArray<InstanceData> Reserve(int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            // Growing disposes the old buffer, so a view returned by an earlier Reserve no longer
            // refers to this segment's data.
            if (Count + count > _data.Length) Grow(Count + count);
            var sub = _data.GetSubArray(Count, count);
            Count += count;
            return sub;
        }

        public InstanceData this[int i]
        {
            // The uint cast rejects negative indexes with the same comparison.
            get => (uint)i < (uint)Count ? _data[i] : throw new IndexOutOfRangeException();
            set { if ((uint)i >= (uint)Count) throw new IndexOutOfRangeException(); _data[i] = value; }
        }

        /// <summary>
        /// Capacity is kept. Old records stay in memory until later writes overwrite them.
        /// </summary>
        public void Clear() => Count = 0;

        /// <summary>Shrinks the logical count without releasing the buffer (a caller that
        /// over-Reserved for the worst case and turns out smaller).</summary>
        public void Truncate(int count)
        {
            if (count < 0 || count > Count) throw new ArgumentOutOfRangeException(nameof(count));
            Count = count;
        }

        public unsafe void Dispose()
        {
            if (_data.IsCreated) _data.Dispose();
            _ptr = null;
            Count = 0;
        }

        unsafe void Grow(int needed)
        {
            // Capacity doubles, or jumps straight to the need if that is larger. At length 64,
            // needing 65 gives 128 and needing 300 gives 300.
            int cap = Math.Max(needed, _data.Length * 2);
            var next = new NativeArray<InstanceData>(cap, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // Only the Count live records are copied.
            NativeArray<InstanceData>.Copy(_data, next, Count);
            _data.Dispose();
            _data = next;
            _ptr = (InstanceData*)NativeArrayUnsafeUtility.GetUnsafePtr(_data);
        }
    }

    /// <summary>
    /// GPU-instanced model rendering: every registered pool (one material-group of one
    /// model's mesh) draws ALL its instances with a handful of instanced calls per frame,
    /// instead of one MeshRenderer per entity. Callers write their instances into the
    /// pool's segment, directly or via a scheduled job; Draw() submits after those
    /// writers complete.
    /// </summary>
    public sealed class InstanceBatcher : IDisposable
    {
        public const int MaxPerCall = 1023; // RenderMeshInstanced's per-call cap
        static readonly int OwnerColorId = Shader.PropertyToID("_OwnerColor");
        static readonly int StateId      = Shader.PropertyToID("_State");

        static readonly int InstancesId    = Shader.PropertyToID("_KitInstances");
        static readonly int InstanceBaseId = Shader.PropertyToID("_KitInstanceBase");
        static readonly int LampColorsId   = Shader.PropertyToID("_LampColors");

        /// <summary>The shader keyword that selects the buffered instance path.</summary>
        public const string BufferKeyword = "_KIT_BUFFER";

        static bool quitHooked;

        /// <summary>
        /// The default per-instance state.
        /// </summary>
        public static readonly Vector4 DefaultState = new(1f, 0f, 1f, 1f);

        /// <summary>
        /// Constant world bounds for every draw.
        /// </summary>
        static readonly Bounds Everywhere = new(Vector3.zero, new Vector3(1e5f, 1e5f, 1e5f));

        readonly InstanceStore store;
        // Indexed by pool.id with O(1) array lookups. Grows in place (doubling) if the
        // library registers a pool past the current length.
        Bucket[] buckets = new Bucket[0];
        /// <summary>
        /// The Bucket.touched flag keeps each bucket in this list at most once per frame.
        /// </summary>
        readonly List<Bucket> touched = new(256); // only the buckets used this frame: Draw iterates them, not all
        readonly int initialCapacity;
        /// <summary>
        /// These arrays always go out at full MaxPerCall length. A MaterialPropertyBlock fixes an
        /// array property's size the first time it is set, and n instances read only the first n
        /// entries.
        /// </summary>
        readonly Matrix4x4[] matrixChunk = new Matrix4x4[MaxPerCall];
        readonly Vector4[] ownerChunk    = new Vector4[MaxPerCall];
        readonly Vector4[] stateChunk    = new Vector4[MaxPerCall];
        readonly MaterialPropertyBlock fallbackBlock = new(); // reused across RenderMeshInstanced calls, main-thread only
        readonly Plane[] frustum = new Plane[6];

        /// <summary>
        /// Whether the frustum planes are valid for this frame; computed once per Clear().
        /// </summary>
        bool frustumValid;

        /// <summary>Live batchers, for the quit-time disposal hook.</summary>
        static readonly List<InstanceBatcher> Live = new();

        /// <summary>One pool's instance run inside its store segment.</summary>
        sealed class Bucket
        {
            public ModelPool pool;
            public InstanceSegment data;
            public bool touched;

            public Material drawMaterial;   // the buffered twin, or the material itself
            public bool buffered;
            public MaterialPropertyBlock block;
        }

        public InstanceBatcher(string name, int initialCapacity = 64, InstanceStore store = null)
        {
            Name = name;
            this.initialCapacity = Mathf.Max(1, initialCapacity);
            this.store = store ?? InstanceStore.Shared;
            Live.Add(this);
            // Native buffers are released when the application quits.
            if (!quitHooked) { quitHooked = true; Application.quitting += DisposeAll; }
        }

        public string Name { get; }
        public int Layer;
        public bool Shadows = true;
        public InstanceStore Store => store;

        public int LastCalls { get; private set; }
        public int LastInstances { get; private set; }
        public int LastPools { get; private set; }

        /// <summary>Empties every pool's bucket. Call once per frame before re-adding.</summary>
        public void Clear()
        {
            // Only buckets used since the last Clear hold records, so the others need no reset.
            for (int t = 0; t < touched.Count; t++)
            {
                touched[t].data.Clear();
                touched[t].touched = false;
            }
            touched.Clear();
            var cam = World.Camera;
            // The assignment is intended. With no camera the planes are left stale and InView
            // passes everything.
            if (frustumValid = cam != null)
            {
                GeometryUtility.CalculateFrustumPlanes(cam, frustum);
            }
        }

        /// <summary>
        /// Visibility of a world-space center/radius pair against the camera frustum
        /// (Clear refreshes it). True when no camera is registered.
        /// </summary>
        public bool InView(in Vector3 center, float radius)
        {
            if (!frustumValid) return true;
            for (int i = 0; i < 6; i++)
                if (frustum[i].GetDistanceToPoint(center) < -radius) return false;
            return true;
        }

        public void Add(ModelPool pool, in Matrix4x4 world, in Vector4 owner, in Vector4 state)
            => BucketOf(pool).data.Add(world, owner, state);

        /// <summary>
        /// Reserves a `count`-record writable view into this pool's bucket, for a coarse
        /// ParallelFor (MAIN THREAD ONLY - grows the bucket's store lane) instead of `count`
        /// individual Add calls.
        /// </summary>
        public NativeArray<InstanceData> Reserve(ModelPool pool, int count) => BucketOf(pool).data.Reserve(count);

        /// <summary>
        /// Registers a job writing into the store; Draw completes it first.
        /// </summary>
        public void AddWriter(JobHandle handle) => store.AddWriter(handle);

        /// <summary>Convenience: queue this model's parts into their pools' buckets (rest pose).</summary>
        public void AddModel(ModelEntry model, in Matrix4x4 modelToWorld, in Vector4 owner, in Vector4 state)
        {
            foreach (var pool in model.pools)
            {
                if (!pool.visibleAtRest) continue;
                // restToModel is applied first, then modelToWorld.
                Add(pool, modelToWorld * pool.restToModel, owner, state);
            }
        }

        /// <summary>Queue a posed model: part pools ride partToWorld, static ones ride modelToWorld.</summary>
        public void AddPosed(ModelEntry model, in Matrix4x4 modelToWorld, Matrix4x4[] partToWorld, in Vector4 owner, in Vector4 state)
        {
            foreach (var pool in model.pools)
            {
                if (!pool.visibleAtRest) continue;
                // A negative part means a static pool. Otherwise partToWorld must have an entry at
                // pool.part.
                Matrix4x4 w = pool.part < 0 ? modelToWorld * pool.restToModel : partToWorld[pool.part] * pool.localToPart;
                Add(pool, w, owner, state);
            }
        }

        /// <summary>
        /// Submits the frame's buckets: one primitives draw per buffered pool, or
        /// RenderMeshInstanced chunks of up to MaxPerCall for the rest.
        /// </summary>
        public void Draw()
        {
            // Complete the scheduled writers first.
            store.CompleteWriters();

            int calls = 0, instances = 0;
            var cam = World.Camera;
            for (int t = 0; t < touched.Count; t++)
            {
                var b = touched[t];
                var pool = b.pool;
                int total = b.data.Count;
                // Pools lacking a mesh or material draw nothing and add no instances, but they
                // still count in LastPools.
                if (total == 0 || pool.mesh == null || pool.material == null) continue;

                // The draw material is resolved once per bucket, on the first frame that bucket
                // draws.
                if (b.drawMaterial == null) Prepare(b);
                // The bounds are the constant 1e5 box, so Unity's own culling keeps every draw.
                // InView is the only frustum test here.
                var rp = new RenderParams(b.drawMaterial) {
                    camera = cam,
                    layer = Layer,
                    receiveShadows = pool.kind != PoolKind.Glow,
                    shadowCastingMode = Shadows && pool.castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off,
                    worldBounds = Everywhere,
                };
                // The label string is built only while auditing, so ordinary frames allocate
                // nothing here.
                var label = DrawAudit.Enabled ? Name + " " + pool.modelLabel + " " + pool.node : null;

                if (b.buffered)
                {
                    // The store places this segment in a shared buffer, and baseIndex says where
                    // its records start there.
                    store.Place(b.data, out var buffer, out int baseIndex);
                    b.block.SetBuffer(InstancesId, buffer);
                    b.block.SetInteger(InstanceBaseId, baseIndex);
                    rp.matProps = b.block;
                    Graphics.RenderMeshPrimitives(rp, pool.mesh, pool.submesh, total);
                    if (DrawAudit.Enabled) DrawAudit.Note(rp, pool.mesh, pool.submesh, total, "primitives", label);
                    calls++;
                }
                else
                {
                    rp.matProps = fallbackBlock;
                    var data = b.data.Data;
                    // Example: 2500 instances go out as 1023, 1023 and 454, which is three calls.
                    for (int start = 0; start < total; start += MaxPerCall)
                    {
                        int n = Mathf.Min(MaxPerCall, total - start);
                        for (int i = 0; i < n; i++)
                        {
                            var d = data[start + i];
                            matrixChunk[i] = d.Matrix;
                            ownerChunk[i]  = d.owner;
                            stateChunk[i]  = d.state;
                        }
                        fallbackBlock.SetVectorArray(OwnerColorId, ownerChunk);
                        fallbackBlock.SetVectorArray(StateId, stateChunk);
                        Graphics.RenderMeshInstanced(rp, pool.mesh, pool.submesh, matrixChunk, n);
                        if (DrawAudit.Enabled) DrawAudit.Note(rp, pool.mesh, pool.submesh, n, "instanced", label);
                        calls++;
                    }
                }
                instances += total;
            }
            LastCalls = calls;
            LastInstances = instances;
            LastPools = touched.Count;

            // Until the frame systems are ready, the store is flushed here.
            if (!FrameSystems.Ready) store.Flush();
        }

        public void Dispose()
        {
            for (int i = 0; i < buckets.Length; i++)
            {
                var b = buckets[i];
                if (b == null) continue;
                // Segments go back to the store and their slots are nulled, so a second Dispose
                // does nothing.
                store.Release(b.data);
                buckets[i] = null;
            }
            touched.Clear();
        }

        /// <summary>
        /// Quit-time teardown: every live batcher releases the native buffers it owns.
        /// </summary>
        static void DisposeAll()
        {
            foreach (var b in Live) b.Dispose();
        }

        /// <summary>
        /// Buffered twins of the pool materials, created lazily once per source material.
        /// Shared across batchers - main thread only.
        /// </summary>
        static readonly Dictionary<Material, Material> BufferMaterials = new();

        static void Prepare(Bucket b)
        {
            var src = b.pool.material;
            // Twins are keyed by source material, so batchers sharing a material share one twin.
            if (!BufferMaterials.TryGetValue(src, out var pair))
            {
                var kw = src.shader.keywordSpace.FindKeyword(BufferKeyword);
                // Only shaders declaring the keyword get a twin. Otherwise the source itself is
                // cached and the bucket stays on the instanced path.
                if (kw.isValid)
                {
                    var dup = new Material(src);   // one-time per source material
                    dup.name = src.name + " (buffer)";
                    pair = dup;
                    // The lamp colours stay the material's own.
                    var lamps = src.GetVectorArray(LampColorsId);
                    if (lamps != null && lamps.Length > 0) pair.SetVectorArray(LampColorsId, lamps);
                    pair.SetKeyword(kw, true);
                }
                else
                    pair = src;                    // no buffer variant: instanced path
                BufferMaterials[src] = pair;
            }
            b.drawMaterial = pair;
            // Buffered means the twin differs from the source by reference.
            b.buffered = pair != src;
            if (b.buffered && b.block == null) b.block = new MaterialPropertyBlock();
        }

        Bucket BucketOf(ModelPool pool)
        {
            // pool.id indexes buckets directly, so it must not be negative.
            int id = pool.id;
            if (id >= buckets.Length)
            {
                // Example: at length 0 with id 5, 40 loaded pools give 40 slots. With the library
                // unloaded, the same case gives 6.
                int need = Mathf.Max(id + 1, Mathf.Max(ModelLibrary.Loaded ? ModelLibrary.PoolCount : 0, buckets.Length * 2));
                Array.Resize(ref buckets, need);
            }
            var b = buckets[id];
            // A bucket and its store segment are created on first use and kept until Dispose.
            if (b == null) { b = new Bucket { pool = pool, data = store.CreateSegment(initialCapacity) }; buckets[id] = b; }
            if (!b.touched) { b.touched = true; touched.Add(b); }
            return b;
        }
    }
}
