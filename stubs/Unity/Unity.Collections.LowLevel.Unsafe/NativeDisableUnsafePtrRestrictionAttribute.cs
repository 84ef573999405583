// Stand-in for the unsafe job-safety attributes: inert.
using System;

namespace Unity.Collections.LowLevel.Unsafe
{
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class NativeDisableUnsafePtrRestrictionAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Struct)]
	public sealed class NativeDisableContainerSafetyRestrictionAttribute : Attribute { }
}
