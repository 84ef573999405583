/*
 * A UI Toolkit Button subclass whose visual states live only in the element's USS class list. Each
 * bool property reads membership with ClassListContains and writes through HudText.SetClass, so no
 * separate field can disagree with what styles see. Every instance blurs itself after a click, and
 * each button keeps a single tooltip reference.
 */
using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    // Shared UXML identity for every interactive command. The visual states are class-owned
    // and additive: hover does not clear focus.
    [UxmlElement]
    public partial class HudButton : Button
    {
        public new const string ClassName = "hud-button";
        public const string SelectedClass = "selected";
        public const string WarningClass = "warning";
        public const string HoverClass = "is-hover";
        public const string FocusClass = "is-focus";

        public HudButton()
        {
            // Dropping the stock button class leaves only hud-button rules to style the element.
            RemoveFromClassList(Button.ussClassName);
            AddToClassList(ClassName);
            clicked += BlurAfterClick;
        }

        /// <summary>
        /// Chaining to this() subscribes BlurAfterClick first, so it runs before onClick on each
        /// click.
        /// </summary>
        public HudButton(Action onClick) : this() { clicked += onClick; }

        public bool Selected { get => ClassListContains(SelectedClass); set => HudText.SetClass(this, SelectedClass, value); }
        public bool Warning  { get => ClassListContains(WarningClass); set => HudText.SetClass(this, WarningClass, value); }
        public bool ForceHover { get => ClassListContains(HoverClass); set => HudText.SetClass(this, HoverClass, value); }
        public bool ForceFocus { get => ClassListContains(FocusClass); set => HudText.SetClass(this, FocusClass, value); }

        public void SetText(string value) => HudText.Set(this, value);
        public void SetUpper(string value) => HudText.SetUpper(this, value, ref lastUpperSource);

        public void SetTooltip(string value)
        {
            // Only the first string call creates a tooltip target; later calls change Text on the
            // same one.
            if (tip == null) tip = TooltipTarget.On(this, value);
            else tip.Text = value;
        }

        public TooltipTarget SetTooltip(Func<string> provider)
        {
            // The old manipulator is removed before the new one is attached, so only one tooltip
            // handler stays on the button.
            if (tip != null) this.RemoveManipulator(tip);
            tip = TooltipTarget.On(this, provider);
            return tip;
        }

        public TooltipTarget Tooltip => tip;

        // A click does not leave a focus ring behind on the clicked command.
        private void BlurAfterClick()
        {
            if (focusController?.focusedElement == this) Blur();
        }

        private TooltipTarget tip;
        private string lastUpperSource;
    }
}
