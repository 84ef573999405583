// Stand-in for the job-safety attributes of Unity.Collections: inert.
using System;

namespace Unity.Collections
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
	public sealed class ReadOnlyAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.Property)]
	public sealed class WriteOnlyAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class NativeDisableParallelForRestrictionAttribute : Attribute { }
}
