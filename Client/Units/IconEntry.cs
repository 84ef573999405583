/*
 * One icon record: position, type, owner slot, fade and enemy flag.
 */
namespace Perimeter.Client.Units
{
    public struct IconEntry
    {
        public float X, Y;
        public int Type;
        public int OwnerSlot;
        public float Fade;
        public bool Enemy;
    }
}
