// Stand-in for the engine's Cursor: plain values, shows nothing.
namespace UnityEngine
{
	public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
	public enum CursorMode { Auto = 0, ForceSoftware = 1 }

	public static class Cursor
	{
		public static CursorLockMode lockState { get; set; }
		public static bool visible { get; set; } = true;
		public static Texture2D texture { get; private set; }
		public static Vector2 hotspot { get; private set; }
		/// <summary>
		/// Sets no cursor and ignores mode, unlike Unity.
		/// </summary>
		public static void SetCursor(Texture2D tex, Vector2 hot, CursorMode mode) { texture = tex; hotspot = hot; }
	}
}
