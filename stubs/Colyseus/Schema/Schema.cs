// Replacement for the network SDK's schema base: state classes whose [Type] fields the serializer fills.
using System;

namespace Colyseus.Schema
{
	public class Schema
	{
	}

	/// <summary>Marks a synchronised field: its index in the state, its kind ("number", "string", "boolean", "map", "ref", "array") and child type.</summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class TypeAttribute : Attribute
	{
		public int Index { get; }
		public string Type { get; }
		public System.Type ChildType { get; }
		public string ChildPrimitiveType { get; }

		public TypeAttribute(int index, string type, System.Type childType = null, string childPrimitiveType = null)
		{
			Index = index;
			Type = type;
			ChildType = childType;
			ChildPrimitiveType = childPrimitiveType;
		}
	}
}
