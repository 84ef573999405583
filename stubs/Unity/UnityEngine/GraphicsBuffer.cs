// Stand-in for the engine's GraphicsBuffer: keeps the bytes written to it; no GPU.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
	public class GraphicsBuffer : IDisposable
	{
		[Flags]
		public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

		internal byte[] bytes;

		public GraphicsBuffer(Target target, int count, int stride)
		{
			this.target = target;
			this.count = count;
			this.stride = stride;
			// A zero or negative count gives an empty buffer here, where Unity throws.
			bytes = new byte[Math.Max(0, count) * stride];
		}

		public Target target { get; }
		public int count { get; }
		public int stride { get; }
		public string name { get; set; }
		public bool IsValid() => bytes != null;
		public void Release() => bytes = null;
		public void Dispose() => Release();

		public void SetData<T>(T[] data) where T : struct => SetData(data, 0, 0, data.Length);
		public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());
		public void SetData<T>(List<T> data, int managedStart, int bufferStart, int n) where T : struct => SetData(data.ToArray(), managedStart, bufferStart, n);
		public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());
		public void SetData<T>(NativeArray<T> data, int nativeStart, int bufferStart, int n) where T : struct => SetData(data.GetSubArray(nativeStart, n).ToArray(), 0, bufferStart, n);

		public void SetData<T>(T[] data, int managedStart, int bufferStart, int n) where T : struct =>
			ComputeBuffer.Copy(MemoryMarshal.AsBytes(data.AsSpan(managedStart, n)), bytes, bufferStart * Marshal.SizeOf<T>());

		public void GetData<T>(T[] data) where T : struct => GetData(data, 0, 0, data.Length);

		public void GetData<T>(T[] data, int managedStart, int bufferStart, int n) where T : struct
		{
			int size = Marshal.SizeOf<T>();
			bytes.AsSpan(bufferStart * size, n * size).CopyTo(MemoryMarshal.AsBytes(data.AsSpan(managedStart, n)));
		}
	}
}
