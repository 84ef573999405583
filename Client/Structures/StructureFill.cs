using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The building job system. Planners emit compact building COMMANDS: a block in the pose arena plus
    /// floor/pedestal counts, pointing at a rig registered by id once. The commands are only STAGED on the
    /// main thread — the transform composes, pair products and instance writes run as one
    /// Burst/IJobParallelFor behind a serial count pass that claims every output index up front.
    ///
    /// A rig's layout (pools, parts, rest transforms, ghost slots) is registered once per rig asset and
    /// read directly by the job; a command names its rig by the id handed out at registration.
    /// </summary>
    public sealed class StructureFill : IDisposable
    {
        public const int KindStatic = 0;    // pure pose building: emits the arena's static matrices
        public const int KindAnimated = 1;  // rigged pose building: composes its part motions, then emits
        public const int KindSite = 2;      // construction site: pedestals, pad and ghosts only

        /// <summary>
        /// Indices per work-stealing batch; one index is one building or one pair.
        /// </summary>
        const int BatchSize = 16;

        // Native buffers are read/written by the jobs; the dictionaries, free lists and ghost table are
        // main-thread bookkeeping that none of the job code touches.
        NativeList<RigInfo> _rigs;
        NativeList<RigPoolInfo> _rigPools;
        NativeList<RigPartInfo> _rigParts;
        NativeList<float4x4> _arena;
        NativeList<BuildingOp> _ops;
        NativeList<PairOp> _pairs;
        NativeList<float4x4> _motions;
        NativeList<int> _out;

        readonly Dictionary<ModelRig, int> _rigIds = new Dictionary<ModelRig, int>(64);
        readonly List<bool> _ghostsResolved = new List<bool>(64);
        /// <summary>
        /// Free lists are keyed by block size alone.
        /// </summary>
        readonly Dictionary<int, Stack<int>> _free = new Dictionary<int, Stack<int>>();

        int _outUpper;
        JobHandle _handle;

        public StructureFill()
        {
            _rigs = new NativeList<RigInfo>(64, Allocator.Persistent);
            _rigPools = new NativeList<RigPoolInfo>(512, Allocator.Persistent);
            _rigParts = new NativeList<RigPartInfo>(256, Allocator.Persistent);
            _arena = new NativeList<float4x4>(16384, Allocator.Persistent);
            _ops = new NativeList<BuildingOp>(2048, Allocator.Persistent);
            _pairs = new NativeList<PairOp>(64, Allocator.Persistent);
            _motions = new NativeList<float4x4>(1024, Allocator.Persistent);
            _out = new NativeList<int>(16384, Allocator.Persistent);
            NativeOwners.Register(this);
        }

        public int OpCount => _ops.Length + _pairs.Length;

        /// <summary>The pose arena's storage.</summary>
        public unsafe float4x4* Arena => _arena.GetUnsafePtr();

        /// <summary>Waits on the last scheduled construction (the arena is reused: a new Begin() would
        /// overwrite buffers the job may still be reading).</summary>
        public void Complete()
        {
            _handle.Complete();
            _handle = default;
        }

        /// <summary>The job-side layout of a loaded rig: part parents, rest skinning matrices, the draw
        /// pool table, and a ghost slot per pool (resolved later). Registered once per rig asset; the id is
        /// what commands name it by.</summary>
        public int RigId(ModelRig rig, PoolSlots slots)
        {
            // A rig that is already registered needs no wait, since nothing grows.
            if (_rigIds.TryGetValue(rig, out int id)) return id;

            Complete(); // registering grows the lookup lists the worker composes from

            // The id is the index the new RigInfo lands at. _ghostsResolved is appended in step,
            // so the same id indexes both.
            id = _rigs.Length;
            var info = new RigInfo
            {
                PoolBase = _rigPools.Length,
                PoolCount = rig.Pools.Length,
                PartBase = _rigParts.Length,
                PartCount = rig.Parts.Length,
            };

            for (int i = 0; i < rig.Pools.Length; i++)
            {
                ref var pool = ref rig.Pools[i];
                // GhostSlot stays -1 (no ghost) until ResolveGhosts. SkipOnSite uses the same
                // glow/machine test that ResolveGhosts skips.
                _rigPools.Add(new RigPoolInfo
                {
                    Slot = slots.SlotOf(pool.Pool),
                    GhostSlot = -1,
                    Part = pool.Part,
                    SkipOnSite = pool.Glow || pool.MachinePart,
                    Local = pool.LocalToModel,
                });
            }

            for (int i = 0; i < rig.Parts.Length; i++)
            {
                var part = rig.Parts[i];
                _rigParts.Add(new RigPartInfo
                {
                    Parent = part.Parent,
                    Rel = part.Rel,
                    InvRest = part.InvRest,
                });
            }

            _rigs.Add(info);
            _ghostsResolved.Add(false);
            _rigIds[rig] = id;
            return id;
        }

        /// <summary>Resolves a rig's ghost pools once per rig.
        ///
        /// <paramref name="ghostOf"/>, when given, substitutes a ghost for the pool's recorded one.</summary>
        public void ResolveGhosts(int rigId, ModelRig rig, PoolSlots slots,
                                  Func<DrawPool, DrawPool> ghostOf = null)
        {
            // This runs only once per rig id; later calls with a different ghostOf change nothing.
            if (_ghostsResolved[rigId]) return;

            Complete();
            // The rig is marked before the loop, so pools left without a ghost stay at -1 for
            // good.
            _ghostsResolved[rigId] = true;

            var info = _rigs[rigId];
            // Pools are indexed through `rig`, so it must be the rig registered under rigId.
            for (int i = 0; i < info.PoolCount; i++)
            {
                ref var pool = ref rig.Pools[i];
                if (pool.Glow || pool.MachinePart) continue;

                var ghost = ghostOf != null ? ghostOf(pool.Pool) : pool.Pool.Ghost;
                // With no ghost, GhostSlot stays -1, and a site neither counts nor writes one for
                // this pool.
                if (ghost == null) continue;

                // RigPoolInfo is a struct: copy it, change it, write it back.
                var p = _rigPools[info.PoolBase + i];
                p.GhostSlot = slots.SlotOf(ghost);
                _rigPools[info.PoolBase + i] = p;
            }
        }

        public struct Block
        {
            public int Base, Size, Pools, Parts, Cells;

            /// <summary>
            /// Example: pools 3, parts 2, cells 4 gives Root +0, Static +1..3, Rest +4..6, PartNow
            /// +7..8, Floors +9..12, Pedestals +13..16, Pad +17, for a Size of 18.
            /// </summary>
            public int Root => Base;
            public int Static => Base + 1;
            public int Rest => Base + 1 + Pools;
            public int PartNow => Base + 1 + 2 * Pools;
            public int Floors => Base + 1 + 2 * Pools + Parts;
            public int Pedestals => Floors + Cells;
            public int Pad => Pedestals + Cells;
        }

        // ---- the arena block allocator ------------------------------------------------------
        //
        // A block is [root | static×pools | rest×pools | partNow×parts | floors×cells | pedestals×cells | pad].
        // A freed block's base goes on a free list per block size that the next same-sized allocation
        // draws from; otherwise the arena grows.

        public Block Allocate(int pools, int parts, int cells)
        {
            // The 2 is the root and the pad. Example: pools 3, parts 2, cells 4 gives 2 + 6 + 2 +
            // 8 = 18.
            int size = 2 + 2 * pools + parts + 2 * cells;
            // Reuse matches on total size only, so a block of another shape with the same size can
            // be handed out. The accessors then use the new counts. Reuse does not grow the arena,
            // so no wait is taken.
            if (_free.TryGetValue(size, out var list) && list.Count > 0)
                return new Block { Base = list.Pop(), Size = size, Pools = pools, Parts = parts, Cells = cells };

            Complete(); // the resize below may reallocate storage a running job still points at

            int at = _arena.Length;
            // The new block's contents are undefined until the caller stages every matrix its
            // command will read. Growth can also move storage, so pointers from Arena taken
            // earlier go stale.
            _arena.ResizeUninitialized(at + size);
            return new Block { Base = at, Size = size, Pools = pools, Parts = parts, Cells = cells };
        }

        /// <summary>Returns a block to the free list of its size.</summary>
        public void Free(in Block block)
        {
            // A default Block has Size 0 and is ignored.
            if (block.Size <= 0) return;
            if (!_free.TryGetValue(block.Size, out var list)) _free[block.Size] = list = new Stack<int>();
            // Free each block once: a base pushed twice is handed out to two later allocations.
            list.Push(block.Base);
        }

        // ---- scheduling ---------------------------------------------------------------------

        /// <summary>Starts staging a new batch. Waits for the previous one first — the op buffers are
        /// reused.</summary>
        public void Begin()
        {
            Complete();
            _ops.Clear();
            _pairs.Clear();
            _motions.Clear();
            _outUpper = 0;
        }

        public void EmitStatic(int rig, in Block block, int floors, int pedestals, float4 owner, float4 state)
            => AddBuilding(KindStatic, rig, block, floors, pedestals, owner, state, motion: 0);

        /// <summary>Declares an Animated building and returns its motion slots ([PartCount]) — the caller
        /// fills them before the batch is scheduled.</summary>
        public unsafe float4x4* EmitAnimated(int rig, in Block block, int floors, int pedestals,
                                             float4 owner, float4 state)
        {
            int motion = _motions.Length;
            int parts = _rigs[rig].PartCount;
            // Resizing may move the motion storage, so the returned pointer holds only until the
            // next EmitAnimated or Begin.
            _motions.ResizeUninitialized(motion + parts);

            AddBuilding(KindAnimated, rig, block, floors, pedestals, owner, state, motion);
            return _motions.GetUnsafePtr() + motion;
        }

        /// <summary>Copies a managed matrix set into an animated building's motion slots.</summary>
        public unsafe void EmitAnimated(int rig, in Block block, int floors, int pedestals,
                                        float4 owner, float4 state, Matrix4x4[] motions)
        {
            var dst = EmitAnimated(rig, block, floors, pedestals, owner, state);
            // `motions` needs at least PartCount entries; each Matrix4x4 converts implicitly to
            // float4x4.
            for (int i = 0; i < _rigs[rig].PartCount; i++)
                dst[i] = motions[i];
        }

        /// <summary>A staged arena matrix.</summary>
        public float4x4 Get(int index) => _arena[index];

        /// <summary>Replaces a staged arena matrix.</summary>
        public void Set(int index, in float4x4 m) => _arena[index] = m;

        /// <summary>A construction site: pedestals and pad, plus the ghost of every pool that has one.</summary>
        public void EmitSite(int rig, in Block block, int pedestals, float4 owner, float4 ghostState)
            => AddBuilding(KindSite, rig, block, 0, pedestals, owner, ghostState, motion: 0);

        /// <summary>A single matrix A ⊗ B written to a draw pool slot.</summary>
        public void EmitPair(int slot, in float4x4 a, in float4x4 b, float4 owner, float4 state)
        {
            _pairs.Add(new PairOp { Slot = slot, A = a, B = b, Owner = owner, State = state });
        }

        void AddBuilding(int kind, int rig, in Block block, int floors, int pedestals,
                         float4 owner, float4 state, int motion)
        {
            // One output element per pool, so this is the rig's pool count, not the block's Cells.
            int pools = _rigs[rig].PoolCount;
            _ops.Add(new BuildingOp
            {
                Kind = kind,
                Rig = rig,
                Base = block.Base,
                FloorAt = block.Floors,
                Floors = floors,
                PedestalAt = block.Pedestals,
                Pedestals = pedestals,
                PadAt = block.Pad,
                Motion = motion,
                Out = _outUpper,
                Owner = owner,
                State = state,
            });
            // This is an upper bound, not an exact count. The 1 is a site's pad, and a site claims
            // at most one ghost per pool. Example: floors 2, pedestals 3, 4 pools reserves 10
            // entries; a static or animated building uses 9, and the unused entry is never
            // written.
            _outUpper += floors + pedestals + 1 + pools;
        }

        /// <summary>Runs the serial count pass, reserves every touched slot once, and schedules the
        /// parallel write job. Its handle is registered through <paramref name="addWriter"/>, or on the
        /// shared store by default. Returns the reservation.</summary>
        public unsafe int Schedule(PoolSlots slots, int floorSlot, int pedestalSlot, int padSlot,
                                   Action<JobHandle> addWriter = null)
        {
            int opCount = _ops.Length;
            int pairCount = _pairs.Length;
            // With nothing staged, no counts are cleared, nothing is scheduled, and the
            // reservation is 0.
            if (opCount + pairCount == 0) return 0;

            // Pair entries sit after the building entries, at PairOut + i.
            int pairOut = _outUpper;
            _out.ResizeUninitialized(_outUpper + pairCount);

            // Counts start from zero each batch, so claimed indices are relative to this batch's
            // reservation.
            slots.ClearCounts();

            // The pass is Run synchronously because ReserveAll below needs the final per-slot
            // counts.
            new CountJob
            {
                Ops = _ops.AsArray(),
                Pairs = _pairs.AsArray(),
                Rigs = _rigs.AsArray(),
                RigPools = _rigPools.AsArray(),
                Counts = slots.Counts,
                Out = _out.AsArray(),
                PairOut = pairOut,
                FloorSlot = floorSlot,
                PedestalSlot = pedestalSlot,
                PadSlot = padSlot,
            }.Run();

            int reservation = slots.ReserveAll();

            // The arena goes in as a raw pointer because the job writes the PartNow runs in place.
            _handle = new WriteJob
            {
                Ops = _ops.AsArray(),
                Pairs = _pairs.AsArray(),
                Rigs = _rigs.AsArray(),
                RigPools = _rigPools.AsArray(),
                RigParts = _rigParts.AsArray(),
                Motions = _motions.AsArray(),
                Out = _out.AsArray(),
                Targets = slots.Targets,
                Arena = _arena.GetUnsafePtr(),
                OpCount = opCount,
                PairOut = pairOut,
                FloorSlot = floorSlot,
                PedestalSlot = pedestalSlot,
                PadSlot = padSlot,
            }.Schedule(opCount + pairCount, BatchSize);

            if (addWriter != null) addWriter(_handle);
            else InstanceStore.Shared.AddWriter(_handle);
            // This flushes the batch so workers start before anyone waits on the handle.
            JobHandle.ScheduleBatchedJobs();
            return reservation;
        }

        /// <summary>Drops every staged command, rig layout and the size-class free list.</summary>
        public void Reset()
        {
            // All handed-out blocks and rig ids become invalid, so rigs must be registered again.
            Complete();
            _rigIds.Clear();
            _ghostsResolved.Clear();
            _free.Clear();
            _rigs.Clear();
            _rigPools.Clear();
            _rigParts.Clear();
            _arena.Clear();
            _ops.Clear();
            _pairs.Clear();
            _motions.Clear();
            _outUpper = 0;
        }

        public void Dispose()
        {
            // A second Dispose finds the arena already released and does nothing.
            if (!_arena.IsCreated) return;
            Complete();
            _rigIds.Clear();
            _ghostsResolved.Clear();
            _free.Clear();
            _rigs.Dispose();
            _rigPools.Dispose();
            _rigParts.Dispose();
            _arena.Dispose();
            _ops.Dispose();
            _pairs.Dispose();
            _motions.Dispose();
            _out.Dispose();
            NativeOwners.Unregister(this);
        }

        // ===================================================================== jobs

        /// <summary>
        /// Serial prefix-sum pass: claims every building's floor / pedestal / pad / element indices from the
        /// shared slot counters in command order, so building N's running counts see buildings 0..N-1.
        /// Pairs are claimed last, so the parallel write needs no counter racing across chunks.
        /// </summary>
        [BurstCompile(FloatPrecision.Standard, FloatMode.Strict, CompileSynchronously = true)]
        struct CountJob : IJob
        {
            [ReadOnly] public NativeArray<BuildingOp> Ops;
            [ReadOnly] public NativeArray<PairOp> Pairs;
            [ReadOnly] public NativeArray<RigInfo> Rigs;
            [ReadOnly] public NativeArray<RigPoolInfo> RigPools;

            /// <summary>Running counts, one per slot.</summary>
            public NativeArray<int> Counts;
            /// <summary>op.Out .. +n: every building's run of claimed indices, in write order.</summary>
            public NativeArray<int> Out;
            public int PairOut;
            public int FloorSlot, PedestalSlot, PadSlot;

            public unsafe void Execute()
            {
                var counts = (int*)Counts.GetUnsafePtr();
                var o = (int*)Out.GetUnsafePtr();

                // The entries claimed here must come in exactly the order WriteJob consumes them:
                // floors, pedestals, then the pad (sites only), then one entry per pool. Changing
                // either side alone shifts every later index of the building.
                for (int b = 0; b < Ops.Length; b++)
                {
                    var op = Ops[b];
                    var rig = Rigs[op.Rig];
                    int at = op.Out;

                    if (op.Kind == KindSite)
                    {
                        for (int i = 0; i < op.Pedestals; i++) o[at++] = counts[PedestalSlot]++;
                        o[at++] = counts[PadSlot]++;
                        for (int i = 0; i < rig.PoolCount; i++)
                        {
                            var pool = RigPools[rig.PoolBase + i];
                            // This filter must match the one in WriteJob exactly, or the ghost
                            // entries fall out of step.
                            if (!pool.SkipOnSite && pool.GhostSlot >= 0) o[at++] = counts[pool.GhostSlot]++;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < op.Floors; i++) o[at++] = counts[FloorSlot]++;
                        for (int i = 0; i < op.Pedestals; i++) o[at++] = counts[PedestalSlot]++;
                        for (int i = 0; i < rig.PoolCount; i++)
                        {
                            int slot = RigPools[rig.PoolBase + i].Slot;
                            // A pool with no draw slot still takes an entry, a placeholder 0 that
                            // claims nothing, so later entries stay aligned. WriteJob reads it and
                            // skips the Put.
                            o[at++] = slot < 0 ? 0 : counts[slot]++;
                        }
                    }
                }

                // Pairs claim after every building, so within a slot their indices follow all the
                // building indices.
                for (int i = 0; i < Pairs.Length; i++)
                    o[PairOut + i] = counts[Pairs[i].Slot]++;
            }
        }

        [BurstCompile(FloatPrecision.Standard, FloatMode.Strict, CompileSynchronously = true)]
        struct WriteJob : IJobParallelFor
        {
            [ReadOnly] public NativeArray<BuildingOp> Ops;
            [ReadOnly] public NativeArray<PairOp> Pairs;
            [ReadOnly] public NativeArray<RigInfo> Rigs;
            [ReadOnly] public NativeArray<RigPoolInfo> RigPools;
            [ReadOnly] public NativeArray<RigPartInfo> RigParts;
            [ReadOnly] public NativeArray<float4x4> Motions;
            [ReadOnly] public NativeArray<int> Out;
            [ReadOnly] public NativeArray<long> Targets;

            [NativeDisableUnsafePtrRestriction]
            public unsafe float4x4* Arena;

            public int OpCount;
            public int PairOut;
            public int FloorSlot, PedestalSlot, PadSlot;

            public unsafe void Execute(int i)
            {
                // Animated parts compose as PartNow[i] = parent chain ⊗ rel ⊗ motion[i]; an animated pool
                // element is PartNow[part] ⊗ invRest[part] ⊗ local.
                var one = new float4(1f, 1f, 1f, 1f);

                // Indices from OpCount upward are pairs; each one writes a single matrix.
                if (i >= OpCount)
                {
                    var pair = Pairs[i - OpCount];
                    Put(pair.Slot, Out[PairOut + i - OpCount], math.mul(pair.A, pair.B), pair.Owner, pair.State);
                    return;
                }

                var op = Ops[i];
                var rig = Rigs[op.Rig];
                int o = op.Out;
                int poolCount = rig.PoolCount;

                if (op.Kind == KindSite)
                {
                    // Pedestals with w=0 state, then one pad.
                    var state = new float4(1f, 1f, 1f, 0f);

                    for (int p = 0; p < op.Pedestals; p++)
                        Put(PedestalSlot, Out[o++], Arena[op.PedestalAt + p], one, state);

                    Put(PadSlot, Out[o++], Arena[op.PadAt], one, new float4(0f, 0f, 1f, 0f));

                    // Ghosts are written from the block's rest matrices with the building's owner and state.
                    int ghosts = op.Base + 1 + poolCount;
                    // Ghosts read the block's Rest run (Block.Rest), not the Static run that
                    // finished buildings use.
                    for (int k = 0; k < poolCount; k++)
                    {
                        var pool = RigPools[rig.PoolBase + k];
                        if (!pool.SkipOnSite && pool.GhostSlot >= 0)
                            Put(pool.GhostSlot, Out[o++], Arena[ghosts + k], op.Owner, op.State);
                    }
                    return;
                }

                // Floors and pedestals with w=0 state.
                var padState = new float4(1f, 1f, 1f, 0f);

                for (int f = 0; f < op.Floors; f++)
                    Put(FloorSlot, Out[o++], Arena[op.FloorAt + f], one, padState);

                for (int p = 0; p < op.Pedestals; p++)
                    Put(PedestalSlot, Out[o++], Arena[op.PedestalAt + p], one, padState);

                // Base + 1 is the block's Static run. Static buildings and unbound pools take
                // their matrices from there.
                int staticAt = op.Base + 1;
                // This is the PartNow offset computed from the rig's pool count. The block must
                // have been allocated with Pools and Parts equal to the rig's counts, or these
                // reads land in the wrong run.
                int partBase = op.Base + 1 + 2 * poolCount;

                // Parts compose in index order and a child reads its parent's PartNow from earlier
                // in this same loop, so a rig's parts must list every parent before its children.
                // A negative Parent hangs the part off the block's root matrix.
                if (op.Kind == KindAnimated)
                {
                    // Each building writes only its own block's PartNow run, and buildings run in
                    // parallel, so a block must be named by at most one command per batch.
                    for (int p = 0; p < rig.PartCount; p++)
                    {
                        var part = RigParts[rig.PartBase + p];
                        var parentNow = part.Parent >= 0 ? Arena[partBase + part.Parent] : Arena[op.Base];
                        Arena[partBase + p] = math.mul(math.mul(parentNow, part.Rel), Motions[op.Motion + p]);
                    }
                }

                for (int p = 0; p < poolCount; p++)
                {
                    var pool = RigPools[rig.PoolBase + p];

                    float4x4 m;
                    if (op.Kind == KindStatic || pool.Part < 0)
                    {
                        // Static, or a pool not bound to a part: taken as staged.
                        m = Arena[staticAt + p];
                    }
                    else
                    {
                        m = math.mul(math.mul(Arena[partBase + pool.Part], RigParts[rig.PartBase + pool.Part].InvRest),
                                     pool.Local);
                    }

                    // The entry is consumed even when the pool has no slot, which keeps `o`
                    // aligned with the count pass.
                    int at = Out[o++];
                    if (pool.Slot >= 0) Put(pool.Slot, at, m, op.Owner, op.State);
                }
            }

            /// <summary>
            /// Targets holds each slot's base address as a long; `at` is the index the count pass
            /// claimed within that slot.
            /// </summary>
            unsafe void Put(int slot, int at, float4x4 m, float4 owner, float4 state)
                => Write((InstanceData*)Targets[slot] + at, m, owner, state);

            /// <summary>Stores the matrix's first three rows field by field, plus owner and state.</summary>
            static unsafe void Write(InstanceData* d, float4x4 m, float4 owner, float4 state)
            {
                // float4x4 is column-major, so each row is gathered across the columns. The bottom
                // row is dropped, so only affine matrices survive intact.
                d->r0 = new float4(m.c0.x, m.c1.x, m.c2.x, m.c3.x);
                d->r1 = new float4(m.c0.y, m.c1.y, m.c2.y, m.c3.y);
                d->r2 = new float4(m.c0.z, m.c1.z, m.c2.z, m.c3.z);
                d->owner = owner;
                d->state = state;
            }
        }

        public struct BuildingOp
        {
            public int Kind;
            public int Rig;
            public int Base;
            public int FloorAt, Floors;
            public int PedestalAt, Pedestals;
            public int PadAt;
            /// <summary>First motion slot.</summary>
            public int Motion;
            /// <summary>First output-index entry: floors and pedestals, the pad (sites), then the elements.</summary>
            public int Out;
            public float4 Owner;
            public float4 State;
        }

        public struct PairOp
        {
            public int Slot;
            public float4x4 A, B;
            public float4 Owner, State;
        }

        public struct RigInfo
        {
            public int PoolBase, PoolCount;
            public int PartBase, PartCount;
        }

        public struct RigPartInfo
        {
            public int Parent;
            public float4x4 Rel, InvRest;
        }

        public struct RigPoolInfo
        {
            public int Slot, GhostSlot;
            /// <summary>Element-to-part index; negative for pools not bound to a part.</summary>
            public int Part;
            /// <summary>Construction sites skip glow and machine-part elements.</summary>
            public bool SkipOnSite;
            public float4x4 Local;
        }
    }
}
