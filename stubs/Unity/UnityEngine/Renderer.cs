// Stand-in for the engine's Renderer, MeshRenderer and MeshFilter: hold their mesh and materials, draw nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Renderer : Component
	{
		Material[] _materials = new Material[0];

		public bool enabled { get; set; } = true;
		/// <summary>
		/// Always false; in Unity it is true while any camera sees the renderer.
		/// </summary>
		public bool isVisible => false;
		public Material sharedMaterial { get => _materials.Length > 0 ? _materials[0] : null; set => _materials = new[] { value }; }
		public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
		/// <summary>
		/// Same object as sharedMaterial, where Unity hands back a copy owned by this renderer.
		/// </summary>
		public Material material { get => sharedMaterial; set => sharedMaterial = value; }
		public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
		public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
		public bool receiveShadows { get; set; } = true;
		public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
		public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
		public int sortingOrder { get; set; }
		public uint renderingLayerMask { get; set; } = 1;
		public Bounds bounds => GetComponent<MeshFilter>() is MeshFilter f && f.sharedMesh != null ? GeometryUtility.CalculateBounds(new[] { f.sharedMesh.bounds.min, f.sharedMesh.bounds.max }, transform.localToWorldMatrix) : default;
		MaterialPropertyBlock _block;
		public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;
		public void GetPropertyBlock(MaterialPropertyBlock block) { block.Clear(); if (_block != null) block.props.CopyFrom(_block.props); }
	}

	public class MeshRenderer : Renderer { }

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
		public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
	}
}
