using System;
using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    // --- unlocks --------------------------------------------------------------

    public static class PackedUnlocks
    {
        /// <summary>Deduplicates a comma-separated unlock list. An empty entry is
        /// ignored rather than added as a blank name.</summary>
        public static int ParseSet(string packed, List<string> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
            {
                if (parts.Length == 0)
                    continue;
                // Interned so repeated parses return the same string instances for the same ids.
                string id = PackedText.Intern(packed, parts.Start, parts.End);
                // Keeps first-occurrence order. "A,B,A" gives [A, B].
                if (!into.Contains(id))
                    into.Add(id);
            }
            return into.Count;
        }

        /// <summary>Splits a shop purchase list ("Damage,Zones+,..."), keeping empty
        /// entries: a purchase log records its order, so a malformed entry must not
        /// shift the rest or compact out.</summary>
        public static int Split(string packed, List<string> into)
        {
            into.Clear();
            // Null or "" yields one empty entry, and "A,,B" yields ["A", "", "B"], keeping
            // positions intact.
            packed = packed ?? string.Empty;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                into.Add(PackedText.Intern(packed, parts.Start, parts.End));
            return into.Count;
        }

        /// <summary>
        /// A null upgrade never matches. An empty upgrade matches an empty entry, including the
        /// single entry of an empty list.
        /// </summary>
        public static bool Contains(string packed, string upgrade)
        {
            if (upgrade == null)
                return false;
            packed = packed ?? string.Empty;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (parts.Is(upgrade))
                    return true;
            return false;
        }
    }

    // --- unit models ----------------------------------------------------------

    public static class PackedUnitModels
    {
        /// <summary>How many alternatives a unit type offers. Only unit type 150 has
        /// more than one; every other unit has exactly one shape. A unit's choice is
        /// validated against this count.</summary>
        public static int OptionCount(int unitType)
            => unitType == (int)UnitType.Commander ? 3 : 1;

        public static bool IsValidChoice(int unitType, int index)
        {
            int options = OptionCount(unitType);
            // Single-option types have no valid choice, so only multi-option unit types ever
            // appear in a decoded map.
            return options > 1 && index >= 0 && index < options;
        }

        /// <summary>Decodes the packed "unitModels" string into unitType → variant
        /// choice. A missing or malformed part is dropped rather than mapped to 0, so
        /// "no choice known" reads as "absent", never as an explicit 0.</summary>
        public static int Decode(string packed, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPart(packed, parts.Start, parts.End, out int type, out int index))
                    PackedItems.MapSet(into, type, index);
            return into.Count;
        }

        /// <summary>The variant chosen for one unit type, or 0 when none is recorded.</summary>
        public static int ModelFor(string packed, int unitType)
        {
            if (string.IsNullOrEmpty(packed))
                return 0;
            // No early exit: the last valid part for the type wins, matching Decode.
            int found = 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPart(packed, parts.Start, parts.End, out int type, out int index) && type == unitType)
                    found = index;
            return found;
        }

        /// <summary>"type:index" or the three-part "type:index:port" spelling that
        /// decodes the same pair; the third part is ignored. A pair that does not
        /// reduce to integers poisons only that entry.</summary>
        private static bool TryPart(string s, int start, int end, out int type, out int index)
        {
            type = index = 0;
            int firstColon = PackedText.IndexOf(s, ':', start, end);
            // A part with no colon is parsed whole as the type. Its index stays NaN, so the part
            // is rejected.
            double t = JsNumber.Parse(s, start, firstColon < 0 ? end : firstColon);
            double i = double.NaN;
            if (firstColon >= 0)
            {
                int secondColon = PackedText.IndexOf(s, ':', firstColon + 1, end);
                i = JsNumber.Parse(s, firstColon + 1, secondColon < 0 ? end : secondColon);
            }
            // Index 0 is never stored, so ModelFor's 0 covers both the default shape and no
            // recorded choice.
            if (!JsNumber.IsInt32(t) || !JsNumber.IsInt32(i) || i <= 0)
                return false;
            // A unit type carries only the choices it actually offers; anything
            // else would silently render as an option nobody can select.
            if (!IsValidChoice((int)t, (int)i))
                return false;
            type = (int)t;
            index = (int)i;
            return true;
        }
    }

    // --- waveHud --------------------------------------------------------------

    public static class PackedWaveHud
    {
        public const int Corridors = 4;

        /// <summary>Next wave's air-leg arrivals, as scheduled ticks.</summary>
        public static int ParseAirForecast(string packed, List<double> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            // One value per comma entry, in order, with no finiteness filtering here.
            while (parts.MoveNext())
                into.Add(parts.Number());
            return into.Count;
        }

        /// <summary>Each inbound corridor's predicted threat, 0..1. Left at zero for
        /// anything that is not exactly four finite values rather than invented from
        /// a partial prediction.</summary>
        public static void ParseCorridorThreat(string packed, double[] into)
        {
            for (int i = 0; i < Corridors; i++)
                into[i] = 0;
            packed = packed ?? string.Empty;
            int count = 0;
            // A counting pass comes first so a wrong-length string leaves the array at zero
            // without ever being partly filled.
            var scan = new Segments(packed, ',');
            while (scan.MoveNext())
                count++;
            if (count != Corridors)
                return;
            var parts = new Segments(packed, ',');
            int slot = 0;
            while (parts.MoveNext())
            {
                // 45 becomes 0.45. Values above 100 clamp to 1 and negative values to 0.
                double v = parts.Number();
                if (!JsNumber.IsFinite(v))
                {
                    for (int i = 0; i < Corridors; i++)
                        into[i] = 0;
                    return;            // a non-finite value poisons the whole string
                }
                // Percentage points at the wire; 0..1 for display.
                into[slot++] = Math.Max(0, Math.Min(1, v / 100));
            }
        }

        /// <summary>Inbound edges as CSV edge indices 0..3. Malformed input yields
        /// nothing, so a bad string never shows a misdirected line.</summary>
        public static int ParseInboundEdges(string packed, List<int> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
            {
                double v = parts.Number();
                // Every entry must be an integer in 0..3. One bad entry empties the whole result.
                if (!JsNumber.IsInteger(v) || v < 0 || v > 3)
                {
                    into.Clear();
                    return 0;
                }
                into.Add((int)v);
            }
            return into.Count;
        }
    }
}
