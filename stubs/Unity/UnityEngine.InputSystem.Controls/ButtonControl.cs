// Stand-in for the engine's ButtonControl: held state plus this frame's press and release.
namespace UnityEngine.InputSystem.Controls
{
	public class ButtonControl : InputControl
	{
		bool _pressed, _pressedThisFrame, _releasedThisFrame;

		public bool isPressed => _pressed;
		public bool wasPressedThisFrame => _pressedThisFrame;
		public bool wasReleasedThisFrame => _releasedThisFrame;
		public float ReadValue() => _pressed ? 1f : 0f;

		/// <summary>Puts the button down, as a player or a test does; the press shows until the end of the frame.</summary>
		public void Press() => Set(true);
		/// <summary>Lets the button up; the release shows until the end of the frame.</summary>
		public void Release() => Set(false);

		internal void Set(bool down, bool notify = true)
		{
			if (down && !_pressed) _pressedThisFrame = true;
			if (!down && _pressed) _releasedThisFrame = true;
			_pressed = down;
			if (notify) device?.Changed();
		}

		internal override float Magnitude => _pressed ? 1f : 0f;
		internal override bool PressedThisFrame => _pressedThisFrame;
		internal override bool ReleasedThisFrame => _releasedThisFrame;
		internal override void EndFrame() => _pressedThisFrame = _releasedThisFrame = false;
	}
}
