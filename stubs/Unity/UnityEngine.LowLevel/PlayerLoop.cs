// Stand-in for the engine's PlayerLoop: the frame as phases of systems, which PlayerHost.Step walks in
// order. The engine's own systems carry no delegate; PlayerHost runs their work by type.
using System;
using UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
	public static class PlayerLoop
	{
		internal static PlayerLoopSystem current = new PlayerLoopSystem
		{
			subSystemList = new[]
			{
				Phase(typeof(EarlyUpdate), typeof(EarlyUpdate.UpdateInputManager)),
				Phase(typeof(Update), typeof(Update.ScriptRunDelayedTasks), typeof(Update.ScriptRunBehaviourUpdate),
					typeof(Update.ScriptRunDelayedDynamicFrameRate)),
				Phase(typeof(PreLateUpdate), typeof(PreLateUpdate.ScriptRunBehaviourLateUpdate)),
				Phase(typeof(PostLateUpdate), typeof(PostLateUpdate.FinishFrameRendering), typeof(PostLateUpdate.InputEndFrame)),
			},
		};

		static PlayerLoopSystem Phase(Type phase, params Type[] systems) =>
			new PlayerLoopSystem { type = phase, subSystemList = Array.ConvertAll(systems, t => new PlayerLoopSystem { type = t }) };

		/// <summary>A copy of the loop: changing it changes nothing until SetPlayerLoop.</summary>
		public static PlayerLoopSystem GetCurrentPlayerLoop() => Copy(current);

		public static void SetPlayerLoop(PlayerLoopSystem loop) => current = Copy(loop);

		static PlayerLoopSystem Copy(PlayerLoopSystem system)
		{
			if (system.subSystemList != null) system.subSystemList = Array.ConvertAll(system.subSystemList, Copy);
			return system;
		}
	}
}
