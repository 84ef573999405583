/*
 * Carries one hotkey press with its slot, group action, modifiers and consumed flag.
 */
namespace Perimeter.Client.Input
{
    public struct HotkeyEvent
    {
        public HotkeyId Id;
        public int Slot;
        public GroupAction Group;
        public bool Shift;
        public bool Ctrl;
        public bool Alt;
        public bool Consumed;
    }
}
