// Stand-in for the engine's InputActionAsset: action maps read from the JSON of an input-actions file
// ({"name", "maps": [{"name", "actions": [{"name", "type", "expectedControlType"}], "bindings": [{"name",
// "path", "action", "isComposite", "isPartOfComposite"}]}]}).
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace UnityEngine.InputSystem
{
	public class InputActionAsset : ScriptableObject
	{
		string _json;
		List<InputActionMap> _maps = new List<InputActionMap>();
		// Instantiate copies the fields, so a copy builds its own maps from the same text on first use.
		InputActionAsset _mapsOf;

		public IReadOnlyList<InputActionMap> actionMaps => Maps;

		public static InputActionAsset FromJson(string json)
		{
			var asset = CreateInstance<InputActionAsset>();
			asset._json = json;
			asset.name = (string)JObject.Parse(json)["name"] ?? "";
			return asset;
		}

		List<InputActionMap> Maps
		{
			get
			{
				if (!ReferenceEquals(_mapsOf, this)) Load();
				return _maps;
			}
		}

		void Load()
		{
			_mapsOf = this;
			_maps = new List<InputActionMap>();
			if (string.IsNullOrEmpty(_json)) return;
			foreach (JToken m in (JArray)JObject.Parse(_json)["maps"] ?? new JArray())
			{
				var map = new InputActionMap { name = (string)m["name"] };
				foreach (JToken a in (JArray)m["actions"] ?? new JArray())
					map._actions.Add(new InputAction
					{
						name = (string)a["name"],
						actionMap = map,
					});
				var byAction = new Dictionary<InputAction, List<InputBinding>>();
				string last = null;
				foreach (JToken b in (JArray)m["bindings"] ?? new JArray())
				{
					bool part = (bool?)b["isPartOfComposite"] ?? false;
					// A composite's parts belong to the action of the composite before them.
					string actionName = (string)b["action"] ?? (part ? last : null);
					last = actionName;
					InputAction action = map.FindAction(actionName ?? "");
					if (action == null) continue;
					if (!byAction.TryGetValue(action, out List<InputBinding> list)) byAction[action] = list = new List<InputBinding>();
					list.Add(new InputBinding
					{
						name = (string)b["name"] ?? "",
						id = (string)b["id"] ?? map.name + "/" + action.name + "#" + list.Count,
						path = (string)b["path"] ?? "",
						isComposite = (bool?)b["isComposite"] ?? false,
						isPartOfComposite = part,
					});
				}
				foreach (var pair in byAction) pair.Key._bindings = pair.Value.ToArray();
				_maps.Add(map);
			}
		}

		public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
		{
			InputActionMap found = Maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
			if (found == null && throwIfNotFound)
				throw new ArgumentException("No action map '" + nameOrId + "' in asset '" + name + "'", nameof(nameOrId));
			return found;
		}

		/// <summary>An action by "Map/Action", or by its name alone in any map.</summary>
		public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
		{
			InputAction found = null;
			int slash = actionNameOrId.IndexOf('/');
			if (slash >= 0) found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
			else
				foreach (InputActionMap m in Maps)
					if ((found = m.FindAction(actionNameOrId)) != null) break;
			if (found == null && throwIfNotFound)
				throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'", nameof(actionNameOrId));
			return found;
		}

		public void Enable() { foreach (InputActionMap m in Maps) m.Enable(); }
		public void Disable() { foreach (InputActionMap m in Maps) m.Disable(); }
	}
}
