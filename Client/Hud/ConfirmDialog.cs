/*
 * Shows a yes/no prompt built on a shared SessionDialog. The question label goes above the body,
 * and the body holds a cancel entry and a danger-styled commit entry. Show sets the texts and
 * installs new callbacks. Each callback hides the dialog before running the caller's action, so
 * each Show answers at most once. The scrim and the cancel entry both go through onCancel. An
 * optional covers element gets the covered class while the dialog is open.
 */
using System;
using Perimeter.Client.Input;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// The destructive confirmation: a framed heading band, the question, then two stacked
    /// full-width choice entries -- cancel first, the commit second. Clicking the scrim cancels.
    public sealed class ConfirmDialog
    {
        readonly SessionDialog frame;
        readonly HudLabel question;
        readonly SessionButton cancel;
        readonly SessionButton confirm;
        readonly VisualElement covers;
        System.Action onConfirm;
        System.Action onCancel;

        public ConfirmDialog(VisualElement parent, VisualElement covers = null)
        {
            this.covers = covers;
            // The scrim lambda reads the onCancel field at click time, so it uses whatever Show
            // last installed and does nothing while Hide has it cleared.
            frame = new SessionDialog(parent, "confirm-dialog", () => onCancel?.Invoke());
            frame.Layer.AddToClassList("confirm-layer");
            frame.Scrim.AddToClassList("light");
            question = new HudLabel(HudTone.Text);
            question.AddToClassList("confirm-dialog-question");
            // Inserting at the body's index puts the question between the heading band and the
            // body rows.
            frame.Dialog.Insert(frame.Dialog.IndexOf(frame.Body), question);
            frame.Body.AddToClassList("confirm-dialog-actions");
            cancel = new SessionButton(SessionButtonKind.Normal, () => onCancel?.Invoke());
            cancel.AddToClassList("first");
            cancel.Set("Cancel");
            frame.Body.Add(cancel);
            // Like the cancel entry, this reads its field on each click, not when it is built.
            confirm = new SessionButton(SessionButtonKind.Danger, () => onConfirm?.Invoke());
            confirm.AddToClassList("confirm-dialog-go");
            frame.Body.Add(confirm);
            // It starts hidden, so Open reads false until the first Show.
            frame.Visible = false;
        }

        public bool Open => frame.Visible;
        public VisualElement Layer => frame.Layer;
        public SessionButton CancelButton => cancel;
        public SessionButton ConfirmButton => confirm;
        public HudLabel Question => question;

        public void Show(string title, string body, string confirmLabel,
                         System.Action yes, System.Action no = null)
        {
            frame.SetTitle(title);
            question.Set(body);
            confirm.Set(confirmLabel);
            // Hide runs first and clears both fields, so a caller's action that opens another Show
            // keeps its new callbacks.
            onConfirm = () => { Hide(); yes?.Invoke(); };
            onCancel = () => { Hide(); no?.Invoke(); };
            frame.Visible = true;
            HudCovered.Set(covers, true);
            frame.Layer.BringToFront();
            // Focus starts on cancel, the non-destructive entry.
            cancel.Focus();
        }

        public void Hide()
        {
            // When already hidden, this returns at once, so a repeated Hide leaves the covers
            // class and focus untouched.
            if (!frame.Visible) return;
            frame.Visible = false;
            HudCovered.Set(covers, false);
            onConfirm = null;
            onCancel = null;
            // Blurs only when cancel holds focus, so focus held elsewhere is left alone.
            if (cancel.focusController?.focusedElement == cancel) cancel.Blur();
        }
    }
}
