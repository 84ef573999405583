// Stand-in for the engine's Screen: plain values for a window of 1920x1080 that is never shown.
namespace UnityEngine
{
	public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

	public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }

	public struct RefreshRate
	{
		public uint numerator, denominator;
		public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public RefreshRate refreshRateRatio { get; set; }
		public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
	}

	public static class Screen
	{
		static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };

		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		/// <summary>
		/// Fixed at 96, where Unity reports the display's DPI.
		/// </summary>
		public static float dpi => 96f;
		public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;
		public static bool fullScreen { get => fullScreenMode != FullScreenMode.Windowed; set => fullScreenMode = value ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed; }
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
		public static Rect safeArea => new Rect(0f, 0f, width, height);
		public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = Hz60 };
		public static Resolution[] resolutions => new[]
		{
			new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
			new Resolution { width = 1600, height = 900, refreshRateRatio = Hz60 },
			new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
		};

		/// <summary>
		/// Takes effect at once here; Unity applies a new resolution when the current frame ends.
		/// </summary>
		public static void SetResolution(int w, int h, FullScreenMode mode) { width = w; height = h; fullScreenMode = mode; }
		public static void SetResolution(int w, int h, bool full) => SetResolution(w, h, full ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
	}
}
