/*
 * Renders one button with an engineer icon, a key label and an idle count, and forwards clicks to
 * the callback after hiding any open tooltip. Bind refreshes the key label when
 * KeyBindings.Version changes, updates the count and enabled state only when the count changes,
 * and shows the view; SetShown changes display only on a real change.
 */
using System;
using System.Globalization;
using Perimeter.Client.Input;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud {
    /// <summary>The idle-engineer shortcut. Pure rendering; the panel owns the cycle.</summary>
    public sealed class IdleEngineerView {
        public const string StyleSheet = "IdleEngineer";

        public readonly VisualElement Root;
        public readonly HudButton Button;
        readonly HudLabel key;
        readonly HudLabel count;
        /// <summary>
        /// -1 makes the first Bind write the count; until then the tooltip clamps it to 0.
        /// </summary>
        int shownCount = -1;
        /// <summary>
        /// Starts true to match the element's visible state, so the panel's first SetShown(false)
        /// really hides it.
        /// </summary>
        bool shown = true;
        string keyText = "";
        int keysVersion = -1;

        public IdleEngineerView(VisualElement parent, Action onClick) {
            Root = HudTree.Box(parent, "idle-engineers", PickingMode.Ignore);
            Root.name = "idle-engineers";
            HudPanelStyles.Apply(Root, StyleSheet);

            Button = new HudButton(() => {
                TooltipTarget.Current?.HideNow();
                onClick?.Invoke();
            });
            Button.name = "idle-engineers-button";
            Button.AddToClassList("idle-engineers-button");
            Icons.ApplyIcon(HudTree.Box(Button, "idle-engineers-icon", PickingMode.Ignore), Icons.ForType((int)Perimeter.Sim.UnitType.EngineerT1));
            key = HudTree.Label(Button, HudTone.Text, "idle-engineers-key");
            count = HudTree.Label(Button, HudTone.Hi, "idle-engineers-count");
            Button.SetTooltip(() => Copy.IdleEngineersTip(Math.Max(0, shownCount), keyText));
            Root.Add(Button);
        }

        public void Bind(int idle) {
            if (keysVersion != KeyBindings.Version) {
                keysVersion = KeyBindings.Version;
                keyText = KeyBindings.Label("Hotkeys/IdleEngineer");
                key.Set(keyText);
            }
            if (idle != shownCount) {
                shownCount = idle;
                count.Set(idle.ToString(CultureInfo.InvariantCulture));
                // The button is disabled when no engineer is idle.
                Button.SetEnabled(idle > 0);
            }
            SetShown(true);
        }

        public void SetShown(bool show) {
            if (show == shown) return;
            shown = show;
            HudText.SetDisplay(Root, show);
        }
    }
}
