// Stand-in for the engine's DiscreteTime: a length of audio in whole ticks.
namespace Unity.IntegerTime
{
	public struct DiscreteTime
	{
		public long Value;
	}
}
