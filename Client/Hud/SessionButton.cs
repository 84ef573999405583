/*
 * Builds one dialog choice entry: its kind adds a modifier class, and Primary also gets a gradient
 * fill behind its content. Below that come a label and a muted side note, which stays hidden until
 * Set gives it text.
 */
using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// One choice entry of the dialog family: a label over an optional side note.
    public sealed class SessionButton : HudButton
    {
        public readonly HudLabel Label;
        public readonly HudLabel Side;

        public SessionButton(SessionButtonKind kind, System.Action onClick)
        {
            AddToClassList("session-button");
            switch (kind)
            {
                case SessionButtonKind.Primary:
                    AddToClassList("primary");
                    HudTree.Fill(this, "session-button-primary-fill");
                    break;
                case SessionButtonKind.Quiet: AddToClassList("quiet"); break;
                // Normal adds no modifier beyond session-button.
                case SessionButtonKind.Danger: AddToClassList("danger"); break;
            }
            Label = HudTree.Label(this, HudTone.Text, "session-button-label");
            Side = HudTree.Label(this, HudTone.Muted, "session-button-side");
            HudText.SetDisplay(Side, false);
            if (onClick != null) clicked += onClick;
        }

        /// <summary>
        /// The label goes through SetUpper and the side note through plain Set. The note shows only
        /// for non-empty text, and side must not be null since its Length is read.
        /// </summary>
        public void Set(string label, string side = "")
        {
            Label.SetUpper(label);
            Side.Set(side);
            HudText.SetDisplay(Side, side.Length > 0);
        }

        /// <summary>
        /// Write-only: it toggles the note class on the side label.
        /// </summary>
        public bool SideIsNote { set { HudText.SetClass(Side, "note", value); } }
    }
}
