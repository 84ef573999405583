// Stand-in for the engine's AudioSource: keeps its clip, levels and generator and plays nothing. A
// generator's instance lives from Play to Stop; GetOutputData runs it for the samples asked.
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
	public class AudioSource : Behaviour
	{
		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public bool playOnAwake { get; set; } = true;
		public float spatialBlend { get; set; }
		public IAudioGenerator generator { get; set; }
		public GeneratorInstance generatorInstance { get; private set; }
		public bool isPlaying { get; private set; }

		/// <summary>Starts the source; a source with a generator gets a fresh instance of it.</summary>
		public void Play()
		{
			Stop();
			isPlaying = true;
			if (generator != null)
				generatorInstance = generator.CreateInstance(ControlContext.builtIn, null, default);
		}

		public void Stop()
		{
			isPlaying = false;
			generatorInstance.slot?.Dispose();
			generatorInstance = default;
		}

		/// <summary>A destroyed source lets its generator instance go.</summary>
		internal override void DestroyComponent()
		{
			Stop();
			base.DestroyComponent();
		}

		/// <summary>
		/// The source's next samples.Length frames on one channel, at its volume: the playing
		/// generator is run for them. A clip, or a stopped source, gives silence.
		/// </summary>
		public void GetOutputData(float[] samples, int channel)
		{
			Array.Clear(samples);
			GeneratorSlot slot = generatorInstance.slot;
			if (slot == null || slot.disposed) return;
			int channels = slot.setup.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
			var data = new float[samples.Length * channels];
			slot.Render(new ChannelBuffer(data, channels, samples.Length));
			int c = Math.Min(channel, channels - 1);
			for (int i = 0; i < samples.Length; i++) samples[i] = data[i * channels + c] * volume;
		}
	}
}
