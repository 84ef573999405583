// Stand-in for the engine's QualitySettings: plain values.
namespace UnityEngine
{
	public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; } = 1;
		public static int antiAliasing { get; set; }
		public static int shadowCascades { get; set; } = 4;
		public static float shadowDistance { get; set; } = 150f;
		public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
		public static int maxQueuedFrames { get; set; } = 2;
		public static float lodBias { get; set; } = 1f;
		public static int globalTextureMipmapLimit { get; set; }
		public static UnityEngine.Rendering.RenderPipelineAsset renderPipeline { get; set; }
		public static int GetQualityLevel() => 0;
		/// <summary>
		/// The call is ignored and GetQualityLevel stays 0, unlike Unity, which switches levels.
		/// </summary>
		public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) { }
		public static string[] names => new[] { "Default" };
	}
}
