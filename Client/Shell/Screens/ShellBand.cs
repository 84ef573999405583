using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The shell's thin accent band across a page, drawn by its style sheet; it never takes the
    /// pointer.
    /// </summary>
    public sealed class ShellBand : VisualElement
    {
        public const string ClassName = "shell-band";

        public ShellBand()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList(ClassName);
        }
    }
}
