// Stand-in for the engine's Transform: position, rotation and scale in a parent hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal readonly List<Transform> children = new List<Transform>();
		Transform _parent;

		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Transform parent { get => _parent; set => SetParent(value); }
		public Transform root => _parent == null ? this : _parent.root;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];

		public void SetParent(Transform p) => SetParent(p, true);

		public void SetParent(Transform p, bool worldPositionStays)
		{
			Vector3 wp = position;
			Quaternion wr = rotation;
			_parent?.children.Remove(this);
			_parent = p;
			p?.children.Add(this);
			if (worldPositionStays) { position = wp; rotation = wr; }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
				return _parent == null ? local : _parent.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

		public Vector3 position
		{
			get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
			set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
		}

		public Quaternion rotation
		{
			get => _parent == null ? localRotation : _parent.rotation * localRotation;
			set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
		}

		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

		public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;

		public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
		public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

		public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
		public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
		public void Translate(Vector3 d) => position += d;
		public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
		public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
		public void LookAt(Vector3 target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target - position, worldUp);
		public void LookAt(Transform target) => LookAt(target.position);

		/// <summary>
		/// Matches only direct children by exact name, whereas Unity's Find also takes
		/// slash-separated paths to deeper descendants.
		/// </summary>
		public Transform Find(string n)
		{
			foreach (Transform c in children) if (c.gameObject.name == n) return c;
			return null;
		}

		public void SetAsLastSibling()
		{
			if (_parent == null) return;
			_parent.children.Remove(this);
			_parent.children.Add(this);
		}

		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		/// <summary>
		/// Unity skips inactive objects here by default, but this stub checks no active state and
		/// searches its own object first, then the children depth first.
		/// </summary>
		public new T GetComponentInChildren<T>()
		{
			T own = gameObject.GetComponent<T>();
			if (own != null) return own;
			foreach (Transform c in children)
			{
				T found = c.GetComponentInChildren<T>();
				if (found != null) return found;
			}
			return default;
		}

		public new T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			var list = new List<T>();
			Collect(list, includeInactive);
			return list.ToArray();
		}

		void Collect<T>(List<T> list, bool includeInactive)
		{
			if (!includeInactive && !gameObject.activeInHierarchy) return;
			list.AddRange(gameObject.GetComponents<T>());
			foreach (Transform c in children) c.Collect(list, includeInactive);
		}
	}
}
