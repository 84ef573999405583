// Stand-in for the engine's mesh index formats and sub-mesh descriptor.
namespace UnityEngine.Rendering
{
	public enum IndexFormat { UInt16 = 0, UInt32 = 1 }

	[System.Flags]
	public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

	public struct SubMeshDescriptor
	{
		public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
		{
			this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology;
			bounds = default; baseVertex = 0; firstVertex = 0; vertexCount = 0;
		}

		public Bounds bounds { get; set; }
		public MeshTopology topology { get; set; }
		public int indexStart { get; set; }
		public int indexCount { get; set; }
		public int baseVertex { get; set; }
		public int firstVertex { get; set; }
		public int vertexCount { get; set; }
	}
}
