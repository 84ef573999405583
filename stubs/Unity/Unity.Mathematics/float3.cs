// Stand-in for Unity.Mathematics float3: real arithmetic.
using System;

namespace Unity.Mathematics
{
	[Serializable]
	public struct float3 : IEquatable<float3>
	{
		public float x, y, z;

		public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public float3(float v) { x = v; y = v; z = v; }
		public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }

		public static readonly float3 zero = default;

		/// <summary>
		/// Read-only here, whereas the xy and xz swizzles in Unity.Mathematics also have setters.
		/// </summary>
		public float2 xy => new float2(x, y);
		public float2 xz => new float2(x, z);

		public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
		public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
		public static float3 operator *(float3 a, float d) => new float3(a.x * d, a.y * d, a.z * d);
		public static float3 operator *(float d, float3 a) => a * d;
		public static float3 operator /(float3 a, float d) => new float3(a.x / d, a.y / d, a.z / d);
		public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
		public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

		public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
		public override bool Equals(object o) => o is float3 v && Equals(v);
		/// <summary>
		/// The hash is seeded per process here, unlike the stable math.hash value in
		/// Unity.Mathematics.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(x, y, z);
		public override string ToString() => $"float3({x}f, {y}f, {z}f)";
	}
}
