/*
 * A world pointer Down, Up or Cancel with screen position, modifiers and millisecond time;
 * PointerRouter pushes it with Consumed false.
 */
using UnityEngine;

namespace Perimeter.Client.Input
{
    public struct WorldPointerEvent
    {
        public WorldPointerPhase Phase;
        public PointerButton Button;
        public Vector2 Screen;
        public bool Shift;
        public bool Ctrl;
        public bool Alt;
        public double TimeMs;
        public bool Consumed;
    }
}
