using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Perimeter.Client.Input
{
    /// <summary>
    /// Camera and hotkey actions stop while a text input has focus, so typing
    /// in chat or the console goes to the field instead of the game. Focus
    /// events drive the gate, and every Poll checks the watched panels again.
    /// </summary>
    public sealed class InputGate
    {
        readonly PerimeterActions _actions;
        readonly List<IPanel> _panels = new();
        readonly EventCallback<FocusInEvent> _onFocusIn;
        readonly EventCallback<FocusOutEvent> _onFocusOut;
        Focusable _lastFocused;
        bool _lastWasText;

        public bool Typing { get; private set; }
        public event Action<bool> Changed;

        public InputGate(PerimeterActions actions)
        {
            _actions = actions;
            // Focus-in evaluates the element that took focus.
            _onFocusIn = e => Evaluate(e.target as Focusable);
            // Focus-out evaluates relatedTarget, the element gaining focus, or null when focus
            // leaves the tree. Moving from one text field straight to another therefore keeps
            // Typing on, with no flicker through off.
            _onFocusOut = e => Evaluate(e.relatedTarget);
        }

        /// <summary>
        /// Watch a panel's tree for focus changes in the trickle-down phase.
        /// A panel already watched is ignored.
        /// </summary>
        public void Watch(IPanel panel)
        {
            if (panel == null || _panels.Contains(panel)) return;
            _panels.Add(panel);
            // Registered on the root in the trickle-down phase, so focus changes anywhere in the
            // tree reach the gate before any element's own handlers run.
            panel.visualTree.RegisterCallback(_onFocusIn, TrickleDown.TrickleDown);
            panel.visualTree.RegisterCallback(_onFocusOut, TrickleDown.TrickleDown);
        }

        /// <summary>Stop watching, for a panel that leaves and may never return (<c>Watch</c> takes it again).</summary>
        public void Unwatch(IPanel panel)
        {
            // Remove returns false for a panel that was never watched, so only panels that were
            // registered get unregistered.
            if (panel == null || !_panels.Remove(panel)) return;
            panel.visualTree.UnregisterCallback(_onFocusIn, TrickleDown.TrickleDown);
            panel.visualTree.UnregisterCallback(_onFocusOut, TrickleDown.TrickleDown);
        }

        /// <summary>Per frame: ask each watched panel what has focus.</summary>
        public void Poll()
        {
            Focusable found = null;
            // Runs backwards so RemoveAt does not skip the next panel. The first text input found
            // wins.
            for (var i = _panels.Count - 1; i >= 0; i--)
            {
                var panel = _panels[i];
                // Panels whose tree is gone are dropped without unregistering, since there is no
                // tree left to unregister from.
                if (panel == null || panel.visualTree == null) { _panels.RemoveAt(i); continue; }
                var focused = panel.focusController?.focusedElement;
                if (focused != null && IsTextInput(focused)) { found = focused; break; }
            }
            // With no text input focused in any panel, this passes null and turns Typing off.
            Evaluate(found);
        }

        /// <summary>
        /// Decide whether the focused element is a text input; while focus stays
        /// on the same element the previous answer is reused.
        /// </summary>
        public void Evaluate(Focusable focused)
        {
            bool text;
            // Reference equality covers null too. _lastFocused starts null with _lastWasText
            // false, so an early null is read as not typing.
            if (ReferenceEquals(focused, _lastFocused)) text = _lastWasText;
            else
            {
                text = focused != null && IsTextInput(focused);
                _lastFocused = focused;
                _lastWasText = text;
            }
            Set(text);
        }

        /// <summary>Flip the binding and its action maps, firing <c>Changed</c> only on a transition.</summary>
        public void Set(bool typing)
        {
            // Acts only on a change, so the maps are toggled and Changed fires once per
            // transition. Typing starts false, so the maps are taken to be enabled at first.
            if (typing == Typing) return;
            Typing = typing;
            if (typing)
            {
                _actions.Camera.Disable();
                _actions.Hotkeys.Disable();
            }
            else
            {
                _actions.Camera.Enable();
                _actions.Hotkeys.Enable();
            }
            Changed?.Invoke(typing);
        }

        /// <summary>
        /// Take focus away from any focused text input in the watched panels,
        /// so the gate stops typing.
        /// </summary>
        public void Blur()
        {
            // Nothing to blur while not typing.
            if (!Typing) return;
            for (var i = 0; i < _panels.Count; i++)
            {
                var focused = _panels[i]?.focusController?.focusedElement;
                if (focused != null && IsTextInput(focused)) focused.Blur();
            }
            // Forces Typing off now, whether or not the focus-out events have arrived yet.
            Evaluate(null);
        }

        /// <summary>
        /// True when the element or one of its ancestors derives from
        /// TextInputBaseField&lt;T&gt;.
        /// </summary>
        public static bool IsTextInput(Focusable focusable)
        {
            // The ancestor walk lets an inner child of a text field count as the field. The type
            // walk stops at VisualElement and matches TextInputBaseField<T> for any T.
            for (var element = focusable as VisualElement; element != null; element = element.parent)
                for (var type = element.GetType(); type != null && type != typeof(VisualElement); type = type.BaseType)
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(TextInputBaseField<>))
                        return true;
            return false;
        }
    }
}
