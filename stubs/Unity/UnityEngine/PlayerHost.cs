// Stand-in for the engine player's frame loop: the start calls Step once a frame until Application.exitCode is set.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class PlayerHost
	{
		static List<Action> _nextFrame = new List<Action>();

		/// <summary>Engine parts that run before scripts each frame (input devices, async work).</summary>
		internal static event Action EarlyFrame;
		/// <summary>Engine parts that run after the scripts' Update (scheduled UI work).</summary>
		internal static event Action AfterUpdate;
		/// <summary>Engine parts that run at the end of the frame (per-frame input state).</summary>
		internal static event Action EndFrame;

		internal static void NextFrame(Action a) => _nextFrame.Add(a);

		public static bool Running => !Application.exitCode.HasValue;

		/// <summary>Runs one frame: pending async work, Start, Update, coroutines, LateUpdate.</summary>
		public static void Step(float deltaSeconds)
		{
			Time.Advance(deltaSeconds);
			List<Action> due = _nextFrame;
			_nextFrame = new List<Action>();
			foreach (Action a in due) Guard(a);
			EarlyFrame?.Invoke();
			MonoBehaviour[] live = MonoBehaviour.live.ToArray();
			foreach (MonoBehaviour b in live)
			{
				if (b == null || !b.isActiveAndEnabled || b.started) continue;
				b.started = true;
				b.Call("Start");
			}
			foreach (MonoBehaviour b in live) if (b != null && b.isActiveAndEnabled && b.started) b.Call("Update");
			foreach (MonoBehaviour b in live) if (b != null && b.isActiveAndEnabled) b.StepCoroutines();
			AfterUpdate?.Invoke();
			foreach (MonoBehaviour b in live) if (b != null && b.isActiveAndEnabled && b.started) b.Call("LateUpdate");
			EndFrame?.Invoke();
		}

		/// <summary>Sends OnApplicationQuit to every live behaviour, as the engine does before it exits.</summary>
		public static void Shutdown()
		{
			foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) if (b != null) b.Call("OnApplicationQuit");
		}

		static void Guard(Action a)
		{
			try { a(); }
			catch (Exception e) { Debug.LogException(e); }
		}
	}
}
