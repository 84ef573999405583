// Stand-in for the engine's immediate-mode GUI: draws nothing.
namespace UnityEngine
{
	public static class GUI
	{
		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
	}
}
