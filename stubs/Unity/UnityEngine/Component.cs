// Stand-in for the engine's Component: a part of a GameObject.
using System;

namespace UnityEngine
{
	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public string tag { get => gameObject.tag; set => gameObject.tag = value; }

		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => gameObject.GetComponent(type);
		public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

		internal virtual void DestroyComponent()
		{
			destroyed = true;
			gameObject?.components.Remove(this);
		}

		/// <summary>
		/// Fields are copied memberwise, so arrays and lists stay shared with the original, whereas
		/// Unity's Instantiate gives the copy its own serialized arrays and lists.
		/// </summary>
		internal object CloneShallow()
		{
			var c = (Component)MemberwiseClone();
			c.destroyed = false;
			return c;
		}
	}
}
