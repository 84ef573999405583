// Stand-in for the engine's PostLateUpdate phase of the player loop, and its systems.
namespace UnityEngine.PlayerLoop
{
	public struct PostLateUpdate
	{
		/// <summary>The render pipeline's callbacks; nothing is drawn.</summary>
		public struct FinishFrameRendering { }
		/// <summary>Per-frame input state ends.</summary>
		public struct InputEndFrame { }
	}
}
