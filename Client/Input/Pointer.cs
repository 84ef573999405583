/*
 * The pointer buttons, whose order indexes PointerRouter's three-slot arrays, and world press
 * phases.
 */
namespace Perimeter.Client.Input
{
    public enum PointerButton
    {
        Left,
        Middle,
        Right,
    }

    public enum WorldPointerPhase
    {
        Down,
        Up,
        Cancel,
    }
}
