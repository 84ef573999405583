// Stand-in for the engine's ChannelBuffer: interleaved frames a generator writes into.
namespace UnityEngine.Audio
{
	public struct ChannelBuffer
	{
		readonly float[] _samples;

		internal ChannelBuffer(float[] samples, int channels, int frames)
		{
			_samples = samples;
			channelCount = channels;
			frameCount = frames;
		}

		public int channelCount { get; }
		public int frameCount { get; }

		public float this[int channel, int frame]
		{
			get => _samples[frame * channelCount + channel];
			set => _samples[frame * channelCount + channel] = value;
		}
	}
}
