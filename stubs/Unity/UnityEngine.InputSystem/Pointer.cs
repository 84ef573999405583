// Stand-in for the engine's Pointer: a device with a screen position (y up from the bottom).
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
	public class Pointer : InputDevice
	{
		static Pointer s_current;

		public static Pointer current { get { InputSystem.Start(); return s_current; } }

		public Pointer()
		{
			position = Add("position", new Vector2Control());
			Add("position/x", position.x);
			Add("position/y", position.y);
		}

		public Vector2Control position { get; }

		/// <summary>Moves the pointer to a screen point, as a player or a test does.</summary>
		public void MoveTo(Vector2 screen) => position.Set(screen);

		internal override void MakeCurrent() => s_current = this;
	}
}
