// Stand-in for the engine's ScreenCapture: nothing is drawn, so a capture is a blank black PNG of the screen size.
using System.IO;

namespace UnityEngine
{
	public static class ScreenCapture
	{
		public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);

		public static void CaptureScreenshot(string filename, int superSize)
		{
			string dir = Path.GetDirectoryName(Path.GetFullPath(filename));
			if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
			File.WriteAllBytes(filename, CaptureScreenshotAsTexture(superSize).EncodeToPNG());
		}

		public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);

		public static Texture2D CaptureScreenshotAsTexture(int superSize)
		{
			int s = System.Math.Max(1, superSize);
			var tex = new Texture2D(Screen.width * s, Screen.height * s, TextureFormat.RGBA32, false);
			var px = new Color32[tex.width * tex.height];
			System.Array.Fill(px, new Color32(0, 0, 0, 255));
			tex.SetPixels32(px);
			return tex;
		}
	}
}
