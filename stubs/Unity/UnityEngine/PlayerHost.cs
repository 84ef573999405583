// Stand-in for the engine player's frame loop: the start calls Step once a frame until Application.exitCode is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public static class PlayerHost
	{
		static List<Action> _nextFrame = new List<Action>();

		/// <summary>Engine parts that run before scripts each frame (input devices, async work).</summary>
		internal static event Action EarlyFrame;
		/// <summary>Engine parts that run after the scripts' Update (scheduled UI work).</summary>
		internal static event Action AfterUpdate;
		/// <summary>Engine parts that run after LateUpdate, where the engine renders (render pipeline callbacks).</summary>
		internal static event Action Render;
		/// <summary>Engine parts that run at the end of the frame (per-frame input state).</summary>
		internal static event Action EndFrame;

		internal static void NextFrame(Action a) => _nextFrame.Add(a);

		public static bool Running => !Application.exitCode.HasValue;

		static MonoBehaviour[] _live = new MonoBehaviour[0];

		/// <summary>
		/// Runs one frame by walking the player loop: input, pending async work, Start, Update,
		/// coroutines, LateUpdate, rendering, end of frame; a system a script inserted runs its
		/// delegate at its place.
		/// </summary>
		public static void Step(float deltaSeconds)
		{
			Time.Advance(deltaSeconds);
			foreach (LowLevel.PlayerLoopSystem phase in LowLevel.PlayerLoop.current.subSystemList ?? new LowLevel.PlayerLoopSystem[0])
				foreach (LowLevel.PlayerLoopSystem system in phase.subSystemList ?? new LowLevel.PlayerLoopSystem[0])
				{
					if (system.updateDelegate != null) Guard(() => system.updateDelegate());
					else RunEngineSystem(system.type);
				}
		}

		/// <summary>The engine's own work of a player-loop system.</summary>
		static void RunEngineSystem(Type type)
		{
			if (type == typeof(PlayerLoop.EarlyUpdate.UpdateInputManager)) EarlyFrame?.Invoke();
			else if (type == typeof(PlayerLoop.Update.ScriptRunDelayedTasks))
			{
				List<Action> due = _nextFrame;
				_nextFrame = new List<Action>();
				foreach (Action a in due) Guard(a);
			}
			else if (type == typeof(PlayerLoop.Update.ScriptRunBehaviourUpdate))
			{
				_live = MonoBehaviour.live.OrderBy(b => DefaultExecutionOrderAttribute.Of(b.GetType())).ToArray();
				foreach (MonoBehaviour b in _live)
				{
					if (b == null || !b.isActiveAndEnabled || b.started) continue;
					b.started = true;
					b.Call("Start");
				}
				foreach (MonoBehaviour b in _live) if (b != null && b.isActiveAndEnabled && b.started) b.Call("Update");
			}
			else if (type == typeof(PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate))
			{
				foreach (MonoBehaviour b in _live) if (b != null && b.isActiveAndEnabled) b.StepCoroutines();
			}
			else if (type == typeof(PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate))
			{
				AfterUpdate?.Invoke();
				foreach (MonoBehaviour b in _live) if (b != null && b.isActiveAndEnabled && b.started) b.Call("LateUpdate");
			}
			else if (type == typeof(PlayerLoop.PostLateUpdate.FinishFrameRendering)) Render?.Invoke();
			else if (type == typeof(PlayerLoop.PostLateUpdate.InputEndFrame)) EndFrame?.Invoke();
		}

		/// <summary>Sends OnApplicationQuit to every live behaviour, then raises Application.quitting, as the engine does before it exits.</summary>
		public static void Shutdown()
		{
			foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) if (b != null) b.Call("OnApplicationQuit");
			Application.RaiseQuitting();
		}

		static void Guard(Action a)
		{
			try { a(); }
			catch (Exception e) { Debug.LogException(e); }
		}
	}
}
