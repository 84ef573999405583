// Stand-in for the engine's RenderParams: the settings of a draw call.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public struct RenderParams
	{
		public RenderParams(Material mat)
		{
			material = mat; camera = null; worldBounds = default; matProps = null; layer = 0; renderingLayerMask = 1;
			shadowCastingMode = ShadowCastingMode.Off; receiveShadows = false; lightProbeUsage = LightProbeUsage.Off;
			reflectionProbeUsage = ReflectionProbeUsage.Off; rendererPriority = 0; motionVectorMode = MotionVectorGenerationMode.Camera;
		}

		public Material material { get; set; }
		public Camera camera { get; set; }
		public Bounds worldBounds { get; set; }
		public MaterialPropertyBlock matProps { get; set; }
		public int layer { get; set; }
		public uint renderingLayerMask { get; set; }
		public ShadowCastingMode shadowCastingMode { get; set; }
		public bool receiveShadows { get; set; }
		public LightProbeUsage lightProbeUsage { get; set; }
		public ReflectionProbeUsage reflectionProbeUsage { get; set; }
		public int rendererPriority { get; set; }
		public MotionVectorGenerationMode motionVectorMode { get; set; }
	}

	public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
}
