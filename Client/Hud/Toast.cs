/*
 * Defines two overlays: a toast with a toned title and an optional body, and a modal with a title,
 * a body container and a row of action buttons. Both build their child tree once in the
 * constructor, and later updates go through setters that write text, classes and display only when
 * needed. The modal's open state is stored only as the closed class, so the Open getter and the
 * styling never disagree.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Toast: chamfered capsule carrying the accent on its left edge.
    /// </summary>
    [UxmlElement]
    public partial class HudToast : VisualElement
    {
        public const string ClassName = "hud-toast";

        readonly HudLabel title;
        readonly HudLabel body;
        /// <summary>
        /// Remembers which tone class is applied so the Tone setter can remove it when switching.
        /// </summary>
        HudKitTone tone = HudKitTone.Accent;

        public HudToast()
        {
            AddToClassList(ClassName);
            // Applies the default Accent tone's class so the class list matches the field from the
            // start.
            AddToClassList(HudKit.ToneClass(tone));

            var frame = HudFrame.Fill();
            frame.name = "frame";
            Add(frame);

            var edge = new VisualElement { name = "edge", pickingMode = PickingMode.Ignore };
            edge.AddToClassList("hud-toast__edge");
            Add(edge);

            title = new HudLabel(HudTone.Hi) { name = "title" };
            title.AddToClassList("hud-toast__title");
            Add(title);

            body = new HudLabel(HudTone.Body) { name = "body" };
            body.AddToClassList("hud-toast__body");
            Add(body);
        }

        public HudKitTone Tone
        {
            get => tone;
            set
            {
                // The swap runs before the field is updated, because it needs the previous tone to
                // know which class to remove.
                HudKit.SwapTone(this, tone, value);
                tone = value;
            }
        }

        public void SetTitle(string value) => title.SetUpper(value);

        public void SetBody(string value)
        {
            body.Set(value);
            // A null or empty body hides the label, so a title-only toast collapses to its title.
            HudText.SetDisplay(body, !string.IsNullOrEmpty(value));
        }
    }

    /// <summary>
    /// Modal: dims the sheet behind it and claims input while open (unlike a toast,
    /// which never blocks anything).
    /// </summary>
    [UxmlElement]
    public partial class HudModal : VisualElement
    {
        public const string ClassName = "hud-modal";
        public const string ClosedClass = "closed";

        readonly HudFrame frame;
        readonly HudLabel title;
        readonly VisualElement body;
        readonly VisualElement buttons;

        public HudModal()
        {
            AddToClassList(ClassName);
            // New modals start closed until Open is set.
            AddToClassList(ClosedClass);
            // The dimmed sheet takes the pointer, so nothing behind it is clicked.
            pickingMode = PickingMode.Position;

            frame = new HudFrame { name = "frame" };
            frame.AddToClassList("hud-modal__frame");
            Add(frame);

            var header = new VisualElement { name = "header", pickingMode = PickingMode.Ignore };
            header.AddToClassList("hud-modal__header");
            frame.Add(header);
            title = new HudLabel(HudTone.Hi) { name = "title" };
            title.AddToClassList("hud-modal__title");
            header.Add(title);

            body = new VisualElement { name = "body" };
            body.AddToClassList("hud-modal__body");
            frame.Add(body);

            buttons = new VisualElement { name = "buttons" };
            buttons.AddToClassList("hud-modal__buttons");
            frame.Add(buttons);
        }

        public VisualElement Body => body;

        public bool Open
        {
            get => !ClassListContains(ClosedClass);
            // Setting true removes the closed class and setting false adds it; SetClass skips the
            // write when nothing changes.
            set => HudText.SetClass(this, ClosedClass, !value);
        }

        public void SetTitle(string value) => title.SetUpper(value);

        /// <summary>Appends a right-aligned action; variant picks its tone and fill.</summary>
        public HudButton AddButton(string text, Action onClick, string variant = "secondary")
        {
            // Names follow the current child count, so buttons read button-0, button-1 and so on
            // in order of addition.
            var button = new HudButton(onClick) { name = "button-" + buttons.childCount };
            button.AddToClassList(variant);
            // Only the first button added gets the first class.
            if (buttons.childCount == 0) button.AddToClassList("first");
            button.SetUpper(text);
            buttons.Add(button);
            return button;
        }
    }
}
