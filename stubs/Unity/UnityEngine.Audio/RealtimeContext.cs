// Stand-in for the engine's RealtimeContext: what a generator's Process is run under; holds nothing.
namespace UnityEngine.Audio
{
	public struct RealtimeContext
	{
	}
}
