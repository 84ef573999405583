// Stand-in for the engine's ComputeBuffer: keeps the bytes written to it; no GPU.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
	public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

	public class ComputeBuffer : IDisposable
	{
		internal byte[] bytes;

		public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }

		/// <summary>
		/// The buffer type is ignored, so every buffer is plain bytes with no append counter.
		/// </summary>
		public ComputeBuffer(int count, int stride, ComputeBufferType type)
		{
			this.count = count;
			this.stride = stride;
			// A zero or negative count gives an empty buffer here, while Unity throws on creating
			// a zero-length buffer.
			bytes = new byte[Math.Max(0, count) * stride];
		}

		public int count { get; }
		public int stride { get; }
		public string name { get; set; }
		public bool IsValid() => bytes != null;
		public void Release() => bytes = null;
		public void Dispose() => Release();

		public void SetData<T>(T[] data) where T : struct => SetData(data, 0, 0, data.Length);
		public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
		public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
		public void SetData<T>(NativeArray<T> data, int nativeStart, int bufferStart, int n) where T : struct => SetData(data.GetSubArray(nativeStart, n).ToArray(), 0, bufferStart, n);

		public void SetData<T>(T[] data, int managedStart, int bufferStart, int n) where T : struct =>
			Copy(MemoryMarshal.AsBytes(data.AsSpan(managedStart, n)), bytes, bufferStart * Marshal.SizeOf<T>());

		public void GetData<T>(T[] data) where T : struct
		{
			Span<byte> dst = MemoryMarshal.AsBytes(data.AsSpan());
			bytes.AsSpan(0, Math.Min(bytes.Length, dst.Length)).CopyTo(dst);
		}

		internal static void Copy(ReadOnlySpan<byte> src, byte[] dst, int at)
		{
			if (dst == null) throw new ObjectDisposedException("buffer");
			if (at < 0 || at + src.Length > dst.Length) throw new ArgumentOutOfRangeException(nameof(at), "SetData outside the buffer");
			src.CopyTo(dst.AsSpan(at));
		}
	}
}
