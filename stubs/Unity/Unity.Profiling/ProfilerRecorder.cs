// Stand-in for Unity.Profiling ProfilerRecorder and ProfilerCategory: recorders read zero.
using System;

namespace Unity.Profiling
{
	[Flags]
	public enum ProfilerRecorderOptions { None = 0, StartImmediately = 1, KeepAliveDuringDomainReload = 2, CollectOnlyOnCurrentThread = 4, WrapAroundWhenCapacityReached = 8, SumAllSamplesInFrame = 16, GpuRecorder = 64, Default = 24 }

	public readonly struct ProfilerCategory
	{
		readonly string name;
		public ProfilerCategory(string name) { this.name = name; }
		public string Name => name;
		public static ProfilerCategory Render => new ProfilerCategory("Render");
		public static ProfilerCategory Memory => new ProfilerCategory("Memory");
		public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
		public static ProfilerCategory Internal => new ProfilerCategory("Internal");
	}

	public struct ProfilerRecorder : IDisposable
	{
		bool valid;

		/// <summary>
		/// Always valid here, whereas the engine's recorder is invalid when the stat name matches
		/// no counter.
		/// </summary>
		public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default) =>
			new ProfilerRecorder { valid = true };

		public bool Valid => valid;
		public long LastValue => 0;
		public long CurrentValue => 0;
		public int Count => 0;
		public void Start() { }
		public void Stop() { }
		public void Dispose() => valid = false;
	}
}
