// Stand-in for the engine's Vector2Control: an x and a y axis read together.
namespace UnityEngine.InputSystem.Controls
{
	public class Vector2Control : InputControl
	{
		public AxisControl x { get; } = new AxisControl { name = "x" };
		public AxisControl y { get; } = new AxisControl { name = "y" };

		public Vector2 ReadValue() => new Vector2(x.value, y.value);

		internal void Set(Vector2 v) { x.value = v.x; y.value = v.y; }

		internal override float Magnitude => ReadValue().magnitude;
		internal override void EndFrame() { x.EndFrame(); y.EndFrame(); }
	}
}
