// Stand-in for the engine's IAudioGenerator: a component that makes instances of a sound generator.
using Unity.IntegerTime;

namespace UnityEngine.Audio
{
	public interface IAudioGenerator
	{
		bool isFinite { get; }
		bool isRealtime { get; }
		DiscreteTime? length { get; }
		GeneratorInstance CreateInstance(ControlContext context, AudioFormat? nestedConfiguration,
			ProcessorInstance.CreationParameters creationParameters);
	}
}
