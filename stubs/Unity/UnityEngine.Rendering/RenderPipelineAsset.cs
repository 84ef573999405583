// Stand-in for the engine's render pipeline asset base and GraphicsSettings.
namespace UnityEngine.Rendering
{
	public abstract class RenderPipelineAsset : ScriptableObject { }

	public static class GraphicsSettings
	{
		static RenderPipelineAsset _default;

		/// <summary>The project renders with the universal pipeline; its asset holds plain values.</summary>
		public static RenderPipelineAsset defaultRenderPipeline { get => _default ??= ScriptableObject.CreateInstance<Universal.UniversalRenderPipelineAsset>(); set => _default = value; }
		public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline != null ? QualitySettings.renderPipeline : defaultRenderPipeline;
		public static bool lightsUseLinearIntensity { get; set; } = true;
		public static bool lightsUseColorTemperature { get; set; }
	}
}
