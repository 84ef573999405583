// Stand-in for the engine's MaterialPropertyBlock: the property values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Holds set values in a ShaderProperties store keyed by property ID and has fewer members than
	/// Unity's class; GetVector and GetColor call Get with their own type, without the
	/// Color/Vector4 checks that the Material stub's getters make.
	/// </summary>
	public sealed class MaterialPropertyBlock
	{
		internal readonly ShaderProperties props = new ShaderProperties();

		static int Id(string n) => Shader.PropertyToID(n);

		public bool isEmpty => props.IsEmpty;
		public void Clear() => props.Clear();
		public bool HasProperty(int id) => props.Has(id);
		public void SetFloat(int id, float v) => props.Set(id, v);
		public void SetFloat(string n, float v) => props.Set(Id(n), v);
		public float GetFloat(int id) => props.Get<float>(id);
		public void SetInt(int id, int v) => props.Set(id, (float)v);
		public void SetInt(string n, int v) => props.Set(Id(n), (float)v);
		public void SetInteger(int id, int v) => props.Set(id, (float)v);
		public void SetInteger(string n, int v) => props.Set(Id(n), (float)v);
		public int GetInt(int id) => (int)props.Get<float>(id);
		public void SetVector(int id, Vector4 v) => props.Set(id, v);
		public void SetVector(string n, Vector4 v) => props.Set(Id(n), v);
		public Vector4 GetVector(int id) => props.Get<Vector4>(id);
		public void SetColor(int id, Color v) => props.Set(id, v);
		public void SetColor(string n, Color v) => props.Set(Id(n), v);
		public Color GetColor(int id) => props.Get<Color>(id);
		public void SetMatrix(int id, Matrix4x4 v) => props.Set(id, v);
		public void SetTexture(int id, Texture v) => props.Set(id, v);
		public void SetTexture(string n, Texture v) => props.Set(Id(n), v);
		public Texture GetTexture(int id) => props.Get<Texture>(id);
		public void SetBuffer(int id, GraphicsBuffer v) => props.Set(id, v);
		public void SetBuffer(string n, GraphicsBuffer v) => props.Set(Id(n), v);
		public void SetBuffer(int id, ComputeBuffer v) => props.Set(id, v);
		public void SetBuffer(string n, ComputeBuffer v) => props.Set(Id(n), v);
		public void SetVectorArray(int id, Vector4[] v) => props.Set(id, (Vector4[])v.Clone());
		public void SetVectorArray(string n, Vector4[] v) => SetVectorArray(Id(n), v);
		public void SetVectorArray(int id, List<Vector4> v) => props.Set(id, v.ToArray());
		public Vector4[] GetVectorArray(int id) => props.Get<Vector4[]>(id);
		public void SetFloatArray(int id, float[] v) => props.Set(id, (float[])v.Clone());
		public void SetFloatArray(string n, float[] v) => SetFloatArray(Id(n), v);
		public void SetFloatArray(int id, List<float> v) => props.Set(id, v.ToArray());
		public float[] GetFloatArray(int id) => props.Get<float[]>(id);
		public void SetMatrixArray(int id, Matrix4x4[] v) => props.Set(id, (Matrix4x4[])v.Clone());
	}
}
