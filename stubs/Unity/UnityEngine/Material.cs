// Stand-in for the engine's Material: a shader and the property values set on it; draws nothing.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
	/// <summary>
	/// Keeps a shader reference plus a ShaderProperties store of set values and keywords, with an
	/// optional render queue override; the copy constructor and AfterClone give each copy its own
	/// store. HasProperty and HasFloat look only at stored values, whereas Unity's check the
	/// shader's declared properties, so here they stay false until a value is set.
	/// </summary>
	public class Material : Object
	{
		internal ShaderProperties props = new ShaderProperties();
		int _renderQueue = -1;
		static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");

		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			_renderQueue = source._renderQueue;
			enableInstancing = source.enableInstancing;
			props.CopyFrom(source.props);
		}

		internal override void AfterClone() { var own = new ShaderProperties(); own.CopyFrom(props); props = own; }

		public Shader shader { get; set; }
		public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : shader != null ? shader.renderQueue : 2000; set => _renderQueue = value; }
		public bool enableInstancing { get; set; }
		public int passCount => shader != null ? shader.passCount : 0;
		public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
		public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
		public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
		public string[] shaderKeywords { get => props.Keywords.ToArray(); set { props.Keywords.Clear(); props.Keywords.UnionWith(value); } }

		static int Id(string n) => Shader.PropertyToID(n);

		public bool HasProperty(int id) => props.Has(id);
		public bool HasProperty(string n) => props.Has(Id(n));
		public bool HasFloat(int id) => props.Get(id) is float;
		public bool HasFloat(string n) => HasFloat(Id(n));
		public void SetFloat(int id, float v) => props.Set(id, v);
		public void SetFloat(string n, float v) => props.Set(Id(n), v);
		public float GetFloat(int id) => props.Get<float>(id);
		public float GetFloat(string n) => props.Get<float>(Id(n));
		public void SetInt(int id, int v) => props.Set(id, (float)v);
		public void SetInt(string n, int v) => props.Set(Id(n), (float)v);
		public void SetInteger(int id, int v) => props.Set(id, (float)v);
		public void SetInteger(string n, int v) => props.Set(Id(n), (float)v);
		public int GetInt(int id) => (int)props.Get<float>(id);
		public int GetInt(string n) => GetInt(Id(n));
		public int GetInteger(int id) => GetInt(id);
		public int GetInteger(string n) => GetInt(Id(n));
		public void SetVector(int id, Vector4 v) => props.Set(id, v);
		public void SetVector(string n, Vector4 v) => props.Set(Id(n), v);
		public Vector4 GetVector(int id) => props.Get(id) is Color c ? c : props.Get<Vector4>(id);
		public Vector4 GetVector(string n) => GetVector(Id(n));
		public void SetColor(int id, Color v) => props.Set(id, v);
		public void SetColor(string n, Color v) => props.Set(Id(n), v);
		public Color GetColor(int id) => props.Get(id) is Vector4 v ? v : props.Get<Color>(id);
		public Color GetColor(string n) => GetColor(Id(n));
		public void SetMatrix(int id, Matrix4x4 v) => props.Set(id, v);
		public void SetMatrix(string n, Matrix4x4 v) => props.Set(Id(n), v);
		public Matrix4x4 GetMatrix(int id) => props.Get<Matrix4x4>(id);
		public void SetTexture(int id, Texture v) => props.Set(id, v);
		public void SetTexture(string n, Texture v) => props.Set(Id(n), v);
		public Texture GetTexture(int id) => props.Get<Texture>(id);
		public Texture GetTexture(string n) => props.Get<Texture>(Id(n));
		public void SetBuffer(int id, GraphicsBuffer v) => props.Set(id, v);
		public void SetBuffer(string n, GraphicsBuffer v) => props.Set(Id(n), v);
		public void SetBuffer(int id, ComputeBuffer v) => props.Set(id, v);
		public void SetBuffer(string n, ComputeBuffer v) => props.Set(Id(n), v);
		public void SetVectorArray(int id, Vector4[] v) => props.Set(id, (Vector4[])v.Clone());
		public void SetVectorArray(string n, Vector4[] v) => SetVectorArray(Id(n), v);
		public void SetVectorArray(int id, List<Vector4> v) => props.Set(id, v.ToArray());
		public void SetVectorArray(string n, List<Vector4> v) => props.Set(Id(n), v.ToArray());
		public Vector4[] GetVectorArray(int id) => props.Get<Vector4[]>(id);
		public Vector4[] GetVectorArray(string n) => props.Get<Vector4[]>(Id(n));
		public void SetFloatArray(int id, float[] v) => props.Set(id, (float[])v.Clone());
		public void SetFloatArray(string n, float[] v) => SetFloatArray(Id(n), v);
		public void SetFloatArray(int id, List<float> v) => props.Set(id, v.ToArray());
		public float[] GetFloatArray(int id) => props.Get<float[]>(id);
		public void SetMatrixArray(int id, Matrix4x4[] v) => props.Set(id, (Matrix4x4[])v.Clone());

		public void EnableKeyword(string keyword) => props.Keywords.Add(keyword);
		public void DisableKeyword(string keyword) => props.Keywords.Remove(keyword);
		public bool IsKeywordEnabled(string keyword) => props.Keywords.Contains(keyword);
		public void SetKeyword(LocalKeyword keyword, bool value) { if (value) EnableKeyword(keyword.name); else DisableKeyword(keyword.name); }
		public bool IsKeywordEnabled(LocalKeyword keyword) => IsKeywordEnabled(keyword.name);
		public int FindPass(string passName) => shader != null ? shader.FindPass(passName) : -1;
		/// <summary>
		/// Override tags are dropped, and GetTag below always returns defaultValue, whereas Unity
		/// returns the override or shader tag.
		/// </summary>
		public void SetOverrideTag(string tag, string value) { }
		public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => defaultValue;
		public void SetShaderPassEnabled(string passName, bool enabled) { }
		/// <summary>
		/// Always true and sets nothing up; Unity returns false when the pass should not be
		/// rendered, and the SetShaderPassEnabled above is likewise ignored here.
		/// </summary>
		public bool SetPass(int pass) => true;
		public void CopyPropertiesFromMaterial(Material m) => props.CopyFrom(m.props);
	}

	[System.Flags]
	public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
}
