// Stand-in for the engine's MonoBehaviour: its message methods are found by reflection and run by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		internal bool started;
		readonly List<Coroutine> _coroutines = new List<Coroutine>();

		internal void Call(string message)
		{
			for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m == null) continue;
				try
				{
					object r = m.Invoke(this, null);
					// Any message that returns an IEnumerator is started as a coroutine here.
					// Unity does this for Start but refuses it for Awake and Update, logging an
					// error instead.
					if (r is IEnumerator e) StartCoroutine(e);
				}
				catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
				return;
			}
		}

		internal void Awaken()
		{
			live.Add(this);
			Call("Awake");
			if (enabled && !destroyed) CallEnable();
		}

		internal override void CallEnable() => Call("OnEnable");
		internal override void CallDisable() => Call("OnDisable");

		internal override void DestroyComponent()
		{
			if (destroyed) return;
			if (isActiveAndEnabled) CallDisable();
			Call("OnDestroy");
			_coroutines.Clear();
			live.Remove(this);
			base.DestroyComponent();
		}

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			var c = new Coroutine(routine);
			_coroutines.Add(c);
			c.Step();
			if (c.done) _coroutines.Remove(c);
			return c;
		}

		public void StopCoroutine(Coroutine routine) => _coroutines.Remove(routine);
		public void StopAllCoroutines() => _coroutines.Clear();

		internal void StepCoroutines()
		{
			foreach (Coroutine c in _coroutines.ToArray())
			{
				if (destroyed) return;
				if (c.Step() && c.done) _coroutines.Remove(c);
			}
		}

		public static void print(object message) => Debug.Log(message);
	}
}
