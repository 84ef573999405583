// Stand-in for the engine's CanvasScaler: keeps how its canvas would scale; scales nothing.
namespace UnityEngine.UI
{
	public class CanvasScaler : Behaviour
	{
		public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }

		public ScaleMode uiScaleMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
	}
}
