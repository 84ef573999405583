// Stand-in for the engine's InputDevice: a named set of controls, looked up by control path.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
	public class InputDevice : InputControl
	{
		readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

		public bool enabled { get; internal set; } = true;
		public IReadOnlyCollection<InputControl> allControls => _controls.Values;

		public InputDevice() { device = this; }

		/// <summary>Registers a control under its path below the device, e.g. "scroll/y".</summary>
		internal T Add<T>(string controlPath, T control) where T : InputControl
		{
			if (control.name == null) control.name = controlPath;
			control.device = this;
			_controls[controlPath] = control;
			return control;
		}

		/// <summary>The control at a path below the device, null when there is none.</summary>
		internal InputControl Child(string controlPath) =>
			_controls.TryGetValue(controlPath, out InputControl c) ? c : null;

		/// <summary>Whether a layout name such as "Keyboard" or "Pointer" names this device's kind.</summary>
		internal bool IsLayout(string layout)
		{
			for (Type t = GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
				if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>Called after a button changes, for controls that follow others.</summary>
		internal virtual void Changed() { }

		internal virtual void MakeCurrent() { }

		internal void EndAllFrame()
		{
			foreach (InputControl c in _controls.Values) c.EndFrame();
		}
	}
}
