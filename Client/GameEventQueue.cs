using System;

namespace Perimeter.Client
{
    /// <summary>
    /// An array-backed per-frame queue of struct events that doubles its capacity when full
    /// and registers itself with GameEvents for the per-frame clear.
    /// </summary>
    public sealed class GameEventQueue<T> : IFrameQueue where T : struct
    {
        private T[] _items;
        private readonly bool _reuseSlots;
        public int Count { get; private set; }
        /// <summary>
        /// The ref points into the current backing array. A Push or Next that grows the array
        /// leaves an older ref pointing at the discarded array, and writes through it are lost.
        /// </summary>
        public ref T this[int index] => ref _items[index];

        public GameEventQueue(int capacity = 64) : this(capacity, reuseSlots: false) { }

        public GameEventQueue(int capacity, bool reuseSlots)
        {
            // Capacity is at least 1 so that doubling always grows; zero doubled would stay zero.
            _items = new T[Math.Max(1, capacity)];
            _reuseSlots = reuseSlots;
            GameEvents.Track(this);
        }

        public void Push(in T e)
        {
            if (Count == _items.Length) Array.Resize(ref _items, _items.Length * 2);
            _items[Count++] = e;
        }

        /// <summary>Claim the next slot and expose it for an in-place fill.</summary>
        public ref T Next()
        {
            if (Count == _items.Length) Array.Resize(ref _items, _items.Length * 2);
            // The returned ref is valid only until the next growth. If the fill is abandoned, call
            // DropLast.
            return ref _items[Count++];
        }

        /// <summary>Abandon the last claimed slot.</summary>
        public void DropLast()
        {
            // Does nothing on an empty queue. Only Count moves back, and the slot's contents
            // remain.
            if (Count > 0) Count--;
        }

        /// <summary>
        /// Empties the queue. Queues that do not reuse slots zero exactly the slots used;
        /// reuse-slot queues keep their slots' contents for the next fill.
        /// </summary>
        public void Clear()
        {
            if (!_reuseSlots) Array.Clear(_items, 0, Count);
            Count = 0;
        }
    }
}
