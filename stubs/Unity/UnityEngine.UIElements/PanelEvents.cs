// Stand-in for the engine's keyboard, focus, navigation, change, layout and panel events: plain data carried through the element tree.
namespace UnityEngine.UIElements
{
	public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
	{
		public EventModifiers modifiers { get; set; }
		public char character { get; set; }
		public KeyCode keyCode { get; set; }
		public bool shiftKey => Modifiers.Has(modifiers, EventModifiers.Shift);
		public bool ctrlKey => Modifiers.Has(modifiers, EventModifiers.Control);
		public bool commandKey => Modifiers.Has(modifiers, EventModifiers.Command);
		public bool altKey => Modifiers.Has(modifiers, EventModifiers.Alt);

		protected KeyboardEventBase() { bubbles = tricklesDown = true; }

		public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
		{
			T t = GetPooled();
			t.character = c; t.keyCode = keyCode; t.modifiers = modifiers;
			return t;
		}
	}

	public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
	public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

	public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
	{
		public Focusable relatedTarget { get; set; }
		protected FocusEventBase() { bubbles = tricklesDown = true; }

		/// <summary>
		/// Unity's overload also takes a focus change direction and a focus controller. This stub's
		/// sets only the target and the related target.
		/// </summary>
		public static T GetPooled(IEventHandler target, Focusable relatedTarget)
		{
			T t = GetPooled();
			t.target = target; t.relatedTarget = relatedTarget;
			return t;
		}
	}

	public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
	public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }

	public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
	{
		public NavigationSubmitEvent() { bubbles = tricklesDown = true; }
	}

	public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
	{
		public T previousValue { get; protected set; }
		public T newValue { get; protected set; }
		public ChangeEvent() { bubbles = tricklesDown = true; }

		public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
		{
			ChangeEvent<T> e = GetPooled();
			e.previousValue = previousValue; e.newValue = newValue;
			return e;
		}
	}

	public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
	{
		public Rect oldRect { get; private set; }
		public Rect newRect { get; private set; }

		public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
		{
			GeometryChangedEvent e = GetPooled();
			e.oldRect = oldRect; e.newRect = newRect;
			return e;
		}
	}

	public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
	{
		public IPanel originPanel { get; private set; }
		public IPanel destinationPanel { get; private set; }

		public static T GetPooled(IPanel originPanel, IPanel destinationPanel)
		{
			T e = GetPooled();
			e.originPanel = originPanel; e.destinationPanel = destinationPanel;
			return e;
		}
	}

	public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
	public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

	public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
	{
		public ICustomStyle customStyle => (target as VisualElement)?.customStyle;
	}
}
