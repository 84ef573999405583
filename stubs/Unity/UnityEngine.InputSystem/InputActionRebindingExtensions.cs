// Stand-in for the engine's InputActionRebindingExtensions: binding overrides (set, removed, saved
// and read back as JSON) and the interactive rebinding that waits for the next key pressed.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
	public static class InputActionRebindingExtensions
	{
		/// <summary>
		/// An index outside the bindings throws IndexOutOfRangeException from the array here; the
		/// Input System checks the index and throws ArgumentOutOfRangeException.
		/// </summary>
		public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) =>
			action._bindings[bindingIndex].overridePath = path;

		public static void RemoveBindingOverride(this InputAction action, int bindingIndex) =>
			action._bindings[bindingIndex].overridePath = null;

		public static void RemoveAllBindingOverrides(this InputActionAsset asset)
		{
			foreach (InputActionMap m in asset.actionMaps)
				foreach (InputAction a in m.actions)
					for (int i = 0; i < a._bindings.Length; i++) a._bindings[i].overridePath = null;
		}

		/// <summary>The overrides as {"bindings":[{"action":"Map/Action","id":..,"path":..}]}; "" when there are none.</summary>
		public static string SaveBindingOverridesAsJson(this InputActionAsset asset)
		{
			var list = new JArray();
			foreach (InputActionMap m in asset.actionMaps)
				foreach (InputAction a in m.actions)
					foreach (InputBinding b in a._bindings)
						if (b.overridePath != null)
							list.Add(new JObject { ["action"] = m.name + "/" + a.name, ["id"] = b.id, ["path"] = b.overridePath });
			return list.Count == 0 ? "" : new JObject { ["bindings"] = list }.ToString(Newtonsoft.Json.Formatting.None);
		}

		public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true)
		{
			if (removeExisting) asset.RemoveAllBindingOverrides();
			if (string.IsNullOrEmpty(json)) return;
			foreach (JToken o in (JArray)JObject.Parse(json)["bindings"] ?? new JArray())
			{
				InputAction action = asset.FindAction((string)o["action"] ?? "");
				if (action == null) continue;
				string id = (string)o["id"];
				int i = Array.FindIndex(action._bindings, b => b.id == id);
				if (i >= 0) action._bindings[i].overridePath = (string)o["path"];
			}
		}

		/// <summary>
		/// This stub rebinds an enabled action too, whereas the Input System refuses to start a
		/// rebinding of an enabled action and throws InvalidOperationException.
		/// </summary>
		public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
			new RebindingOperation { _action = action, _index = bindingIndex };

		/// <summary>Waits, from Start, for the next button pressed on a matching device and hands its path on.</summary>
		public sealed class RebindingOperation : IDisposable
		{
			static readonly List<RebindingOperation> s_running = new List<RebindingOperation>();

			internal InputAction _action;
			internal int _index;
			string _expected, _cancel;
			readonly List<string> _match = new List<string>();
			readonly List<string> _excluded = new List<string>();
			Action<RebindingOperation, string> _apply;
			Action<RebindingOperation> _complete, _canceled;

			public RebindingOperation WithExpectedControlType(string layoutName) { _expected = layoutName; return this; }
			public RebindingOperation WithControlsHavingToMatchPath(string path) { _match.Add(path); return this; }
			public RebindingOperation WithControlsExcluding(string path) { _excluded.Add(path); return this; }
			public RebindingOperation WithCancelingThrough(string path) { _cancel = path; return this; }
			public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback) { _apply = callback; return this; }
			public RebindingOperation OnComplete(Action<RebindingOperation> callback) { _complete = callback; return this; }
			public RebindingOperation OnCancel(Action<RebindingOperation> callback) { _canceled = callback; return this; }

			public RebindingOperation Start()
			{
				if (!s_running.Contains(this)) s_running.Add(this);
				return this;
			}

			public void Cancel()
			{
				if (!s_running.Remove(this)) return;
				_canceled?.Invoke(this);
			}

			public void Dispose() => s_running.Remove(this);

			/// <summary>Each frame, after the devices took their state.</summary>
			internal static void PollAll()
			{
				foreach (RebindingOperation op in s_running.ToArray()) op.Poll();
			}

			void Poll()
			{
				foreach (InputDevice d in InputSystem.devices)
				{
					if (!d.enabled) continue;
					foreach (InputControl c in d.allControls)
					{
						if (!c.PressedThisFrame || !s_running.Contains(this)) continue;
						if (_cancel != null && InputControlPath.Matches(_cancel, c)) { Cancel(); return; }
						if (_expected == "Button" && !(c is ButtonControl)) continue;
						if (_match.Count > 0 && !_match.Exists(p => InputControlPath.Matches(p, c))) continue;
						if (_excluded.Exists(p => InputControlPath.Matches(p, c))) continue;
						Finish(c);
						return;
					}
				}
			}

			void Finish(InputControl control)
			{
				s_running.Remove(this);
				string path = "<" + control.device.GetType().Name + ">/" + control.name;
				if (_apply != null) _apply(this, path);
				else if (_index >= 0) _action.ApplyBindingOverride(_index, path);
				_complete?.Invoke(this);
			}
		}
	}
}
