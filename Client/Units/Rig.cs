/*
 * Supplies the value-type math that the Burst rig jobs use: quaternion and 3×4 affine helpers in
 * RigBurst, a corner-height terrain lookup in HeightGrid, and a sink that forwards instance
 * reservations to an InstanceBatcher. A quaternion becomes an affine matrix through Compose.
 * Matrices are chained with Mul, inverted with InverseAffine to bring world points into a local
 * frame, and applied to points with MulPoint. HeightGrid is filled once on the managed side by
 * Build or FromVertices and then read by Surface. Its native array must be released with Dispose.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
	/// <summary>Burst 잡에서 쓰는 수학 기초. Burst가 받는 값 타입만 들인다.</summary>
	public static class RigBurst
	{
		public const float PI = 3.14159265f, TwoPi = 6.28318548f;

		// 수학 함수는 double로 계산해 float로 내린다.
		public static float Sin(float x) => (float)math.sin((double)x);
		public static float Cos(float x) => (float)math.cos((double)x);
		public static float Atan(float x) => (float)math.atan((double)x);
		public static float Atan2(float y, float x) => (float)math.atan2((double)y, (double)x);
		public static float Asin(float x) => (float)math.asin((double)x);
		public static float Acos(float x) => (float)math.acos((double)x);
		public static float Exp(float x) => (float)math.exp((double)x);
		public static float Sqrt(float x) => (float)math.sqrt((double)x);
		/// <summary>
		/// A NaN value fails both comparisons and comes back unchanged.
		/// </summary>
		public static float Clamp(float value, float min, float max) { if (value < min) value = min; else if (value > max) value = max; return value; }
		public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
		public static float Min(float a, float b) => a < b ? a : b;
		public static float Max(float a, float b) => a > b ? a : b;
		/// <summary>
		/// Because t is clamped, t = 1.5 gives b and t = -1 gives a; the result never goes past
		/// either end.
		/// </summary>
		public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);

		// ====================================================================================
		// float3/Quat/Affine
		// ====================================================================================

		/// <summary>회전·스케일·이동을 Affine 하나로 전개한다: newPos = R·(S⊙localPos) + p.</summary>
		public static Affine Compose(float3 p, in Quat q, float3 s)
		{
			// The doubled components fold the factor 2 of the unit-quaternion-to-matrix formula
			// into each product. q is treated as unit length, since nothing normalises it here.
			// Each rotation column is scaled by the matching component of s, so the matrix applies
			// scale first, then rotation, then the translation p.
			float x = q.x, y = q.y, z = q.z, w = q.w;
			float x2 = x + x, y2 = y + y, z2 = z + z;
			float xx = x * x2, xy = x * y2, xz = x * z2, yy = y * y2, yz = y * z2, zz = z * z2, wx = w * x2, wy = w * y2, wz = w * z2;
			var m = new Affine();
			m.m00 = (1f - (yy + zz)) * s.x; m.m10 = (xy + wz) * s.x; m.m20 = (xz - wy) * s.x;
			m.m01 = (xy - wz) * s.y; m.m11 = (1f - (xx + zz)) * s.y; m.m21 = (yz + wx) * s.y;
			m.m02 = (xz + wy) * s.z; m.m12 = (yz - wx) * s.z; m.m22 = (1f - (xx + yy)) * s.z;
			m.m03 = p.x; m.m13 = p.y; m.m23 = p.z;
			return m;
		}

		/// <summary>
		/// With unit scale the linear part is the pure rotation of q.
		/// </summary>
		public static Affine Compose(float3 p, in Quat q) => Compose(p, q, new float3(1, 1, 1));

		/// <summary>
		/// Returns a·b, so a point is moved by b first and then by a. b's translation column is
		/// rotated by a's linear part before a's translation is added.
		/// </summary>
		public static Affine Mul(in Affine a, in Affine b)
		{
			var c = new Affine();
			c.m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20;
			c.m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21;
			c.m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22;
			c.m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03;
			c.m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20;
			c.m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21;
			c.m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22;
			c.m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13;
			c.m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20;
			c.m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21;
			c.m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22;
			c.m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23;
			return c;
		}

		/// <summary>아핀 역행렬(일반꼴 — 스큐/비등방 스케일이 섞여도 맞다). 특이 행렬이면 선형부가 0이 된다.</summary>
		public static Affine InverseAffine(in Affine a)
		{
			// The c terms are the cofactors of the first row, so det is expanded along that row,
			// and the linear part of the result is the adjugate divided by det. The translation
			// becomes -R⁻¹·t, which undoes a's translation. When det == 0, inv is 0 and the whole
			// result, translation included, is zero.
			float c00 = a.m11 * a.m22 - a.m12 * a.m21, c01 = a.m12 * a.m20 - a.m10 * a.m22, c02 = a.m10 * a.m21 - a.m11 * a.m20;
			float det = a.m00 * c00 + a.m01 * c01 + a.m02 * c02;
			float inv = det != 0f ? 1f / det : 0f;
			var m = new Affine();
			m.m00 = c00 * inv; m.m01 = (a.m02 * a.m21 - a.m01 * a.m22) * inv; m.m02 = (a.m01 * a.m12 - a.m02 * a.m11) * inv;
			m.m10 = c01 * inv; m.m11 = (a.m00 * a.m22 - a.m02 * a.m20) * inv; m.m12 = (a.m02 * a.m10 - a.m00 * a.m12) * inv;
			m.m20 = c02 * inv; m.m21 = (a.m01 * a.m20 - a.m00 * a.m21) * inv; m.m22 = (a.m00 * a.m11 - a.m01 * a.m10) * inv;
			m.m03 = -(m.m00 * a.m03 + m.m01 * a.m13 + m.m02 * a.m23);
			m.m13 = -(m.m10 * a.m03 + m.m11 * a.m13 + m.m12 * a.m23);
			m.m23 = -(m.m20 * a.m03 + m.m21 * a.m13 + m.m22 * a.m23);
			return m;
		}

		/// <summary>
		/// Treats v as a point, so the translation column is added.
		/// </summary>
		public static float3 MulPoint(in Affine m, float3 v) => new float3(
			m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03,
			m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13,
			m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23);

		/// <summary>X축 반전(YZ 평면 대칭)으로 행렬을 켤레변환한다.</summary>
		public static void Mirror(ref Affine m)
		{
			// Equals F·m·F with F = diag(-1, 1, 1). Entries in row 0 or column 0, but not both,
			// change sign: m00 stays and the translation's x flips. Applying this twice restores
			// m.
			m.m01 = -m.m01; m.m02 = -m.m02; m.m03 = -m.m03;
			m.m10 = -m.m10; m.m20 = -m.m20;
		}

		// 축 하나에 대한 회전 쿼터니언(0 = X, 1 = Y, 그 밖 = Z).
		public static Quat AxisX(float rad) { float h = rad * 0.5f; return new Quat(Sin(h), 0f, 0f, Cos(h)); }
		public static Quat AxisY(float rad) { float h = rad * 0.5f; return new Quat(0f, Sin(h), 0f, Cos(h)); }
		public static Quat AxisZ(float rad) { float h = rad * 0.5f; return new Quat(0f, 0f, Sin(h), Cos(h)); }
		public static Quat Axis(int axis, float rad) => axis == 0 ? AxisX(rad) : axis == 1 ? AxisY(rad) : AxisZ(rad);
		/// <summary>
		/// Hamilton product a·b; when used as rotations, b acts first and then a.
		/// </summary>
		public static Quat QMul(in Quat a, in Quat b) => new Quat(
			a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
			a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

		public static float Length(float3 v) => Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
		public static float LengthSq(float3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
		public static float Dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
		public static float3 Cross(float3 a, float3 b) => new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		/// <summary>
		/// A vector of length 1e-5 or less returns zero rather than being divided by a tiny length,
		/// so callers get a zero vector and never NaN.
		/// </summary>
		public static float3 Normalized(float3 v) { float l = Length(v); return l > 1e-5f ? new float3(v.x / l, v.y / l, v.z / l) : float3.zero; }
		public static float3 Lerp(float3 a, float3 b, float t) { t = Clamp01(t); return new float3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
	}

	/// <summary>타일 코너 높이표 — (size+1)² 정점 높이를 타일마다 두 삼각형으로 나눠 선형 보간한다.
	/// Heights는 관리 쪽이 채우고 Dispose한다(수명 = 맵).</summary>
	public struct HeightGrid
	{
		/// <summary>
		/// Indexed as row (z) × Verts + column (x), the same layout that Build writes and Surface
		/// reads.
		/// </summary>
		[ReadOnly] public NativeArray<float> Heights; // (size+1)² 정점 높이
		public int Size;                              // 0 = 편평
		public int Verts;                             // Size + 1

		public bool IsFlat => Size == 0;

		/// <summary>월드 좌표 → 지면 높이. 대각선 방향은 (ix+iz)의 짝홀에 따라 번갈아 바뀐다.</summary>
		public float Surface(float worldX, float worldZ)
		{
			if (Size == 0)
			{
				return 0f;
			}
			// The half-unit shift places vertex k at world k - 0.5, the same spot Build samples,
			// so that vertex lands at fx = k. For worldX = 2.3: fx = 2.8, ix = 2, u = 0.8.
			float fx = worldX + 0.5f;
			float fz = worldZ + 0.5f;
			int size = Size, verts = Verts;
			int ix = (int)math.floor(fx), iz = (int)math.floor(fz);
			// The cell index is clamped, not the coordinate. Points past the map edge keep u or v
			// outside 0..1, so the edge cell's plane is extended outward while every read stays
			// inside the array.
			if (ix < 0) ix = 0; else if (ix > size - 1) ix = size - 1;
			if (iz < 0) iz = 0; else if (iz > size - 1) iz = size - 1;
			float u = fx - ix, v = fz - iz;
			float c00 = Heights[iz * verts + ix];
			float c10 = Heights[iz * verts + ix + 1];
			float c01 = Heights[(iz + 1) * verts + ix];
			float c11 = Heights[(iz + 1) * verts + ix + 1];
			// Cells with even ix+iz split along the c10–c01 diagonal, and odd cells split along
			// c00–c11. Each branch evaluates the plane through the three corners of the triangle
			// that holds (u, v).
			if ((ix + iz & 1) == 0)
			{
				return u + v <= 1f ? c00 + (c10 - c00) * u + (c01 - c00) * v : c11 + (c01 - c11) * (1f - u) + (c10 - c11) * (1f - v);
			}
			return u <= v ? c00 + (c11 - c01) * u + (c01 - c00) * v : c00 + (c10 - c00) * u + (c11 - c10) * v;
		}

		/// <summary>지도가 바뀔 때 한 번 — heightAt은 그 자리의 월드 높이.</summary>
		public static HeightGrid Build(int size, System.Func<float, float, float> heightAt, Allocator allocator)
		{
			// Rows i run along z and columns k along x. heightAt runs on the calling thread once
			// per vertex, so there are (size+1)² calls.
			int verts = size + 1;
			var heights = new NativeArray<float>(verts * verts, allocator);
			for (int i = 0; i < verts; i++)
			{
				for (int k = 0; k < verts; k++)
				{
					heights[i * verts + k] = heightAt(k - 0.5f, i - 0.5f);
				}
			}
			return new HeightGrid { Heights = heights, Size = size, Verts = verts };
		}

		/// <summary>이미 정점 순서로 채운 높이표를 그대로 쓴다.</summary>
		public static HeightGrid FromVertices(int size, float[] vertexHeights, Allocator allocator)
			=> new HeightGrid { Heights = new NativeArray<float>(vertexHeights, allocator), Size = size, Verts = size + 1 };

		public void Dispose()
		{
			// The IsCreated check makes Dispose harmless on a grid that was never built. Setting
			// Size to 0 makes IsFlat true, so Surface returns 0 afterwards without reading the
			// released array.
			if (Heights.IsCreated)
			{
				Heights.Dispose();
			}
			Size = Verts = 0;
		}
	}

	/// <summary>예약과 쓰기 핸들을 InstanceBatcher에 넘기는 IInstanceSink.</summary>
	public sealed class BatcherSink : IInstanceSink
	{
		/// <summary>
		/// Batcher must be assigned before either method runs; both methods forward their arguments
		/// to it unchanged.
		/// </summary>
		public InstanceBatcher Batcher;
		public NativeArray<InstanceData> Reserve(ModelPool pool, int count) => Batcher.Reserve(pool, count);
		public void AddWriter(JobHandle handle) => Batcher.AddWriter(handle);
	}
}
