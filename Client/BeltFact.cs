/*
 * Plain value record grouping an id, a shape, a step count and an unpaired flag.
 */
using Perimeter.Client.Packed;

namespace Perimeter.Client
{
	public struct BeltFact
	{
		public int Id;
		public BeltShape Shape;
		public int Steps;
		public bool Unpaired;
	}
}
