/*
 * Gives each DrawPool a stable slot index and keeps two persistent native arrays indexed by slot:
 * per-pool instance counts and per-pool target addresses. On the main thread the order is: SlotOf
 * for each pool, then ClearCounts, then jobs fill Counts, then ReserveAll, which asks each counted
 * pool for that many instances and stores the storage address in Targets for the writing loops.
 * Reset forgets the pools but keeps the arrays. Dispose frees the arrays and unregisters from
 * NativeOwners.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Perimeter.Client.Structures
{
    // Job-side mapping from DrawPool to its counts/targets slot: the slot
    // indexes plus two NativeArrays are the whole interface between the main
    // thread and the jobs. Main thread only.
    public sealed class PoolSlots : IDisposable
    {
        /// <summary>
        /// Called by ReserveAll with a pool and its count. When the constructor gets null, this
        /// defaults to pool.ReserveForJob.
        /// </summary>
        readonly Func<DrawPool, int, NativeArray<InstanceData>> _reserve;
        NativeArray<int> _counts;
        NativeArray<long> _targets;
        readonly List<DrawPool> _pools = new List<DrawPool>(64);
        readonly Dictionary<DrawPool, int> _index = new Dictionary<DrawPool, int>(64);

        public PoolSlots(Func<DrawPool, int, NativeArray<InstanceData>> reserve = null)
        {
            _reserve = reserve ?? ((pool, n) => pool.ReserveForJob(n));
            Grow(64);
            NativeOwners.Register(this);
        }

        public int Length { get { return _pools.Count; } }
        public NativeArray<int> Counts { get { return _counts; } }
        public NativeArray<long> Targets { get { return _targets; } }
        public DrawPool Pool(int slot) { return _pools[slot]; }

        // Append-only: a pool keeps its slot until Reset.
        public int SlotOf(DrawPool pool)
        {
            if (pool == null) return -1;
            if (_index.TryGetValue(pool, out var slot)) return slot;
            slot = _pools.Count;
            // Growth doubles from the slot index with a floor of 64. For example, slot 64 on a
            // 64-long array grows it to 128. Grow copies the old values, so counts already stored
            // survive.
            if (!_counts.IsCreated || slot >= _counts.Length) Grow(Math.Max(64, slot * 2));
            _pools.Add(pool);
            _index[pool] = slot;
            return slot;
        }

        public unsafe void ClearCounts()
        {
            // Only the first Length entries are zeroed, not the whole array.
            Unity.Collections.LowLevel.Unsafe.UnsafeUtility.MemClear(
                Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(_counts),
                (long)_pools.Count * sizeof(int));
        }

        // Reserves each counted pool's instances and stores the target pointer;
        // a slot with no count gets a null target, which the writing loops skip.
        public unsafe int ReserveAll()
        {
            var total = 0;
            // The counts are only read here, so a read-only pointer is used; targets are written,
            // so it needs a writable one.
            var counts = (int*)Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(_counts);
            var targets = (long*)Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(_targets);
            for (var i = 0; i < _pools.Count; i++)
            {
                var count = counts[i];
                // A slot with a count of zero or below gets no reservation, and the total skips
                // it.
                if (count <= 0) { targets[i] = 0; continue; }
                var array = _reserve(_pools[i], count);
                // Stores the reserved array's address as a long in the slot that matches the pool.
                targets[i] = (long)Unity.Collections.LowLevel.Unsafe.NativeArrayUnsafeUtility.GetUnsafePtr(array);
                total += count;
            }
            return total;
        }

        /// <summary>
        /// The native arrays and their contents stay allocated; slots restart at 0 on the next
        /// SlotOf.
        /// </summary>
        public void Reset() { _pools.Clear(); _index.Clear(); }

        public void Dispose()
        {
            Reset();
            if (_counts.IsCreated) _counts.Dispose();
            if (_targets.IsCreated) _targets.Dispose();
            NativeOwners.Unregister(this);
        }

        void Grow(int length)
        {
            // Both arrays are cleared on allocation, so new slots start with a zero count and a
            // null target.
            var counts = new NativeArray<int>(length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            var targets = new NativeArray<long>(length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (_counts.IsCreated)
            {
                // Copies only the overlap, so the call would also work if the length were smaller.
                NativeArray<int>.Copy(_counts, counts, Math.Min(_counts.Length, length));
                NativeArray<long>.Copy(_targets, targets, Math.Min(_targets.Length, length));
                _counts.Dispose();
                _targets.Dispose();
            }
            _counts = counts;
            _targets = targets;
        }
    }
}
