using System;
using Perimeter.Protocol;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Which of the four topbar slots is on screen. Presentation only, derived from the current screen.
    public enum TopbarSlot { Supply, Menu, Wave, Spend }

    /// One reading of a supply meter, computed once and drawn by both the cooldown bar and the risk band.
    public readonly struct MeterReading
    {
        /// One unit of supply. An emptying meter only reads as stalled once it is at or below this.
        public const double EmptyUnits = 1.0;
        /// Rates (units/second) below this are treated as zero.
        public const double RateEps = 0.001;

        /// No meter at all: with no capacity the supply readout and its band do not render.
        public readonly bool HasStorage;

        public readonly double Stored;
        public readonly double Capacity;
        public readonly double Income;
        public readonly double Expense;

        /// The filled fraction.
        public readonly double Fraction;

        /// The draining band's share of the width: the net drain over capacity, capped at the filled
        /// fraction. 0 while flat or filling.
        public readonly double GhostFraction;

        /// True once the meter is empty and the expense is not covered by income.
        public readonly bool Stalled;

        /// Seconds until the meter empties at the current drain, or -1 when it is flat, filling or
        /// already empty.
        public readonly double SecondsOfCover;

        MeterReading(bool hasStorage, double stored, double capacity, double income, double expense,
                     double fraction, double ghost, bool stalled, double cover)
        {
            HasStorage = hasStorage;
            Stored = stored;
            Capacity = capacity;
            Income = income;
            Expense = expense;
            Fraction = fraction;
            GhostFraction = ghost;
            Stalled = stalled;
            SecondsOfCover = cover;
        }

        public static MeterReading Read(double stored, double capacity, double income, double expense)
        {
            // Zero or negative capacity gives an empty reading: every fraction is 0, it is not
            // stalled, and cover is -1.
            bool has = capacity > 0;
            // Stored is clamped to 0..capacity before any fraction is taken.
            double s = has ? Math.Max(0.0, Math.Min(stored, capacity)) : 0.0;
            double frac = has ? s / capacity : 0.0;
            double net = income - expense;
            // Example: capacity 200, stored 50, income 2, expense 12 gives fraction 0.25, net -10,
            // ghost min(0.25, 0.05) = 0.05 and cover 50 / 10 = 5 s.
            double ghost = has && net < 0 ? Math.Min(frac, Math.Min(1.0, (-net) / capacity)) : 0.0;
            // Stalled needs a near-empty meter (at most 1 unit), a real expense, and income no
            // more than RateEps above that expense.
            bool stalled = has && s <= EmptyUnits && expense > RateEps && expense >= income - RateEps;
            // The s > 0 test keeps an empty meter at -1 instead of 0 seconds.
            double cover = has && net < 0 && s > 0 ? s / -net : -1;
            return new MeterReading(has, s, capacity, income, expense, frac, ghost, stalled, cover);
        }
    }

    public static class TopbarSlots
    {
        /// <summary>
        /// A slot value outside the enum throws on the array index.
        /// </summary>
        public static string NameOf(TopbarSlot slot) => Names[(int)slot];

        public static VisualElement Get(VisualElement root, TopbarSlot slot)
            => root?.Q(Names[(int)slot]);

        // Indexed by `(int)TopbarSlot`.
        static readonly string[] Names =
        {
            "topbar-slot-supply",
            "topbar-slot-menu",
            "topbar-slot-wave",
            "topbar-slot-spend",
        };
    }
}
