// Stand-in for UnsafeUtility: native memory through System.Runtime.InteropServices.NativeMemory.
using System.Runtime.InteropServices;
using SUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections.LowLevel.Unsafe
{
	public static unsafe class UnsafeUtility
	{
		/// <summary>
		/// The allocator is ignored and alignment is raised to at least 16 bytes, whereas Unity
		/// allocates from the allocator it is given.
		/// </summary>
		public static void* Malloc(long size, int alignment, Allocator allocator) => NativeMemory.AlignedAlloc((nuint)System.Math.Max(1L, size), (nuint)System.Math.Max(16, alignment));
		public static void Free(void* memory, Allocator allocator) { if (memory != null) NativeMemory.AlignedFree(memory); }
		public static void MemClear(void* destination, long size) => NativeMemory.Clear(destination, (nuint)size);
		public static void MemCpy(void* destination, void* source, long size) => System.Buffer.MemoryCopy(source, destination, size, size);
		public static void MemSet(void* destination, byte value, long size) => NativeMemory.Fill(destination, (nuint)size, value);
		public static int SizeOf<T>() where T : struct => SUnsafe.SizeOf<T>();
		public static T ReadArrayElement<T>(void* source, int index) => SUnsafe.Read<T>((byte*)source + (long)index * SUnsafe.SizeOf<T>());
		public static void WriteArrayElement<T>(void* destination, int index, T value) => SUnsafe.Write((byte*)destination + (long)index * SUnsafe.SizeOf<T>(), value);
	}
}
