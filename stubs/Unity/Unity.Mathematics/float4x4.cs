// Stand-in for Unity.Mathematics float4x4 (column-major, columns c0..c3): real arithmetic.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
	[Serializable]
	public struct float4x4 : IEquatable<float4x4>
	{
		public float4 c0, c1, c2, c3;

		public float4x4(float4 c0, float4 c1, float4 c2, float4 c3) { this.c0 = c0; this.c1 = c1; this.c2 = c2; this.c3 = c3; }

		public static readonly float4x4 identity = new float4x4(new float4(1f, 0f, 0f, 0f), new float4(0f, 1f, 0f, 0f), new float4(0f, 0f, 1f, 0f), new float4(0f, 0f, 0f, 1f));
		public static readonly float4x4 zero = default;

		/// <summary>
		/// A column outside 0 to 3 always throws here, while Unity.Mathematics checks it only when
		/// collection checks are enabled.
		/// </summary>
		public float4 this[int column]
		{
			get => column switch { 0 => c0, 1 => c1, 2 => c2, 3 => c3, _ => throw new IndexOutOfRangeException() };
			set { switch (column) { case 0: c0 = value; break; case 1: c1 = value; break; case 2: c2 = value; break; case 3: c3 = value; break; default: throw new IndexOutOfRangeException(); } }
		}

		public static implicit operator float4x4(Matrix4x4 m) => new float4x4(
			new float4(m.m00, m.m10, m.m20, m.m30), new float4(m.m01, m.m11, m.m21, m.m31),
			new float4(m.m02, m.m12, m.m22, m.m32), new float4(m.m03, m.m13, m.m23, m.m33));

		public static implicit operator Matrix4x4(float4x4 f)
		{
			var m = new Matrix4x4();
			m.m00 = f.c0.x; m.m10 = f.c0.y; m.m20 = f.c0.z; m.m30 = f.c0.w;
			m.m01 = f.c1.x; m.m11 = f.c1.y; m.m21 = f.c1.z; m.m31 = f.c1.w;
			m.m02 = f.c2.x; m.m12 = f.c2.y; m.m22 = f.c2.z; m.m32 = f.c2.w;
			m.m03 = f.c3.x; m.m13 = f.c3.y; m.m23 = f.c3.z; m.m33 = f.c3.w;
			return m;
		}

		public bool Equals(float4x4 o) => c0.Equals(o.c0) && c1.Equals(o.c1) && c2.Equals(o.c2) && c3.Equals(o.c3);
		public override bool Equals(object o) => o is float4x4 v && Equals(v);
		/// <summary>
		/// The hash is seeded per process here, unlike the stable math.hash value in
		/// Unity.Mathematics.
		/// </summary>
		public override int GetHashCode() => HashCode.Combine(c0, c1, c2, c3);
	}
}
