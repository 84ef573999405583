// Stand-in for the engine's HideInInspector attribute: inert.
using System;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public sealed class HideInInspectorAttribute : Attribute { }
}
