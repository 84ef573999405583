// Stand-in for the engine's VertexAttribute.
namespace UnityEngine.Rendering
{
	/// <summary>
	/// Lacks BlendWeight and BlendIndices.
	/// </summary>
	public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2, Color = 3, TexCoord0 = 4, TexCoord1 = 5, TexCoord2 = 6, TexCoord3 = 7, TexCoord4 = 8, TexCoord5 = 9, TexCoord6 = 10, TexCoord7 = 11 }
}
