// Stand-in for the engine's value fields (Toggle, TextField, Slider, SliderInt, DropdownField, ProgressBar): values stored, ChangeEvent sent, keys typed into text fields; nothing drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public interface INotifyValueChanged<T>
	{
		T value { get; set; }
		void SetValueWithoutNotify(T newValue);
	}

	public static class INotifyValueChangedExtensions
	{
		public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
		{
			if (control is not CallbackEventHandler handler) return false;
			handler.RegisterCallback(callback);
			return true;
		}

		public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
		{
			if (control is not CallbackEventHandler handler) return false;
			handler.UnregisterCallback(callback);
			return true;
		}
	}

	/// <summary>Sends a ChangeEvent when the value changes while the element is in a panel, as the engine does.</summary>
	static class ValueChange
	{
		internal static void Set<T>(VisualElement owner, T previous, T next, Action<T> store)
		{
			if (EqualityComparer<T>.Default.Equals(previous, next)) return;
			if (owner.panel == null) { store(next); return; }
			using (ChangeEvent<T> e = ChangeEvent<T>.GetPooled(previous, next))
			{
				e.target = owner;
				store(next);
				owner.SendEvent(e);
			}
		}
	}

	public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
	{
		public static readonly string ussClassName = "unity-base-field";
		public static readonly string labelUssClassName = ussClassName + "__label";
		public static readonly string inputUssClassName = ussClassName + "__input";
		TValueType _value;
		readonly Label _label = new Label();

		protected BaseField(string label, VisualElement visualInput)
		{
			AddToClassList(ussClassName);
			_label.AddToClassList(labelUssClassName);
			this.label = label;
			this.visualInput = visualInput ?? new VisualElement();
			this.visualInput.AddToClassList(inputUssClassName);
			hierarchy.Add(this.visualInput);
		}

		internal VisualElement visualInput { get; }
		internal override bool DefaultFocusable => true;
		protected TValueType rawValue { get => _value; set => _value = value; }

		public string label
		{
			get => _label.text;
			set
			{
				_label.text = value;
				if (string.IsNullOrEmpty(value)) _label.RemoveFromHierarchy();
				else if (_label.hierarchy.parent != this) hierarchy.Insert(0, _label);
			}
		}

		public virtual TValueType value
		{
			get => _value;
			set => ValueChange.Set(this, _value, value, SetValueWithoutNotify);
		}

		public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
	}

	public class Toggle : BaseField<bool>
	{
		public new static readonly string ussClassName = "unity-toggle";

		public Toggle() : this(null) { }

		public Toggle(string label) : base(label, null)
		{
			AddToClassList(ussClassName);
			RegisterCallback<ClickEvent>(_ => Flip());
			RegisterCallback<NavigationSubmitEvent>(e => { Flip(); e.StopPropagation(); });
		}

		void Flip() { if (enabledInHierarchy) value = !value; }
	}

	public interface ITextEdition
	{
		string placeholder { get; set; }
		bool hidePlaceholderOnFocus { get; set; }
	}

	/// <summary>The base of the text fields: what the game tests for to know a text input has focus.</summary>
	public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>
	{
		protected TextInputBaseField(string label, VisualElement visualInput) : base(label, visualInput) { }
	}

	public class TextField : TextInputBaseField<string>, ITextEdition
	{
		public new static readonly string ussClassName = "unity-text-field";
		public new static readonly string inputUssClassName = ussClassName + "__input";

		public TextField() : this(null) { }

		public TextField(string label) : base(label, new VisualElement { focusable = true })
		{
			AddToClassList(ussClassName);
			visualInput.AddToClassList(inputUssClassName);
			SetValueWithoutNotify(string.Empty);
			RegisterCallback<KeyDownEvent>(OnKeyDown);
			RegisterCallback<FocusOutEvent>(_ => Commit());
		}

		public int maxLength { get; set; } = -1;
		public bool isDelayed { get; set; }
		public bool multiline { get; set; }
		/// <summary>The text being edited; a delayed field takes it as its value on Return or when focus leaves.</summary>
		public string text
		{
			get => _text;
			private set { if (_text == value) return; _text = value; visualInput.GeometryDirty(); }
		}
		string _text = string.Empty;
		public ITextEdition textEdition => this;
		string ITextEdition.placeholder { get; set; }
		bool ITextEdition.hidePlaceholderOnFocus { get; set; }

		public override string value { get => base.value ?? string.Empty; set => base.value = value ?? string.Empty; }

		public override void SetValueWithoutNotify(string newValue)
		{
			base.SetValueWithoutNotify(newValue ?? string.Empty);
			text = rawValue;
		}

		public override void Focus() { if (visualInput.canGrabFocus) visualInput.Focus(); else base.Focus(); }
		/// <summary>The field counts as focused while its input holds the focus it delegated, so blurring it blurs the input.</summary>
		public override void Blur() { if (focusController?.focusedElement == visualInput) visualInput.Blur(); else base.Blur(); }

		/// <summary>Typing edits the text at its end: printable characters, Backspace, Return (a new line when multiline, else the end of the edit).</summary>
		void OnKeyDown(KeyDownEvent evt)
		{
			// No caret, selection, Delete, arrow keys or clipboard here, all of which the engine's
			// text editing handles; other keys leave the text unchanged.
			if (!enabledInHierarchy || evt.isDefaultPrevented) return;
			string t = text;
			if (evt.keyCode == KeyCode.Backspace || evt.character == '\b')
			{
				if (t.Length > 0) Edit(t.Substring(0, t.Length - 1));
			}
			else if (evt.keyCode == KeyCode.Return || evt.keyCode == KeyCode.KeypadEnter || evt.character == '\n' || evt.character == '\r')
			{
				if (multiline && evt.character != '\0') Edit(t + "\n");
				else Commit();
			}
			else if (evt.character != '\0' && !char.IsControl(evt.character) && (maxLength < 0 || t.Length < maxLength))
			{
				Edit(t + evt.character);
			}
		}

		void Edit(string next)
		{
			text = next;
			if (!isDelayed) value = next;
		}

		void Commit() { if (text != value) value = text; }
	}

	public enum SliderDirection { Horizontal = 0, Vertical = 1 }

	/// <summary>A value clamped to its range (either order).</summary>
	public abstract class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
	{
		TValueType _low, _high;

		internal BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction) : base(label, null)
		{
			_low = start; _high = end;
			this.direction = direction;
			SetValueWithoutNotify(start);
		}

		public TValueType lowValue { get => _low; set { _low = value; SetValueWithoutNotify(rawValue); } }
		public TValueType highValue { get => _high; set { _high = value; SetValueWithoutNotify(rawValue); } }
		public SliderDirection direction { get; set; }

		TValueType Clamp(TValueType v)
		{
			bool up = _low.CompareTo(_high) <= 0;
			TValueType lo = up ? _low : _high, hi = up ? _high : _low;
			return v.CompareTo(lo) < 0 ? lo : v.CompareTo(hi) > 0 ? hi : v;
		}

		public override TValueType value { get => base.value; set => base.value = Clamp(value); }
		public override void SetValueWithoutNotify(TValueType newValue) => base.SetValueWithoutNotify(Clamp(newValue));
	}

	public class Slider : BaseSlider<float>
	{
		public new static readonly string ussClassName = "unity-slider";
		public Slider() : this(null) { }
		public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal) : this(null, start, end, direction) { }
		public Slider(string label, float start = 0f, float end = 10f, SliderDirection direction = SliderDirection.Horizontal) : base(label, start, end, direction) { AddToClassList(ussClassName); }
	}

	public class SliderInt : BaseSlider<int>
	{
		public new static readonly string ussClassName = "unity-slider-int";
		public SliderInt() : this(null) { }
		public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal) : this(null, start, end, direction) { }
		public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal) : base(label, start, end, direction) { AddToClassList(ussClassName); }
	}

	/// <summary>A choice among strings; the menu it opens on submit is not drawn.</summary>
	public class DropdownField : BaseField<string>
	{
		public new static readonly string ussClassName = "unity-dropdown-field";
		List<string> _choices = new List<string>();

		public DropdownField() : this(null) { }
		public DropdownField(string label) : base(label, null) { AddToClassList(ussClassName); }
		public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
		public DropdownField(string label, List<string> choices, int defaultIndex) : this(label) { this.choices = choices; index = defaultIndex; }

		public List<string> choices { get => _choices; set => _choices = value ?? throw new ArgumentNullException(nameof(value)); }

		public int index
		{
			get => _choices.IndexOf(value);
			set => this.value = value >= 0 && value < _choices.Count ? _choices[value] : null;
		}
	}

	public class ProgressBar : VisualElement, INotifyValueChanged<float>
	{
		public static readonly string ussClassName = "unity-progress-bar";
		float _value;

		public ProgressBar() { AddToClassList(ussClassName); }

		public string title { get; set; }
		public float lowValue { get; set; }
		public float highValue { get; set; } = 100f;
		public virtual float value { get => _value; set => ValueChange.Set(this, _value, value, SetValueWithoutNotify); }
		public void SetValueWithoutNotify(float newValue) => _value = newValue;
	}
}
