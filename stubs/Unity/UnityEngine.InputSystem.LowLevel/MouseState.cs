// Stand-in for the engine's MouseState: a whole mouse state, queued to a mouse as one event.
namespace UnityEngine.InputSystem.LowLevel
{
	public struct MouseState
	{
		public Vector2 position;
		public Vector2 scroll;
		/// <summary>Bit 0 left, bit 1 right, bit 2 middle.</summary>
		public ushort buttons;
	}
}
