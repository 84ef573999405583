// Stand-in for the engine's FrameTiming: one frame's CPU and GPU times in milliseconds.
namespace UnityEngine
{
	public struct FrameTiming
	{
		public double cpuMainThreadFrameTime;
		public double cpuRenderThreadFrameTime;
		public double cpuMainThreadPresentWaitTime;
		public double gpuFrameTime;
	}
}
