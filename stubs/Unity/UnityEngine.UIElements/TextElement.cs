// Stand-in for the engine's text elements (TextElement, Label) and TemplateContainer: the text is stored, never drawn.
using System;

namespace UnityEngine.UIElements
{
	public class TemplateContainer : VisualElement
	{
		internal UIDocument document;
		public TemplateContainer() { }
		/// <summary>
		/// The template id is dropped in this stub, whereas the engine's TemplateContainer keeps it
		/// as its templateId.
		/// </summary>
		public TemplateContainer(string templateId) { }
	}

	public class TextElement : VisualElement
	{
		public static readonly string ussClassName = "unity-text-element";
		string _text = string.Empty;

		public TextElement() { AddToClassList(ussClassName); }

		public virtual string text
		{
			get => _text;
			set
			{
				value ??= string.Empty;
				if (_text == value) return;
				_text = value;
				GeometryDirty();
			}
		}

		public bool enableRichText { get; set; } = true;
		public bool displayTooltipWhenElided { get; set; } = true;
		public bool selectable { get; set; }

		[Serializable]
		public new class UxmlSerializedData : VisualElement.UxmlSerializedData
		{
			public override object CreateInstance() => new TextElement();
		}
	}

	public class Label : TextElement
	{
		public new static readonly string ussClassName = "unity-label";
		public Label() : this(string.Empty) { }
		public Label(string text) { AddToClassList(ussClassName); this.text = text; }

		[Serializable]
		public new class UxmlSerializedData : TextElement.UxmlSerializedData
		{
			public override object CreateInstance() => new Label();
		}
	}
}
