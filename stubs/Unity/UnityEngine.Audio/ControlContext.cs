// Stand-in for the engine's ControlContext: creates generator instances and delivers messages to them
// at once, on the calling thread (there is no audio thread).
namespace UnityEngine.Audio
{
	public struct ControlContext
	{
		/// <summary>The format instances get when their creator does not give one: 48 kHz stereo.</summary>
		static readonly AudioFormat Output = new AudioFormat { sampleRate = 48000, speakerMode = AudioSpeakerMode.Stereo };

		public static ControlContext builtIn => default;

		public bool Exists(GeneratorInstance instance) => instance.slot != null && !instance.slot.disposed;

		public void SendMessage<T>(GeneratorInstance instance, ref T message)
		{
			if (Exists(instance)) instance.slot.Message(ProcessorInstance.Message.Of(message));
		}

		public GeneratorInstance AllocateGenerator<TRealtime, TControl>(ref TRealtime realtime, ref TControl control,
			AudioFormat? nestedConfiguration, ref ProcessorInstance.CreationParameters creationParameters)
			where TRealtime : struct, GeneratorInstance.IRealtime
			where TControl : struct, GeneratorInstance.IControl<TRealtime>
		{
			return new GeneratorInstance { slot = new GeneratorSlot<TRealtime, TControl>(realtime, control, nestedConfiguration ?? Output, this) };
		}
	}
}
