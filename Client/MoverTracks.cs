using System;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace Perimeter.Client
{
    /// <summary>
    /// Position history for moving entities, stored as parallel native columns
    /// (time / x / y / angle) in a fixed-size ring per mover slot.
    ///
    /// Sampling is split in two. Queue() records which movers need a new pose, then
    /// Interpolate() runs InterpolateJob, which returns the sampled positions instead
    /// of writing them; the results are copied into the entity table on the main thread.
    /// </summary>
    public sealed class MoverTracks : IDisposable
    {
        /// <summary>
        /// Ring capacity per slot. Sample k of slot s lives at s * RingSize + k in every column.
        /// </summary>
        public const int RingSize = 8;
        const int InitialSlots = 1024;
        const int BatchSize = 128;
        /// <summary>
        /// Below 2048 queued movers the job runs inline on the calling thread; from 2048 on it is
        /// scheduled in batches of 128 and completed before Interpolate returns.
        /// </summary>
        const int ParallelThreshold = 2048;

        NativeArray<double> _times;
        NativeArray<float>  _xs, _ys, _rots;
        NativeArray<int> _head, _count;
        int _slots, _used;

        readonly Stack<int> _free = new Stack<int>(256);

        // The frame's queue, held as parallel arrays.
        NativeArray<int> _queuedSlot;
        NativeArray<int> _queuedIndex;
        NativeArray<Unity.Mathematics.float3> _sampled;
        NativeArray<bool> _valid;
        int _queued;

        /// <summary>
        /// Cached raw pointers become stale whenever a column is reallocated, so Grow and GrowQueue
        /// refetch them after every resize.
        /// </summary>
        unsafe double* _timesPtr; unsafe float* _xsPtr, _ysPtr, _rotsPtr;
        unsafe int* _headPtr, _countPtr;
        unsafe int* _queuedSlotPtr, _queuedIndexPtr;

        /// <summary>
        /// _used counts every slot ever handed out, freed ones included; those freed slots wait in
        /// _free.
        /// </summary>
        public int Live => _used - _free.Count;
        public int Queued => _queued;

        public int Allocate()
        {
            int slot;
            if (_free.Count > 0) slot = _free.Pop();
            else
            {
                // Growth starts at 1024 slots and then doubles, so 1024 becomes 2048, then 4096.
                if (_used == _slots) Grow(Math.Max(InitialSlots, _slots * 2));
                slot = _used++;
            }
            // Reused slots still hold their old history, so every allocation starts empty.
            Reset(slot);
            return slot;
        }

        public void Free(int slot) => _free.Push(slot);

        public unsafe void Reset(int slot)
        {
            // A head of -1 makes the first Push land at index 0, because (-1 + 1) % 8 = 0.
            _headPtr[slot] = -1;
            _countPtr[slot] = 0;
        }

        /// <summary>Records one sample, evicting the oldest once the ring is full.</summary>
        public unsafe void Push(int slot, double time, float x, float y, float rot)
        {
            // The head wraps from 7 to 0. Once count reaches 8, this overwrites the oldest sample.
            int head = (_headPtr[slot] + 1) % RingSize;
            _headPtr[slot] = head;
            int dst = slot * RingSize + head;
            _timesPtr[dst] = time;
            _xsPtr[dst] = x;
            _ysPtr[dst] = y;
            _rotsPtr[dst] = rot;
            if (_countPtr[slot] < RingSize) _countPtr[slot]++;
        }

        /// <summary>
        /// Whether the newest sample already holds this pose. Keeps the ring in step with
        /// the live pose on structure updates that carry no geometry change.
        /// </summary>
        public unsafe bool NewestEquals(int slot, float x, float y, float rot)
        {
            // An empty ring has head -1, which would index the previous slot's last sample.
            if (_countPtr[slot] == 0) return false;
            int i = slot * RingSize + _headPtr[slot];
            // Exact float comparison, so any difference at all counts as a new pose.
            return _xsPtr[i] == x && _ysPtr[i] == y && _rotsPtr[i] == rot;
        }

        /// <summary>
        /// Queues one mover for interpolation. <paramref name="index"/> is its EntityRecord
        /// index: queueing by index rather than by slot avoids a dictionary lookup on the
        /// main thread every frame for every mover.
        /// </summary>
        public unsafe void Queue(int index, int slot)
        {
            if (_queued == _queuedSlot.Length) GrowQueue(Math.Max(InitialSlots, _queued * 2));
            _queuedSlotPtr[_queued] = slot;
            _queuedIndexPtr[_queued] = index;
            _queued++;
        }

        /// <summary>
        /// Samples every queued mover on the job workers and writes the results back into
        /// <paramref name="table"/>. The arrays are built once and reused every frame.
        /// </summary>
        public unsafe int Interpolate(EntityTable table, double renderTimeMs)
        {
            // The queue is emptied up front. The first m entries of _queuedIndex stay intact until
            // the next Queue call overwrites them.
            int m = _queued;
            _queued = 0;
            if (m == 0) return 0;

            var job = new InterpolateJob
            {
                Times = _times, Xs = _xs, Ys = _ys, Rots = _rots,
                Heads = _head, Counts = _count, Slots = _queuedSlot,
                RenderTime = renderTimeMs, Sampled = _sampled, Valid = _valid,
            };
            // The columns are sized to capacity, so only the first m entries are sampled.
            if (m < ParallelThreshold) job.Run(m);
            else job.Schedule(m, BatchSize).Complete();

            // Results come back in queue order but the records they belong to are scattered.
            EntityRecord[] items = table.Items;
            bool* valid = (bool*)_valid.GetUnsafeReadOnlyPtr();
            float3* sampled = (float3*)_sampled.GetUnsafeReadOnlyPtr();
            for (int i = 0; i < m; i++)
            {
                // A mover with an empty ring keeps whatever pose its record already holds.
                if (!valid[i]) continue;
                // The index was captured at Queue time, so the table must still hold the same
                // record there.
                ref EntityRecord rec = ref items[_queuedIndexPtr[i]];
                float3 p = sampled[i];
                rec.X = p.x;
                rec.Y = p.y;
                rec.Rot = p.z;
            }
            return m;
        }

        /// <summary>
        /// Native memory is kept. Slots are reissued from 0 and cleared by Allocate.
        /// </summary>
        public void Clear()
        {
            _used = 0;
            _free.Clear();
            _queued = 0;
        }

        public unsafe void Dispose()
        {
            // The IsCreated guards let Dispose run on an instance that never grew, or run twice.
            if (_times.IsCreated)
            {
                _times.Dispose();
                _xs.Dispose(); _ys.Dispose(); _rots.Dispose();
                _head.Dispose(); _count.Dispose();
            }
            if (_queuedSlot.IsCreated)
            {
                _queuedSlot.Dispose();
                _queuedIndex.Dispose();
                _sampled.Dispose();
                _valid.Dispose();
            }
            _slots = 0;
            _timesPtr = null; _xsPtr = null; _ysPtr = null; _rotsPtr = null;
            _headPtr = null; _countPtr = null; _queuedSlotPtr = null; _queuedIndexPtr = null;
            Clear();
            // Once unregistered, the quit hook will not dispose it a second time. A later Allocate
            // regrows from zero and registers again.
            NativeOwners.Unregister(this);
        }

        unsafe void Grow(int slots)
        {
            // Existing samples are copied, so every ring survives growth.
            Resize(ref _times, slots * RingSize);
            Resize(ref _xs, slots * RingSize);
            Resize(ref _ys, slots * RingSize);
            Resize(ref _rots, slots * RingSize);
            Resize(ref _head, slots);
            Resize(ref _count, slots);
            _slots = slots;
            _timesPtr = (double*)_times.GetUnsafePtr();
            _xsPtr = (float*)_xs.GetUnsafePtr();
            _ysPtr = (float*)_ys.GetUnsafePtr();
            _rotsPtr = (float*)_rots.GetUnsafePtr();
            _headPtr = (int*)_head.GetUnsafePtr();
            _countPtr = (int*)_count.GetUnsafePtr();
            NativeOwners.Register(this);
        }

        unsafe void GrowQueue(int length)
        {
            Resize(ref _queuedSlot, length);
            Resize(ref _queuedIndex, length);
            Resize(ref _sampled, length);
            Resize(ref _valid, length);
            // Sampled and Valid are only read through fresh pointers in Interpolate, so no
            // pointers are cached for them.
            _queuedSlotPtr = (int*)_queuedSlot.GetUnsafePtr();
            _queuedIndexPtr = (int*)_queuedIndex.GetUnsafePtr();
            NativeOwners.Register(this);
        }

        static void Resize<T>(ref NativeArray<T> array, int length) where T : struct
        {
            // The new tail is zeroed. New slots get their head and count from Reset when they are
            // allocated.
            var bigger = new NativeArray<T>(length, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            if (array.IsCreated)
            {
                NativeArray<T>.Copy(array, bigger, Math.Min(array.Length, length));
                array.Dispose();
            }
            array = bigger;
        }
    }

    /// <summary>
    /// Samples one mover at a given time and RETURNS the position rather than writing it,
    /// so the results are copied into the entity table on the main thread afterwards.
    /// </summary>
    [BurstCompile(FloatMode = FloatMode.Strict, FloatPrecision = FloatPrecision.Standard, CompileSynchronously = true)]
    public struct InterpolateJob : IJobParallelFor
    {
        /// <summary>
        /// Workers share the ring columns read-only. Each k writes only Sampled[k] and Valid[k].
        /// </summary>
        [ReadOnly] public NativeArray<double> Times;
        [ReadOnly] public NativeArray<float>  Xs, Ys, Rots;
        [ReadOnly] public NativeArray<int>    Heads, Counts, Slots;
        public double RenderTime;

        [WriteOnly] public NativeArray<Unity.Mathematics.float3> Sampled;
        [WriteOnly] public NativeArray<bool>   Valid;

        public void Execute(int k)
        {
            int slot = Slots[k];
            int count = Counts[slot];
            if (count == 0) { Valid[k] = false; return; }

            int baseIdx = slot * MoverTracks.RingSize;
            int head = Heads[slot];

            // Walk back to the earliest sample that is still later than RenderTime.
            int newest = head;
            int n = 0;
            // Example with samples at 100, 200, 300 and head at 300. At RenderTime 250 the walk
            // stops at once (200 <= 250), so it blends 200→300 with t = 0.5. At 150 it steps to
            // 200, stops at 100, and blends 100→200.
            for (; n < count - 1; n++)
            {
                int prev = (newest - 1 + MoverTracks.RingSize) % MoverTracks.RingSize;
                if (Times[baseIdx + prev] <= RenderTime) break;
                newest = prev;
            }
            double tNewest = Times[baseIdx + newest];

            // Past the newest sample (or nothing older): show the received pose.
            if (RenderTime >= tNewest || n == count - 1)
            {
                int i = RenderTime >= tNewest ? head : newest;
                Sampled[k] = new Unity.Mathematics.float3(Xs[baseIdx + i], Ys[baseIdx + i], Rots[baseIdx + i]);
                Valid[k] = true;
                return;
            }

            int oldest = (newest - 1 + MoverTracks.RingSize) % MoverTracks.RingSize;
            double span = tNewest - Times[baseIdx + oldest];
            // Equal timestamps give a zero span. The pose then snaps to the newer sample instead
            // of dividing by zero.
            float t = span > 0 ? (float)((RenderTime - Times[baseIdx + oldest]) / span) : 1f;

            float x0 = Xs[baseIdx + oldest], y0 = Ys[baseIdx + oldest];
            Sampled[k] = new Unity.Mathematics.float3(
                x0 + (Xs[baseIdx + newest] - x0) * t,
                y0 + (Ys[baseIdx + newest] - y0) * t,
                AngleLerp(Rots[baseIdx + oldest], Rots[baseIdx + newest], t));
            Valid[k] = true;
        }

        static float AngleLerp(float a, float b, float t)
        {
            // C# % keeps the dividend's sign, so d lies in (-2π, 2π); folding brings it into [-π,
            // π]. Example: a = 6.11 and b = 0.17 give d = -5.94, which becomes 0.34, a short
            // forward turn. The result is not wrapped back into [0, 2π).
            float d = (b - a) % (2 * UnityEngine.Mathf.PI);
            if (d > Math.PI) d -= 2 * UnityEngine.Mathf.PI;
            else if (d < -Math.PI) d += 2 * UnityEngine.Mathf.PI;
            return a + d * t;
        }
    }

    /// <summary>
    /// Disposes registered native buffer owners when the application quits.
    /// </summary>
    public static class NativeOwners
    {
        static readonly List<IDisposable> Owners = new List<IDisposable>();
        static bool _hooked;

        public static void Register(IDisposable owner)
        {
            // Duplicates are ignored, so registering again on every growth is harmless.
            if (owner == null || Owners.Contains(owner)) return;
            Owners.Add(owner);
            if (_hooked) return;
            // The quit hook is attached once for the whole process.
            _hooked = true;
            UnityEngine.Application.quitting += DisposeAll;
        }

        public static void Unregister(IDisposable owner) => Owners.Remove(owner);

        public static void DisposeAll()
        {
            // Iterates backwards because Dispose may call Unregister and shrink the list. The
            // bounds check covers a Dispose that removes more than one entry.
            for (int i = Owners.Count - 1; i >= 0; i--)
                if (i < Owners.Count)
                {
                    // A failing owner is logged and the rest are still disposed.
                    try { Owners[i].Dispose(); }
                    catch (Exception e) { UnityEngine.Debug.LogException(e); }
                }
        }
    }
}
