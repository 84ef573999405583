// Stand-in for the engine's VisualElement: a real element tree with names, classes, styles, events, focus and scheduling; layout from the panel's flex pass (Layout.cs), or the inline style before it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public enum PickingMode { Position = 0, Ignore = 1 }

	public class VisualElement : Focusable
	{
		public static readonly string disabledUssClassName = "unity-disabled";

		readonly List<VisualElement> _children = new List<VisualElement>();
		readonly List<string> _classes = new List<string>();
		VisualElement _parent;
		Panel _panel;
		bool _enabledSelf = true;
		InlineStyle _style;
		ResolvedStyle _resolved;
		CustomStyle _custom;
		Scheduler _scheduler;
		VisualElementStyleSheetSet _sheets;
		internal Rect? reportedLayout;
		/// <summary>The rectangle that the panel's last layout pass gave this element.</summary>
		internal Rect? laidOut;

		public string name { get; set; }
		public string tooltip { get; set; }
		public PickingMode pickingMode { get; set; }
		public Action<MeshGenerationContext> generateVisualContent { get; set; }

		public VisualElement() { }

		public IStyle style => _style ??= new InlineStyle(this);
		public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
		public ICustomStyle customStyle => _custom ??= new CustomStyle();
		internal CustomStyle customValues => _custom ??= new CustomStyle();
		public VisualElementStyleSheetSet styleSheets => _sheets ??= new VisualElementStyleSheetSet();
		public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);
		public IPanel panel => _panel;
		public override FocusController focusController => _panel?.focusController;
		internal override bool DefaultFocusable => false;
		public override bool canGrabFocus => focusable && _panel != null && enabledInHierarchy && visible && resolvedStyle.display != DisplayStyle.None;

		// ---- hierarchy
		public Hierarchy hierarchy => new Hierarchy(this);
		public virtual VisualElement contentContainer => this;
		public VisualElement parent => _parent == null ? null : _parent.logicalOwner ?? _parent;
		/// <summary>For an element that is another's content container (a scroll view's), the element that owns it.</summary>
		internal VisualElement logicalOwner;

		public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
		public VisualElement this[int key] => ElementAt(key);
		public VisualElement ElementAt(int index) => contentContainer == this ? _children[index] : contentContainer.ElementAt(index);
		public int IndexOf(VisualElement element) => contentContainer == this ? _children.IndexOf(element) : contentContainer.IndexOf(element);
		public IEnumerable<VisualElement> Children() => contentContainer == this ? _children.ToArray() : contentContainer.Children();

		public void Add(VisualElement child)
		{
			if (child == null) throw new ArgumentException("Cannot add null child");
			if (contentContainer == this) hierarchy.Add(child); else contentContainer.Add(child);
		}

		public void Insert(int index, VisualElement element)
		{
			if (element == null) throw new ArgumentException("Cannot insert null element");
			if (contentContainer == this) hierarchy.Insert(index, element); else contentContainer.Insert(index, element);
		}

		public void Remove(VisualElement element)
		{
			if (contentContainer == this) hierarchy.Remove(element); else contentContainer.Remove(element);
		}

		public void RemoveAt(int index)
		{
			if (contentContainer == this) hierarchy.RemoveAt(index); else contentContainer.RemoveAt(index);
		}

		public void Clear()
		{
			if (contentContainer == this) hierarchy.Clear(); else contentContainer.Clear();
		}

		public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);

		public void BringToFront()
		{
			if (_parent == null) return;
			_parent._children.Remove(this);
			_parent._children.Add(this);
			GeometryDirty();
		}

		public bool Contains(VisualElement child)
		{
			for (VisualElement e = child; e != null; e = e._parent) if (e == this) return true;
			return false;
		}

		public T GetFirstAncestorOfType<T>() where T : class
		{
			for (VisualElement e = _parent; e != null; e = e._parent) if (e is T t) return t;
			return null;
		}

		public readonly struct Hierarchy
		{
			readonly VisualElement _owner;
			internal Hierarchy(VisualElement owner) { _owner = owner; }

			public VisualElement parent => _owner._parent;
			public int childCount => _owner._children.Count;
			public VisualElement this[int key] => _owner._children[key];
			public VisualElement ElementAt(int index) => _owner._children[index];
			public int IndexOf(VisualElement element) => _owner._children.IndexOf(element);
			public IEnumerable<VisualElement> Children() => _owner._children.ToArray();
			public void Add(VisualElement child) => Insert(_owner._children.Count, child);

			public void Insert(int index, VisualElement child)
			{
				if (child == null) throw new ArgumentException("Cannot insert null element");
				if (child == _owner || child.Contains(_owner)) throw new ArgumentException("Cannot insert element as its own descendant");
				if (child._parent == _owner)
				{
					int at = _owner._children.IndexOf(child);
					_owner._children.RemoveAt(at);
					if (at < index) index--;
					_owner._children.Insert(Math.Min(index, _owner._children.Count), child);
					_owner.GeometryDirty();
					return;
				}
				child._parent?.hierarchy.Remove(child);
				_owner._children.Insert(index, child);
				child._parent = _owner;
				if (_owner._panel != null) child.Attach(_owner._panel);
				else if (child._panel != null) child.Detach();
			}

			public void Remove(VisualElement child)
			{
				if (child == null) throw new ArgumentException("Cannot remove null element");
				if (child._parent != _owner) throw new ArgumentException("This VisualElement is not my child");
				RemoveAt(_owner._children.IndexOf(child));
			}

			public void RemoveAt(int index)
			{
				VisualElement child = _owner._children[index];
				_owner._children.RemoveAt(index);
				child._parent = null;
				if (child._panel != null) child.Detach();
			}

			public void Clear()
			{
				while (_owner._children.Count > 0) RemoveAt(_owner._children.Count - 1);
			}
		}

		// ---- panel membership
		internal void Attach(Panel p)
		{
			if (_panel == p) return;
			if (_panel != null) Detach();
			_panel = p;
			using (var e = AttachToPanelEvent.GetPooled(null, p)) { e.target = this; SendEvent(e); }
			p.Pending(this, true);
			foreach (VisualElement c in _children.ToArray()) if (c._parent == this) c.Attach(p);
		}

		internal void Detach()
		{
			Panel p = _panel;
			if (p == null) return;
			p.layoutDirty = true;
			if (p.focusController.focusedElement == this) p.focusController.SwitchFocus(null);
			using (var e = DetachFromPanelEvent.GetPooled(p, null)) { e.target = this; SendEvent(e); }
			foreach (VisualElement c in _children.ToArray()) c.Detach();
			_panel = null;
			reportedLayout = null;
			laidOut = null;
			p.ReleaseCaptures(this);
		}

		internal void SetPanelRoot(Panel p) { _panel = p; }

		// ---- classes
		public bool ClassListContains(string cls) => cls != null && _classes.Contains(cls);

		public void AddToClassList(string className)
		{
			if (string.IsNullOrEmpty(className) || _classes.Contains(className)) return;
			_classes.Add(className);
		}

		public void RemoveFromClassList(string className) => _classes.Remove(className);

		public void EnableInClassList(string className, bool enable)
		{
			if (enable) AddToClassList(className); else RemoveFromClassList(className);
		}

		// ---- enabled / visible
		public bool enabledSelf => _enabledSelf;
		public bool enabledInHierarchy => _enabledSelf && (_parent == null || _parent.enabledInHierarchy);

		public void SetEnabled(bool value)
		{
			_enabledSelf = value;
			EnableInClassList(disabledUssClassName, !value);
		}

		public bool visible
		{
			get => resolvedStyle.visibility == Visibility.Visible;
			set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
		}

		// ---- layout (from the panel's layout pass; before it, from the inline style)
		internal void GeometryDirty() { _panel?.Pending(this, false); }

		/// <summary>The rectangle in the parent's space: the panel's full size for its root, else what the panel's last layout pass gave; before that pass, the inline left/top/width/height (pixels or percent of the parent) or insets from the right/bottom.</summary>
		public Rect layout
		{
			get
			{
				if (_panel != null && _panel.visualTree == this) return new Rect(Vector2.zero, _panel.size);
				if (laidOut.HasValue) return laidOut.Value;
				VisualElement p = _parent;
				float pw = p?.layout.width ?? 0f, ph = p?.layout.height ?? 0f;
				if (style.display == DisplayStyle.None) return new Rect(Px(style.left, pw), Px(style.top, ph), 0f, 0f);
				float w = Axis(style.left, style.right, style.width, style.minWidth, style.maxWidth, pw, out float x);
				float h = Axis(style.top, style.bottom, style.height, style.minHeight, style.maxHeight, ph, out float y);
				return new Rect(x, y, w, h);
			}
		}

		static bool Set(StyleLength v) => v.keyword == StyleKeyword.Undefined;
		static float Px(StyleLength v, float containing) => Set(v) ? v.value.Resolve(containing) : 0f;

		static float Axis(StyleLength start, StyleLength end, StyleLength size, StyleLength min, StyleLength max, float containing, out float pos)
		{
			float s = Px(start, containing), e = Px(end, containing);
			float len = Set(size) ? Px(size, containing) : Set(start) && Set(end) ? containing - s - e : 0f;
			if (Set(min)) len = Math.Max(len, Px(min, containing));
			if (Set(max)) len = Math.Min(len, Px(max, containing));
			pos = !Set(start) && Set(end) ? containing - e - len : s;
			return len;
		}

		public Rect contentRect
		{
			get
			{
				Rect l = layout;
				IResolvedStyle r = resolvedStyle;
				float left = r.paddingLeft + r.borderLeftWidth, top = r.paddingTop + r.borderTopWidth;
				return new Rect(left, top, Math.Max(0f, l.width - left - r.paddingRight - r.borderRightWidth), Math.Max(0f, l.height - top - r.paddingBottom - r.borderBottomWidth));
			}
		}

		/// <summary>The rectangle in panel space: the parents' origins, this layout and the pixel translate.</summary>
		public Rect worldBound
		{
			get
			{
				Rect l = layout;
				Vector2 origin = WorldOrigin(out Vector2 scale);
				return new Rect(origin, new Vector2(l.width * scale.x, l.height * scale.y));
			}
		}

		/// <summary>
		/// Only translate and scale enter the world origin in this stub. The engine's world
		/// transform also applies rotate and transform-origin. Here scale works about each
		/// element's top-left corner, not the engine's default centre.
		/// </summary>
		internal Vector2 WorldOrigin(out Vector2 scale)
		{
			Vector2 origin = Vector2.zero;
			scale = Vector2.one;
			for (VisualElement e = this; e != null; e = e._parent)
			{
				Rect l = e.layout;
				Vector3 t = e.resolvedStyle.translate;
				Vector3 s = e.resolvedStyle.scale.value;
				origin = new Vector2(origin.x * s.x, origin.y * s.y) + new Vector2(l.x + t.x, l.y + t.y);
				scale = new Vector2(scale.x * s.x, scale.y * s.y);
			}
			return origin;
		}

		/// <summary>
		/// This stub leaves the body empty, so nothing is redrawn, whereas the engine marks the
		/// element for repaint.
		/// </summary>
		public void MarkDirtyRepaint() { }

		// ---- pointer capture
		public void CapturePointer(int pointerId) => _panel?.Capture(pointerId, this);
		public bool HasPointerCapture(int pointerId) => _panel != null && _panel.CapturedElement(pointerId) == this;
		public void ReleasePointer(int pointerId) { if (HasPointerCapture(pointerId)) _panel.Capture(pointerId, null); }

		[Serializable]
		public class UxmlSerializedData : UIElements.UxmlSerializedData
		{
			public override object CreateInstance() => new VisualElement();
		}
	}

	public static class VisualElementExtensions
	{
		public static void AddManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null) manipulator.target = ele; }
		public static void RemoveManipulator(this VisualElement ele, IManipulator manipulator) { if (manipulator != null && manipulator.target == ele) manipulator.target = null; }

		public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p)
		{
			Vector2 o = ele.WorldOrigin(out Vector2 s);
			return new Vector2((p.x - o.x) / (s.x == 0f ? 1f : s.x), (p.y - o.y) / (s.y == 0f ? 1f : s.y));
		}

		public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p)
		{
			Vector2 o = ele.WorldOrigin(out Vector2 s);
			return new Vector2(o.x + p.x * s.x, o.y + p.y * s.y);
		}

		public static Rect WorldToLocal(this VisualElement ele, Rect r) { Vector2 min = ele.WorldToLocal(r.min); return new Rect(min, ele.WorldToLocal(r.max) - min); }
		public static Rect LocalToWorld(this VisualElement ele, Rect r) { Vector2 min = ele.LocalToWorld(r.min); return new Rect(min, ele.LocalToWorld(r.max) - min); }
		public static Vector2 ChangeCoordinatesTo(this VisualElement src, VisualElement dest, Vector2 point) => dest.WorldToLocal(src.LocalToWorld(point));

		public static void StretchToParentSize(this VisualElement elem)
		{
			elem.style.position = Position.Absolute;
			elem.style.left = 0; elem.style.top = 0; elem.style.right = 0; elem.style.bottom = 0;
		}
	}

	public sealed class VisualElementStyleSheetSet
	{
		readonly List<StyleSheet> _sheets = new List<StyleSheet>();

		public int count => _sheets.Count;
		public void Add(StyleSheet styleSheet) { if (styleSheet == null) throw new ArgumentNullException(nameof(styleSheet)); if (!_sheets.Contains(styleSheet)) _sheets.Add(styleSheet); }
		public bool Remove(StyleSheet styleSheet) => _sheets.Remove(styleSheet);
		public bool Contains(StyleSheet styleSheet) => _sheets.Contains(styleSheet);
		public void Clear() => _sheets.Clear();
	}
}
