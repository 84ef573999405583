// Stand-in for the engine's UnityEngine.Object: a destroyed object compares equal to null.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		public string name { get; set; } = "";
		public HideFlags hideFlags { get; set; }

		/// <summary>
		/// Runtime hash codes may repeat between objects, unlike Unity's unique instance IDs.
		/// </summary>
		public int GetInstanceID() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

		static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
		public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public static implicit operator bool(Object o) => !IsNull(o);
		public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
		public override int GetHashCode() => GetInstanceID();
		public override string ToString() => name;

		/// <summary>Called on a copy made by Instantiate: a type holding mutable data gives the copy its own.</summary>
		internal virtual void AfterClone() { }

		/// <summary>
		/// Unity defers destruction to the end of the current frame. This stub destroys at once.
		/// </summary>
		public static void Destroy(Object obj) => DestroyImmediate(obj);
		/// <summary>
		/// The delay t is ignored and the object goes at once, whereas Unity waits t seconds.
		/// </summary>
		public static void Destroy(Object obj, float t) => DestroyImmediate(obj);

		public static void DestroyImmediate(Object obj)
		{
			if (IsNull(obj)) return;
			switch (obj)
			{
				case GameObject go: go.DestroyAll(); break;
				case Component c: c.DestroyComponent(); break;
				default: obj.destroyed = true; break;
			}
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject ?? (target as Component)?.gameObject;
			if (go != null) go.transform.root.gameObject.keepOnLoad = true;
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			if (original is GameObject go) return go.Clone() as T;
			if (original is Component c) return c.gameObject.Clone().GetComponent(c.GetType()) as T;
			var copy = (T)original.MemberwiseClone();
			copy.destroyed = false;
			copy.AfterClone();
			return copy;
		}

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			T copy = Instantiate(original);
			GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
			go?.transform.SetParent(parent, false);
			return copy;
		}

		public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
		public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindFirstObjectByType<T>();
		public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

		/// <summary>
		/// The sort mode is ignored and inactive objects are included, whereas Unity leaves
		/// inactive ones out by default.
		/// </summary>
		public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
		{
			var list = new List<T>();
			foreach (GameObject go in GameObject.all.ToArray())
			{
				if (go == null) continue;
				if (go is T g) list.Add(g);
				foreach (Component c in go.components) if (c is T t && c != null) list.Add(t);
			}
			return list.ToArray();
		}

		public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(mode);
	}

	public enum FindObjectsSortMode { None, InstanceID }
	public enum FindObjectsInactive { Exclude, Include }

	[Flags]
	public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
}
