// Stand-in for Unity.Mathematics math: the functions the client calls, real maths.
using System;

namespace Unity.Mathematics
{
	public static class math
	{
		public const float PI = MathF.PI;
		public const double PI_DBL = Math.PI;

		public static float sin(float x) => MathF.Sin(x);
		public static double sin(double x) => Math.Sin(x);
		public static float cos(float x) => MathF.Cos(x);
		public static double cos(double x) => Math.Cos(x);
		public static float atan(float x) => MathF.Atan(x);
		public static double atan(double x) => Math.Atan(x);
		public static float atan2(float y, float x) => MathF.Atan2(y, x);
		public static double atan2(double y, double x) => Math.Atan2(y, x);
		public static float asin(float x) => MathF.Asin(x);
		public static double asin(double x) => Math.Asin(x);
		public static float acos(float x) => MathF.Acos(x);
		public static double acos(double x) => Math.Acos(x);
		public static float exp(float x) => MathF.Exp(x);
		public static double exp(double x) => Math.Exp(x);
		public static float sqrt(float x) => MathF.Sqrt(x);
		public static double sqrt(double x) => Math.Sqrt(x);
		public static float floor(float x) => MathF.Floor(x);
		public static double floor(double x) => Math.Floor(x);
		public static float ceil(float x) => MathF.Ceiling(x);
		public static double ceil(double x) => Math.Ceiling(x);
		public static float abs(float x) => MathF.Abs(x);
		/// <summary>
		/// Math.Abs throws OverflowException for int.MinValue, whereas Unity.Mathematics computes
		/// max(-x, x) and returns int.MinValue.
		/// </summary>
		public static int abs(int x) => Math.Abs(x);
		public static double abs(double x) => Math.Abs(x);
		/// <summary>
		/// MathF.Min and MathF.Max give NaN when either side is NaN, whereas Unity.Mathematics
		/// returns x whenever y is NaN.
		/// </summary>
		public static float min(float a, float b) => MathF.Min(a, b);
		public static int min(int a, int b) => Math.Min(a, b);
		public static float max(float a, float b) => MathF.Max(a, b);
		public static int max(int a, int b) => Math.Max(a, b);
		public static float clamp(float v, float a, float b) => MathF.Max(a, MathF.Min(b, v));
		public static int clamp(int v, int a, int b) => Math.Max(a, Math.Min(b, v));
		public static float lerp(float a, float b, float t) => a + (b - a) * t;
		public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static float dot(float4 a, float4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
		public static float3 cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		public static float length(float3 v) => MathF.Sqrt(dot(v, v));

		public static float4 mul(float4x4 m, float4 v) => m.c0 * v.x + m.c1 * v.y + m.c2 * v.z + m.c3 * v.w;
		public static float4x4 mul(float4x4 a, float4x4 b) => new float4x4(mul(a, b.c0), mul(a, b.c1), mul(a, b.c2), mul(a, b.c3));
	}
}
