// Stand-in for the engine's flexbox layout: a plain, small flex pass over each panel's tree (sizes, margins, padding, borders, grow, align, justify, absolute and relative positions); no wrap, shrink or transforms.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	static class Layout
	{
		const float DefaultFontSize = 14f;
		static readonly Dictionary<(VisualElement, float, float), Vector2> s_Measured = new Dictionary<(VisualElement, float, float), Vector2>();
		static readonly Dictionary<VisualElement, Spec> s_Specs = new Dictionary<VisualElement, Spec>();

		struct Box
		{
			public float l, t, r, b;
			public float h => l + r;
			public float v => t + b;
		}

		/// <summary>A length as pixels plus a percent of what it refers to; unset (auto, none) when not given.</summary>
		readonly struct Len
		{
			readonly float px, pc;
			public readonly bool set;
			public Len(StyleLength v)
			{
				set = v.keyword == StyleKeyword.Undefined;
				bool percent = set && v.value.unit == LengthUnit.Percent;
				px = set && !percent ? v.value.value : 0f;
				pc = percent ? v.value.value / 100f : 0f;
			}
			/// <summary>Pixels, or NaN when unset (or a percent of an unknown size).</summary>
			public float Size(float of) => !set ? float.NaN : pc == 0f ? px : of * pc;
			public float Px(float of) { float v = Size(of); return float.IsNaN(v) ? 0f : v; }
		}

		/// <summary>The inline values that the layout reads, taken once an element in a pass.</summary>
		sealed class Spec
		{
			public Len width, height, minWidth, maxWidth, minHeight, maxHeight, left, top, right, bottom, fontSize;
			public Len marginLeft, marginTop, marginRight, marginBottom, paddingLeft, paddingTop, paddingRight, paddingBottom;
			public float borderLeft, borderTop, borderRight, borderBottom, grow;
			public bool row, none, absolute;
			public Align align;
			public StyleEnum<Justify> justifyContent;
		}

		static Spec Of(VisualElement e)
		{
			if (s_Specs.TryGetValue(e, out Spec k)) return k;
			IStyle s = e.style;
			StyleEnum<DisplayStyle> display = s.display;
			k = new Spec { none = display.keyword == StyleKeyword.Undefined && display.value == DisplayStyle.None };
			s_Specs[e] = k;
			if (k.none) return k;
			k.width = new Len(s.width); k.height = new Len(s.height); k.minWidth = new Len(s.minWidth); k.maxWidth = new Len(s.maxWidth); k.minHeight = new Len(s.minHeight); k.maxHeight = new Len(s.maxHeight);
			k.left = new Len(s.left); k.top = new Len(s.top); k.right = new Len(s.right); k.bottom = new Len(s.bottom); k.fontSize = new Len(s.fontSize);
			k.marginLeft = new Len(s.marginLeft); k.marginTop = new Len(s.marginTop); k.marginRight = new Len(s.marginRight); k.marginBottom = new Len(s.marginBottom);
			k.paddingLeft = new Len(s.paddingLeft); k.paddingTop = new Len(s.paddingTop); k.paddingRight = new Len(s.paddingRight); k.paddingBottom = new Len(s.paddingBottom);
			k.borderLeft = W(s.borderLeftWidth); k.borderTop = W(s.borderTopWidth); k.borderRight = W(s.borderRightWidth); k.borderBottom = W(s.borderBottomWidth);
			k.grow = Math.Max(0f, W(s.flexGrow));
			StyleEnum<FlexDirection> dir = s.flexDirection;
			k.row = dir.keyword == StyleKeyword.Undefined && (dir.value == FlexDirection.Row || dir.value == FlexDirection.RowReverse);
			StyleEnum<Position> position = s.position;
			k.absolute = position.keyword == StyleKeyword.Undefined && position.value == Position.Absolute;
			StyleEnum<Align> align = s.alignItems;
			k.align = align.keyword == StyleKeyword.Undefined && align.value != Align.Auto ? align.value : Align.Stretch;
			k.justifyContent = s.justifyContent;
			return k;
		}

		/// <summary>When something changed: lays out the panel's tree from its root, the size of the panel; each element whose rectangle changed is handed to the panel for its GeometryChangedEvent.</summary>
		internal static void Run(Panel panel)
		{
			if (!panel.layoutDirty && panel.laidSize == panel.size) return;
			panel.laidSize = panel.size;
			var changed = new List<VisualElement>();
			Place(panel.visualTree, new Rect(Vector2.zero, panel.size), panel.size.x, changed);
			s_Measured.Clear();
			s_Specs.Clear();
			foreach (VisualElement e in changed) panel.Pending(e, false);
			panel.layoutDirty = false;
		}

		static float W(StyleFloat v) => v.keyword == StyleKeyword.Undefined ? v.value : 0f;

		static float Clamp(float v, Len min, Len max, float of)
		{
			float hi = max.Size(of), lo = min.Size(of);
			if (!float.IsNaN(hi)) v = Math.Min(v, hi);
			if (!float.IsNaN(lo)) v = Math.Max(v, lo);
			return Math.Max(0f, v);
		}

		static Box Margin(Spec s, float of) => new Box { l = s.marginLeft.Px(of), t = s.marginTop.Px(of), r = s.marginRight.Px(of), b = s.marginBottom.Px(of) };
		static Box Inset(Spec s, float of) => new Box { l = s.paddingLeft.Px(of) + s.borderLeft, t = s.paddingTop.Px(of) + s.borderTop, r = s.paddingRight.Px(of) + s.borderRight, b = s.paddingBottom.Px(of) + s.borderBottom };

		/// <summary>The border-box size that the element takes by itself: its width/height, else its content (text, flow children) with padding and border, within min/max. w, h: the parent's content size that percents refer to (NaN where not known).</summary>
		static Vector2 Measure(VisualElement e, float w, float h)
		{
			if (s_Measured.TryGetValue((e, w, h), out Vector2 known)) return known;
			Spec s = Of(e);
			Box inset = Inset(s, w);
			float ew = s.width.Size(w), eh = s.height.Size(h);
			if (float.IsNaN(ew) || float.IsNaN(eh))
			{
				Vector2 c = Content(e, ew - inset.h, eh - inset.v);
				if (float.IsNaN(ew)) ew = c.x + inset.h;
				if (float.IsNaN(eh)) eh = c.y + inset.v;
			}
			var size = new Vector2(Clamp(ew, s.minWidth, s.maxWidth, w), Clamp(eh, s.minHeight, s.maxHeight, h));
			s_Measured[(e, w, h)] = size;
			return size;
		}

		/// <summary>The content size: the flow children summed along the main axis and the largest across, or the text if larger.</summary>
		static Vector2 Content(VisualElement e, float w, float h)
		{
			bool row = Of(e).row;
			float main = 0f, cross = 0f;
			for (int i = 0; i < e.hierarchy.childCount; i++)
			{
				VisualElement c = e.hierarchy[i];
				Spec cs = Of(c);
				if (cs.none || cs.absolute) continue;
				Vector2 size = Measure(c, w, h);
				Box m = Margin(cs, w);
				main += row ? size.x + m.h : size.y + m.v;
				cross = Math.Max(cross, row ? size.y + m.v : size.x + m.h);
			}
			Vector2 text = Text(e);
			return new Vector2(Math.Max(text.x, row ? main : cross), Math.Max(text.y, row ? cross : main));
		}

		/// <summary>A text element's text (or a text field's input's), about 0.6 of the font size a character wide and 1.2 a line high.</summary>
		static Vector2 Text(VisualElement e)
		{
			string text = e is TextElement t ? t.text : e.hierarchy.parent is TextField f && f.visualInput == e ? f.text : null;
			if (text == null) return Vector2.zero;
			float size = FontSize(e);
			string[] lines = text.Split('\n');
			int longest = 0;
			foreach (string line in lines) longest = Math.Max(longest, line.Length);
			return new Vector2(longest * 0.6f * size, lines.Length * 1.2f * size);
		}

		/// <summary>The inline font size of the element or its nearest ancestor that sets one (a percent of the parent's), else the default.</summary>
		static float FontSize(VisualElement e)
		{
			for (VisualElement a = e; a != null; a = a.hierarchy.parent)
			{
				Len f = Of(a).fontSize;
				if (f.set) return f.Size(FontSize(a.hierarchy.parent));
			}
			return DefaultFontSize;
		}

		/// <summary>An element and all under it take no space (display none).</summary>
		static void Zero(VisualElement e, List<VisualElement> changed)
		{
			Store(e, Rect.zero, changed);
			for (int i = 0; i < e.hierarchy.childCount; i++) Zero(e.hierarchy[i], changed);
		}

		static void Store(VisualElement e, Rect r, List<VisualElement> changed)
		{
			if (e.laidOut == r) return;
			e.laidOut = r;
			changed.Add(e);
		}

		/// <summary>Sets the element's rectangle (in its parent's space), then places its children: the flow ones along the main axis (grow shares the free space, justify places what is left, align places across, relative offsets move them), the absolute ones against its padding box. pw: the parent's content width.</summary>
		static void Place(VisualElement e, Rect r, float pw, List<VisualElement> changed)
		{
			Store(e, r, changed);
			Spec s = Of(e);
			Box inset = Inset(s, pw);
			float iw = Math.Max(0f, r.width - inset.h), ih = Math.Max(0f, r.height - inset.v);
			bool row = s.row;
			float mainSize = row ? iw : ih, crossSize = row ? ih : iw;
			Align align = s.align;

			var flow = new List<(VisualElement c, Box m, float main, float cross)>();
			float used = 0f, grow = 0f;
			for (int i = 0; i < e.hierarchy.childCount; i++)
			{
				VisualElement c = e.hierarchy[i];
				Spec cs = Of(c);
				if (cs.none) { Zero(c, changed); continue; }
				if (cs.absolute) continue;
				Box m = Margin(cs, iw);
				Vector2 size = Measure(c, iw, ih);
				float main = row ? size.x : size.y, cross = row ? size.y : size.x;
				if (align == Align.Stretch && !(row ? cs.height : cs.width).set)
					cross = row ? Clamp(crossSize - m.v, cs.minHeight, cs.maxHeight, ih) : Clamp(crossSize - m.h, cs.minWidth, cs.maxWidth, iw);
				used += main + (row ? m.h : m.v);
				grow += cs.grow;
				flow.Add((c, m, main, cross));
			}

			float free = mainSize - used;
			if (free > 0f && grow > 0f)
			{
				for (int i = 0; i < flow.Count; i++)
				{
					var it = flow[i];
					Spec cs = Of(it.c);
					float g = cs.grow;
					if (g <= 0f) continue;
					float main = it.main + free * g / grow;
					it.main = row ? Clamp(main, cs.minWidth, cs.maxWidth, iw) : Clamp(main, cs.minHeight, cs.maxHeight, ih);
					flow[i] = it;
				}
				free = mainSize;
				foreach (var it in flow) free -= it.main + (row ? it.m.h : it.m.v);
			}

			float pos = 0f, gap = 0f;
			if (free > 0f && s.justifyContent.keyword == StyleKeyword.Undefined)
			{
				switch (s.justifyContent.value)
				{
					case Justify.Center: pos = free / 2f; break;
					case Justify.FlexEnd: pos = free; break;
					case Justify.SpaceBetween: if (flow.Count > 1) gap = free / (flow.Count - 1); break;
				}
			}
			foreach (var (c, m, main, cross) in flow)
			{
				float lead = row ? m.t : m.l, room = crossSize - cross - (row ? m.v : m.h);
				float across = lead + (align == Align.Center ? room / 2f : align == Align.FlexEnd ? room : 0f);
				float along = pos + (row ? m.l : m.t);
				Rect cr = row ? new Rect(inset.l + along, inset.t + across, main, cross) : new Rect(inset.l + across, inset.t + along, cross, main);
				Spec cs = Of(c);
				cr.x += cs.left.set ? cs.left.Px(iw) : -cs.right.Px(iw);
				cr.y += cs.top.set ? cs.top.Px(ih) : -cs.bottom.Px(ih);
				Place(c, cr, iw, changed);
				pos += main + (row ? m.h : m.v) + gap;
			}

			// Absolute children: left/top/right/bottom against the padding box; a size set, or stretched between two insets, or the content's.
			float bl = s.borderLeft, bt = s.borderTop;
			float bw = Math.Max(0f, r.width - bl - s.borderRight), bh = Math.Max(0f, r.height - bt - s.borderBottom);
			for (int i = 0; i < e.hierarchy.childCount; i++)
			{
				VisualElement c = e.hierarchy[i];
				Spec cs = Of(c);
				if (cs.none || !cs.absolute) continue;
				Box m = Margin(cs, bw);
				Vector2 size = Measure(c, bw, bh);
				float x = Edge(cs.left, cs.right, cs.width, cs.minWidth, cs.maxWidth, m.l, m.r, bw, inset.l - bl, size.x, out float w);
				float y = Edge(cs.top, cs.bottom, cs.height, cs.minHeight, cs.maxHeight, m.t, m.b, bh, inset.t - bt, size.y, out float h);
				Place(c, new Rect(bl + x, bt + y, w, h), bw, changed);
			}
		}

		/// <summary>One axis of an absolute element: its position in the padding box (start inset, else from the end inset, else after the padding) and its length.</summary>
		static float Edge(Len start, Len end, Len size, Len min, Len max, float m0, float m1, float box, float padding, float measured, out float len)
		{
			len = size.Size(box);
			if (float.IsNaN(len)) len = start.set && end.set ? box - start.Px(box) - end.Px(box) - m0 - m1 : measured;
			len = Clamp(len, min, max, box);
			return start.set ? start.Px(box) + m0 : end.set ? box - end.Px(box) - m1 - len : padding + m0;
		}
	}
}
