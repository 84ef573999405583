// Stand-in for Unity.Burst's BurstCompile attribute and its options: inert, the code runs as plain C#.
using System;

namespace Unity.Burst
{
	public enum FloatMode { Default, Strict, Deterministic, Fast }
	public enum FloatPrecision { Standard, High, Medium, Low }

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Assembly)]
	public sealed class BurstCompileAttribute : Attribute
	{
		public BurstCompileAttribute() { }
		public BurstCompileAttribute(FloatPrecision floatPrecision, FloatMode floatMode) { FloatPrecision = floatPrecision; FloatMode = floatMode; }
		public FloatMode FloatMode { get; set; }
		public FloatPrecision FloatPrecision { get; set; }
		public bool CompileSynchronously { get; set; }
	}
}
