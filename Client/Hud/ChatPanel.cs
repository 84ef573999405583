using Perimeter.Client.Game;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The shell's in-run chat panel.
    /// </summary>
    internal sealed class ChatPanel : IHudPanel
    {
        /// <summary>
        /// Position among the registered HUD panels.
        /// </summary>
        public const int Order = 320;

        private HudContext ctx;
        private ChatView view;
        private GameUiState bound;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the factory is registered
        /// before any HUD can mount panels.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => HudPanels.Register("chat", Order, () => new ChatPanel());

        public void Mount(HudContext context)
        {
            ctx = context;
            view = new ChatView(context.Root, ChatVariant.Game, context.Chat, context.Clock, Send, HudSession.View);
        }

        /// <summary>
        /// With no command sink, the text is dropped without error.
        /// </summary>
        private void Send(string text) => ctx.Commands?.SendChat(text);

        private void OnOpenRequested() => view.OpenInput();

        public void Frame(float deltaSeconds)
        {
            // Track which state this panel listens to, so a new run never leaves a retired state's
            // chat intent wired into this panel.
            GameUiState state = ctx.Game;
            // Reference comparison: a new GameUiState instance triggers the rewire even if the old
            // one is equal in content.
            if (state != bound)
            {
                // Swap named handlers so other subscribers on the retired state survive.
                if (bound != null) bound.ChatOpenRequested -= OnOpenRequested;
                bound = state;
                if (bound != null) bound.ChatOpenRequested += OnOpenRequested;
            }
            view.Frame();
        }
    }
}
