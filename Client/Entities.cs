using System.Collections.Generic;
using Perimeter.Client;
using Perimeter.Client.Packed;

namespace Perimeter.Client
{
    /// <summary>
    /// The world's entities, addressable by id this frame.
    ///
    /// A swap-shuffled dense array: every live record is <c>Items[0..Count)</c>,
    /// the dictionary keeps the live index per id for the operations that still
    /// answer by id, and a removal moves the last entry into the hole.
    /// Iteration is always over the dense range, so per-frame passes do not pay
    /// the dictionary.
    /// </summary>
    public sealed class EntityTable
    {
        readonly Dictionary<int, int> _indexById = new Dictionary<int, int>(4096);

        /// <summary>The dense entries.</summary>
        public EntityRecord[] Items = new EntityRecord[4096];
        public int Count;

        /// <summary>A live entry by reference, for the per-frame reads that want no copy.</summary>
        public ref EntityRecord this[int index] => ref Items[index];

        /// <summary>Where an entity lives this frame, for the operations still keyed by id.</summary>
        public bool TryGetIndex(int id, out int index) => _indexById.TryGetValue(id, out index);

        internal int Add(in EntityRecord record)
        {
            // Doubling replaces Items, so an array or ref taken before an Add points at the old
            // storage afterwards.
            if (Count == Items.Length) System.Array.Resize(ref Items, Items.Length * 2);
            Items[Count] = record;
            _indexById[record.Id] = Count;
            return Count++;
        }

        /// <summary>
        /// Removes an entity by id and returns where it was, or <c>-1</c> when the
        /// id was not live. <c>movedFrom</c> names the slot whose entry was moved
        /// into the removed one, or <c>-1</c> when the removed entry was last.
        /// </summary>
        internal int Remove(int id, out int movedFrom)
        {
            movedFrom = -1;
            if (!_indexById.TryGetValue(id, out int index)) return -1;
            _indexById.Remove(id);
            int last = Count - 1;
            if (index != last)
            {
                // Removing index 2 of 5 moves entry 4 into slot 2 and reports movedFrom 4;
                // parallel columns must move the same slot.
                Items[index] = Items[last];
                _indexById[Items[index].Id] = index;
                movedFrom = last;
            }
            // The vacated last slot is reset so it holds no stale copy of a moved or removed
            // record.
            Items[last] = default;
            Count--;
            return index;
        }

        internal void Clear()
        {
            // Only the live range needs clearing; Remove already resets every slot it frees.
            System.Array.Clear(Items, 0, Count);
            Count = 0;
            _indexById.Clear();
        }
    }
}
