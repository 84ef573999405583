// Stand-in for the engine's Resources: loads from the Resources folder beside the program (the parts' Resources copied there).
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static class Resources
	{
		/// <summary>Art types: missing or not, they load as a blank placeholder of that type.</summary>
		static readonly string[] ArtTypes = { "Texture", "Texture2D", "Material", "Shader", "Mesh", "AudioClip", "Sprite", "VectorImage", "Font", "FontAsset" };

		internal static string Root => Path.Combine(Application.dataPath, "Resources");

		/// <summary>As in the engine, loading the same path as the same type again gives the same object while it lives.</summary>
		static readonly System.Collections.Generic.Dictionary<(string, Type), Object> Loaded = new System.Collections.Generic.Dictionary<(string, Type), Object>();

		public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

		public static Object Load(string path) => Load(path, typeof(Object));

		/// <summary>
		/// TextAsset from any file; a type with a static FromResourceFile(string filePath) (views, style sheets)
		/// or FromJson(string text) (input actions) builds itself from its file; a ScriptableObject is filled
		/// from a JSON file; art is a blank placeholder; anything else missing is null, as in the engine.
		/// </summary>
		public static Object Load(string path, Type type)
		{
			if (Loaded.TryGetValue((path, type), out Object known) && known != null) return known;
			Object result = LoadFile(path, type);
			if (result != null) Loaded[(path, type)] = result;
			return result;
		}

		static Object LoadFile(string path, Type type)
		{
			string file = Find(path);
			if (file != null)
			{
				string name = Path.GetFileNameWithoutExtension(file);
				if (type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file), name);
				const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
				MethodInfo fromFile = type.GetMethod("FromResourceFile", Static, null, new[] { typeof(string) }, null);
				MethodInfo fromJson = type.GetMethod("FromJson", Static, null, new[] { typeof(string) }, null);
				Object loaded = null;
				if (fromFile != null) loaded = fromFile.Invoke(null, new object[] { file }) as Object;
				else if (fromJson != null && type.IsAssignableFrom(fromJson.ReturnType)) loaded = fromJson.Invoke(null, new object[] { File.ReadAllText(file) }) as Object;
				else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract && Path.GetExtension(file) == ".json")
				{
					ScriptableObject so = ScriptableObject.CreateInstance(type);
					JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
					loaded = so;
				}
				if (loaded != null) { loaded.name = name; return loaded; }
			}
			return Placeholder(path, type);
		}

		public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(path, typeof(T));

		public static void UnloadAsset(Object asset) { }
		public static AsyncOperation UnloadUnusedAssets() => AsyncOperation.NextFrame(() => { });

		static string Find(string path)
		{
			string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
			if (!Directory.Exists(dir)) return null;
			string stem = Path.GetFileName(path);
			return Directory.EnumerateFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == stem && Path.GetExtension(f) != ".meta").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
		}

		static Object Placeholder(string path, Type type)
		{
			if (!ArtTypes.Contains(type.Name)) return null;
			string name = Path.GetFileName(path);
			Object art;
			if (type == typeof(Texture2D) || type == typeof(Texture)) art = new Texture2D(4, 4, TextureFormat.RGBA32, false);
			else if (type == typeof(Material)) art = new Material(new Shader(name));
			else if (type == typeof(Shader)) art = new Shader(name);
			else if (type == typeof(Sprite)) art = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
			else if (typeof(ScriptableObject).IsAssignableFrom(type)) art = ScriptableObject.CreateInstance(type);
			else art = (Object)Activator.CreateInstance(type, true);
			art.name = name;
			return art;
		}
	}
}
