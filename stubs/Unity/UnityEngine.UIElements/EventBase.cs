// Stand-in for the engine's UI event base classes: pooled events (here, new ones) with propagation flags.
using System;

namespace UnityEngine.UIElements
{
	public abstract class EventBase : IDisposable
	{
		public bool bubbles { get; protected set; }
		public bool tricklesDown { get; protected set; }
		public IEventHandler target { get; set; }
		public IEventHandler currentTarget { get; internal set; }
		public PropagationPhase propagationPhase { get; internal set; }
		public bool isPropagationStopped { get; private set; }
		public bool isImmediatePropagationStopped { get; private set; }
		public bool isDefaultPrevented { get; private set; }

		public void StopPropagation() => isPropagationStopped = true;
		public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
		public void PreventDefault() => isDefaultPrevented = true;
		/// <summary>
		/// Does nothing here; in Unity, disposing a pooled event hands it back to its pool for
		/// reuse.
		/// </summary>
		public virtual void Dispose() { }
	}

	public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
	{
		public static T GetPooled() => new T();
	}
}
