/*
 * Session menu data and commands: a button style enum, the action interface the menu calls, and a
 * model carrying open state, wave number, mode flags and Can permissions.
 */
namespace Perimeter.Client.Hud
{
    /// <summary>Visual variant for a session-menu command button.</summary>
    public enum SessionButtonKind { Normal, Primary, Quiet, Danger }

    /// <summary>Session-menu commands.</summary>
    public interface ISessionMenuActions
    {
        void CloseMenu();
        void PauseGame();
        void OpenSettings();
        void OpenTechTree();
        void OpenControls();
        /// <summary>
        /// The only command that takes a value: sandbox on or off.
        /// </summary>
        void SetSandbox(bool on);
        void EndSession();
        void LeaveSession();
        void QuitToDesktop();
    }

    public struct SessionMenuModel
    {
        public bool Open;
        public int WaveNumber;
        public bool Sandbox;
        public bool Solo;
        public bool Paused;
        public bool CanSettings;
        public bool CanTechTree;
        public bool CanLeave;
        public bool CanQuit;
    }
}
