using Perimeter.Colyseus;

namespace Perimeter.Client.Hud
{
    public enum HqTone { Healthy, Hurt, Critical }

    public enum StatusDetail { Compact, Detailed, Off }
    public enum CorridorLevel { Clear, Light, Heavy }

    /// <summary>
    /// Four fixed slot positions in the top bar.
    /// </summary>
    public enum TopbarSlot { Supply, Menu, Wave, Spend }
}
