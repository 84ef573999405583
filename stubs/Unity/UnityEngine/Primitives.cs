// The meshes of GameObject.CreatePrimitive: a unit cube, quad and plane as the engine shapes them (other shapes use the cube).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	internal static class Primitives
	{
		static readonly Dictionary<PrimitiveType, Mesh> Meshes = new Dictionary<PrimitiveType, Mesh>();
		static Material _default;

		internal static Material DefaultMaterial => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

		internal static GameObject Create(PrimitiveType type)
		{
			var go = new GameObject(type.ToString());
			go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
			go.AddComponent<MeshRenderer>().sharedMaterial = DefaultMaterial;
			// Unity gives a sphere a SphereCollider and a capsule or cylinder a CapsuleCollider;
			// here every shape but the cube gets a MeshCollider over the cube mesh.
			if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
			else go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type);
			return go;
		}

		static Mesh MeshOf(PrimitiveType type)
		{
			if (Meshes.TryGetValue(type, out Mesh m)) return m;
			m = type switch { PrimitiveType.Quad => Quad(), PrimitiveType.Plane => Plane(), _ => Cube() };
			m.name = type.ToString();
			return Meshes[type] = m;
		}

		static Mesh Quad()
		{
			var m = new Mesh();
			m.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
			m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
			m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
			m.SetTriangles(new[] { 0, 3, 1, 3, 0, 2 }, 0);
			return m;
		}

		static Mesh Plane()
		{
			var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
			for (int z = 0; z <= 10; z++)
				for (int x = 0; x <= 10; x++) { v.Add(new Vector3(5f - x, 0f, 5f - z)); n.Add(Vector3.up); uv.Add(new Vector2(x / 10f, z / 10f)); }
			for (int z = 0; z < 10; z++)
				for (int x = 0; x < 10; x++)
				{
					int i = z * 11 + x;
					t.AddRange(new[] { i, i + 11, i + 1, i + 1, i + 11, i + 12 });
				}
			var m = new Mesh();
			m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
			return m;
		}

		static Mesh Cube()
		{
			var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
			Vector3[] normals = { Vector3.forward, Vector3.back, Vector3.up, Vector3.down, Vector3.left, Vector3.right };
			foreach (Vector3 normal in normals)
			{
				Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
				Vector3 r = Vector3.Cross(u, normal);
				int b = v.Count;
				Vector3 c = normal * 0.5f;
				v.Add(c - r * 0.5f - u * 0.5f); v.Add(c + r * 0.5f - u * 0.5f); v.Add(c + r * 0.5f + u * 0.5f); v.Add(c - r * 0.5f + u * 0.5f);
				for (int k = 0; k < 4; k++) n.Add(normal);
				uv.Add(new Vector2(0f, 0f)); uv.Add(new Vector2(1f, 0f)); uv.Add(new Vector2(1f, 1f)); uv.Add(new Vector2(0f, 1f));
				t.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
			}
			var m = new Mesh();
			m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
			return m;
		}
	}
}
