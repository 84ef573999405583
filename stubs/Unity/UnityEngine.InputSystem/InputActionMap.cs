// Stand-in for the engine's InputActionMap: a named group of actions enabled and disabled together.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
	public class InputActionMap
	{
		internal readonly List<InputAction> _actions = new List<InputAction>();

		public string name { get; internal set; }
		public IReadOnlyList<InputAction> actions => _actions;
		public bool enabled => _actions.Exists(a => a.enabled);

		public void Enable() { foreach (InputAction a in _actions) a.Enable(); }
		public void Disable() { foreach (InputAction a in _actions) a.Disable(); }

		public InputAction FindAction(string actionName, bool throwIfNotFound = false)
		{
			// Only names match here; the Input System also finds an action by its id.
			InputAction found = _actions.Find(a => string.Equals(a.name, actionName, StringComparison.OrdinalIgnoreCase));
			if (found == null && throwIfNotFound)
				throw new ArgumentException("No action '" + actionName + "' in map '" + name + "'", nameof(actionName));
			return found;
		}
	}
}
