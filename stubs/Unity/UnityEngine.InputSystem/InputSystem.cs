// Stand-in for the engine's InputSystem: the devices (a keyboard and a mouse from the start), queued
// state events applied at the start of the next frame, and the end of each frame clearing what lasts
// one frame. Runs on the player loop's EarlyFrame and EndFrame.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
	public static class InputSystem
	{
		static readonly List<InputDevice> s_devices = new List<InputDevice>();
		static readonly List<Action> s_queued = new List<Action>();

		public static InputSettings settings { get; set; } = new InputSettings();
		public static IReadOnlyList<InputDevice> devices { get { Start(); return s_devices; } }

		static InputSystem()
		{
			PlayerHost.EarlyFrame += Update;
			PlayerHost.EndFrame += EndFrame;
			AddDevice<Keyboard>();
			AddDevice<Mouse>();
		}

		/// <summary>Touching the class sets it up: the default devices and the frame hooks.</summary>
		internal static void Start() { }

		public static T AddDevice<T>(string name = null) where T : InputDevice, new()
		{
			var device = new T();
			if (name != null) device.name = name;
			s_devices.Add(device);
			device.MakeCurrent();
			return device;
		}

		public static void DisableDevice(InputDevice device, bool keepSendingEvents = false) => device.enabled = false;

		/// <summary>Queues a whole device state; it is applied at the start of the next frame.</summary>
		public static void QueueStateEvent<TState>(InputDevice device, TState state) where TState : struct
		{
			switch (device, state)
			{
				case (Keyboard k, KeyboardState ks): s_queued.Add(() => k.Apply(ks)); break;
				case (Mouse m, MouseState ms): s_queued.Add(() => m.Apply(ms)); break;
				default: throw new ArgumentException("no state of " + typeof(TState).Name + " for " + device?.name);
			}
		}

		static void Update()
		{
			Action[] due = s_queued.ToArray();
			s_queued.Clear();
			foreach (Action a in due) a();
			InputActionRebindingExtensions.RebindingOperation.PollAll();
		}

		static void EndFrame()
		{
			foreach (InputDevice d in s_devices) d.EndAllFrame();
		}
	}
}
