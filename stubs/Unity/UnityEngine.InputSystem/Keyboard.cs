// Stand-in for the engine's Keyboard: one KeyControl per Key, plus "shift", "ctrl", "alt" (either
// side) and "anyKey". A test or the player presses keys with keyboard[Key.X].Press() / Release().
using System;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
	public class Keyboard : InputDevice
	{
		static Keyboard s_current;
		readonly KeyControl[] _keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];

		public static Keyboard current { get { InputSystem.Start(); return s_current; } }

		public Keyboard()
		{
			name = "Keyboard";
			foreach (Key k in Enum.GetValues(typeof(Key)))
				if (k != Key.None) _keys[(int)k] = Add(ControlName(k), new KeyControl());
			shiftKey = Add("shift", new ButtonControl());
			ctrlKey = Add("ctrl", new ButtonControl());
			altKey = Add("alt", new ButtonControl());
			anyKey = Add("anyKey", new ButtonControl());
		}

		public KeyControl this[Key key] => _keys[(int)key];
		public ButtonControl shiftKey { get; }
		public ButtonControl ctrlKey { get; }
		public ButtonControl altKey { get; }
		public ButtonControl anyKey { get; }
		public KeyControl enterKey => this[Key.Enter];
		public KeyControl numpadEnterKey => this[Key.NumpadEnter];
		public KeyControl escapeKey => this[Key.Escape];

		/// <summary>The control name of a key: "upArrow" for UpArrow, "1" for Digit1.</summary>
		internal static string ControlName(Key key)
		{
			string n = key.ToString();
			if (n.StartsWith("Digit", StringComparison.Ordinal)) return n.Substring(5);
			return char.ToLowerInvariant(n[0]) + n.Substring(1);
		}

		internal override void Changed()
		{
			shiftKey.Set(this[Key.LeftShift].isPressed || this[Key.RightShift].isPressed, false);
			ctrlKey.Set(this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed, false);
			altKey.Set(this[Key.LeftAlt].isPressed || this[Key.RightAlt].isPressed, false);
			bool any = false;
			for (int i = 1; i < _keys.Length; i++) any |= _keys[i].isPressed;
			anyKey.Set(any, false);
		}

		/// <summary>A whole keyboard state: the keys it lists are down, every other key is up.</summary>
		internal void Apply(KeyboardState state)
		{
			for (int i = 1; i < _keys.Length; i++)
				_keys[i].Set(state.IsKeyDown((Key)i), false);
			Changed();
		}

		internal override void MakeCurrent() => s_current = this;
	}
}
