/*
 * Builds the refit dialog: a full-screen layer holding a clickable scrim, a framed dialog with a
 * title header and a close button, and the RefitView that lists modules. The modal never hides
 * itself. Scrim clicks, the close button and Escape all call the owner's callback, and the layer's
 * visibility changes only on the next Bind, when the owner passes its open flag.
 */
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    public sealed class RefitModal
    {
        public readonly VisualElement Layer;
        public readonly VisualElement Dialog;
        public readonly HudButton Close;
        public readonly RefitView View;
        readonly System.Action close;
        /// <summary>
        /// Last open state passed to Bind; the layer's display is touched only when this flips.
        /// </summary>
        bool open;

        public RefitModal(VisualElement parent, ProgressionHooks hooks, UiStore ui, System.Action onClose)
        {
            close = onClose;
            Layer = PgTree.Box(parent, "upgrades-modal.refit-modal");
            Layer.name = "refit-modal";
            HudPanelStyles.Apply(Layer, "Progression");

            VisualElement scrim = PgTree.Box(Layer, "upgrades-scrim.refit-scrim", PickingMode.Position);
            scrim.name = "refit-scrim";
            scrim.RegisterCallback<ClickEvent>(_ => close?.Invoke());

            Dialog = PgTree.Box(Layer, "upgrades-dialog.refit-dialog", PickingMode.Position);
            Dialog.name = "refit-dialog";
            HudTree.Frame(Dialog, "panel");

            VisualElement head = PgTree.Box(Dialog, "upgrades-head");
            VisualElement title = PgTree.Box(head, "upgrades-head-title");
            PgTree.Box(title, "upgrades-head-mark.warm");
            VisualElement text = PgTree.Box(title, "upgrades-head-text");
            PgTree.Label(text, HudTone.Hi, "upgrades-title.font-display").SetUpper("Refit");
            PgTree.Label(text, HudTone.Muted, "upgrades-sub.font-body").Set("Builds modules onto the ACU and swaps them. The game keeps running.");

            VisualElement controls = PgTree.Box(head, "upgrades-head-controls");
            Close = new HudButton(() => close?.Invoke()) { name = "refit-close" };
            Close.AddToClassList("upgrades-close");
            PgTree.Label(Close, HudTone.Muted, "upgrades-close-name.font-display").SetUpper("Close");
            PgTree.Label(Close, HudTone.Dim, "upgrades-close-key.font-mono").Set("ESC");
            controls.Add(Close);

            View = new RefitView(hooks, ui);
            Dialog.Add(View.Root);
            // Starts with display off until the first Bind with isOpen true.
            HudText.SetDisplay(Layer, false);
        }

        public bool Open { get { return open; } }

        public void Bind(HudStore store, bool isOpen)
        {
            if (isOpen != open)
            {
                open = isOpen;
                HudText.SetDisplay(Layer, open);
            }
            // The view is rebound only while open; while closed it keeps whatever it last drew.
            if (open) View.Bind(store);
        }

        public bool Escape()
        {
            // Returns true only when it was open and asked the owner to close, so the caller can
            // tell whether the key was used.
            if (!open) return false;
            close?.Invoke();
            return true;
        }
    }
}
