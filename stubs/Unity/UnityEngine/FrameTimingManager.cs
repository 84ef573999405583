// Stand-in for the engine's FrameTimingManager: frame timings are not supported here, so none are ever returned.
namespace UnityEngine
{
	public static class FrameTimingManager
	{
		public static void CaptureFrameTimings() { }

		public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
	}
}
