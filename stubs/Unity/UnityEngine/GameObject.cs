// Stand-in for the engine's GameObject: a named holder of components in the current scene.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal static readonly List<GameObject> all = new List<GameObject>();
		internal readonly List<Component> components = new List<Component>();
		internal bool keepOnLoad;
		internal static UnityEngine.SceneManagement.Scene loadingScene;
		public UnityEngine.SceneManagement.Scene scene { get; private set; }
		bool _activeSelf = true;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			scene = loadingScene.IsValid() ? loadingScene : UnityEngine.SceneManagement.SceneManager.GetActiveScene();
			all.Add(this);
			AddComponent<Transform>();
			foreach (Type t in components) AddComponent(t);
		}

		public Transform transform => (Transform)components[0];
		public GameObject gameObject => this;
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		public bool activeSelf => _activeSelf;

		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = transform; t != null; t = t.parent)
					if (!t.gameObject._activeSelf) return false;
				return true;
			}
		}

		/// <summary>
		/// Only this object's own enabled behaviours are told, even when a parent is inactive,
		/// while Unity also enables or disables behaviours on child objects.
		/// </summary>
		public void SetActive(bool value)
		{
			if (_activeSelf == value) return;
			_activeSelf = value;
			foreach (Component c in components.ToArray())
				if (c is Behaviour b && b.enabled)
				{
					if (value) b.CallEnable(); else b.CallDisable();
				}
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			foreach (RequireComponentAttribute r in type.GetCustomAttributes(typeof(RequireComponentAttribute), true))
				foreach (Type t in r.Types) if (t != null && GetComponent(t) == null) AddComponent(t);
			var c = (Component)Activator.CreateInstance(type, true);
			c.gameObject = this;
			c.name = name;
			components.Add(c);
			if (c is MonoBehaviour mb && activeInHierarchy) mb.Awaken();
			return c;
		}

		public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

		public Component GetComponent(Type type)
		{
			foreach (Component c in components) if (type.IsInstanceOfType(c) && c != null) return c;
			return null;
		}

		public bool TryGetComponent<T>(out T component)
		{
			component = GetComponent<T>();
			return component != null;
		}

		public T[] GetComponents<T>()
		{
			var list = new List<T>();
			foreach (Component c in components) if (c is T t && c != null) list.Add(t);
			return list.ToArray();
		}

		public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

		public static GameObject Find(string name)
		{
			// Inactive objects are found too and names are matched whole, while Unity's Find
			// returns only active objects and reads '/' as a path.
			foreach (GameObject go in all) if (go != null && go.name == name) return go;
			return null;
		}

		public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);

		internal void DestroyAll()
		{
			foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyAll();
			// The Transform goes last: the others read the hierarchy while they are destroyed.
			for (int i = components.Count - 1; i > 0; i--) components[i].DestroyComponent();
			transform.SetParent(null);
			transform.DestroyComponent();
			destroyed = true;
			all.Remove(this);
		}

		/// <summary>
		/// The tag is not copied and the copied components get no Awake, while Unity's Instantiate
		/// copies the tag and wakes active components.
		/// </summary>
		internal GameObject Clone()
		{
			var copy = new GameObject(name);
			copy._activeSelf = _activeSelf;
			copy.layer = layer;
			foreach (Component c in components)
			{
				if (c is Transform t)
				{
					copy.transform.localPosition = t.localPosition;
					copy.transform.localRotation = t.localRotation;
					copy.transform.localScale = t.localScale;
					continue;
				}
				var cc = (Component)c.CloneShallow();
				cc.gameObject = copy;
				copy.components.Add(cc);
			}
			foreach (Transform child in transform.children) child.gameObject.Clone().transform.SetParent(copy.transform, false);
			return copy;
		}
	}

	public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
