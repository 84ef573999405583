// Stand-in for the engine's immediate-mode GUI event: the player sends no GUI events, so the current one is a repaint.
namespace UnityEngine
{
	public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

	public sealed class Event
	{
		public static Event current { get; set; } = new Event();
		public EventType type { get; set; } = EventType.Repaint;
		public Vector2 mousePosition { get; set; }
		public KeyCode keyCode { get; set; }
		public EventModifiers modifiers { get; set; }
		public void Use() => type = EventType.Used;
	}
}
