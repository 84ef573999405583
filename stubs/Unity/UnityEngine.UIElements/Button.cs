// Stand-in for the engine's Button and manipulators: Clickable fires on a left-button ClickEvent (and a Button on a navigation submit too).
using System;

namespace UnityEngine.UIElements
{
	public interface IManipulator
	{
		VisualElement target { get; set; }
	}

	public abstract class Manipulator : IManipulator
	{
		VisualElement _target;

		protected abstract void RegisterCallbacksOnTarget();
		protected abstract void UnregisterCallbacksFromTarget();

		public VisualElement target
		{
			get => _target;
			set
			{
				if (_target != null) UnregisterCallbacksFromTarget();
				_target = value;
				if (_target != null) RegisterCallbacksOnTarget();
			}
		}
	}

	public abstract class PointerManipulator : Manipulator { }

	public class Clickable : PointerManipulator
	{
		public event Action<EventBase> clickedWithEventInfo;
		public event Action clicked;

		public Clickable(Action handler) { clicked = handler; }
		public Clickable(Action<EventBase> handler) { clickedWithEventInfo = handler; }

		/// <summary>
		/// Listens for ClickEvent only; the engine's Clickable tracks pointer down and up on its
		/// target and fires on the release.
		/// </summary>
		protected override void RegisterCallbacksOnTarget() => target.RegisterCallback<ClickEvent>(OnClick);
		protected override void UnregisterCallbacksFromTarget() => target.UnregisterCallback<ClickEvent>(OnClick);

		void OnClick(ClickEvent evt) { if (evt.button <= 0) Invoke(evt); }

		/// <summary>Runs the click handlers for the event, unless the target is disabled.</summary>
		internal void Invoke(EventBase evt)
		{
			if (target == null || !target.enabledInHierarchy) return;
			clicked?.Invoke();
			clickedWithEventInfo?.Invoke(evt);
		}
	}

	public class Button : TextElement
	{
		public new static readonly string ussClassName = "unity-button";
		Clickable _clickable;

		public Button() : this(null) { }

		public Button(Action clickEvent)
		{
			AddToClassList(ussClassName);
			clickable = new Clickable(clickEvent);
			RegisterCallback<NavigationSubmitEvent>(OnSubmit);
		}

		internal override bool DefaultFocusable => true;

		public Clickable clickable
		{
			get => _clickable;
			set
			{
				if (_clickable != null && _clickable.target == this) this.RemoveManipulator(_clickable);
				_clickable = value;
				if (_clickable != null) this.AddManipulator(_clickable);
			}
		}

		public event Action clicked
		{
			add { if (_clickable == null) clickable = new Clickable(value); else _clickable.clicked += value; }
			remove { if (_clickable != null) _clickable.clicked -= value; }
		}

		void OnSubmit(NavigationSubmitEvent evt)
		{
			if (_clickable == null || evt.isDefaultPrevented) return;
			_clickable.Invoke(evt);
			evt.StopPropagation();
		}

		[Serializable]
		public new class UxmlSerializedData : TextElement.UxmlSerializedData
		{
			public override object CreateInstance() => new Button();
		}
	}
}
