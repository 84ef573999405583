// Stand-in for the engine's InputAction: its bindings evaluated against the enabled devices' state
// whenever it is read. A composite ("2DVector") reads its up/down/left/right parts as one vector.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
	public class InputAction
	{
		internal InputBinding[] _bindings = new InputBinding[0];

		public string name { get; internal set; }
		public InputActionMap actionMap { get; internal set; }
		public IReadOnlyList<InputBinding> bindings => _bindings;
		public bool enabled { get; private set; }

		public void Enable() => enabled = true;
		public void Disable() => enabled = false;

		public bool IsPressed()
		{
			if (!enabled) return false;
			for (int i = 0; i < _bindings.Length; i++)
				if (!_bindings[i].isPartOfComposite && Magnitude(i) >= 0.5f) return true;
			return false;
		}

		public bool WasPressedThisFrame() => enabled && AnyControl(c => c.PressedThisFrame);
		public bool WasReleasedThisFrame() => enabled && !IsPressed() && AnyControl(c => c.ReleasedThisFrame);

		/// <summary>The value of the most actuated binding: a float, a Vector2, or a button as 0 or 1.</summary>
		public TValue ReadValue<TValue>() where TValue : struct
		{
			object best = default(TValue);
			float most = 0f;
			if (enabled)
				for (int i = 0; i < _bindings.Length; i++)
				{
					if (_bindings[i].isPartOfComposite) continue;
					float m = Magnitude(i);
					if (m <= most) continue;
					object v = Value(i, typeof(TValue));
					if (v == null) continue;
					best = v;
					most = m;
				}
			// A type that no binding's control can supply gives default here, where the Input
			// System throws InvalidOperationException.
			return (TValue)best;
		}

		float Magnitude(int i)
		{
			if (_bindings[i].isComposite) return Composite(i).magnitude;
			float m = 0f;
			foreach (InputControl c in InputControlPath.Controls(_bindings[i].effectivePath)) m = Mathf.Max(m, c.Magnitude);
			return m;
		}

		object Value(int i, Type t)
		{
			if (_bindings[i].isComposite) return t == typeof(Vector2) ? Composite(i) : null;
			InputControl best = null;
			foreach (InputControl c in InputControlPath.Controls(_bindings[i].effectivePath))
				if (best == null || c.Magnitude > best.Magnitude) best = c;
			switch (best)
			{
				case Vector2Control v when t == typeof(Vector2): return v.ReadValue();
				case AxisControl a when t == typeof(float): return a.ReadValue();
				case ButtonControl b when t == typeof(float): return b.ReadValue();
				default: return null;
			}
		}

		/// <summary>A 2D vector from the parts after a composite head, normalised as digital keys are.</summary>
		Vector2 Composite(int head)
		{
			float x = 0f, y = 0f;
			for (int i = head + 1; i < _bindings.Length && _bindings[i].isPartOfComposite; i++)
			{
				float m = 0f;
				foreach (InputControl c in InputControlPath.Controls(_bindings[i].effectivePath)) m = Mathf.Max(m, c.Magnitude);
				switch (_bindings[i].name?.ToLowerInvariant())
				{
					case "up": y += m; break;
					case "down": y -= m; break;
					case "left": x -= m; break;
					case "right": x += m; break;
				}
			}
			var v = new Vector2(x, y);
			// Shorter vectors are kept as they are, whereas the Input System's default
			// DigitalNormalized mode reads parts as buttons and scales any non-zero vector to
			// length 1.
			return v.magnitude > 1f ? v.normalized : v;
		}

		bool AnyControl(Func<InputControl, bool> test)
		{
			for (int i = 0; i < _bindings.Length; i++)
			{
				if (_bindings[i].isComposite) continue;
				foreach (InputControl c in InputControlPath.Controls(_bindings[i].effectivePath))
					if (test(c)) return true;
			}
			return false;
		}
	}
}
