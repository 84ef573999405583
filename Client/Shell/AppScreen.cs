namespace Perimeter.Client.Shell
{
    /// <summary>
    /// Which part of the app is up. The first value is where the app starts: the menu.
    /// </summary>
    public enum AppScreen
    {
        Menu,
        Lobby,
        Loading,
        Game,
        TechTree,
    }

    /// <summary>
    /// The menu's page while <see cref="AppScreen.Menu"/> is up. Home, the main menu, is the
    /// default.
    /// </summary>
    public enum MenuView
    {
        Home,
        Join,
        Credits,
        Tutorial,
    }
}
