// Stand-in for Unity.Collections NativeHashMap<TKey, TValue>: a shared managed dictionary.
using System;
using System.Collections.Generic;
using Unity.Jobs;

namespace Unity.Collections
{
	public struct NativeHashMap<TKey, TValue> : IDisposable where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
	{
		Dictionary<TKey, TValue> m_Map;

		public NativeHashMap(int initialCapacity, Allocator allocator) => m_Map = new Dictionary<TKey, TValue>(initialCapacity);

		public bool IsCreated => m_Map != null;
		public bool IsEmpty => m_Map == null || m_Map.Count == 0;
		public int Count => m_Map.Count;
		public int Capacity => m_Map.EnsureCapacity(0);

		public TValue this[TKey key]
		{
			get => m_Map.TryGetValue(key, out var v) ? v : throw new ArgumentException($"Key: {key} is not present in the NativeHashMap.");
			set => m_Map[key] = value;
		}

		public bool TryGetValue(TKey key, out TValue value) => m_Map.TryGetValue(key, out value);
		public bool ContainsKey(TKey key) => m_Map.ContainsKey(key);
		public bool TryAdd(TKey key, TValue value) => m_Map.TryAdd(key, value);
		public void Add(TKey key, TValue value) => m_Map.Add(key, value);
		public bool Remove(TKey key) => m_Map.Remove(key);
		public void Clear() => m_Map.Clear();
		/// <summary>
		/// Only this copy drops the dictionary and other copies keep using it, whereas Unity frees
		/// the memory every copy shares.
		/// </summary>
		public void Dispose() => m_Map = null;
		public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return default; }
	}
}
