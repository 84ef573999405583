// Stand-in for the engine's AudioLowPassFilter: keeps its cutoff, filters nothing.
namespace UnityEngine
{
	public class AudioLowPassFilter : Behaviour
	{
		public float cutoffFrequency { get; set; } = 5000f;
	}
}
