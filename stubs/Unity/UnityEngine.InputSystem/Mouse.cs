// Stand-in for the engine's Mouse: position, three buttons and the scroll wheel (cleared each frame).
// A test or the player moves it with MoveTo and presses with leftButton.Press() / Release().
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
	public class Mouse : Pointer
	{
		static Mouse s_current;

		public static new Mouse current { get { InputSystem.Start(); return s_current; } }

		public Mouse()
		{
			name = "Mouse";
			leftButton = Add("leftButton", new ButtonControl());
			rightButton = Add("rightButton", new ButtonControl());
			middleButton = Add("middleButton", new ButtonControl());
			scroll = Add("scroll", new Vector2Control());
			scroll.x.perFrame = scroll.y.perFrame = true;
			Add("scroll/x", scroll.x);
			Add("scroll/y", scroll.y);
		}

		public ButtonControl leftButton { get; }
		public ButtonControl rightButton { get; }
		public ButtonControl middleButton { get; }
		public Vector2Control scroll { get; }

		/// <summary>A whole mouse state: position, scroll and buttons (bit 0 left, 1 right, 2 middle).</summary>
		internal void Apply(MouseState state)
		{
			position.Set(state.position);
			scroll.Set(state.scroll);
			leftButton.Set((state.buttons & 1) != 0, false);
			rightButton.Set((state.buttons & 2) != 0, false);
			middleButton.Set((state.buttons & 4) != 0, false);
		}

		internal override void MakeCurrent()
		{
			base.MakeCurrent();
			s_current = this;
		}
	}
}
