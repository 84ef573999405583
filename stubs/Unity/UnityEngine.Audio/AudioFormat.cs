// Stand-in for the engine's AudioFormat: the sample rate and channel layout a generator is configured for.
namespace UnityEngine.Audio
{
	public struct AudioFormat
	{
		public int sampleRate;
		public AudioSpeakerMode speakerMode;
	}
}
