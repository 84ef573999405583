// Stand-in for Unity.Mathematics float2: real arithmetic.
using System;

namespace Unity.Mathematics
{
	[Serializable]
	public struct float2 : IEquatable<float2>
	{
		public float x, y;

		public float2(float x, float y) { this.x = x; this.y = y; }
		public float2(float v) { x = v; y = v; }

		public static readonly float2 zero = default;

		public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
		public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
		public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
		public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
		public static float2 operator *(float2 a, float d) => new float2(a.x * d, a.y * d);
		public static float2 operator *(float d, float2 a) => a * d;
		public static float2 operator /(float2 a, float d) => new float2(a.x / d, a.y / d);
		public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
		public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

		public bool Equals(float2 o) => x == o.x && y == o.y;
		public override bool Equals(object o) => o is float2 v && Equals(v);
		/// <summary>
		/// HashCode.Combine is seeded per process, so these hashes change between runs, unlike
		/// Unity.Mathematics, which hashes the component bits with math.hash and gives the same
		/// value each run.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(x, y);
		public override string ToString() => $"float2({x}f, {y}f)";
	}
}
