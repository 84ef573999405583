// Stand-in for the engine's EarlyUpdate phase of the player loop, and its systems.
namespace UnityEngine.PlayerLoop
{
	public struct EarlyUpdate
	{
		/// <summary>Input devices read their state.</summary>
		public struct UpdateInputManager { }
	}
}
