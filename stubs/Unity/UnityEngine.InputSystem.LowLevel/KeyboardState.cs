// Stand-in for the engine's KeyboardState: the set of keys held down, queued to a keyboard as one event.
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.LowLevel
{
	public struct KeyboardState
	{
		readonly Key[] _keys;

		public KeyboardState(params Key[] keys) { _keys = keys; }

		public bool IsKeyDown(Key key) => _keys != null && System.Array.IndexOf(_keys, key) >= 0;
	}
}
