// Stand-in for the engine's runtime UI input: the mouse device's moves and presses become pointer, hover and click events on the element picked under it.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
	static class PanelInput
	{
		static Vector2 s_last = new Vector2(float.NaN, float.NaN);
		static int s_buttons;
		static VisualElement s_hover;
		static readonly VisualElement[] s_pressed = new VisualElement[3];

		/// <summary>Once a frame: the topmost panel with an element under the mouse takes its events; a captured pointer goes to its element.</summary>
		internal static void Update(IEnumerable<Panel> panels)
		{
			Mouse mouse = Mouse.current;
			if (mouse == null) return;
			Vector2 screen = mouse.position.ReadValue();
			int buttons = (mouse.leftButton.isPressed ? 1 : 0) | (mouse.rightButton.isPressed ? 2 : 0) | (mouse.middleButton.isPressed ? 4 : 0);
			if (screen == s_last && buttons == s_buttons) return;
			bool moved = screen != s_last;

			VisualElement hit = null, captured = null;
			Vector2 point = default;
			foreach (Panel p in panels.OrderByDescending(p => p.settings != null ? p.settings.sortingOrder : 0f))
			{
				Vector2 at = new Vector2(screen.x, Screen.height - screen.y) / p.scale;
				captured ??= p.CapturedElement(0);
				if (hit != null) continue;
				hit = p.Pick(at);
				if (hit == p.visualTree) hit = null;
				if (hit != null || captured != null) point = at;
			}
			VisualElement target = captured ?? hit;
			EventModifiers mods = Modifiers();

			if (hit != s_hover) Hover(s_hover, hit, point, buttons, mods);
			if (moved && target != null) Send<PointerMoveEvent>(target, point, -1, buttons, mods);
			for (int b = 0; b < 3; b++)
			{
				bool down = (buttons & (1 << b)) != 0, was = (s_buttons & (1 << b)) != 0;
				if (down && !was)
				{
					s_pressed[b] = target;
					if (target == null) continue;
					Send<PointerDownEvent>(target, point, b, buttons, mods);
					FocusAt(target);
				}
				else if (!down && was)
				{
					VisualElement pressed = s_pressed[b];
					s_pressed[b] = null;
					if (target != null) Send<PointerUpEvent>(target, point, b, buttons, mods);
					if (pressed != null && hit != null && pressed.Contains(hit)) Send<ClickEvent>(pressed, point, b, buttons, mods, 1);
				}
			}
			s_last = screen;
			s_buttons = buttons;
		}

		static EventModifiers Modifiers()
		{
			Keyboard k = Keyboard.current;
			if (k == null) return EventModifiers.None;
			return (k.shiftKey.isPressed ? EventModifiers.Shift : 0) | (k.ctrlKey.isPressed ? EventModifiers.Control : 0) | (k.altKey.isPressed ? EventModifiers.Alt : 0);
		}

		static void Send<T>(VisualElement target, Vector2 point, int button, int buttons, EventModifiers mods, int clicks = 0) where T : PointerEventBase<T>, new()
		{
			using (T e = PointerEventBase<T>.GetPooled(point, button, buttons, mods, clicks))
			{
				e.target = target;
				target.SendEvent(e);
			}
		}

		/// <summary>Leave for the old element and its ancestors that the new one is not under, then enter for the new chain, outermost first.</summary>
		static void Hover(VisualElement old, VisualElement now, Vector2 point, int buttons, EventModifiers mods)
		{
			if (old != null && old.panel == null) old = null;
			for (VisualElement e = old; e != null && (now == null || !e.Contains(now)); e = e.hierarchy.parent) Send<PointerLeaveEvent>(e, point, -1, buttons, mods);
			var enter = new List<VisualElement>();
			for (VisualElement e = now; e != null && (old == null || !e.Contains(old)); e = e.hierarchy.parent) enter.Add(e);
			for (int i = enter.Count - 1; i >= 0; i--) Send<PointerEnterEvent>(enter[i], point, -1, buttons, mods);
			s_hover = now;
		}

		/// <summary>A press focuses the nearest element that can take focus, or else clears the panel's focus.</summary>
		static void FocusAt(VisualElement target)
		{
			for (VisualElement e = target; e != null; e = e.hierarchy.parent)
			{
				if (e.canGrabFocus) { e.Focus(); return; }
			}
			Focusable focused = target.focusController?.focusedElement;
			focused?.Blur();
		}
	}
}
