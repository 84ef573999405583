// Stand-in for the engine's InputControl: one named control of a device, found by path.
namespace UnityEngine.InputSystem
{
	public class InputControl
	{
		public string name { get; internal set; }
		public InputDevice device { get; internal set; }

		/// <summary>How far the control is actuated: 0 at rest.</summary>
		internal virtual float Magnitude => 0f;
		internal virtual bool PressedThisFrame => false;
		internal virtual bool ReleasedThisFrame => false;
		/// <summary>Clears what lasts one frame (presses, releases, scroll).</summary>
		internal virtual void EndFrame() { }
	}
}
