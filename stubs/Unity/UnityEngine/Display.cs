// Stand-in for the engine's Display: one display the size of the screen.
namespace UnityEngine
{
	public class Display
	{
		public static Display main { get; } = new Display();
		public static Display[] displays => new[] { main };
		public int systemWidth => Screen.currentResolution.width;
		public int systemHeight => Screen.currentResolution.height;
		public int renderingWidth => Screen.width;
		public int renderingHeight => Screen.height;
		public bool active => true;
		public void Activate() { }
	}
}
