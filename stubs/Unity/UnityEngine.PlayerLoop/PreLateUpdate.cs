// Stand-in for the engine's PreLateUpdate phase of the player loop, and its systems.
namespace UnityEngine.PlayerLoop
{
	public struct PreLateUpdate
	{
		/// <summary>Scheduled UI work, then LateUpdate.</summary>
		public struct ScriptRunBehaviourLateUpdate { }
	}
}
