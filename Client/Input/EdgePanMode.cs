/*
 * Three edge-pan settings: off, only when confined, or always.
 */
namespace Perimeter.Client.Input
{
    public enum EdgePanMode
    {
        Off,
        WhenConfined,
        Always,
    }
}
