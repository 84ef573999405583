/*
 * Keeps a growing backing list of reusable instances. Clear only resets the visible count, and Add
 * hands back an already-allocated object before creating a new one, so a caller must overwrite
 * every field of the returned item.
 */
using System;
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
    public sealed class PooledList<T> where T : class, new()
    {
        private readonly List<T> _items = new List<T>();

        public int Count { get; private set; }

        public T this[int index]
        {
            get
            {
                // The unsigned comparison rejects negative indexes and indexes at or past Count in
                // one test.
                if ((uint)index >= (uint)Count)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                return _items[index];
            }
        }

        public void Clear()
        {
            Count = 0;
        }

        public T Add()
        {
            if (Count == _items.Count)
            {
                _items.Add(new T());
            }
            return _items[Count++];
        }
    }
}
