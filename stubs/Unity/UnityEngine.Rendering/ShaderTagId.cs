// Stand-in for the engine's ShaderTagId: a named tag.
using System;

namespace UnityEngine.Rendering
{
	public readonly struct ShaderTagId : IEquatable<ShaderTagId>
	{
		public static readonly ShaderTagId none = default;
		public ShaderTagId(string name) { this.name = name; }
		public string name { get; }
		public bool Equals(ShaderTagId o) => name == o.name;
		public override bool Equals(object o) => o is ShaderTagId t && Equals(t);
		public override int GetHashCode() => name?.GetHashCode() ?? 0;
		public static bool operator ==(ShaderTagId a, ShaderTagId b) => a.Equals(b);
		public static bool operator !=(ShaderTagId a, ShaderTagId b) => !a.Equals(b);
	}
}
