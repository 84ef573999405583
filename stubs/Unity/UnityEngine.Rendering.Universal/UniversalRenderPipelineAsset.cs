// Stand-in for the universal render pipeline asset: plain values.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
	public class UniversalRenderPipelineAsset : RenderPipelineAsset
	{
		public int msaaSampleCount { get; set; } = 4;
		public bool supportsHDR { get; set; } = true;
		public int mainLightShadowmapResolution { get; set; } = 2048;
		public int shadowCascadeCount { get; set; } = 4;
		public bool supportsSoftShadows { get; set; } = true;
		/// <summary>
		/// This is always true here, whereas the universal pipeline reports the asset's main-light
		/// shadow setting.
		/// </summary>
		public bool supportsMainLightShadows => true;
		public float renderScale { get; set; } = 1f;
		public float shadowDistance { get; set; } = 150f;
		public float cascadeBorder { get; set; } = 0.2f;
		public float shadowDepthBias { get; set; } = 1f;
		public float shadowNormalBias { get; set; } = 1f;
		public bool useSRPBatcher { get; set; } = true;
	}
}
