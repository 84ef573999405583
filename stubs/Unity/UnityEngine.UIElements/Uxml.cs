// Stand-in for the engine's UXML element declarations: the attributes and the serialized-data base that custom elements declare.
using System;

namespace UnityEngine.UIElements
{
	[AttributeUsage(AttributeTargets.Class, Inherited = false)]
	public sealed class UxmlElementAttribute : Attribute
	{
		public readonly string name;
		public UxmlElementAttribute() { }
		public UxmlElementAttribute(string uxmlName) { name = uxmlName; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false)]
	public class UxmlAttributeAttribute : Attribute
	{
		public string name { get; set; }
		public UxmlAttributeAttribute() { }
		public UxmlAttributeAttribute(string name) { this.name = name; }
	}

	[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
	public class UxmlIgnoreAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class RegisterUxmlCacheAttribute : Attribute { }

	[Flags]
	public enum UxmlAttributeFlags : byte { Ignore = 0, OverriddenInUxml = 1, DefaultValue = 2 }

	/// <summary>The per-element data that a UXML file fills; custom elements declare a derived class that makes and fills the element.</summary>
	[Serializable]
	public abstract class UxmlSerializedData
	{
		public abstract object CreateInstance();
		public virtual void Deserialize(object obj) { }
		protected static bool ShouldWriteAttributeValue(UxmlAttributeFlags attributeFlags) => (attributeFlags & UxmlAttributeFlags.OverriddenInUxml) != 0;
	}

	public readonly struct UxmlAttributeNames
	{
		public readonly string fieldName;
		public readonly string uxmlName;

		public UxmlAttributeNames(string fieldName, string uxmlName, Type typeReference = null, params string[] obsoleteNames)
		{
			this.fieldName = fieldName; this.uxmlName = uxmlName;
		}
	}

	/// <summary>Editor-side description cache: registrations are accepted and dropped.</summary>
	public static class UxmlDescriptionCache
	{
		public static void RegisterType(Type type, UxmlAttributeNames[] attributeNames, bool isEditorOnly = false) { }
	}
}
