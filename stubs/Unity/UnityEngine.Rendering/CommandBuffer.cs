// Stand-in for the engine's CommandBuffer: commands are accepted and draw nothing.
using System;

namespace UnityEngine.Rendering
{
	public class CommandBuffer : IDisposable
	{
		public string name { get; set; }
		/// <summary>
		/// This is always 0 here because no command is recorded, whereas Unity gives the size of
		/// the commands recorded in the buffer.
		/// </summary>
		public int sizeInBytes => 0;
		public void Clear() { }
		public void Release() { }
		public void Dispose() { }
		public void SetRenderTarget(RenderTexture rt) { }
		public void SetRenderTarget(RenderTexture rt, int mipLevel) { }
		public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
		public void SetGlobalTexture(int nameID, Texture value) { }
		public void SetGlobalVector(int nameID, Vector4 value) { }
		public void SetGlobalFloat(int nameID, float value) { }
		public void SetGlobalBuffer(int nameID, GraphicsBuffer value) { }
		public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
		public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
		public void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, int shaderPass, Matrix4x4[] matrices, int count = -1, MaterialPropertyBlock properties = null) { }
		public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
		public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
		public void Blit(Texture source, RenderTexture dest) { }
		public void Blit(Texture source, RenderTexture dest, Material mat) { }
		public void BeginSample(string name) { }
		public void EndSample(string name) { }
	}
}
