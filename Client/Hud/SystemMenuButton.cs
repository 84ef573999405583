using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The system-menu topbar button — a hamburger of three bars, drawn rather
    /// than a text glyph so it reads crisply at the small end of the size scale.
    /// </summary>
    /// <remarks>
    /// Mounted by <see cref="SystemMenuPanel"/>; the menu it opens is
    /// <see cref="SessionMenuView"/>.
    /// </remarks>
    public sealed class SystemMenuButton : HudButton
    {
        public SystemMenuButton(Action onClick) : base(onClick)
        {
            name = "system-menu-button";
            AddToClassList("system-menu-button");
            HudPanelStyles.Apply(this, "SystemMenu");
            // Bars ignore picking so clicks land on the button itself. Only the first bar gets
            // "first", letting the stylesheet treat it apart from the other two.
            for (int i = 0; i < 3; i++)
            {
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("system-menu-bar");
                if (i == 0) bar.AddToClassList("first");
                Add(bar);
            }
            SetTooltip("Opens the session menu. Esc opens and closes it too.");
        }
    }
}
