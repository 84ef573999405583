using System;
using System.Collections.Generic;

namespace Perimeter.Client.Packed
{
    /// <summary>Slice-based cursor over a packed string. Holds no borrowed memory, so
    /// a parse's slices stay meaningful after the source string is released and
    /// cannot go stale mid-walk.</summary>
    public struct Segments
    {
        private readonly string _s;
        private readonly int _end;
        private readonly char _separator;
        private int _next;

        /// <summary>
        /// Bounds of the current segment, valid after MoveNext returns true.
        /// </summary>
        public int Start, End;

        public Segments(string s, char separator)
            : this(s, 0, s == null ? 0 : s.Length, separator)
        {
        }

        public Segments(string s, int start, int end, char separator)
        {
            _s = s ?? string.Empty;
            _end = end;
            _separator = separator;
            _next = start;
            Start = start;
            // Start and End are equal until the first MoveNext, so Length is 0 before the walk
            // begins.
            End = start;
        }

        public int Length => End - Start;

        /// <summary>The empty string is one valid, empty element (JS
        /// String.prototype.split semantics). Termination is explicit rather than by
        /// comparing Start to _end: two consecutive separators also put the next
        /// segment at _end, and would end the walk one segment early.</summary>
        public bool MoveNext()
        {
            // _next goes to _end + 1 after the last segment, which ends the walk. "a,,b" gives
            // "a", "", "b", and "a," gives "a", "".
            if (_next > _end)
                return false;
            Start = _next;
            int sep = _next < _end ? _s.IndexOf(_separator, _next, _end - _next) : -1;
            if (sep < 0)
            {
                End = _end;
                _next = _end + 1;
            }
            else
            {
                End = sep;
                _next = sep + 1;
            }
            return true;
        }

        public double Number() => JsNumber.Parse(_s, Start, End);

        public bool Is(string value) => PackedText.SliceEquals(_s, Start, End, value);
    }

    public static class PackedText
    {
        /// <summary>Id pool cap. Once the pool fills, new interns fall back to a
        /// plain substring.</summary>
        public const int InternCapacity = 4096;

        private static readonly object Gate = new object();
        private static readonly Dictionary<int, List<string>> Pool = new Dictionary<int, List<string>>(256);
        private static int _pooled;

        /// <summary>Compares a slice with a string in place, without taking a
        /// substring.</summary>
        public static bool SliceEquals(string s, int start, int end, string value)
        {
            if (value == null)
                return false;
            int n = end - start;
            if (n != value.Length)
                return false;
            // The n == 0 check answers empty slices without calling CompareOrdinal.
            return n == 0 || string.CompareOrdinal(s, start, value, 0, n) == 0;
        }

        public static int IndexOf(string s, char c, int start, int end)
        {
            // An empty or inverted range gives -1 instead of reaching string.IndexOf with a zero
            // or negative count.
            return start < end ? s.IndexOf(c, start, end - start) : -1;
        }

        /// <summary>Deduplicates a short opaque id under a lock. A returned id never
        /// aliases the source packed string.</summary>
        public static string Intern(string s, int start, int end)
        {
            int length = end - start;
            if (length <= 0)
                return string.Empty;
            int hash = Hash(s, start, end);
            lock (Gate)
            {
                // Colliding hashes share a chain, so matches are confirmed by content, not by
                // hash.
                if (Pool.TryGetValue(hash, out List<string> chain))
                    for (int i = 0; i < chain.Count; i++)
                        if (SliceEquals(s, start, end, chain[i]))
                            return chain[i];
                string owned = s.Substring(start, length);
                // Lookup runs before this check, so ids already pooled still deduplicate after the
                // cap is reached. The count never decreases.
                if (_pooled >= InternCapacity)
                    return owned;
                if (chain == null)
                {
                    chain = new List<string>(1);
                    Pool[hash] = chain;
                }
                chain.Add(owned);
                _pooled++;
                return owned;
            }
        }

        private static int Hash(string s, int start, int end)
        {
            unchecked
            {
                // 32-bit FNV-1a over UTF-16 code units. Multiplication wraps inside the unchecked
                // block.
                uint h = 2166136261;
                for (int i = start; i < end; i++)
                    h = (h ^ s[i]) * 16777619;
                return (int)h;
            }
        }
    }
}
