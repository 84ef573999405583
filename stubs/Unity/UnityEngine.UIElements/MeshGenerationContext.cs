// Stand-in for the engine's UI mesh generation: allocations keep the vertices and indices written into them; nothing is drawn.
using System;

namespace UnityEngine.UIElements
{
	public struct Vertex
	{
		public static readonly float nearZ = -1f;
		public Vector3 position;
		public Color32 tint;
		public Vector2 uv;
	}

	public class MeshWriteData
	{
		readonly Vertex[] _vertices;
		readonly ushort[] _indices;
		int _v, _i;

		internal MeshWriteData(int vertexCount, int indexCount)
		{
			_vertices = new Vertex[vertexCount];
			_indices = new ushort[indexCount];
		}

		public int vertexCount => _vertices.Length;
		public int indexCount => _indices.Length;
		/// <summary>
		/// This is always the full unit square here, whatever texture was passed; Unity gives the
		/// texture's region, which is smaller once the texture sits in an atlas.
		/// </summary>
		public Rect uvRegion => new Rect(0f, 0f, 1f, 1f);
		public void SetNextVertex(Vertex vertex) => _vertices[_v++] = vertex;
		public void SetNextIndex(ushort index) => _indices[_i++] = index;
	}

	public class MeshGenerationContext
	{
		internal MeshGenerationContext(VisualElement element) { visualElement = element; }

		public VisualElement visualElement { get; }
		public Painter2D painter2D { get; } = new Painter2D();

		public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
		{
			if (vertexCount > ushort.MaxValue + 1) throw new ArgumentOutOfRangeException(nameof(vertexCount));
			return new MeshWriteData(vertexCount, indexCount);
		}
	}
}
