// Stand-in for the engine's RenderSettings: plain values.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

	public static class RenderSettings
	{
		public static Light sun { get; set; }
		public static AmbientMode ambientMode { get; set; }
		public static float ambientIntensity { get; set; } = 1f;
		public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
		public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
		public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
		public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
		public static SphericalHarmonicsL2 ambientProbe { get; set; }
		public static Material skybox { get; set; }
		public static DefaultReflectionMode defaultReflectionMode { get; set; }
		public static float reflectionIntensity { get; set; } = 1f;
		public static bool fog { get; set; }
		public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
		public static Color fogColor { get; set; } = Color.gray;
		public static float fogDensity { get; set; } = 0.01f;
		public static float fogStartDistance { get; set; }
		public static float fogEndDistance { get; set; } = 300f;
	}
}
