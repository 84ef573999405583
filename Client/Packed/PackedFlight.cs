/*
 * Reads a comma-separated flight string positionally into four numeric slots, or splits it into
 * every value it holds. FlightState keeps the slots as NaN unless a segment filled them, and its
 * indexer exposes them by the same 0 to 3 order that Read assigns. Read stores only the first four
 * segments but counts all of them. Split does no capping or filtering.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
    public struct FlightState
    {
        /// <summary>
        /// Number of segments PackedFlight.Read saw, including any past the fourth, so it can
        /// exceed 4 while only four slots are kept.
        /// </summary>
        public int Count;
        public double Altitude;
        public double Bank;
        public double Phase;
        public double Bombs;

        /// <summary>
        /// Index 0 to 3 follows Read's fill order; any other index returns NaN, the same value an
        /// unfilled slot holds.
        /// </summary>
        public double this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return Altitude;
                    case 1:
                        return Bank;
                    case 2:
                        return Phase;
                    case 3:
                        return Bombs;
                    default:
                        return double.NaN;
                }
            }
        }
    }

    public static class PackedFlight
    {
        public static FlightState Read(string flight)
        {
            // Slots start as NaN so a short string leaves the rest unfilled; "12,0.5" gives
            // Altitude 12, Bank 0.5, Phase and Bombs NaN, and Count 2.
            FlightState state = new FlightState
            {
                Altitude = double.NaN,
                Bank = double.NaN,
                Phase = double.NaN,
                Bombs = double.NaN,
            };
            if (string.IsNullOrEmpty(flight))
            {
                return state;
            }
            Segments segments = new Segments(flight, ',');
            while (segments.MoveNext())
            {
                double value = segments.Number();
                // Segments after the fourth match no case and are only counted.
                switch (state.Count)
                {
                    case 0:
                        state.Altitude = value;
                        break;
                    case 1:
                        state.Bank = value;
                        break;
                    case 2:
                        state.Phase = value;
                        break;
                    case 3:
                        state.Bombs = value;
                        break;
                }
                state.Count++;
            }
            return state;
        }

        public static int Split(string flight, List<double> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(flight))
            {
                return 0;
            }
            Segments segments = new Segments(flight, ',');
            while (segments.MoveNext())
            {
                // Unlike Read, this keeps every segment with no limit of four and no filtering.
                into.Add(segments.Number());
            }
            return into.Count;
        }
    }
}
