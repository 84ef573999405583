/*
 * Mirrors an EntityTable into one persistent NativeArray per record field, so jobs can read entity
 * data column by column. Sync completes every job handle passed to AddReader, grows the arrays
 * when the table has outgrown them, copies records 0 to Count-1 through raw pointers and then
 * increments Version. Clear and Dispose also complete the readers first. The arrays are
 * reallocated only when they grow, so slots at or beyond Count keep old values and readers should
 * stop at Count.
 */
using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace Perimeter.Client
{
    public sealed class EntityColumns : IDisposable
    {
        /// <summary>
        /// Floor for the first allocation: with Capacity 0 and a table of 10 records, Sync
        /// allocates 4096 slots.
        /// </summary>
        private const int InitialCapacity = 4096;

        /// <summary>
        /// Combined handle of every job registered as reading these columns since the last
        /// CompleteReaders; anything that writes or frees the arrays completes it first.
        /// </summary>
        private JobHandle _readers;

        /// <summary>
        /// Every column has Capacity elements, and slot i of each column holds the table's record i
        /// as of the last Sync.
        /// </summary>
        public NativeArray<int> Id;
        public NativeArray<int> Type;
        public NativeArray<byte> Kind;
        public NativeArray<int> OwnerSlot;
        public NativeArray<float2> Position;
        public NativeArray<float> Rot;
        public NativeArray<float> BaseRot;
        public NativeArray<float> Hp;
        public NativeArray<int> State;
        public NativeArray<bool> Powered;
        public NativeArray<float> Charge;
        public NativeArray<int> WeaponTarget;
        public NativeArray<float> Amount;

        public int Count { get; private set; }

        public int Capacity { get; private set; }

        public bool IsCreated => Id.IsCreated;

        /// <summary>
        /// Incremented by every Sync, so a consumer can compare it with a saved value to tell
        /// whether the columns were refilled.
        /// </summary>
        public int Version { get; private set; }

        public void AddReader(JobHandle handle)
        {
            // Handles are combined rather than replaced, so several jobs can read at once and all
            // of them are waited for.
            _readers = JobHandle.CombineDependencies(_readers, handle);
        }

        public void CompleteReaders()
        {
            _readers.Complete();
            // Resetting to default drops the finished handles, so the next AddReader starts a
            // fresh combination.
            _readers = default;
        }

        internal unsafe void Sync(EntityTable table)
        {
            CompleteReaders();
            int count = table.Count;
            // Growth doubles the old capacity unless the table needs more: Capacity 4096 with 5000
            // records gives max(4096, max(5000, 8192)) = 8192 slots.
            if (!IsCreated || Capacity < count)
                Allocate(Math.Max(InitialCapacity, Math.Max(count, Capacity * 2)));

            EntityRecord[] items = table.Items;
            // Raw pointers bypass the NativeArray safety checks, so the CompleteReaders call above
            // is what keeps registered jobs from reading while slots are written.
            int* id = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(Id);
            int* type = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(Type);
            byte* kind = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(Kind);
            int* owner = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(OwnerSlot);
            float2* position = (float2*)NativeArrayUnsafeUtility.GetUnsafePtr(Position);
            float* rot = (float*)NativeArrayUnsafeUtility.GetUnsafePtr(Rot);
            float* baseRot = (float*)NativeArrayUnsafeUtility.GetUnsafePtr(BaseRot);
            float* hp = (float*)NativeArrayUnsafeUtility.GetUnsafePtr(Hp);
            int* state = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(State);
            bool* powered = (bool*)NativeArrayUnsafeUtility.GetUnsafePtr(Powered);
            float* charge = (float*)NativeArrayUnsafeUtility.GetUnsafePtr(Charge);
            int* weaponTarget = (int*)NativeArrayUnsafeUtility.GetUnsafePtr(WeaponTarget);
            float* amount = (float*)NativeArrayUnsafeUtility.GetUnsafePtr(Amount);

            for (int slot = 0; slot < count; slot++)
            {
                ref EntityRecord record = ref items[slot];
                id[slot] = record.Id;
                type[slot] = record.Type;
                kind[slot] = (byte)record.Kind;
                owner[slot] = record.OwnerSlot;
                position[slot] = new float2(record.X, record.Y);
                rot[slot] = record.Rot;
                baseRot[slot] = record.BaseRot;
                hp[slot] = record.Hp;
                state[slot] = record.State;
                powered[slot] = record.Powered;
                charge[slot] = record.Charge;
                weaponTarget[slot] = record.WeaponTarget;
                amount[slot] = record.Amount;
            }

            Count = count;
            Version++;
        }

        internal void Clear()
        {
            CompleteReaders();
            // Only the count resets; the arrays and Capacity stay allocated for the next Sync.
            Count = 0;
        }

        public void Dispose()
        {
            CompleteReaders();
            if (IsCreated)
                DisposeArrays();
            Capacity = 0;
            Count = 0;
            NativeOwners.Unregister(this);
        }

        /// <summary>
        /// Old contents are discarded, not copied, because Sync rewrites every slot below the new
        /// count right after allocating.
        /// </summary>
        private void Allocate(int capacity)
        {
            if (IsCreated)
                DisposeArrays();
            Id = new NativeArray<int>(capacity, Allocator.Persistent);
            Type = new NativeArray<int>(capacity, Allocator.Persistent);
            Kind = new NativeArray<byte>(capacity, Allocator.Persistent);
            OwnerSlot = new NativeArray<int>(capacity, Allocator.Persistent);
            Position = new NativeArray<float2>(capacity, Allocator.Persistent);
            Rot = new NativeArray<float>(capacity, Allocator.Persistent);
            BaseRot = new NativeArray<float>(capacity, Allocator.Persistent);
            Hp = new NativeArray<float>(capacity, Allocator.Persistent);
            State = new NativeArray<int>(capacity, Allocator.Persistent);
            Powered = new NativeArray<bool>(capacity, Allocator.Persistent);
            Charge = new NativeArray<float>(capacity, Allocator.Persistent);
            WeaponTarget = new NativeArray<int>(capacity, Allocator.Persistent);
            Amount = new NativeArray<float>(capacity, Allocator.Persistent);
            Capacity = capacity;
            // Registration happens on every allocation, and Dispose calls the matching Unregister.
            NativeOwners.Register(this);
        }

        private void DisposeArrays()
        {
            Id.Dispose();
            Type.Dispose();
            Kind.Dispose();
            OwnerSlot.Dispose();
            Position.Dispose();
            Rot.Dispose();
            BaseRot.Dispose();
            Hp.Dispose();
            State.Dispose();
            Powered.Dispose();
            Charge.Dispose();
            WeaponTarget.Dispose();
            Amount.Dispose();
        }
    }
}
