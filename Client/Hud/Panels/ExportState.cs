namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// A carrier's export state, as the logistics view must tell it apart.
    /// </summary>
    public enum ExportState { Off, Running, Held, Blocked }
}
