/*
 * BodiesB panel data: bar halt and look enums, an intake slot with held and needed counts, and a
 * launcher profile.
 */
namespace Perimeter.Client.Hud.Panels
{
    public enum BarHalt { None, Warn, Stop }
    public enum BarLook { Run, Build }

    public struct BodiesBIntakeSlot
    {
        public int Item;
        public int Held;
        public int Needed;
    }

    public struct BodiesBLauncherProfile
    {
        public int Store;
        public int LaunchRange;
        public int BlastDamage;
        public int BlastRadius;
        public int[] Bill;
    }
}
