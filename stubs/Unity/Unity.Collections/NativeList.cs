// Stand-in for Unity.Collections NativeList<T>: a growable list in native memory; copies share the list.
using System;
using System.Runtime.InteropServices;
using Unity.Jobs;

namespace Unity.Collections
{
	public unsafe struct NativeList<T> : IDisposable where T : unmanaged
	{
		struct Header { public T* Ptr; public int Length, Capacity; }

		Header* m_Data;
		Allocator m_Allocator;

		public NativeList(Allocator allocator) : this(1, allocator) { }

		public NativeList(int initialCapacity, Allocator allocator)
		{
			// The allocator is stored but never used, since all memory comes from NativeMemory,
			// while Unity allocates from the allocator it is given.
			m_Allocator = allocator;
			m_Data = (Header*)NativeMemory.AllocZeroed((nuint)sizeof(Header));
			SetCapacity(Math.Max(1, initialCapacity));
		}

		public bool IsCreated => m_Data != null;
		public bool IsEmpty => m_Data == null || m_Data->Length == 0;

		public int Length
		{
			get => m_Data->Length;
			set => Resize(value, NativeArrayOptions.ClearMemory);
		}

		public int Capacity
		{
			get => m_Data->Capacity;
			set => SetCapacity(value);
		}

		public T this[int index]
		{
			get { Check(index); return m_Data->Ptr[index]; }
			set { Check(index); m_Data->Ptr[index] = value; }
		}

		public ref T ElementAt(int index) { Check(index); return ref m_Data->Ptr[index]; }

		void Check(int index) { if ((uint)index >= (uint)m_Data->Length) throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{m_Data->Length}' Length."); }

		public void SetCapacity(int capacity)
		{
			// A capacity below Length is raised to Length, whereas Unity with collection checks on
			// throws ArgumentOutOfRangeException; each call here reallocates and copies, even to
			// the same capacity.
			if (capacity < m_Data->Length) capacity = m_Data->Length;
			var grown = (T*)NativeMemory.AlignedAlloc((nuint)(Math.Max(1, capacity) * sizeof(T)), 16);
			if (m_Data->Ptr != null)
			{
				Buffer.MemoryCopy(m_Data->Ptr, grown, (long)capacity * sizeof(T), (long)m_Data->Length * sizeof(T));
				NativeMemory.AlignedFree(m_Data->Ptr);
			}
			m_Data->Ptr = grown;
			m_Data->Capacity = capacity;
		}

		void Grow(int need) { if (need > m_Data->Capacity) SetCapacity(Math.Max(need, m_Data->Capacity * 2)); }

		public void Add(in T value) { Grow(m_Data->Length + 1); m_Data->Ptr[m_Data->Length++] = value; }
		public void AddNoResize(T value) { if (m_Data->Length >= m_Data->Capacity) throw new InvalidOperationException("NativeList is full"); m_Data->Ptr[m_Data->Length++] = value; }
		public void AddRange(NativeArray<T> array) => AddRange(array.m_Buffer, array.Length);

		public void AddRange(void* ptr, int count)
		{
			Grow(m_Data->Length + count);
			Buffer.MemoryCopy(ptr, m_Data->Ptr + m_Data->Length, (long)count * sizeof(T), (long)count * sizeof(T));
			m_Data->Length += count;
		}

		public void Clear() => m_Data->Length = 0;

		public void Resize(int length, NativeArrayOptions options)
		{
			int old = m_Data->Length;
			Grow(length);
			m_Data->Length = length;
			if (options == NativeArrayOptions.ClearMemory && length > old) NativeMemory.Clear(m_Data->Ptr + old, (nuint)((length - old) * sizeof(T)));
		}

		public void ResizeUninitialized(int length) => Resize(length, NativeArrayOptions.UninitializedMemory);

		public void RemoveAt(int index)
		{
			Check(index);
			int tail = m_Data->Length - index - 1;
			Buffer.MemoryCopy(m_Data->Ptr + index + 1, m_Data->Ptr + index, (long)tail * sizeof(T), (long)tail * sizeof(T));
			m_Data->Length--;
		}

		public void RemoveAtSwapBack(int index) { Check(index); m_Data->Ptr[index] = m_Data->Ptr[m_Data->Length - 1]; m_Data->Length--; }

		public NativeArray<T> AsArray() => new NativeArray<T>(m_Data->Ptr, m_Data->Length, Allocator.None);
		public T[] ToArray() => new Span<T>(m_Data->Ptr, m_Data->Length).ToArray();
		public NativeArray<T> ToArray(Allocator allocator) { var a = new NativeArray<T>(m_Data->Length, allocator, NativeArrayOptions.UninitializedMemory); NativeArray<T>.Copy(AsArray(), a); return a; }

		public T* GetUnsafePtr() => m_Data->Ptr;
		public T* GetUnsafeReadOnlyPtr() => m_Data->Ptr;

		public void Dispose()
		{
			if (m_Data == null) return;
			if (m_Data->Ptr != null) NativeMemory.AlignedFree(m_Data->Ptr);
			NativeMemory.Free(m_Data);
			m_Data = null;
		}

		/// <summary>
		/// Frees at once and returns a default handle, whereas Unity schedules the free to run
		/// after inputDeps.
		/// </summary>
		public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return default; }
	}
}
