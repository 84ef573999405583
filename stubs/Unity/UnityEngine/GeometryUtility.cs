// Stand-in for the engine's GeometryUtility: frustum planes and bounds, real maths.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class GeometryUtility
	{
		public static Plane[] CalculateFrustumPlanes(Camera camera) { var p = new Plane[6]; CalculateFrustumPlanes(camera, p); return p; }
		public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => CalculateFrustumPlanes(camera.projectionMatrix * camera.worldToCameraMatrix, planes);
		public static Plane[] CalculateFrustumPlanes(Matrix4x4 worldToProjection) { var p = new Plane[6]; CalculateFrustumPlanes(worldToProjection, p); return p; }

		// Order as the engine's: left, right, bottom, top, near, far; normals point inwards.
		public static void CalculateFrustumPlanes(Matrix4x4 m, Plane[] planes)
		{
			Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
			planes[0] = Make(r3 + r0);
			planes[1] = Make(r3 - r0);
			planes[2] = Make(r3 + r1);
			planes[3] = Make(r3 - r1);
			planes[4] = Make(r3 + r2);
			planes[5] = Make(r3 - r2);
		}

		static Plane Make(Vector4 v)
		{
			var n = new Vector3(v.x, v.y, v.z);
			float len = n.magnitude;
			return len > 0f ? new Plane { normal = n / len, distance = v.w / len } : new Plane { normal = n, distance = v.w };
		}

		public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
		{
			Vector3 c = bounds.center, e = bounds.extents;
			foreach (Plane p in planes)
			{
				Vector3 n = p.normal;
				float r = e.x * System.MathF.Abs(n.x) + e.y * System.MathF.Abs(n.y) + e.z * System.MathF.Abs(n.z);
				if (p.GetDistanceToPoint(c) + r < 0f) return false;
			}
			return true;
		}

		public static Bounds CalculateBounds(Vector3[] positions, Matrix4x4 transform)
		{
			if (positions.Length == 0) return new Bounds(transform.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
			var b = new Bounds(transform.MultiplyPoint3x4(positions[0]), Vector3.zero);
			foreach (Vector3 p in positions) b.Encapsulate(transform.MultiplyPoint3x4(p));
			return b;
		}
	}
}
