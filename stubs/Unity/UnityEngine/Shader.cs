// Stand-in for the engine's Shader: a named placeholder; property ids and global values are kept.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
		static readonly List<string> Names = new List<string>();
		internal static readonly ShaderProperties Globals = new ShaderProperties();

		public Shader() { }
		internal Shader(string name) { this.name = name; }

		public bool isSupported => true;
		public int passCount => 1;
		public int renderQueue => 2000;
		public LocalKeywordSpace keywordSpace => new LocalKeywordSpace(this);
		/// <summary>
		/// Always -1, so no pass is found by name, unlike Unity, which returns the pass index.
		/// </summary>
		public int FindPass(string passName) => -1;
		public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName) => ShaderTagId.none;
		/// <summary>
		/// Always 0 here; Unity counts the properties the shader declares.
		/// </summary>
		public int GetPropertyCount() => 0;

		/// <summary>
		/// Never null: any name gives a new placeholder, where Unity returns null for a shader it
		/// cannot find.
		/// </summary>
		public static Shader Find(string name) => new Shader(name);

		public static int PropertyToID(string name)
		{
			lock (Ids)
			{
				if (Ids.TryGetValue(name, out int id)) return id;
				Ids[name] = id = Names.Count + 1;
				Names.Add(name);
				return id;
			}
		}

		internal static string IDToName(int id) { lock (Ids) return id > 0 && id <= Names.Count ? Names[id - 1] : null; }

		public static void SetGlobalFloat(string name, float v) => Globals.Set(PropertyToID(name), v);
		public static void SetGlobalFloat(int id, float v) => Globals.Set(id, v);
		public static void SetGlobalInt(int id, int v) => Globals.Set(id, (float)v);
		public static void SetGlobalVector(string name, Vector4 v) => Globals.Set(PropertyToID(name), v);
		public static void SetGlobalVector(int id, Vector4 v) => Globals.Set(id, v);
		public static void SetGlobalColor(int id, Color v) => Globals.Set(id, v);
		public static void SetGlobalMatrix(int id, Matrix4x4 v) => Globals.Set(id, v);
		public static void SetGlobalTexture(string name, Texture v) => Globals.Set(PropertyToID(name), v);
		public static void SetGlobalTexture(int id, Texture v) => Globals.Set(id, v);
		public static void SetGlobalBuffer(int id, GraphicsBuffer v) => Globals.Set(id, v);
		public static void SetGlobalVectorArray(string name, Vector4[] v) => Globals.Set(PropertyToID(name), (Vector4[])v.Clone());
		public static void SetGlobalVectorArray(int id, Vector4[] v) => Globals.Set(id, (Vector4[])v.Clone());
		public static void SetGlobalVectorArray(int id, List<Vector4> v) => Globals.Set(id, v.ToArray());
		public static void SetGlobalFloatArray(string name, float[] v) => Globals.Set(PropertyToID(name), (float[])v.Clone());
		public static void SetGlobalFloatArray(int id, float[] v) => Globals.Set(id, (float[])v.Clone());
		public static void SetGlobalFloatArray(int id, List<float> v) => Globals.Set(id, v.ToArray());
		public static float GetGlobalFloat(int id) => Globals.Get<float>(id);
		public static Vector4 GetGlobalVector(int id) => Globals.Get<Vector4>(id);
		public static Vector4 GetGlobalVector(string name) => Globals.Get<Vector4>(PropertyToID(name));
		public static Texture GetGlobalTexture(int id) => Globals.Get<Texture>(id);
		public static void EnableKeyword(string keyword) => Globals.Keywords.Add(keyword);
		public static void DisableKeyword(string keyword) => Globals.Keywords.Remove(keyword);
		public static bool IsKeywordEnabled(string keyword) => Globals.Keywords.Contains(keyword);
	}

	/// <summary>The property values of a material, a property block or the globals, by property id.</summary>
	internal sealed class ShaderProperties
	{
		readonly Dictionary<int, object> values = new Dictionary<int, object>();
		public readonly HashSet<string> Keywords = new HashSet<string>();

		public void Set(int id, object value) => values[id] = value;
		public bool Has(int id) => values.ContainsKey(id);
		public T Get<T>(int id) => values.TryGetValue(id, out object v) && v is T t ? t : default;
		public object Get(int id) => values.TryGetValue(id, out object v) ? v : null;
		public bool IsEmpty => values.Count == 0;
		public void Clear() => values.Clear();

		public void CopyFrom(ShaderProperties other)
		{
			foreach (var kv in other.values) values[kv.Key] = kv.Value is System.Array a ? a.Clone() : kv.Value;
			Keywords.UnionWith(other.Keywords);
		}
	}
}
