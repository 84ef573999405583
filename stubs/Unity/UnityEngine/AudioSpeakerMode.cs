// Stand-in for the engine's AudioSpeakerMode: the channel layout of an audio output.
namespace UnityEngine
{
	public enum AudioSpeakerMode { Mono = 1, Stereo = 2 }
}
