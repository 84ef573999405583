using Perimeter.Client.Hud;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// A shell label. The shared <see cref="HudText"/> helpers do the writing; this
    /// class only gives the text writers the shell's null-to-empty contract.
    /// </summary>
    public sealed class ShellText : Label
    {
        private string lastSource;

        public ShellText()
        {
            // Labels ignore picking, so they never take pointer events from the elements under
            // them.
            pickingMode = PickingMode.Ignore;
            displayTooltipWhenElided = false;
        }

        public void Set(string value)
        {
            // Plain Set forgets the last SetUpper source, since the text no longer comes from it.
            lastSource = null;
            HudText.Set(this, value ?? "");
        }

        /// <summary>
        /// Both writers turn null into "".
        /// </summary>
        public void SetUpper(string value) => HudText.SetUpper(this, value ?? "", ref lastSource);
    }
}
