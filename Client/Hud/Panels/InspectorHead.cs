using Perimeter.Protocol;
using Perimeter.Sim;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>One readout chip's decode: what the readout and its tooltip both need. Kind and state together
    /// are the whole pictogram, and the tip is the plain sentence it decodes to.</summary>
    public struct ChipSpec
    {
        public ChipKind Kind; // Which chip: Integrity, Mass, or Power.
        public ChipState State; // The state it is in, and so its color and which glyph carries it.
        public ChipTip Tip; // Which plain sentence it decodes to.
        public double Value; // Its number: Mass/sec, Energy/sec supplied or drawn, or integrity.
        public bool Earns; // True when the figure is income or supply rather than a cost.
        public double TipA; // DrawsPowerSplit: the structure's own draw.
        public double TipB; // DrawsPowerSplit: the extra the factory's bench draws.
        public int Max; // Integrity: the health ceiling.
    }

    public enum ChipKind { Mass, Power, Integrity }
    public enum ChipTip { None, Integrity, EarnsMass, EarnsNoMass, SpendsMass, SpendsNoMass, SuppliesPower, DrawsPower, DrawsPowerSplit, ShieldUses, ShieldOff }
    public enum ChipState { Ok, Spend, On, Warn, Off, Hurt, Crit }

    /// <summary>The readout's resource chips: a row of glyph-prefixed stats, each tinted by its state, so a
    /// glance says what is being earned, paid, or lost.</summary>
    public static class InspectorHead
    {
        /// <summary>Fills the chips behind the Status card's stat line: Mass and Energy for what the selected
        /// entity earns, spends, supplies or draws, then Integrity. Returns how many chips were written.</summary>
        public static int ChipsFor(SelectionSlice s, double benchMass, double benchEnergy, ChipSpec[] into)
        {
            var count = 0;
            // Tiles, patches and corpses get no chips, so only facts fill their readout.
            if (s.Kind != SelectionKind.Entity || TypeTables.IsCorpseType(s.Type))
            {
                return 0;
            }

            var integrity = default(ChipSpec);
            integrity.Kind = ChipKind.Integrity;
            integrity.Tip = ChipTip.Integrity;
            var hasIntegrity = false;
            // max <= 0 means no Integrity chip. Later branches then write only resource chips.
            var max = InspectorRules.MaxHpFor(s.Type, s.Hp, s.Mark);
            if (max > 0)
            {
                hasIntegrity = true;
                var now = InspectorRules.DisplayHp(s.Hp);
                var top = InspectorRules.DisplayHp(max);
                integrity.Value = now;
                integrity.Max = top;
                integrity.State = InspectorRules.IntegrityState(now, top);
            }

            // An unbuilt structure earns and draws nothing yet, so Integrity is the only chip.
            if (InspectorRules.IsUnbuilt(s.State))
            {
                if (hasIntegrity)
                {
                    // The callers' buffer must hold at least three chips. A normal entity writes
                    // at most one Mass, one Power and one Integrity chip; this branch writes only
                    // one.
                    into[count++] = integrity;
                }

                return count;
            }

            // The Aegis Shield has no output, so its only resource number is its energy cost.
            var enabled = s.MachineEnabled;
            if (s.Type == (int)UnitType.Aegis)
            {
                // When switched off, the cost reads 0 and the chip takes the Off state and the
                // ShieldOff sentence.
                var shieldCost = enabled ? SimTables.AEGIS_SHIELD.energyPerS : 0;
                if (hasIntegrity)
                {
                    // In this branch Integrity comes before the shield chip. Everywhere else it
                    // comes last.
                    into[count++] = integrity;
                }

                var shield = default(ChipSpec);
                shield.Kind = ChipKind.Power;
                shield.State = enabled ? ChipState.Spend : ChipState.Off;
                shield.Value = shieldCost;
                shield.Earns = false;
                shield.Tip = enabled ? ChipTip.ShieldUses : ChipTip.ShieldOff;
                into[count++] = shield;
                return count;
            }

            // Rounded to whole percent, so 99.6 reads 100 (On) and 99.4 reads 99 (Warn).
            var feederPercent = (int)System.Math.Round(s.PowerLevel);
            var numbers = InspectorRules.PowerFor(s.Type, s.Powered, s.PowerFeederId,
                s.MachineOverclock, feederPercent, enabled);
            var factory = TypeTables.IsFactoryType(s.Type);
            if (numbers.HasMassIncome)
            {
                // Income keeps its chip when switched off, drawn as Off with the "earns no Mass"
                // sentence.
                into[count++] = new ChipSpec { Kind = ChipKind.Mass, State = enabled ? ChipState.Ok : ChipState.Off, Value = numbers.MassIncome, Earns = true, Tip = enabled ? ChipTip.EarnsMass : ChipTip.EarnsNoMass };
            }
            else if (factory)
            {
                // A factory shows what its bench spends in Mass; a zero reading says it is building nothing.
                bool spends = benchMass > 0;
                // The factory's Mass chip is always in the Spend state. Only the tip tells a zero
                // reading from real spending.
                into[count++] = new ChipSpec { Kind = ChipKind.Mass, State = ChipState.Spend, Value = benchMass, Earns = false, Tip = spends ? ChipTip.SpendsMass : ChipTip.SpendsNoMass };
            }

            // A connected hub at fault cuts the supply and the draw alike.
            var hubShort = numbers.HasConnection && numbers.Fault;
            if (numbers.Supply > 0)
            {
                // A global supplier stays On even when its hub is shorted. Only a local supplier
                // on a faulted hub reads Off.
                into[count++] = new ChipSpec { Kind = ChipKind.Power, State = numbers.Global || !hubShort ? ChipState.On : ChipState.Off, Value = numbers.Supply, Earns = true, Tip = ChipTip.SuppliesPower };
            }
            else
            {
                // A structure that draws power shows its draw; one that is switched off still shows the chip, as Off.
                // A factory adds its bench's energy on top of its own draw.
                if (numbers.Draw > 0 || (TypeTables.StructurePowerDraw(s.Type) > 0 && !enabled))
                {
                    var wanted = factory ? numbers.Draw + benchEnergy : numbers.Draw;
                    // The split tip needs the bench to add something. For example, own draw 4 plus
                    // bench 2 gives Value 6, TipA 4 and TipB 2.
                    var split = factory && wanted > numbers.Draw;
                    // Switched off or shorted reads Off; under-served (load below full) reads Warn.
                    into[count++] = new ChipSpec { Kind = ChipKind.Power, State = !enabled || hubShort ? ChipState.Off : feederPercent < 100 ? ChipState.Warn : ChipState.On, Value = wanted, Earns = false, Tip = split ? ChipTip.DrawsPowerSplit : ChipTip.DrawsPower, TipA = numbers.Draw, TipB = wanted - numbers.Draw };
                }
            }

            if (hasIntegrity)
            {
                into[count++] = integrity;
            }
            return count;
        }
    }
}
