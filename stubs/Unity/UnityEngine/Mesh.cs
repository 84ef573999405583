// Stand-in for the engine's Mesh: keeps its vertices, attributes and per-sub-mesh indices; uploads nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
	/// <summary>
	/// Keeps mesh data in managed arrays: positions, normals, tangents, colors, and eight UV
	/// channels padded to Vector4, each with its dimension. It also keeps a list of sub-meshes,
	/// each holding its own indices, topology and base vertex. The array properties copy on get and
	/// set, and a sub-mesh's flat index start is the sum of the index counts of the sub-meshes
	/// before it. Nothing is uploaded to a GPU.
	/// </summary>
	public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

	public struct CombineInstance
	{
		public Mesh mesh { get; set; }
		public int subMeshIndex { get; set; }
		public Matrix4x4 transform { get; set; }
	}

	public sealed class Mesh : Object
	{
		sealed class Sub { public int[] Indices = new int[0]; public MeshTopology Topology; public int BaseVertex; }

		Vector3[] _vertices = new Vector3[0];
		Vector3[] _normals = new Vector3[0];
		Vector4[] _tangents = new Vector4[0];
		Color[] _colors = new Color[0];
		Vector4[][] _uvs = new Vector4[8][];
		int[] _uvDims = new int[8];
		List<Sub> _subs = new List<Sub> { new Sub() };

		public Mesh() { }

		internal override void AfterClone()
		{
			_uvs = (Vector4[][])_uvs.Clone();
			_uvDims = (int[])_uvDims.Clone();
			_subs = _subs.Select(s => new Sub { Indices = s.Indices, Topology = s.Topology, BaseVertex = s.BaseVertex }).ToList();
		}

		public Bounds bounds { get; set; }
		/// <summary>
		/// Stored only; no 65535-vertex limit is enforced for UInt16 here, unlike Unity.
		/// </summary>
		public IndexFormat indexFormat { get; set; }
		/// <summary>
		/// Always true, because UploadMeshData below ignores markNoLongerReadable; Unity makes the
		/// mesh unreadable after UploadMeshData(true).
		/// </summary>
		public bool isReadable => true;
		public int vertexCount => _vertices.Length;
		public int vertexBufferCount => 1;

		public int subMeshCount
		{
			get => _subs.Count;
			set
			{
				while (_subs.Count < value) _subs.Add(new Sub());
				if (_subs.Count > value) _subs.RemoveRange(Math.Max(0, value), _subs.Count - Math.Max(0, value));
			}
		}

		public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
		public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
		public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
		public Color[] colors { get => (Color[])_colors.Clone(); set => _colors = (Color[])value.Clone(); }
		public Color32[] colors32 { get => _colors.Select(c => (Color32)c).ToArray(); set => _colors = value.Select(c => (Color)c).ToArray(); }
		public Vector2[] uv { get => UV2(0); set => SetUVs(0, value); }
		public Vector2[] uv2 { get => UV2(1); set => SetUVs(1, value); }
		public Vector2[] uv3 { get => UV2(2); set => SetUVs(2, value); }
		public Vector2[] uv4 { get => UV2(3); set => SetUVs(3, value); }
		public int[] triangles { get => _subs.Where(s => s.Topology == MeshTopology.Triangles).SelectMany(s => s.Indices.Select(i => i + s.BaseVertex)).ToArray(); set { subMeshCount = 1; SetTriangles(value, 0); } }

		Vector2[] UV2(int ch) => _uvs[ch] == null ? new Vector2[0] : _uvs[ch].Select(v => new Vector2(v.x, v.y)).ToArray();

		public void Clear() => Clear(true);

		public void Clear(bool keepVertexLayout)
		{
			_vertices = new Vector3[0]; _normals = new Vector3[0]; _tangents = new Vector4[0]; _colors = new Color[0];
			Array.Clear(_uvs); Array.Clear(_uvDims);
			_subs = new List<Sub> { new Sub() };
			bounds = default;
		}

		public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
		public void SetVertices(Vector3[] v) => vertices = v;
		/// <summary>
		/// flags is ignored and the vertices setter always recomputes bounds, even for
		/// MeshUpdateFlags.DontRecalculateBounds, which Unity honours.
		/// </summary>
		public void SetVertices(List<Vector3> v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => vertices = v.GetRange(start, length).ToArray();
		public void SetVertices(Vector3[] v, int start, int length, MeshUpdateFlags flags = MeshUpdateFlags.Default) => vertices = v.AsSpan(start, length).ToArray();
		public void SetVertices(NativeArray<Vector3> v) => vertices = v.ToArray();
		public void SetNormals(List<Vector3> v) => _normals = v.ToArray();
		public void SetNormals(Vector3[] v) => _normals = (Vector3[])v.Clone();
		public void SetNormals(NativeArray<Vector3> v) => _normals = v.ToArray();
		public void SetTangents(List<Vector4> v) => _tangents = v.ToArray();
		public void SetTangents(Vector4[] v) => _tangents = (Vector4[])v.Clone();
		public void SetColors(List<Color> v) => _colors = v.ToArray();
		public void SetColors(Color[] v) => _colors = (Color[])v.Clone();
		public void SetColors(List<Color32> v) => _colors = v.Select(c => (Color)c).ToArray();
		public void SetColors(Color32[] v) => _colors = v.Select(c => (Color)c).ToArray();
		public void SetUVs(int ch, List<Vector2> v) => SetUV(ch, v.Select(p => new Vector4(p.x, p.y, 0f, 0f)), 2);
		public void SetUVs(int ch, Vector2[] v) => SetUV(ch, v.Select(p => new Vector4(p.x, p.y, 0f, 0f)), 2);
		public void SetUVs(int ch, List<Vector3> v) => SetUV(ch, v.Select(p => new Vector4(p.x, p.y, p.z, 0f)), 3);
		public void SetUVs(int ch, Vector3[] v) => SetUV(ch, v.Select(p => new Vector4(p.x, p.y, p.z, 0f)), 3);
		public void SetUVs(int ch, List<Vector4> v) => SetUV(ch, v, 4);
		public void SetUVs(int ch, Vector4[] v) => SetUV(ch, v, 4);
		void SetUV(int ch, IEnumerable<Vector4> v, int dim) { _uvs[ch] = v.ToArray(); _uvDims[ch] = dim; }

		public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(_vertices); }
		public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(_normals); }
		public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(_tangents); }
		public void GetColors(List<Color> into) { into.Clear(); into.AddRange(_colors); }
		public void GetColors(List<Color32> into) { into.Clear(); into.AddRange(_colors.Select(c => (Color32)c)); }
		public void GetUVs(int ch, List<Vector2> into) { into.Clear(); if (_uvs[ch] != null) into.AddRange(_uvs[ch].Select(v => new Vector2(v.x, v.y))); }
		public void GetUVs(int ch, List<Vector3> into) { into.Clear(); if (_uvs[ch] != null) into.AddRange(_uvs[ch].Select(v => new Vector3(v.x, v.y, v.z))); }
		public void GetUVs(int ch, List<Vector4> into) { into.Clear(); if (_uvs[ch] != null) into.AddRange(_uvs[ch]); }
		public bool HasVertexAttribute(VertexAttribute a) => a switch
		{
			VertexAttribute.Position => _vertices.Length > 0, VertexAttribute.Normal => _normals.Length > 0, VertexAttribute.Tangent => _tangents.Length > 0,
			VertexAttribute.Color => _colors.Length > 0, _ => a >= VertexAttribute.TexCoord0 && _uvs[a - VertexAttribute.TexCoord0] != null,
		};

		Sub At(int submesh) { if (submesh < 0 || submesh >= _subs.Count) throw new IndexOutOfRangeException($"Invalid sub-mesh index ({submesh})."); return _subs[submesh]; }

		/// <summary>
		/// Indices are stored without a range check, whereas Unity rejects indices outside the
		/// vertex range. Here, out-of-range indices are skipped by BoundsOf but make
		/// RecalculateNormals throw.
		/// </summary>
		public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
		{
			Sub s = At(submesh);
			s.Indices = (int[])indices.Clone(); s.Topology = topology; s.BaseVertex = baseVertex;
			if (calculateBounds) RecalculateBounds();
		}

		public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
		public void SetIndices(ushort[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.Select(i => (int)i).ToArray(), topology, submesh, calculateBounds, baseVertex);
		public void SetIndices(NativeArray<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);
		public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
		public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

		public int[] GetIndices(int submesh, bool applyBaseVertex = true) { Sub s = At(submesh); return s.Indices.Select(i => applyBaseVertex ? i + s.BaseVertex : i).ToArray(); }
		public void GetIndices(List<int> into, int submesh, bool applyBaseVertex = true) { into.Clear(); into.AddRange(GetIndices(submesh, applyBaseVertex)); }
		public int[] GetTriangles(int submesh) => GetIndices(submesh);
		public void GetTriangles(List<int> into, int submesh) => GetIndices(into, submesh);
		public MeshTopology GetTopology(int submesh) => At(submesh).Topology;
		public uint GetIndexCount(int submesh) => (uint)At(submesh).Indices.Length;
		public uint GetBaseVertex(int submesh) => (uint)At(submesh).BaseVertex;

		public uint GetIndexStart(int submesh)
		{
			uint start = 0;
			for (int i = 0; i < submesh; i++) start += (uint)_subs[i].Indices.Length;
			return start;
		}

		public SubMeshDescriptor GetSubMesh(int submesh)
		{
			Sub s = At(submesh);
			return new SubMeshDescriptor((int)GetIndexStart(submesh), s.Indices.Length, s.Topology) { baseVertex = s.BaseVertex, bounds = BoundsOf(s.Indices.Select(i => i + s.BaseVertex)) };
		}

		Bounds BoundsOf(IEnumerable<int> indices)
		{
			bool any = false;
			var b = new Bounds();
			foreach (int i in indices)
			{
				if (i < 0 || i >= _vertices.Length) continue;
				if (!any) { b = new Bounds(_vertices[i], Vector3.zero); any = true; }
				else b.Encapsulate(_vertices[i]);
			}
			return b;
		}

		public void RecalculateBounds()
		{
			if (_vertices.Length == 0) { bounds = default; return; }
			var b = new Bounds(_vertices[0], Vector3.zero);
			foreach (Vector3 v in _vertices) b.Encapsulate(v);
			bounds = b;
		}

		public void RecalculateBounds(MeshUpdateFlags flags) => RecalculateBounds();

		public void RecalculateNormals()
		{
			var n = new Vector3[_vertices.Length];
			foreach (Sub s in _subs)
			{
				if (s.Topology != MeshTopology.Triangles) continue;
				for (int t = 0; t + 2 < s.Indices.Length; t += 3)
				{
					int a = s.Indices[t] + s.BaseVertex, b = s.Indices[t + 1] + s.BaseVertex, c = s.Indices[t + 2] + s.BaseVertex;
					Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
					n[a] += f; n[b] += f; n[c] += f;
				}
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			_normals = n;
		}

		/// <summary>
		/// Only allocates zero tangents, one per vertex; Unity computes them from the normals and
		/// UVs.
		/// </summary>
		public void RecalculateTangents() => _tangents = new Vector4[_vertices.Length];
		public void MarkDynamic() { }
		public void MarkModified() { }
		public void UploadMeshData(bool markNoLongerReadable) { }
		/// <summary>
		/// Does nothing; Unity's Optimize reorders vertices and indices for rendering.
		/// </summary>
		public void Optimize() { }

		public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);

		/// <summary>
		/// Only positions, normals, colors and UV channel 0 are merged; unlike Unity, tangents and
		/// UV channels 1-7 are dropped.
		/// </summary>
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			var verts = new List<Vector3>(); var norms = new List<Vector3>(); var cols = new List<Color>(); var uv0 = new List<Vector4>();
			var subs = new List<Sub>();
			bool hasN = combine.Any(c => c.mesh != null && c.mesh._normals.Length > 0), hasC = combine.Any(c => c.mesh != null && c.mesh._colors.Length > 0);
			bool hasUv = combine.Any(c => c.mesh != null && c.mesh._uvs[0] != null);
			foreach (CombineInstance ci in combine)
			{
				Mesh m = ci.mesh;
				if (m == null) continue;
				int baseIndex = verts.Count;
				Matrix4x4 tr = useMatrices ? ci.transform : Matrix4x4.identity;
				foreach (Vector3 v in m._vertices) verts.Add(tr.MultiplyPoint3x4(v));
				for (int i = 0; i < m._vertices.Length; i++)
				{
					if (hasN) norms.Add(i < m._normals.Length ? tr.MultiplyVector(m._normals[i]).normalized : Vector3.up);
					if (hasC) cols.Add(i < m._colors.Length ? m._colors[i] : Color.white);
					if (hasUv) uv0.Add(m._uvs[0] != null && i < m._uvs[0].Length ? m._uvs[0][i] : Vector4.zero);
				}
				Sub src = m.At(ci.subMeshIndex);
				subs.Add(new Sub { Indices = src.Indices.Select(i => i + src.BaseVertex + baseIndex).ToArray(), Topology = src.Topology });
			}
			Clear();
			_vertices = verts.ToArray(); _normals = norms.ToArray(); _colors = cols.ToArray();
			if (hasUv) { _uvs[0] = uv0.ToArray(); _uvDims[0] = 2; }
			if (mergeSubMeshes) _subs = new List<Sub> { new Sub { Indices = subs.SelectMany(s => s.Indices).ToArray(), Topology = subs.Count > 0 ? subs[0].Topology : MeshTopology.Triangles } };
			else _subs = subs.Count > 0 ? subs : new List<Sub> { new Sub() };
			RecalculateBounds();
		}
	}
}
