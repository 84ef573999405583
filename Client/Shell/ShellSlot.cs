namespace Perimeter.Client.Shell
{
    /// <summary>
    /// The shell's layers, one screen each; <see cref="ShellScreens.Shows"/> says when each is up.
    /// Listed in the order they stack, pages first and modals last.
    /// </summary>
    public enum ShellSlot
    {
        Home,
        Join,
        Credits,
        Tutorial,
        Lobby,
        TechTree,
        Loading,
        Settings,
        ResumePrompt,
        Reconnecting,
        LeaveConfirm,
    }

    /// <summary>
    /// One shell layer's screen: built once the first time its slot shows, then refreshed with
    /// every new state.
    /// </summary>
    public interface IShellScreen
    {
        UnityEngine.UIElements.VisualElement Build(ShellFlow flow);
        void Refresh(AppState state, ShellFlow flow);
    }
}
