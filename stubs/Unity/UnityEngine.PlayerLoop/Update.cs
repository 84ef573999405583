// Stand-in for the engine's Update phase of the player loop, and its systems.
namespace UnityEngine.PlayerLoop
{
	public struct Update
	{
		/// <summary>Work delayed to this frame, such as finished async operations.</summary>
		public struct ScriptRunDelayedTasks { }
		/// <summary>Start for new behaviours, then Update.</summary>
		public struct ScriptRunBehaviourUpdate { }
		/// <summary>Coroutines.</summary>
		public struct ScriptRunDelayedDynamicFrameRate { }
	}
}
