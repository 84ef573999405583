// Stand-in for the engine's AxisControl: one float value.
namespace UnityEngine.InputSystem.Controls
{
	public class AxisControl : InputControl
	{
		internal float value;
		/// <summary>Cleared at the end of each frame, for deltas such as the scroll wheel.</summary>
		internal bool perFrame;

		public float ReadValue() => value;

		internal override float Magnitude => Mathf.Abs(value);
		internal override void EndFrame() { if (perFrame) value = 0f; }
	}
}
