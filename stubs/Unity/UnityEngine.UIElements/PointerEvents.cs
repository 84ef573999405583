// Stand-in for the engine's pointer and click events: plain data carried through the element tree.
namespace UnityEngine.UIElements
{
	/// <summary>
	/// Unity's IPointerEvent also carries pointer type, a primary flag, deltas, pressure, tilt,
	/// radius and an action key. This stub keeps only position, buttons, click count and modifier
	/// keys.
	/// </summary>
	public interface IPointerEvent
	{
		int pointerId { get; }
		int button { get; }
		int pressedButtons { get; }
		Vector3 position { get; }
		Vector3 localPosition { get; }
		int clickCount { get; }
		EventModifiers modifiers { get; }
		bool shiftKey { get; }
		bool ctrlKey { get; }
		bool commandKey { get; }
		bool altKey { get; }
	}

	/// <summary>
	/// Unity's IMouseEvent also exposes the mouse position, local position, delta, click count and
	/// pressed buttons. This stub's keeps only the button and modifier keys.
	/// </summary>
	public interface IMouseEvent
	{
		EventModifiers modifiers { get; }
		int button { get; }
		bool shiftKey { get; }
		bool ctrlKey { get; }
		bool commandKey { get; }
		bool altKey { get; }
	}

	static class Modifiers
	{
		internal static bool Has(EventModifiers m, EventModifiers flag) => (m & flag) != 0;
	}

	public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
	{
		Vector3 _position;
		Vector3? _local;
		public int pointerId { get; set; }
		public int button { get; set; } = -1;
		public int pressedButtons { get; set; }
		public Vector3 position { get => _position; set { _position = value; _local = null; } }
		/// <summary>The position in the current target's space: the panel position less the target's world origin.</summary>
		public Vector3 localPosition
		{
			get => _local ?? (currentTarget is VisualElement ve ? (Vector3)ve.WorldToLocal(position) : position);
			set => _local = value;
		}
		public int clickCount { get; set; }
		public EventModifiers modifiers { get; set; }
		public bool shiftKey => Modifiers.Has(modifiers, EventModifiers.Shift);
		public bool ctrlKey => Modifiers.Has(modifiers, EventModifiers.Control);
		public bool commandKey => Modifiers.Has(modifiers, EventModifiers.Command);
		public bool altKey => Modifiers.Has(modifiers, EventModifiers.Alt);

		protected PointerEventBase() { bubbles = tricklesDown = true; }

		/// <summary>A pointer event at a panel position, as the panel's input makes them.</summary>
		public static T GetPooled(Vector2 position, int button = -1, int pressedButtons = 0, EventModifiers modifiers = EventModifiers.None, int clickCount = 0)
		{
			T t = GetPooled();
			t.position = position; t.button = button; t.pressedButtons = pressedButtons;
			t.modifiers = modifiers; t.clickCount = clickCount;
			return t;
		}
	}

	public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
	public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
	public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
	public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
	public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; } }
	public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

	public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
	{
		public IEventHandler relatedTarget { get; set; }
		public int pointerId { get; set; }
		protected PointerCaptureEventBase() { bubbles = tricklesDown = true; }

		public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
		{
			T t = GetPooled();
			t.target = target; t.relatedTarget = relatedTarget; t.pointerId = pointerId;
			return t;
		}
	}

	public sealed class PointerCaptureEvent : PointerCaptureEventBase<PointerCaptureEvent> { }
	public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }
}
