namespace Perimeter.Client.Hud
{
    /// <summary>A semantic colour, resolved by the theme.</summary>
    public enum HudKitTone { Neutral, Accent, Good, Caution, Warn, Bad }
}
