// Stand-in for the engine's PlayerLoopSystem: one node of the player loop; a system a script inserts
// runs its update delegate at its place.
using System;

namespace UnityEngine.LowLevel
{
	public struct PlayerLoopSystem
	{
		public delegate void UpdateFunction();

		public Type type;
		public PlayerLoopSystem[] subSystemList;
		public UpdateFunction updateDelegate;
	}
}
