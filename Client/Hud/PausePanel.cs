/*
 * Registers a pause overlay with the HUD panel list. On mount it builds a full-screen layer that
 * ignores pointer picks and hands it to a PauseView. Each frame it rebinds that view to the
 * current session snapshot, and it forwards resume and drop requests to the game's command sink.
 */
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    internal sealed class PausePanel : IHudPanel, IPauseActions
    {
        public const int Order = 400;

        private HudContext ctx;
        private PauseView view;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("pause", Order, () => new PausePanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            VisualElement layer = HudTree.Box(context.Root, "pause-layer", PickingMode.Ignore);
            HudTree.Stretch(layer);
            HudPanelStyles.Apply(layer, "Pause");
            view = new PauseView(layer, this);
        }

        public void Frame(float deltaSeconds)
        {
            view.Bind(HudSession.View);
        }

        /// <summary>
        /// Both actions do nothing while the context has no command sink, because the calls are
        /// null-conditional.
        /// </summary>
        public void Resume() => ctx.Commands?.ResumeGame();
        public void DropPlayer(string playerId) => ctx.Commands?.DropPlayer(playerId);
    }
}
