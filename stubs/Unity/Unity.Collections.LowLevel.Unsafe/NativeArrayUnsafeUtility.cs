// Stand-in for NativeArrayUnsafeUtility: the pointer of a NativeArray's native memory.
namespace Unity.Collections.LowLevel.Unsafe
{
	public static unsafe class NativeArrayUnsafeUtility
	{
		/// <summary>
		/// No safety checks here, unlike Unity, which with collection checks on throws for a
		/// disposed array.
		/// </summary>
		public static void* GetUnsafePtr<T>(this NativeArray<T> array) where T : struct => array.m_Buffer;
		public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> array) where T : struct => array.m_Buffer;
		public static void* GetUnsafeBufferPointerWithoutChecks<T>(NativeArray<T> array) where T : struct => array.m_Buffer;

		public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct =>
			new NativeArray<T>(dataPointer, length, allocator);
	}
}
