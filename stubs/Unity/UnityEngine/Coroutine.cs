// Stand-in for the engine's Coroutine: an iterator stepped once a frame by the player loop.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Coroutine : YieldInstruction
	{
		readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
		internal bool done;
		float _waitUntil = -1f;

		internal Coroutine(IEnumerator routine) => _stack.Push(routine);

		/// <summary>Advances one frame; returns true when the routine moved on.</summary>
		internal bool Step()
		{
			if (done) return true;
			if (_waitUntil >= 0f && Time.realtimeSinceStartup < _waitUntil) return false;
			_waitUntil = -1f;
			while (_stack.Count > 0)
			{
				IEnumerator top = _stack.Peek();
				if (top.Current is Coroutine inner && !inner.done) return false;
				bool more;
				try { more = top.MoveNext(); }
				catch (System.Exception e) { Debug.LogException(e); more = false; }
				if (!more) { _stack.Pop(); continue; }
				switch (top.Current)
				{
					case IEnumerator nested: _stack.Push(nested); continue;
					// This waits in real time and ignores time scale, while Unity's WaitForSeconds
					// counts scaled game time.
					case WaitForSeconds s: _waitUntil = Time.realtimeSinceStartup + s.seconds; return true;
				}
				// Any other yielded value, WaitForEndOfFrame included, resumes at the next Step, a
				// frame later, while Unity resumes WaitForEndOfFrame at the end of the same frame.
				return true;
			}
			done = true;
			return true;
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) => this.seconds = seconds;
	}

	public sealed class WaitForEndOfFrame : YieldInstruction { }

	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}

	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly System.Func<bool> _predicate;
		public WaitUntil(System.Func<bool> predicate) => _predicate = predicate;
		public override bool keepWaiting => !_predicate();
	}

	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly System.Func<bool> _predicate;
		public WaitWhile(System.Func<bool> predicate) => _predicate = predicate;
		public override bool keepWaiting => _predicate();
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		public float waitTime { get; set; }
		readonly float _until;
		public WaitForSecondsRealtime(float time) { waitTime = time; _until = Time.realtimeSinceStartup + time; }
		public override bool keepWaiting => Time.realtimeSinceStartup < _until;
	}
}
