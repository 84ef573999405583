// Stand-in for Unity.Collections NativeArray<T>: a view on native memory; copies share the buffer, Dispose frees it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Jobs;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections
{
	public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
	{
		internal void* m_Buffer;
		internal int m_Length;
		internal Allocator m_Allocator;

		static int Stride => SUnsafe.SizeOf<T>();

		public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
		{
			if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
			long bytes = Math.Max(1L, (long)length * Stride);
			m_Buffer = NativeMemory.AlignedAlloc((nuint)bytes, 16);
			// Memory is cleared even when UninitializedMemory is asked for, whereas Unity leaves
			// it uncleared.
			NativeMemory.Clear(m_Buffer, (nuint)bytes);
			m_Length = length;
			m_Allocator = allocator;
		}

		public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) => CopyFrom(array);
		public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator, NativeArrayOptions.UninitializedMemory) => Copy(array, this);

		internal NativeArray(void* buffer, int length, Allocator allocator) { m_Buffer = buffer; m_Length = length; m_Allocator = allocator; }

		public int Length => m_Length;
		public bool IsCreated => m_Buffer != null;

		public T this[int index]
		{
			get { Check(index); return SUnsafe.Read<T>((byte*)m_Buffer + (long)index * Stride); }
			set { Check(index); SUnsafe.Write((byte*)m_Buffer + (long)index * Stride, value); }
		}

		void Check(int index) { if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length."); }

		public void Dispose()
		{
			if (m_Buffer != null && m_Allocator > Allocator.None) NativeMemory.AlignedFree(m_Buffer);
			m_Buffer = null;
			m_Length = 0;
		}

		/// <summary>
		/// Frees at once and returns a default handle, whereas Unity schedules the free to run
		/// after inputDeps.
		/// </summary>
		public JobHandle Dispose(JobHandle inputDeps) { Dispose(); return default; }

		public Span<T> AsSpan() => new Span<T>(m_Buffer, m_Length);
		public void CopyFrom(T[] array) { if (array.Length != m_Length) throw new ArgumentException("Array lengths differ"); array.AsSpan().CopyTo(AsSpan()); }
		public void CopyFrom(NativeArray<T> array) => Copy(array, this);
		public void CopyTo(T[] array) => AsSpan().CopyTo(array);
		public void CopyTo(NativeArray<T> array) => Copy(this, array);
		public T[] ToArray() => AsSpan().ToArray();

		public NativeArray<T> GetSubArray(int start, int length)
		{
			if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
			return new NativeArray<T>((byte*)m_Buffer + (long)start * Stride, length, Allocator.None);
		}

		/// <summary>
		/// Unity checks that expectedTypeSize is T's size and that the bytes make whole U; here the
		/// length is truncated, e.g. 3 four-byte elements read as 8-byte U give 1.
		/// </summary>
		public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct =>
			new NativeArray<U>(m_Buffer, (int)((long)m_Length * expectedTypeSize / SUnsafe.SizeOf<U>()), Allocator.None);

		public static void Copy(NativeArray<T> src, NativeArray<T> dst) { if (src.Length != dst.Length) throw new ArgumentException("Array lengths differ"); Copy(src, dst, src.Length); }
		public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Copy(src, 0, dst, 0, length);
		public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => src.AsSpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));
		public static void Copy(T[] src, NativeArray<T> dst, int length) => src.AsSpan(0, length).CopyTo(dst.AsSpan());
		public static void Copy(NativeArray<T> src, T[] dst, int length) => src.AsSpan().Slice(0, length).CopyTo(dst);
		public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) => src.AsSpan(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex, length));

		public IEnumerator<T> GetEnumerator() { for (int i = 0; i < m_Length; i++) yield return this[i]; }
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public bool Equals(NativeArray<T> o) => m_Buffer == o.m_Buffer && m_Length == o.m_Length;
		public override bool Equals(object o) => o is NativeArray<T> a && Equals(a);
		public override int GetHashCode() => ((IntPtr)m_Buffer).GetHashCode() ^ m_Length;
		public static bool operator ==(NativeArray<T> a, NativeArray<T> b) => a.Equals(b);
		public static bool operator !=(NativeArray<T> a, NativeArray<T> b) => !a.Equals(b);
	}
}
