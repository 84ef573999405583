// Stand-in for the engine's UI event handlers: callbacks per event type, trickle-down and bubble-up dispatch, focus.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public delegate void EventCallback<in TEventType>(TEventType evt);

	public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }
	public enum PropagationPhase { None = 0, TrickleDown = 1, AtTarget = 2, BubbleUp = 3, DefaultAction = 4 }

	public interface IEventHandler
	{
		void SendEvent(EventBase e);
		void HandleEvent(EventBase evt);
	}

	public abstract class CallbackEventHandler : IEventHandler
	{
		sealed class Entry
		{
			public Type type;
			public Delegate callback;
			public TrickleDown phase;
			public Action<EventBase> invoke;
		}

		List<Entry> _callbacks;

		public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
		{
			if (callback == null) throw new ArgumentException("callback parameter is null");
			_callbacks ??= new List<Entry>();
			if (Find(typeof(TEventType), callback, useTrickleDown) < 0) _callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, phase = useTrickleDown, invoke = e => callback((TEventType)e) });
		}

		public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase<TEventType>, new()
		{
			int i = Find(typeof(TEventType), callback, useTrickleDown);
			if (i >= 0) _callbacks.RemoveAt(i);
		}

		int Find(Type type, Delegate callback, TrickleDown phase) => _callbacks == null ? -1 : _callbacks.FindIndex(e => e.type == type && e.callback.Equals(callback) && e.phase == phase);

		/// <summary>Runs this handler's callbacks for the event's type that were registered for the phase; a callback's exception is logged, as the engine does.</summary>
		void Invoke(EventBase evt, TrickleDown phase)
		{
			if (_callbacks == null) return;
			Type type = evt.GetType();
			foreach (Entry e in _callbacks.ToArray())
			{
				if (e.phase != phase || e.type != type || !_callbacks.Contains(e)) continue;
				evt.currentTarget = this;
				try { e.invoke(evt); }
				catch (Exception x) { Debug.LogException(x); }
				if (evt.isImmediatePropagationStopped) return;
			}
		}

		/// <summary>Sends the event at once: trickle-down from the root to the target's parent, the target, bubble-up, then the default action.</summary>
		public virtual void SendEvent(EventBase e)
		{
			// Dispatches even when the element is in no panel; the engine's VisualElement passes
			// the event to its panel's dispatcher and drops it without one.
			if (e == null) return;
			e.target ??= this;
			if (e.target is not CallbackEventHandler target) return;
			var path = new List<VisualElement>();
			for (VisualElement p = (target as VisualElement)?.hierarchy.parent; p != null; p = p.hierarchy.parent) path.Add(p);
			if (e.tricklesDown)
			{
				e.propagationPhase = PropagationPhase.TrickleDown;
				for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].HandleEvent(e);
			}
			if (!e.isPropagationStopped)
			{
				e.propagationPhase = PropagationPhase.AtTarget;
				target.HandleEvent(e);
			}
			if (e.bubbles)
			{
				e.propagationPhase = PropagationPhase.BubbleUp;
				for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].HandleEvent(e);
			}
			if (!e.isDefaultPrevented)
			{
				e.currentTarget = target;
				e.propagationPhase = PropagationPhase.DefaultAction;
				target.HandleEvent(e);
			}
			e.propagationPhase = PropagationPhase.None;
			e.currentTarget = null;
		}

		public virtual void HandleEvent(EventBase evt)
		{
			if (evt == null) return;
			switch (evt.propagationPhase)
			{
				case PropagationPhase.TrickleDown: Invoke(evt, TrickleDown.TrickleDown); break;
				case PropagationPhase.BubbleUp: Invoke(evt, TrickleDown.NoTrickleDown); break;
				case PropagationPhase.AtTarget:
					Invoke(evt, TrickleDown.TrickleDown);
					if (!evt.isImmediatePropagationStopped) Invoke(evt, TrickleDown.NoTrickleDown);
					break;
				case PropagationPhase.DefaultAction: ExecuteDefaultAction(evt); break;
			}
		}

		protected virtual void ExecuteDefaultAction(EventBase evt) { }
	}

	public abstract class Focusable : CallbackEventHandler
	{
		bool? _focusable;
		public bool focusable { get => _focusable ?? DefaultFocusable; set => _focusable = value; }
		internal virtual bool DefaultFocusable => false;
		public virtual bool canGrabFocus => focusable;
		public abstract FocusController focusController { get; }

		public virtual void Focus()
		{
			if (canGrabFocus) focusController?.SwitchFocus(this);
		}

		public virtual void Blur()
		{
			FocusController fc = focusController;
			if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
		}
	}

	public class FocusController
	{
		public Focusable focusedElement { get; private set; }

		/// <summary>FocusOut to the element that loses focus, then FocusIn to the one that takes it.</summary>
		internal void SwitchFocus(Focusable next)
		{
			Focusable previous = focusedElement;
			if (previous == next) return;
			// Only FocusOut and FocusIn are sent here; the engine also sends BlurEvent to the
			// element losing focus and FocusEvent to the one gaining it.
			if (previous != null) using (var e = FocusOutEvent.GetPooled(previous, next)) previous.SendEvent(e);
			focusedElement = next;
			if (next != null) using (var e = FocusInEvent.GetPooled(next, previous)) next.SendEvent(e);
		}
	}
}
