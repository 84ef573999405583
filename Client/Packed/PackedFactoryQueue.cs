/*
 * Decodes a comma-separated string of numbers in three ways: the values in order, a tally per
 * distinct value, and runs of equal neighbouring values. Each method clears its output list first,
 * so one list can be reused across calls, and returns the list's final count. Every method drops
 * segments that fail JsNumber.IsInt32 or are zero or negative. A null or empty string gives an
 * empty list and 0.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
    public static class PackedFactoryQueue
    {
        public static int Parse(string packed, List<int> into)
        {
            // Clearing first means a caller's old contents never mix with the new parse.
            into.Clear();
            if (string.IsNullOrEmpty(packed))
            {
                return 0;
            }
            Segments segments = new Segments(packed, ',');
            while (segments.MoveNext())
            {
                double value = segments.Number();
                // Non-integer, zero and negative segments are skipped, so "4,0,-2,1.5,7" yields
                // [4, 7].
                if (JsNumber.IsInt32(value) && value > 0)
                {
                    into.Add((int)value);
                }
            }
            return into.Count;
        }

        public static int Counts(string packed, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
            {
                return 0;
            }
            Segments segments = new Segments(packed, ',');
            while (segments.MoveNext())
            {
                double value = segments.Number();
                if (!JsNumber.IsInt32(value) || value <= 0)
                {
                    continue;
                }
                int type = (int)value;
                // Adds one to this type's tally, starting from 0 the first time it appears;
                // "3,5,3" gives 3 → 2 and 5 → 1.
                PackedItems.MapSet(into, type, PackedItems.Get(into, type, 0) + 1);
            }
            return into.Count;
        }

        public static int Runs(string packed, List<FactoryQueueRun> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
            {
                return 0;
            }
            Segments segments = new Segments(packed, ',');
            while (segments.MoveNext())
            {
                double value = segments.Number();
                if (!JsNumber.IsInt32(value) || value <= 0)
                {
                    continue;
                }
                int type = (int)value;
                int last = into.Count - 1;
                // Only adjacent repeats merge, so "2,2,7,2" gives the runs (2,2), (7,1), (2,1)
                // rather than one entry per type.
                if (last >= 0 && into[last].Type == type)
                {
                    // The element is read, incremented and stored back so the updated count lands
                    // in the list.
                    FactoryQueueRun run = into[last];
                    run.Count++;
                    into[last] = run;
                }
                else
                {
                    into.Add(new FactoryQueueRun { Type = type, Count = 1 });
                }
            }
            return into.Count;
        }
    }
}
