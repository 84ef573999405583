// Stand-in for Unity.Mathematics float4: real arithmetic.
using System;

namespace Unity.Mathematics
{
	[Serializable]
	public struct float4 : IEquatable<float4>
	{
		public float x, y, z, w;

		public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public float4(float v) { x = v; y = v; z = v; w = v; }
		public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }

		public static readonly float4 zero = default;

		public float3 xyz { get => new float3(x, y, z); set { x = value.x; y = value.y; z = value.z; } }
		/// <summary>
		/// Read-only here, whereas Unity.Mathematics gives xy a setter too.
		/// </summary>
		public float2 xy => new float2(x, y);

		/// <summary>
		/// An index outside 0 to 3 always throws here, while Unity.Mathematics checks the range
		/// only when collection checks are enabled.
		/// </summary>
		public float this[int i]
		{
			get => i switch { 0 => x, 1 => y, 2 => z, 3 => w, _ => throw new IndexOutOfRangeException() };
			set { switch (i) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException(); } }
		}

		public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
		public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
		public static float4 operator -(float4 a) => new float4(-a.x, -a.y, -a.z, -a.w);
		public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);
		public static float4 operator *(float4 a, float d) => new float4(a.x * d, a.y * d, a.z * d, a.w * d);
		public static float4 operator *(float d, float4 a) => a * d;
		public static float4 operator /(float4 a, float d) => new float4(a.x / d, a.y / d, a.z / d, a.w / d);
		public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
		public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

		public bool Equals(float4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
		public override bool Equals(object o) => o is float4 v && Equals(v);
		/// <summary>
		/// The hash is seeded per process here, unlike the stable math.hash value in
		/// Unity.Mathematics.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(x, y, z, w);
		public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
	}
}
