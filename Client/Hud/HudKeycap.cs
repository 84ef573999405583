using System;
using Perimeter.Client.Input;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>Chrome hint keycap bound to a <see cref="KeyBindings"/>
    /// action and re-read on attach and whenever the bindings version moves
    /// (Settings rebind). <see cref="SetLiteral"/> swaps to a constant label
    /// (mouse click hints); an empty label hides the keycap.</summary>
    [UxmlElement]
    public class HudKeycap : Label
    {
        public const string ClassName = "hud-keycap";

        private string action;
        private string part;
        /// <summary>
        /// Starts as a version no read has matched, so the first Refresh reads the bindings.
        /// </summary>
        private int version = -1;

        public HudKeycap()
        {
            AddToClassList(ClassName);
            pickingMode = PickingMode.Ignore;
            displayTooltipWhenElided = false;
            RegisterCallback<AttachToPanelEvent>(OnAttach);
        }

        /// <summary>Bind to an action (and optional composite part, e.g.
        /// "Up" of a 2D vector) and read its label.</summary>
        public void Bind(string actionName, string partName = null)
        {
            action = actionName;
            part = partName;
            // Resetting the version forces the read below even when the bindings version has not
            // moved since the previous action was read.
            version = -1;
            Refresh();
        }

        /// <summary>Point at a constant display label (e.g. "Click" for
        /// <c>mouse:left</c>). The bindings are not consulted afterwards.</summary>
        public void SetLiteral(string label)
        {
            // A null action makes Refresh a no-op, so later attaches and rebinds leave the literal
            // in place.
            action = null;
            HudText.Set(this, label);
            HudText.SetDisplay(this, !string.IsNullOrEmpty(label));
        }

        /// <summary>Re-read the label when the bindings version moved since
        /// the last read; a no-op otherwise.</summary>
        public void Refresh()
        {
            // Returns early in literal mode or when nothing changed, so it is cheap to call every
            // frame.
            if (action == null || KeyBindings.Version == version) return;
            version = KeyBindings.Version;
            string text = KeyBindings.Label(action, part);
            HudText.Set(this, text);
            HudText.SetDisplay(this, !string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Catches rebinds that happened while the keycap was detached.
        /// </summary>
        private void OnAttach(AttachToPanelEvent e) { Refresh(); }

        [Serializable]
        public new class UxmlSerializedData : Label.UxmlSerializedData
        {
            public override object CreateInstance() { return new HudKeycap(); }
        }
    }
}
