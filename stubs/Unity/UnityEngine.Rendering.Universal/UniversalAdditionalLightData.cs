// Stand-in for the universal pipeline's per-light data: plain values.
namespace UnityEngine.Rendering.Universal
{
	public class UniversalAdditionalLightData : MonoBehaviour
	{
		public bool usePipelineSettings { get; set; } = true;
	}
}
