// Stand-in for the engine's ScrollView and Scroller: a viewport and content container with stored scroll offsets.
using System;

namespace UnityEngine.UIElements
{
	public enum ScrollViewMode { Vertical = 0, Horizontal = 1, VerticalAndHorizontal = 2 }
	public enum ScrollerVisibility { Auto = 0, AlwaysVisible = 1, Hidden = 2 }

	/// <summary>The scroll position, clamped to its range once the range is known (high above low); a change is announced.</summary>
	public class Scroller : VisualElement
	{
		float _value;
		public event Action<float> valueChanged;
		public float lowValue { get; set; }
		public float highValue { get; set; }

		public float value
		{
			get => _value;
			set
			{
				float v = highValue > lowValue ? Mathf.Clamp(value, lowValue, highValue) : value;
				if (v == _value) return;
				_value = v;
				valueChanged?.Invoke(v);
			}
		}
	}

	public class ScrollView : VisualElement
	{
		public static readonly string ussClassName = "unity-scroll-view";
		readonly VisualElement _content;

		public ScrollView() : this(ScrollViewMode.Vertical) { }

		public ScrollView(ScrollViewMode scrollViewMode)
		{
			AddToClassList(ussClassName);
			contentViewport = new VisualElement { name = "unity-content-viewport" };
			hierarchy.Add(contentViewport);
			_content = new VisualElement { name = "unity-content-container", logicalOwner = this };
			contentViewport.hierarchy.Add(_content);
			horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
			verticalScroller = new Scroller { name = "unity-vertical-scroller" };
			hierarchy.Add(horizontalScroller);
			hierarchy.Add(verticalScroller);
			mode = scrollViewMode;
		}

		public override VisualElement contentContainer => _content;
		public VisualElement contentViewport { get; }
		public Scroller horizontalScroller { get; }
		public Scroller verticalScroller { get; }
		/// <summary>
		/// Here the mode and the two scroller visibilities below are only stored. Unity's
		/// ScrollView also switches its USS classes and scroller setup when they are set.
		/// </summary>
		public ScrollViewMode mode { get; set; }
		public ScrollerVisibility horizontalScrollerVisibility { get; set; }
		public ScrollerVisibility verticalScrollerVisibility { get; set; }

		public Vector2 scrollOffset
		{
			get => new Vector2(horizontalScroller.value, verticalScroller.value);
			set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
		}
	}
}
