/*
 * Builds the shared dialog tree under a parent. It has a layer with the stylesheet attached and a
 * scrim, plus a framed dialog holding a heading band and a body. The heading band has a mark, the
 * title and a hidden meta line. AddButton, AddStatus and AddRule all go through AddRow, which
 * counts rows so that only the first gets the first class. Visible shows or hides the whole layer,
 * scrim included.
 */
using System;
using Perimeter.Client.Input;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// The one dialog component the leave, confirmation and close prompts share: a layer with a
    /// scrim, a framed dialog with a heading band, and a body of full-width rows.
    public sealed class SessionDialog
    {
        public const string StyleSheet = "SessionDialog";

        public readonly VisualElement Layer;
        public readonly VisualElement Scrim;
        public readonly VisualElement Dialog;
        public readonly VisualElement Head;
        public readonly HudLabel Title;
        public readonly HudLabel Meta;
        public readonly VisualElement Body;
        System.Action scrimClick;
        int rows;

        public SessionDialog(VisualElement parent, string dialogClass, System.Action onScrim)
        {
            Layer = HudTree.Box(parent, "session-layer");
            HudPanelStyles.Apply(Layer, StyleSheet);
            Scrim = HudTree.Box(Layer, "session-scrim");
            // Stored so the click callback reads it at click time. When onScrim is null, the scrim
            // keeps the Box default of ignore picking and clicks pass through it.
            scrimClick = onScrim;
            if (onScrim != null)
            {
                Scrim.pickingMode = PickingMode.Position;
                Scrim.RegisterCallback<ClickEvent>(_ => scrimClick?.Invoke());
            }
            // Unlike the layer and scrim, the dialog picks by position.
            Dialog = HudTree.Box(Layer, "session-dialog " + dialogClass, PickingMode.Position);
            // Frame inserts at child zero, so the border sits behind the head and body added after
            // it.
            HudTree.Frame(Dialog, "panel");
            Head = HudTree.Box(Dialog, "session-dialog-head");
            HudTree.Frame(Head, "panel-head");
            var title = HudTree.Box(Head, "session-dialog-title");
            HudTree.Box(title, "session-dialog-mark");
            Title = HudTree.Label(title, HudTone.Hi, "session-dialog-heading");
            Meta = HudTree.Label(Head, HudTone.Muted, "session-dialog-meta");
            // Meta starts hidden. SetMeta shows it only for non-empty text, and meta must not be
            // null.
            HudText.SetDisplay(Meta, false);
            Body = HudTree.Box(Dialog, "session-dialog-body");
        }

        public void SetTitle(string title) => Title.SetUpper(title);

        public void SetMeta(string meta)
        {
            Meta.Set(meta);
            HudText.SetDisplay(Meta, meta.Length > 0);
        }

        /// One choice entry, added as a full-width row of the body.
        public SessionButton AddButton(SessionButtonKind kind, System.Action onClick)
        {
            var b = new SessionButton(kind, onClick);
            // Through AddRow, so the entry gets the session-row class and counts toward the
            // first-row rule.
            AddRow(b);
            return b;
        }

        public HudLabel AddStatus()
        {
            var l = new HudLabel(HudTone.Text);
            l.AddToClassList("session-dialog-status");
            AddRow(l);
            return l;
        }

        /// A divider between groups of rows.
        public VisualElement AddRule()
        {
            var r = new VisualElement { pickingMode = PickingMode.Ignore };
            r.AddToClassList("session-dialog-rule");
            AddRow(r);
            return r;
        }

        public void AddRow(VisualElement row)
        {
            row.AddToClassList("session-row");
            // Divides only AGAINST content: the first row stands on the heading's own divider.
            if (rows == 0) row.AddToClassList("first");
            // The count only ever rises, so the first class goes to the first row ever added
            // through AddRow, whatever is later removed from Body.
            rows++;
            Body.Add(row);
        }

        public bool Visible
        {
            // Reads the inline display style. A layer whose display was never set through here
            // reads as visible.
            get => Layer.style.display != DisplayStyle.None;
            set => HudText.SetDisplay(Layer, value);
        }
    }
}
