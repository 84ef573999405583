// Stand-in for the engine's UI panel: the tree root of the documents that share one PanelSettings, focus, picking, pointer capture, and the per-frame UI pass (mouse input, scheduled items, style and geometry events).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
	public interface IPanel : IDisposable
	{
		VisualElement visualTree { get; }
		FocusController focusController { get; }
		VisualElement Pick(Vector2 point);
	}

	sealed class Panel : IPanel
	{
		static readonly List<Panel> s_Panels = new List<Panel>();

		readonly VisualElement _root;
		readonly List<VisualElement> _pending = new List<VisualElement>();
		readonly HashSet<VisualElement> _fresh = new HashSet<VisualElement>();
		readonly Dictionary<int, VisualElement> _captures = new Dictionary<int, VisualElement>();
		internal readonly PanelSettings settings;
		/// <summary>Set when an element's geometry style, text or place in the tree changed since the last layout pass; the size that pass had.</summary>
		internal bool layoutDirty = true;
		internal Vector2 laidSize;

		static Panel() { PlayerHost.AfterUpdate += Frame; }

		internal Panel(PanelSettings settings)
		{
			this.settings = settings;
			_root = new VisualElement { name = (settings != null ? settings.name : "Panel") + "-root", pickingMode = PickingMode.Ignore };
			_root.SetPanelRoot(this);
			s_Panels.Add(this);
		}

		public VisualElement visualTree => _root;
		public FocusController focusController { get; } = new FocusController();
		internal float scale => settings != null ? settings.ResolveScale() : 1f;
		internal Vector2 size => (settings != null ? settings.targetSize : new Vector2(Screen.width, Screen.height)) / scale;

		public void Dispose()
		{
			_root.hierarchy.Clear();
			s_Panels.Remove(this);
		}

		public VisualElement Pick(Vector2 point) => PickIn(_root, point);

		/// <summary>Topmost first: the last child is drawn on top, so children are tried last to first before the element itself.</summary>
		static VisualElement PickIn(VisualElement e, Vector2 point)
		{
			IResolvedStyle r = e.resolvedStyle;
			if (r.display == DisplayStyle.None) return null;
			for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
			{
				VisualElement hit = PickIn(e.hierarchy[i], point);
				if (hit != null) return hit;
			}
			return e.pickingMode == PickingMode.Position && r.visibility == Visibility.Visible && e.worldBound.Contains(point) ? e : null;
		}

		internal void Pending(VisualElement e, bool attached)
		{
			if (attached) _fresh.Add(e);
			_pending.Add(e);
			layoutDirty = true;
		}

		internal VisualElement CapturedElement(int pointerId) => _captures.TryGetValue(pointerId, out VisualElement e) ? e : null;

		internal void Capture(int pointerId, VisualElement e)
		{
			VisualElement old = CapturedElement(pointerId);
			if (old == e) return;
			if (e == null) _captures.Remove(pointerId); else _captures[pointerId] = e;
			if (old != null) using (var ev = PointerCaptureOutEvent.GetPooled(old, e, pointerId)) old.SendEvent(ev);
			if (e != null) using (var ev = PointerCaptureEvent.GetPooled(e, old, pointerId)) e.SendEvent(ev);
		}

		internal void ReleaseCaptures(VisualElement e)
		{
			foreach (KeyValuePair<int, VisualElement> kv in new List<KeyValuePair<int, VisualElement>>(_captures))
				if (kv.Value == e) Capture(kv.Key, null);
		}

		/// <summary>After the scripts' Update: the trees are laid out, mouse input becomes pointer events, due scheduled items run, then new elements get their styles resolved and each element whose rectangle changed gets a GeometryChangedEvent.</summary>
		static void Frame()
		{
			foreach (Panel p in s_Panels.ToArray()) Layout.Run(p);
			PanelInput.Update(s_Panels.ToArray());
			Scheduler.Run();
			foreach (Panel p in s_Panels.ToArray()) p.Resolve();
		}

		void Resolve()
		{
			for (int round = 0; round < 8; round++)
			{
				Layout.Run(this);
				if (_pending.Count == 0) break;
				var batch = new List<VisualElement>(_pending);
				var fresh = new HashSet<VisualElement>(_fresh);
				_pending.Clear();
				_fresh.Clear();
				var seen = new HashSet<VisualElement>();
				foreach (VisualElement e in batch)
				{
					if (!seen.Add(e) || e.panel != this || !fresh.Contains(e)) continue;
					using (var ev = CustomStyleResolvedEvent.GetPooled()) { ev.target = e; e.SendEvent(ev); }
				}
				seen.Clear();
				foreach (VisualElement e in batch)
				{
					if (!seen.Add(e) || e.panel != this) continue;
					Rect now = e.layout;
					Rect? old = e.reportedLayout;
					if (old.HasValue && old.Value == now) continue;
					e.reportedLayout = now;
					if (old.HasValue && old.Value.size != now.size)
						foreach (VisualElement c in e.hierarchy.Children()) _pending.Add(c);
					using (var ev = GeometryChangedEvent.GetPooled(old ?? Rect.zero, now)) { ev.target = e; e.SendEvent(ev); }
				}
			}
		}
	}

	public static class RuntimePanelUtils
	{
		/// <summary>Screen pixels (origin top-left) to panel coordinates: divided by the panel's scale.</summary>
		public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
		{
			float s = (panel as Panel)?.scale ?? 1f;
			return screenPosition / s;
		}
	}
}
