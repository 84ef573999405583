// Stand-in for UnityEngine.Profiling Profiler: samples are inert; the managed heap size is the runtime's.
namespace UnityEngine.Profiling
{
	public static class Profiler
	{
		public static bool enabled { get; set; }
		public static void BeginSample(string name) { }
		public static void BeginSample(string name, Object targetObject) { }
		public static void EndSample() { }
		public static long GetMonoUsedSizeLong() => System.GC.GetTotalMemory(false);
		public static long GetMonoHeapSizeLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;
		public static long GetTotalAllocatedMemoryLong() => System.GC.GetTotalAllocatedBytes();
	}
}
