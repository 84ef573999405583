
/*
 * Declares three plain enums, each naming three ordered states numbered 0 to 2.
 */
namespace Perimeter.Client.Hud
{
    public enum HqTone { Healthy, Hurt, Critical }

    public enum StatusDetail { Compact, Detailed, Off }
    public enum CorridorLevel { Clear, Light, Heavy }
}
