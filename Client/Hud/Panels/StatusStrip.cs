/*
 * Describes one status strip chip: its kind (mass, power or integrity), visual state, value,
 * maximum, and a tooltip choice with two numeric arguments.
 */
namespace Perimeter.Client.Hud.Panels
{
    public enum ChipKind { Mass, Power, Integrity }
    public enum ChipState { Plain, Spend, On, Warn, Off, Hurt, Crit }
    public enum ChipTip { None, Integrity, EarnsMass, EarnsNoMass, SpendsMass, SpendsNoMass,
        SuppliesPower, DrawsPower, DrawsPowerSplit, ShieldUses, ShieldOff }

    /// <summary>One chip in the strip.</summary>
    public struct ChipSpec
    {
        public ChipKind Kind;
        public ChipState State;
        public double Value;
        public bool Earns;
        public int Max;
        public ChipTip Tip;
        public double TipA;
        public double TipB;
    }
}
