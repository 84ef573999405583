// Stand-in for the universal pipeline's per-camera data: plain values.
namespace UnityEngine.Rendering.Universal
{
	public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

	public class UniversalAdditionalCameraData : MonoBehaviour
	{
		public bool renderPostProcessing { get; set; }
		public bool renderShadows { get; set; } = true;
		public bool requiresDepthTexture { get; set; }
		public bool requiresColorTexture { get; set; }
		public AntialiasingMode antialiasing { get; set; }
		public bool stopNaN { get; set; }
		public bool dithering { get; set; }
	}

	public static class CameraExtensions
	{
		public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
			camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
	}
}
