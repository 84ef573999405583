// Stand-in for the engine's SceneManager: loading a scene path calls the builder that the start registered for it.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public static class SceneManager
	{
		static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
		static readonly List<Scene> Loaded = new List<Scene>();
		static int _nextHandle = 1;
		static Scene _active;

		public static event Action<Scene, LoadSceneMode> sceneLoaded;
		public static event Action<Scene> sceneUnloaded;
		public static event Action<Scene, Scene> activeSceneChanged;

		/// <summary>Called by the start: the code that creates what the scene at this path holds.</summary>
		public static void RegisterBuilder(string path, Action build) => Builders[path] = build;

		public static int sceneCount => Loaded.Count;
		public static Scene GetActiveScene() => _active;
		public static Scene GetSceneAt(int index) => Loaded[index];

		public static Scene GetSceneByPath(string path)
		{
			foreach (Scene s in Loaded) if (s.path == path) return s;
			return default;
		}

		public static Scene GetSceneByName(string name)
		{
			foreach (Scene s in Loaded) if (s.name == name) return s;
			return default;
		}

		public static bool SetActiveScene(Scene scene)
		{
			if (!scene.isLoaded) return false;
			Scene old = _active;
			_active = scene;
			activeSceneChanged?.Invoke(old, scene);
			return true;
		}

		public static void LoadScene(string path) => LoadScene(path, LoadSceneMode.Single);

		/// <summary>
		/// The scene is built and sceneLoaded is raised before this returns; the engine's LoadScene
		/// completes the load in the following frame.
		/// </summary>
		public static void LoadScene(string path, LoadSceneMode mode)
		{
			if (!Builders.TryGetValue(path, out Action build))
				throw new ArgumentException("Scene '" + path + "' couldn't be loaded because it has not been added to the build settings");
			if (mode == LoadSceneMode.Single)
				foreach (Scene s in Loaded.ToArray()) Unload(s, keepMarked: true);
			var scene = new Scene(_nextHandle++, path);
			Loaded.Add(scene);
			Scene previous = GameObject.loadingScene;
			GameObject.loadingScene = scene;
			try { build(); }
			finally { GameObject.loadingScene = previous.IsValid() && previous.isLoaded ? previous : default; }
			if (mode == LoadSceneMode.Single || !_active.IsValid()) SetActiveScene(scene);
			sceneLoaded?.Invoke(scene, mode);
		}

		public static AsyncOperation LoadSceneAsync(string path) => LoadSceneAsync(path, LoadSceneMode.Single);

		public static AsyncOperation LoadSceneAsync(string path, LoadSceneMode mode) =>
			AsyncOperation.NextFrame(() => LoadScene(path, mode));

		/// <summary>
		/// Always gives an operation, even for an invalid or last loaded scene; the engine returns
		/// null for those.
		/// </summary>
		public static AsyncOperation UnloadSceneAsync(Scene scene) => AsyncOperation.NextFrame(() => Unload(scene, keepMarked: false));
		public static AsyncOperation UnloadSceneAsync(string path) => UnloadSceneAsync(GetSceneByPath(path));

		static void Unload(Scene scene, bool keepMarked)
		{
			if (!Loaded.Remove(scene)) return;
			foreach (GameObject go in GameObject.all.ToArray())
				if (go != null && go.scene == scene && go.transform.parent == null && !(keepMarked && go.keepOnLoad))
					Object.DestroyImmediate(go);
			if (_active == scene) _active = Loaded.Count > 0 ? Loaded[0] : default;
			sceneUnloaded?.Invoke(scene);
		}
	}

	public enum LoadSceneMode { Single, Additive }

	public struct Scene : IEquatable<Scene>
	{
		public int handle { get; }
		public string path { get; }

		internal Scene(int handle, string path) { this.handle = handle; this.path = path; }

		public string name => path == null ? null : System.IO.Path.GetFileNameWithoutExtension(path);
		public bool isLoaded => handle != 0 && SceneManager.GetSceneByPath(path).handle == handle;
		/// <summary>
		/// Always -1 here; the engine gives the scene's index in the build settings.
		/// </summary>
		public int buildIndex => -1;
		public bool IsValid() => handle != 0;

		public GameObject[] GetRootGameObjects()
		{
			var list = new List<GameObject>();
			foreach (GameObject go in GameObject.all) if (go != null && go.scene == this && go.transform.parent == null) list.Add(go);
			return list.ToArray();
		}

		public bool Equals(Scene o) => handle == o.handle;
		public override bool Equals(object o) => o is Scene s && Equals(s);
		public override int GetHashCode() => handle;
		public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
		public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
	}
}
