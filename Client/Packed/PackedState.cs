/*
 * Reads the client's packed snapshot surfaces without building intermediate trees. A pull-style
 * JSON reader walks one string in place and records errors in a sticky Failed flag instead of
 * throwing. Separate parsers handle the colon- and semicolon-separated drone records and the
 * comma-separated key:value pair lists. View classes fill reusable fields from the "match" and
 * "substrateDiscovery" JSON. A caller gets the per-thread reader from PackedJson.Begin, drives it
 * with BeginObject/NextKey or BeginArray/NextItem, reads one value per member, and finishes with
 * End, so one check at the end decides whether the view keeps its data or clears itself.
 */
using System;
using System.Collections.Generic;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    /// <summary>
    /// A forward-only cursor over a single string. Every field is rewound by Reset. The container
    /// stack has a fixed MaxDepth of 64 levels, so deeper nesting fails instead of growing.
    /// </summary>
    public sealed class JsonReader
    {
        private const int MaxDepth = 64;

        /// <summary>
        /// One flag per open container. It stays true until that container's first member or item
        /// has been taken, which tells NextKey and NextItem whether a comma must come before the
        /// next element.
        /// </summary>
        private readonly bool[] _first = new bool[MaxDepth];
        /// <summary>
        /// The kind of each open container. NextKey uses it to reject being called inside an array,
        /// and NextItem to reject being called inside an object.
        /// </summary>
        private readonly bool[] _isObject = new bool[MaxDepth];
        private string _s = string.Empty;
        private int _i;
        private int _depth;
        /// <summary>
        /// The key slice holds the raw text between the quotes of the latest key, with escapes
        /// undecoded. It is valid only until the next NextKey call.
        /// </summary>
        private int _keyStart;
        private int _keyEnd;
        /// <summary>
        /// Tells KeyIs and Key whether they must decode escapes or can compare and copy the raw
        /// slice directly.
        /// </summary>
        private bool _keyEscaped;

        /// <summary>
        /// Once set, Peek returns None and Begin, NextKey and NextItem return false, so every read
        /// loop ends. Only Reset clears it.
        /// </summary>
        public bool Failed { get; private set; }

        public void Reset(string text)
        {
            // Null text reads as empty. The per-level arrays and the key slice are not cleared,
            // because Begin rewrites a level before it is used and NextKey rewrites the key.
            _s = text ?? string.Empty;
            _i = 0;
            _depth = 0;
            Failed = false;
        }

        /// <summary>
        /// Lets a caller mark a semantic error so that End reports false even for well-formed JSON.
        /// </summary>
        public void Fail() => Failed = true;

        /// <summary>
        /// Classifies the next token by its first non-whitespace character and consumes only the
        /// whitespace. A leading 't' reports True even if "true" does not follow; Literal catches
        /// that later.
        /// </summary>
        public JsonKind Peek()
        {
            if (Failed)
                return JsonKind.None;

            SkipWhiteSpace();
            if (_i >= _s.Length)
                return JsonKind.None;

            switch (_s[_i])
            {
                case '{': return JsonKind.Object;
                case '[': return JsonKind.Array;
                case '"': return JsonKind.String;
                case 't': return JsonKind.True;
                case 'f': return JsonKind.False;
                case 'n': return JsonKind.Null;
                // A number must start with '-' or a digit, so a leading '+' or '.' gives None.
                default: return _s[_i] == '-' || (_s[_i] >= '0' && _s[_i] <= '9')
                    ? JsonKind.Number
                    : JsonKind.None;
            }
        }

        /// <summary>
        /// If the next token is not null, this returns false without moving or failing, so callers
        /// can try null first and then read another kind. Text that starts with 'n' but is not
        /// "null" fails in Literal.
        /// </summary>
        public bool ReadNull() => Peek() == JsonKind.Null && Literal("null");

        public bool BeginObject() => Begin('{', true);

        public bool BeginArray() => Begin('[', false);

        /// <summary>
        /// Call once after BeginObject and again after each value is read. True leaves the cursor
        /// just past the colon, ready for the value. False means either the closing brace was
        /// consumed or an error set Failed; callers tell the two apart through Failed or End.
        /// </summary>
        public bool NextKey()
        {
            if (Failed || _depth == 0 || !_isObject[_depth - 1])
                return Bail();
            SkipWhiteSpace();
            if (_i >= _s.Length)
                return Bail();
            // The brace is checked before the comma, so "{}" and "{"a":1}" close cleanly. In
            // "{"a":1,}" the comma is consumed and ScanString then fails on the brace.
            if (_s[_i] == '}')
            {
                _i++;
                _depth--;
                return false;
            }
            // The first member takes no comma; every later member must start with one.
            if (_first[_depth - 1])
                _first[_depth - 1] = false;
            else
            {
                if (_s[_i] != ',')
                    return Bail();
                _i++;
                SkipWhiteSpace();
            }
            // A key must be a quoted string. ScanString leaves the cursor after the closing quote.
            if (!ScanString(out _keyStart, out _keyEnd, out _keyEscaped))
                return Bail();
            SkipWhiteSpace();
            if (_i >= _s.Length || _s[_i] != ':')
                return Bail();
            _i++;
            return true;
        }

        /// <summary>
        /// The array version of NextKey. On true the caller must read exactly one value. Whitespace
        /// after the comma is left for that value's Peek to skip, so in "[1,]" the value read meets
        /// ']' and fails.
        /// </summary>
        public bool NextItem()
        {
            if (Failed || _depth == 0 || _isObject[_depth - 1])
                return Bail();
            SkipWhiteSpace();
            if (_i >= _s.Length)
                return Bail();
            if (_s[_i] == ']')
            {
                _i++;
                _depth--;
                return false;
            }
            if (_first[_depth - 1])
            {
                _first[_depth - 1] = false;
                return true;
            }
            if (_s[_i] != ',')
                return Bail();
            _i++;
            return true;
        }

        public bool KeyIs(string name)
        {
            // Compares without allocating. An escaped key is decoded one character at a time
            // during the comparison.
            return _keyEscaped ? DecodedEquals(_keyStart, _keyEnd, name) : PackedText.SliceEquals(_s, _keyStart, _keyEnd, name);
        }

        /// <summary>
        /// Allocates a new string on every call, unlike KeyIs.
        /// </summary>
        public string Key() => _keyEscaped
            ? Decode(_keyStart, _keyEnd)
            : _s.Substring(_keyStart, _keyEnd - _keyStart);

        /// <summary>
        /// Scans the longest run of digits, '.', 'e', 'E', '+' and '-' after an optional minus.
        /// JsNumber.ParseDecimal decides whether that run is valid; a NaN result rewinds to the
        /// token start and sets Failed.
        /// </summary>
        public double ReadNumber()
        {
            if (Peek() != JsonKind.Number)
                return BailNumber();
            int start = _i;
            bool negative = _s[_i] == '-';
            if (negative)
                _i++;
            // The minus sign is excluded from the slice and passed separately as the negative
            // flag.
            int numberStart = _i;
            while (_i < _s.Length)
            {
                char c = _s[_i];
                if ((c >= '0' && c <= '9') || c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
                    _i++;
                else
                    break;
            }

            double value = JsNumber.ParseDecimal(_s, numberStart, _i, negative, true);
            if (double.IsNaN(value))
            {
                _i = start;
                return BailNumber();
            }
            return value;
        }

        /// <summary>
        /// Null gives false with NaN and no failure. A number gives true. Anything else sets Failed
        /// and gives false with NaN from BailNumber.
        /// </summary>
        public bool ReadNullableNumber(out double value)
        {
            if (ReadNull())
            {
                value = double.NaN;
                return false;
            }
            value = ReadNumber();
            return !Failed;
        }

        /// <summary>
        /// Both a malformed literal such as "tru" and a non-boolean token set Failed and return
        /// false.
        /// </summary>
        public bool ReadBool()
        {
            JsonKind k = Peek();
            if (k == JsonKind.True)
                return Literal("true");
            if (k == JsonKind.False)
            {
                Literal("false");
                return false;
            }
            Bail();
            return false;
        }

        /// <summary>Escape-free strings that repeat replay after replay are
        /// handed back unchanged rather than rebuilt.</summary>
        public string ReadString(string previous = null)
        {
            // Null returns null whatever previous held.
            if (ReadNull())
                return null;
            // On a wrong token or a bad string the caller's old value comes back, but Failed is
            // set, so End will still reject the whole read.
            if (Peek() != JsonKind.String)
            {
                Bail();
                return previous;
            }
            if (!ScanString(out int start, out int end, out bool escaped))
            {
                Bail();
                return previous;
            }
            // The slice is compared in place with previous. For example, with previous "win" and a
            // slice reading win, the same instance is returned and nothing is allocated.
            if (!escaped)
                return PackedText.SliceEquals(_s, start, end, previous)
                    ? previous
                    : _s.Substring(start, end - start);
            return DecodedEquals(start, end, previous) ? previous : Decode(start, end);
        }

        /// <summary>
        /// Consumes exactly one value of any kind, recursing into containers. The recursion is
        /// bounded because Begin fails past MaxDepth.
        /// </summary>
        public void Skip()
        {
            switch (Peek())
            {
                case JsonKind.Object:
                    // If BeginObject returns false, Failed is already set and the caller's loop
                    // ends.
                    if (!BeginObject())
                        return;
                    while (NextKey())
                        Skip();
                    return;
                case JsonKind.Array:
                    if (!BeginArray())
                        return;
                    while (NextItem())
                        Skip();
                    return;
                case JsonKind.String:
                    if (!ScanString(out _, out _, out _))
                        Bail();
                    return;
                case JsonKind.Number:
                    ReadNumber();
                    return;
                case JsonKind.True:
                    Literal("true");
                    return;
                case JsonKind.False:
                    Literal("false");
                    return;
                case JsonKind.Null:
                    Literal("null");
                    return;
                default:
                    Bail();
                    return;
            }
        }

        /// <summary>
        /// The list is cleared first. A non-array leaves it empty and sets Failed. A bad element
        /// adds NaN, and the loop then stops because Failed is set.
        /// </summary>
        public void ReadNumbers(List<double> into)
        {
            into.Clear();
            if (!BeginArray())
                return;
            while (NextItem())
                into.Add(ReadNumber());
        }

        /// <summary>
        /// Succeeds only when every container is closed and only whitespace follows. For example,
        /// "{"a":1} x" fails because the cursor stops before x.
        /// </summary>
        public bool End()
        {
            if (Failed)
                return false;
            SkipWhiteSpace();
            if (_depth != 0 || _i != _s.Length)
                Failed = true;
            return !Failed;
        }

        private bool Begin(char open, bool isObject)
        {
            if (Failed)
                return false;
            SkipWhiteSpace();
            // Checking the depth before writing keeps the per-level arrays in bounds at the 65th
            // level.
            if (_i >= _s.Length || _s[_i] != open || _depth >= MaxDepth)
                return Bail();
            _i++;
            _first[_depth] = true;
            _isObject[_depth] = isObject;
            _depth++;
            return true;
        }

        private bool Literal(string word)
        {
            // Ordinal comparison of the whole word at the cursor; the cursor moves only on a
            // match. "nullx" passes here, and the trailing x is rejected later by End or the next
            // read.
            if (_i + word.Length > _s.Length || string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0)
                return Bail();
            _i += word.Length;
            return true;
        }

        /// <summary>
        /// Returns false so callers can write "return Bail();".
        /// </summary>
        private bool Bail()
        {
            Failed = true;
            return false;
        }

        private double BailNumber()
        {
            Failed = true;
            return double.NaN;
        }

        private void SkipWhiteSpace()
        {
            while (_i < _s.Length)
            {
                char c = _s[_i];
                // Only JSON's four whitespace characters are skipped.
                if (c != ' ' && c != '\t' && c != '\n' && c != '\r')
                    break;
                _i++;
            }
        }

        /// <summary>Scans one string without materialising it; the caller copies
        /// only the slices it actually keeps.</summary>
        private bool ScanString(out int start, out int end, out bool escaped)
        {
            // The outputs are defined even when the scan fails. On failure the cursor is left
            // where scanning stopped, and the caller sets Failed.
            start = end = 0;
            escaped = false;
            if (_i >= _s.Length || _s[_i] != '"')
                return false;
            _i++;
            start = _i;
            while (_i < _s.Length)
            {
                char c = _s[_i];
                if (c == '"')
                {
                    end = _i;
                    _i++;
                    return true;
                }
                // Raw control characters below a space are not allowed inside a JSON string.
                if (c < ' ')
                    return false;
                if (c == '\\')
                {
                    escaped = true;
                    if (_i + 1 >= _s.Length)
                        return false;
                    char e = _s[_i + 1];
                    if (e == 'u')
                    {
                        // The escape needs six characters in total: the backslash, the u and four
                        // hex digits, each of which must pass Hex.
                        if (_i + 6 > _s.Length)
                            return false;
                        for (int k = 2; k < 6; k++)
                            if (Hex(_s[_i + k]) < 0)
                                return false;
                        _i += 6;
                    }
                    else if (e == '"' || e == '\\' || e == '/' || e == 'b' || e == 'f' || e == 'n' || e == 'r' || e == 't')
                        _i += 2;
                    else
                        return false;
                }
                else
                    _i++;
            }
            // Reaching the end without a closing quote fails.
            return false;
        }

        /// <summary>
        /// Decodes one character at p and advances p by 1, 2 or 6. It does no bounds or hex checks,
        /// so it relies on ScanString having already validated the slice.
        /// </summary>
        private char DecodeAt(ref int p)
        {
            char c = _s[p];
            if (c != '\\')
            {
                p++;
                return c;
            }
            char e = _s[p + 1];
            p += 2;
            switch (e)
            {
                case 'b': return '\b';
                case 'f': return '\f';
                case 'n': return '\n';
                case 'r': return '\r';
                case 't': return '\t';
                case 'u':
                    // Builds one UTF-16 unit from four hex digits. For example, 0041 gives
                    // (4<<4)|1 = 65, which is 'A'. A surrogate pair arrives as two escapes and is
                    // decoded as two separate units.
                    int code = (Hex(_s[p]) << 12) | (Hex(_s[p + 1]) << 8) | (Hex(_s[p + 2]) << 4) | Hex(_s[p + 3]);
                    p += 4;
                    return (char)code;
                // This covers '"', '\\' and '/', which stand for themselves.
                default:
                    return e;
            }
        }

        /// <summary>
        /// Walks the raw slice and the expected string together and stops at the first mismatch.
        /// For example, the raw four characters a, backslash, n, b decode to three and match "a\nb"
        /// with a real newline. Null never matches.
        /// </summary>
        private bool DecodedEquals(int start, int end, string value)
        {
            if (value == null)
                return false;
            int p = start;
            int matched = 0;
            while (p < end)
            {
                if (matched >= value.Length || DecodeAt(ref p) != value[matched])
                    return false;
                matched++;
            }
            return matched == value.Length;
        }

        private string Decode(int start, int end)
        {
            // The raw length is enough room, because each escape decodes to one character from 2
            // or 6 raw characters. n is the actual decoded length.
            char[] buf = new char[end - start];
            int p = start;
            int n = 0;
            while (p < end)
                buf[n++] = DecodeAt(ref p);
            return new string(buf, 0, n);
        }

        /// <summary>
        /// Returns -1 for a non-hex character; ScanString uses that to reject the escape.
        /// </summary>
        private static int Hex(char c)
        {
            if (c >= '0' && c <= '9')
                return c - '0';
            if (c >= 'a' && c <= 'f')
                return c - 'a' + 10;
            if (c >= 'A' && c <= 'F')
                return c - 'A' + 10;
            return -1;
        }
    }

    // --- drones ---------------------------------------------------------------

    public static class PackedDrones
    {
        /// <summary>
        /// There are four fixed drone slots. Both parsers write indices 0 to Slots-1, so the arrays
        /// passed in need at least this many entries; NewSlots and NewStops size them to match.
        /// </summary>
        public const int Slots = 4;

        private const int RecordFields = 13;
        /// <summary>
        /// A record with 13 fields has no limit mode, which then reads as 0.
        /// </summary>
        private const int RecordFieldsWithLimitMode = RecordFields + 1;

        public static DroneSlotView[] NewSlots() => new DroneSlotView[Slots];

        public static DroneStopPair[] NewStops() => new DroneStopPair[Slots];

        /// <summary>
        /// First resets all four slots to default, which leaves Present false. It then reads up to
        /// four ';'-separated records in order, record i filling slot i. An empty record leaves its
        /// slot empty but still uses up that position, and records after the fourth are ignored.
        /// </summary>
        public static void ParseSlots(string packed, DroneSlotView[] into)
        {
            for (int i = 0; i < Slots; i++)
                into[i] = default;
            if (string.IsNullOrEmpty(packed))
                return;
            var records = new Segments(packed, ';');
            for (int slot = 0; slot < Slots && records.MoveNext(); slot++)
            {
                if (records.Length == 0)
                    continue;
                var fields = new Segments(packed, records.Start, records.End, ':');
                var v = new DroneSlotView();
                int field = 0;
                bool finite = true;
                double mode = 0;
                while (fields.MoveNext())
                {
                    // Every field is parsed and counted, even past the fourteenth, so the count
                    // check below can reject an over-long record.
                    double n = fields.Number();
                    if (!JsNumber.IsFinite(n))
                        finite = false;
                    switch (field)
                    {
                        case 0: v.Phase = n; break;
                        case 1: v.Status = n; break;
                        case 2: v.Item = n; break;
                        case 3: v.Cargo = n; break;
                        case 4: v.Limit = n; break;
                        case 5: v.TargetId = n; break;
                        case 6: v.SourceId = n; break;
                        // Each of the four coordinates is divided by 2, so a wire value of 7
                        // becomes 3.5.
                        case 7: v.FromX = n / 2; break;
                        case 8: v.FromY = n / 2; break;
                        case 9: v.ToX = n / 2; break;
                        case 10: v.ToY = n / 2; break;
                        case 11: v.LegStartTick = n; break;
                        case 12: v.LegEndTick = n; break;
                        case 13: mode = n; break;
                    }
                    field++;
                }
                // Thirteen fields, or fourteen with the drone limit mode. Anything else
                // is a stale or partial payload and must not overwrite the slot.
                if ((field != RecordFields && field != RecordFieldsWithLimitMode) || !finite)
                    continue;
                // An item that fails the integer or known-item check becomes 0 instead of
                // rejecting the whole slot.
                if (!JsNumber.IsInt32(v.Item) || !PackedItems.IsKnownItem((int)v.Item))
                    v.Item = 0;
                // Any mode other than exactly 1 reads as 0.
                v.LimitMode = mode == 1 ? 1 : 0;
                v.Present = true;
                into[slot] = v;
            }
        }

        /// <summary>
        /// Always writes all four slots. A record can carry up to six fields: target x, y and type,
        /// then source x, y and type. A stop whose three fields are not all present stays absent.
        /// For example, "4:6:3" gives a target at (2, 3) with type 3 and no source.
        /// </summary>
        public static void ParseStops(string packed, DroneStopPair[] into)
        {
            packed = packed ?? string.Empty;
            var records = new Segments(packed, ';');
            for (int slot = 0; slot < Slots; slot++)
            {
                // Past the last record this is false, and the slot takes the else branch.
                bool movedRecord = records.MoveNext();
                double x = double.NaN;
                double y = double.NaN;
                double type = double.NaN;
                double sourceX = double.NaN;
                double sourceY = double.NaN;
                double sourceType = double.NaN;
                int field = 0;
                if (movedRecord)
                {
                    var fields = new Segments(packed, records.Start, records.End, ':');
                    while (fields.MoveNext())
                    {
                        double n = fields.Number();
                        switch (field)
                        {
                            case 0: x = n; break;
                            case 1: y = n; break;
                            case 2: type = n; break;
                            case 3: sourceX = n; break;
                            case 4: sourceY = n; break;
                            case 5: sourceType = n; break;
                        }
                        field++;
                    }
                }
                else
                {
                    // A missing component is malformed, while a missing slot is an
                    // ordinary empty stop.
                    x = 0;
                    // x=0 with field=1 leaves the target's y and type as NaN, so both stops come
                    // out absent.
                    field = 1;
                }
                into[slot] = new DroneStopPair
                {
                    Target = Stop(field > 0 ? x : double.NaN, field > 1 ? y : double.NaN, field > 2 ? type : double.NaN),
                    Source = Stop(field > 3 ? sourceX : double.NaN, field > 4 ? sourceY : double.NaN, field > 5 ? sourceType : double.NaN),
                };
            }
        }

        private static DroneStopView Stop(double x, double y, double type)
        {
            // Any non-finite component, or a type of 0, gives an absent stop.
            if (!JsNumber.IsFinite(x) || !JsNumber.IsFinite(y) || !JsNumber.IsFinite(type) || type == 0)
                return default;
            return new DroneStopView { Present = true, X = x / 2, Y = y / 2, Type = type };
        }

        /// <summary>The far end of a drone's leg: the slot's other stop. 0 means the
        /// slot is out of range or absent. role: 0 target, otherwise the source.</summary>
        public static double OppositeStop(DroneSlotView[] slots, int slot, int role)
        {
            if (slots == null || slot < 0 || slot >= slots.Length || !slots[slot].Present)
                return 0;
            return role == 0 ? slots[slot].SourceId : slots[slot].TargetId;
        }
    }

    // --- item tallies ---------------------------------------------------------

    public struct PackedPair
    {
        /// <summary>
        /// Entries are copied into and out of the list-backed maps, so MapSet replaces a whole
        /// entry instead of editing it in place.
        /// </summary>
        public int Key;
        public int Value;

        public PackedPair(int key, int value)
        {
            Key = key;
            Value = value;
        }

        public override string ToString() => Key + ":" + Value;
    }

    public static class PackedItems
    {
        /// <summary>Closed item table. Unknown ids are rejected so a stale packed
        /// stock string cannot invent an item the client has no sprite or name for.</summary>
        private static readonly bool[] Known = BuildKnown();

        /// <summary>
        /// The table has one entry per value from 0 up to the largest enum value. Negative values
        /// are skipped, and gaps in a sparse enum stay false.
        /// </summary>
        private static bool[] BuildKnown()
        {
            int max = 0;
            foreach (ItemType item in Enum.GetValues(typeof(ItemType)))
                max = Math.Max(max, (int)item);
            var table = new bool[max + 1];
            foreach (ItemType item in Enum.GetValues(typeof(ItemType)))
                if (item >= 0)
                    table[(int)item] = true;
            return table;
        }

        /// <summary>
        /// Checking the bounds first makes negative ids and ids above the table read as unknown
        /// instead of throwing.
        /// </summary>
        public static bool IsKnownItem(int item) => item >= 0 && item < Known.Length && Known[item];

        /// <summary>Every key:value pair ("4:25,5:10") in order; an entry that does not
        /// reduce to two integers is skipped. Returns the number of pairs parsed.</summary>
        public static int ParsePairs(string packed, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value))
                    into.Add(new PackedPair(key, value));
            return into.Count;
        }

        /// <summary>The display read of item/count pairs: only known, non-empty
        /// buckets, deduplicated with later assignments winning.</summary>
        public static int ParseItemCounts(string packed, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value)
                    && IsKnownItem(key) && value > 0)
                    MapSet(into, key, value);
            return into.Count;
        }

        /// <summary>The count reported for an item in one item/count string, later
        /// pairs for the same item winning. 0 for an absent pair, an unknown item id,
        /// or an empty string.</summary>
        public static int ItemCount(string packed, int item)
        {
            if (string.IsNullOrEmpty(packed) || !IsKnownItem(item))
                return 0;
            int count = 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value)
                    && key == item && value > 0)
                    count = value;
            return count;
        }

        /// <summary>Forge reservations "slot:item". Slots are bounded by the forge
        /// slot count; invalid entries are skipped.</summary>
        public static int ParseReservations(string packed, int slotCount, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
            {
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value)
                    && key >= 0 && key < slotCount
                    && IsKnownItem(value))
                    MapSet(into, key, value);
            }
            return into.Count;
        }

        /// <summary>"dockIndex:item" pairs: which item a bounded dock is still
        /// waiting to export.</summary>
        public static int ParseExports(string packed, int dockCount, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value)
                    && key >= 0 && key < dockCount && IsKnownItem(value))
                    MapSet(into, key, value);
            return into.Count;
        }

        /// <summary>Explicit splitter filters. -1 is valid and means "accept every
        /// item"; an absent output is absent from the map.</summary>
        public static int ParseSplitterFilters(string packed, int type, List<PackedPair> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed))
                return 0;
            // The number of output sides comes from TypeTables for this splitter type. Each key
            // must fall in [0, outputs).
            double outputs = TypeTables.SplitterOutputSides(type);
            var parts = new Segments(packed, ',');
            while (parts.MoveNext())
                if (TryPair(packed, parts.Start, parts.End, out int key, out int value)
                    && key >= 0 && key < outputs && (value == -1 || IsKnownItem(value)))
                    MapSet(into, key, value);
            return into.Count;
        }

        /// <summary>
        /// Updates by linear scan, so an existing key keeps its original position and a new key is
        /// appended. Each set costs one pass over the map.
        /// </summary>
        public static void MapSet(List<PackedPair> map, int key, int value)
        {
            for (int i = 0; i < map.Count; i++)
                if (map[i].Key == key)
                {
                    map[i] = new PackedPair(key, value);
                    return;
                }
            map.Add(new PackedPair(key, value));
        }

        /// <summary>
        /// Returns the value for the first matching key, or fallback when the key is absent.
        /// </summary>
        public static int Get(List<PackedPair> map, int key, int fallback = 0)
        {
            for (int i = 0; i < map.Count; i++)
                if (map[i].Key == key)
                    return map[i].Value;
            return fallback;
        }

        /// <summary>Both sides must be integers; a non-integer or out-of-range side
        /// poisons the entry rather than the whole string.</summary>
        private static bool TryPair(string s, int start, int end, out int key, out int value)
        {
            key = value = 0;
            // Splits at the first colon; the value is everything after it. For example, "4:25"
            // gives 4 and 25, and an entry with no colon is rejected.
            int colon = PackedText.IndexOf(s, ':', start, end);
            if (colon < 0)
                return false;
            double k = JsNumber.Parse(s, start, colon);
            double v = JsNumber.Parse(s, colon + 1, end);
            // Both sides must pass JsNumber.IsInt32 before they are cast.
            if (!JsNumber.IsInt32(k) || !JsNumber.IsInt32(v))
                return false;
            key = (int)k;
            value = (int)v;
            return true;
        }
    }

    // --- JSON surfaces --------------------------------------------------------

    /// <summary>JSON surfaces read with the streaming JSON reader rather than decoded
    /// as general values, so there is no tree to build, retain or discard per
    /// snapshot for "match" and "substrateDiscovery".</summary>
    public static class PackedJson
    {
        /// <summary>
        /// There is one reader per thread. Begin resets it, so a reader taken from Begin is valid
        /// only until the next Begin call on the same thread.
        /// </summary>
        [ThreadStatic]
        private static JsonReader _reader;

        public static JsonReader Begin(string text)
        {
            // A ThreadStatic field initializer would run only on the first thread, so the reader
            // is created lazily on each thread.
            JsonReader r = _reader ?? (_reader = new JsonReader());
            r.Reset(text);
            return r;
        }

        /// <summary>Replaces `into` with the JSON string array `r` is positioned at,
        /// reusing the element strings already held where they are unchanged.</summary>
        public static void ReadStrings(JsonReader r, List<string> into)
        {
            // A non-array leaves the list empty, and the reader's Failed flag is set.
            if (!r.BeginArray())
            {
                into.Clear();
                return;
            }
            int n = 0;
            while (r.NextItem())
            {
                // The string at the same index is offered as previous, so an element whose text is
                // unchanged keeps its existing instance.
                string previous = n < into.Count ? into[n] : null;
                string value = r.ReadString(previous);
                if (n < into.Count)
                    into[n] = value;
                else
                    into.Add(value);
                n++;
            }
            // Trailing entries from a longer earlier array are removed.
            if (into.Count > n)
                into.RemoveRange(n, into.Count - n);
        }
    }

    /// <summary>The match result. Absent keys, unknown keys and JSON null all leave
    /// the value null/zero.</summary>
    public sealed class MatchResultView
    {
        public string Outcome;
        public double Tick;
        public double WavesCleared;
        public double WaveReached;
        public double HqHp;
        public double Seed;
        public string Faction;

        internal void Read(JsonReader r)
        {
            // The old strings are kept before the fields are reset, so ReadString can hand back
            // the same instances when the text is unchanged.
            string outcome = Outcome;
            string faction = Faction;
            Outcome = Faction = null;
            Tick = WavesCleared = WaveReached = HqHp = Seed = 0;
            // A non-object sets Failed and leaves every field null or zero.
            if (!r.BeginObject())
                return;
            while (r.NextKey())
            {
                // When a key repeats, the later value wins. Both string reads compare against the
                // values saved before this read began.
                if (r.KeyIs("outcome")) Outcome = r.ReadString(outcome);
                else if (r.KeyIs("tick")) Tick = r.ReadNumber();
                else if (r.KeyIs("wavesCleared")) WavesCleared = r.ReadNumber();
                else if (r.KeyIs("waveReached")) WaveReached = r.ReadNumber();
                else if (r.KeyIs("hqHp")) HqHp = r.ReadNumber();
                else if (r.KeyIs("seed")) Seed = r.ReadNumber();
                else if (r.KeyIs("faction")) Faction = r.ReadString(faction);
                else r.Skip();
            }
        }
    }

    public sealed class MatchStatusView
    {
        /// <summary>Snapshot presence, separate from field values: "match absent"
        /// must read as absent, not as a match of id "" with no result.</summary>
        public bool Present;
        public string Id;
        public double Seed;
        public bool HasResult;
        /// <summary>
        /// The same instance is reused across reads. Clear does not reset it, so HasResult is what
        /// says whether its contents belong to the current snapshot.
        /// </summary>
        public readonly MatchResultView Result = new MatchResultView();
        public double WavesCleared;
        public bool FinalPreparation;
        public double CleanupTicks;
        public bool RevealRemaining;

        public void Clear()
        {
            Present = false;
            Id = null;
            Seed = 0;
            HasResult = false;
            WavesCleared = 0;
            FinalPreparation = false;
            CleanupTicks = 0;
            RevealRemaining = false;
        }

        /// <summary>False for present-but-invalid JSON, which is treated as "no match
        /// object".</summary>
        public bool Read(string packed)
        {
            // The old id is kept for ReadString reuse before Clear nulls the field.
            string id = Id;
            Clear();
            if (string.IsNullOrEmpty(packed))
                return true;          // "" is a valid empty state
            var r = PackedJson.Begin(packed);
            if (r.ReadNull())
                return r.End();       // explicit null: clear, but valid JSON
            // If the text is neither null nor an object, BeginObject has set Failed, and End below
            // rejects the read.
            if (r.BeginObject())
            {
                while (r.NextKey())
                    if (r.KeyIs("id")) Id = r.ReadString(id);
                    else if (r.KeyIs("seed")) Seed = r.ReadNumber();
                    else if (r.KeyIs("result"))
                    {
                        // An explicit null result is valid and leaves HasResult false. A result
                        // that is not an object sets Failed inside Result.Read, which fails the
                        // whole read.
                        if (r.ReadNull())
                            HasResult = false;
                        else
                        {
                            Result.Read(r);
                            HasResult = true;
                        }
                    }
                    else if (r.KeyIs("wavesCleared")) WavesCleared = r.ReadNumber();
                    else if (r.KeyIs("finalPreparation")) FinalPreparation = r.ReadBool();
                    else if (r.KeyIs("cleanupTicks")) CleanupTicks = r.ReadNumber();
                    else if (r.KeyIs("revealRemaining")) RevealRemaining = r.ReadBool();
                    else r.Skip();
            }
            // Any earlier error, or leftover text, discards everything read so far.
            if (!r.End())
            {
                Clear();
                return false;
            }
            // Set only after End succeeds, so a failed read always leaves Present false.
            Present = true;
            return true;
        }
    }

    /// <summary>substrateDiscovery:[[site,[branch...]]...]: sites discovered this
    /// match, with the branches discovered at each. Entries are pooled and reused.</summary>
    public sealed class SubstrateSiteDiscovery
    {
        public double SiteId;
        /// <summary>
        /// Reused between reads: cleared and refilled by ReadNumbers instead of being reallocated.
        /// </summary>
        public readonly List<double> Branches = new List<double>(4);
    }

    public sealed class SubstrateDiscoveryView
    {
        /// <summary>False after Clear and for present-but-invalid JSON.</summary>
        public bool Present;
        public readonly PooledList<SubstrateSiteDiscovery> Sites = new PooledList<SubstrateSiteDiscovery>();

        public void Clear()
        {
            Present = false;
            Sites.Clear();
        }

        /// <summary>
        /// Linear search with exact double equality; returns the first matching site, or null if
        /// none matches.
        /// </summary>
        public SubstrateSiteDiscovery Find(double siteId)
        {
            for (int i = 0; i < Sites.Count; i++)
                if (Sites[i].SiteId == siteId)
                    return Sites[i];
            return null;
        }

        public bool Read(string packed)
        {
            Clear();
            if (string.IsNullOrEmpty(packed))
                return true;
            var r = PackedJson.Begin(packed);
            if (r.ReadNull())
                return r.End();
            // The expected shape is an array of [siteId, [branch...]] arrays. For example,
            // [[3,[1,2]],[5,[]]] gives site 3 with branches 1 and 2, and site 5 with none.
            if (r.BeginArray())
                while (r.NextItem())
                {
                    if (!r.BeginArray())
                        break;          // malformed element: stop rather than misalign
                    SubstrateSiteDiscovery entry = Sites.Add();
                    // A pooled entry may still hold an earlier read's values, so both fields are
                    // reset before filling.
                    entry.SiteId = 0;
                    entry.Branches.Clear();
                    int field = 0;
                    while (r.NextItem())
                    {
                        // Element 0 is the site id and element 1 is the branch array. Any further
                        // elements are skipped so the inner array still closes correctly.
                        if (field == 0) entry.SiteId = r.ReadNumber();
                        else if (field == 1) r.ReadNumbers(entry.Branches);
                        else r.Skip();
                        field++;
                    }
                }
            // Any error, including the break on a malformed element, clears the sites that were
            // collected.
            if (!r.End())
            {
                Clear();
                return false;
            }
            Present = true;
            return true;
        }
    }
}
