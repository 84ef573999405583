// Stand-in for the engine's SphericalHarmonicsL2: nine coefficients per colour channel, real maths.
using System;

namespace UnityEngine.Rendering
{
	public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
	public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

	public unsafe struct SphericalHarmonicsL2 : IEquatable<SphericalHarmonicsL2>
	{
		fixed float c[27];

		/// <summary>
		/// Unchecked here; the engine throws IndexOutOfRangeException when rgb is outside 0 to 2 or
		/// coefficient is outside 0 to 8.
		/// </summary>
		public float this[int rgb, int coefficient]
		{
			get => c[rgb * 9 + coefficient];
			set => c[rgb * 9 + coefficient] = value;
		}

		public void Clear() { for (int i = 0; i < 27; i++) c[i] = 0f; }

		public void AddAmbientLight(Color color)
		{
			const float k = 3.5449077f; // 1 / Y00
			this[0, 0] += color.r * k;
			this[1, 0] += color.g * k;
			this[2, 0] += color.b * k;
		}

		static void Basis(Vector3 d, float[] b)
		{
			b[0] = 0.2820948f;
			b[1] = -0.4886025f * d.y;
			b[2] = 0.4886025f * d.z;
			b[3] = -0.4886025f * d.x;
			b[4] = 1.0925484f * d.x * d.y;
			b[5] = -1.0925484f * d.y * d.z;
			b[6] = 0.3153916f * (3f * d.z * d.z - 1f);
			b[7] = -1.0925484f * d.x * d.z;
			b[8] = 0.5462742f * (d.x * d.x - d.y * d.y);
		}

		public void Evaluate(Vector3[] directions, Color[] results)
		{
			var b = new float[9];
			for (int i = 0; i < directions.Length; i++)
			{
				Basis(directions[i].normalized, b);
				float r = 0f, g = 0f, bl = 0f;
				for (int k = 0; k < 9; k++) { r += this[0, k] * b[k]; g += this[1, k] * b[k]; bl += this[2, k] * b[k]; }
				results[i] = new Color(r, g, bl, 1f);
			}
		}

		public static SphericalHarmonicsL2 operator +(SphericalHarmonicsL2 a, SphericalHarmonicsL2 b)
		{
			var r = new SphericalHarmonicsL2();
			for (int i = 0; i < 27; i++) r.c[i] = a.c[i] + b.c[i];
			return r;
		}

		public static SphericalHarmonicsL2 operator *(SphericalHarmonicsL2 a, float s)
		{
			var r = new SphericalHarmonicsL2();
			for (int i = 0; i < 27; i++) r.c[i] = a.c[i] * s;
			return r;
		}

		public bool Equals(SphericalHarmonicsL2 o) { for (int i = 0; i < 27; i++) if (c[i] != o.c[i]) return false; return true; }
		public override bool Equals(object o) => o is SphericalHarmonicsL2 s && Equals(s);
		public override int GetHashCode() => c[0].GetHashCode();
	}
}
