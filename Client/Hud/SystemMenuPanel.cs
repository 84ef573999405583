using Perimeter.Client.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The session-menu host: its topbar button and the session-scoped menu
    /// every session shares.
    /// </summary>
    /// <remarks>
    /// The menu's open state is owned by <see cref="GameController.SetMenuOpen"/>,
    /// so this panel keeps no session state of its own to reset.
    /// </remarks>
    internal sealed class SystemMenuPanel : IHudPanel, ISessionMenuActions
    {
        public const int Order = 450;

        private HudContext ctx;
        private VisualElement layer;
        private TopbarCluster cluster;
        private SessionMenuView view;
        private SystemMenuButton button;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the panel is in the registry
        /// before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => HudPanels.Register("system-menu", Order, () => new SystemMenuPanel());

        public void Mount(HudContext context)
        {
            ctx = context;
            layer = HudTree.Box(context.Root, "system-menu-layer", PickingMode.Ignore);
            HudTree.Stretch(layer);
            view = new SessionMenuView(layer, this);
            button = new SystemMenuButton(() => ToggleMenu());
            cluster = new TopbarCluster(TopbarSlot.Menu, 42f);
            HudPanelStyles.Apply(cluster.Row, "SystemMenu");
            cluster.Row.Add(button);
        }

        private void ToggleMenu()
        {
            var controller = ctx.Controller;
            // With no controller yet, the click does nothing.
            if (controller != null) controller.SetMenuOpen(!controller.State.MenuOpen);
        }

        public void Frame(float deltaSeconds)
        {
            cluster.Place(ctx.Root);

            GameUiState ui = ctx.Game;
            SessionView session = HudSession.View;
            // Rebuilt every frame, and Bind returns early when nothing changed. Missing game UI
            // state counts as closed. Each Can flag follows whether its hook is registered, so a
            // button enables on the frame after the hook is set. CanQuit is fixed true since Quit
            // falls back to Application.Quit.
            var model = new SessionMenuModel
            {
                Open = ui != null && ui.MenuOpen,
                WaveNumber = ctx.Store.Wave.Value.WaveNumber,
                Sandbox = ctx.Store.Debug.Value.Active,
                Solo = session.Solo,
                Paused = session.Paused,
                CanSettings = SessionMenuHooks.OpenSettings != null,
                CanTechTree = SessionMenuHooks.OpenTechTree != null,
                CanLeave = SessionMenuHooks.LeaveSession != null,
                CanQuit = true,
            };
            view.Bind(in model);
            button.Selected = model.Open;
        }

        // ----- ISessionMenuActions: the wire, the flow hooks, and quitting -----

        public void CloseMenu() => ctx.Controller?.SetMenuOpen(false);

        public void PauseGame() => ctx.Commands?.PauseGame();

        public void OpenSettings() => SessionMenuHooks.OpenSettings?.Invoke();

        public void OpenControls() => SessionMenuHooks.OpenControls?.Invoke();

        public void OpenTechTree() => SessionMenuHooks.OpenTechTree?.Invoke();

        public void SetSandbox(bool on) => ctx.Commands?.SetDebugMode(on);

        public void EndSession() => ctx.Commands?.RequestEndSession();

        public void LeaveSession() => SessionMenuHooks.LeaveSession?.Invoke();

        public void QuitToDesktop()
        {
            // Without a quit hook, fall back to quitting the application
            // so the in-game Quit is never a dead button.
            CloseMenu();
            // Application.Quit has no effect in the Unity Editor.
            if (SessionMenuHooks.QuitToDesktop != null) SessionMenuHooks.QuitToDesktop.Invoke();
            else Application.Quit();
        }
    }
}
