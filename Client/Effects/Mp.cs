/*
 * Decodes MessagePack bytes in place through a caller-owned cursor p. Every reader advances p past
 * the element it consumed, so a caller walks a blob by calling the header, string-hash and number
 * readers in wire order. A reader that meets a marker it does not expect falls back to Skip, which
 * leaves the cursor at the next element. String keys are never materialised: Hash and
 * ReadStringHash run the same FNV-1a loop, so a wire key's hash equals the hash of the same ASCII
 * name computed ahead of time.
 */
using System;

namespace Perimeter.Client.Effects;

/// <summary>
/// MessagePack reader primitives over a span: positional cursor, small sizing helpers.
/// </summary>
public static class Mp
{
    #region FNV-1a
    /// <summary>
    /// These are the standard 32-bit FNV-1a offset basis and prime; Hash and ReadStringHash must
    /// share them or precomputed keys stop matching wire keys.
    /// </summary>
    const uint FnvOffset = 2166136261;
    const uint FnvPrime = 16777619;

    /// <summary>FNV-1a over the key's ASCII bytes — the server's field names are lowercase ascii.</summary>
    public static int Hash(string ascii)
    {
        // cast truncates to byte
        uint h = FnvOffset;
        // Each char is truncated to its low byte, so only ASCII names hash the same as their wire
        // bytes.
        for (int i = 0; i < ascii.Length; i++) { h ^= (byte)ascii[i]; h *= FnvPrime; }

        return unchecked((int)h);
    }
    #endregion
    #region Streaming positional cursor over a ValueDict blob

    /// <summary>-1 on truncated or wrong-shape data.</summary>
    public static int ReadMapHeader(ReadOnlySpan<byte> b, ref int p)
    {
        if (p >= b.Length) return -1;
        byte m = b[p];
        // In a fixmap the count lives in the marker's low nibble, e.g. 0x83 is a three-entry map
        // and the cursor moves one byte.
        if (m is >= 0x80 and <= 0x8f) { p++; return m & 0x0f; }
        // In a map16 two big-endian count bytes follow the marker, e.g. de 01 02 gives 258; p is
        // advanced first, then the bytes are read back behind it.
        if (m == 0xde) { p += 3; return (b[p - 2] << 8) | b[p - 1]; }
        if (m == 0xdf) { uint n = ReadBE32(b, p + 1); p += 5; return (int)n; }
        // Any other element is stepped over, so a caller that gets -1 can keep reading at the next
        // element.
        Skip(b, ref p);
        return -1;
    }

    /// <summary>-1 on truncated or wrong-shape data.</summary>
    public static int ReadArrayHeader(ReadOnlySpan<byte> b, ref int p)
    {
        if (p >= b.Length) return -1;
        byte m = b[p];
        if (m is >= 0x90 and <= 0x9f) { p++; return m & 0x0f; }
        if (m == 0xdc) { p += 3; return (b[p - 2] << 8) | b[p - 1]; }
        if (m == 0xdd) { uint n = ReadBE32(b, p + 1); p += 5; return (int)n; }
        Skip(b, ref p);
        return -1;
    }

    /// <summary>
    /// Peeks without moving p, so a caller can choose between the string and numeric readers for
    /// the same value.
    /// </summary>
    public static bool IsString(ReadOnlySpan<byte> b, int p)
    {
        if (p >= b.Length) return false;
        byte m = b[p];
        return m is (>= 0xa0 and <= 0xbf) or 0xd9 or 0xda or 0xdb;
    }

    /// <summary>Hash of a MessagePack string element, advancing past it.</summary>
    public static int ReadStringHash(ReadOnlySpan<byte> b, ref int p)
    {
        byte m = b[p];
        int n; int start;
        // A fixstr holds its length in the low five bits, e.g. 0xa3 means three bytes of text
        // start right after the marker.
        if (m is >= 0xa0 and <= 0xbf) { n = m & 0x1f; start = p + 1; }
        else if (m == 0xd9) { n = b[p + 1]; start = p + 2; }
        else if (m == 0xda) { n = (b[p + 1] << 8) | b[p + 2]; start = p + 3; }
        else if (m == 0xdb) { n = (int)ReadBE32(b, p + 1); start = p + 5; }
        else { Skip(b, ref p); return 0; }

        // Hash
        uint h = FnvOffset;
        for (int i = 0; i < n; i++) { h ^= b[start + i]; h *= FnvPrime; }
        // The bytes are hashed in place and never copied into a string.
        p = start + n;

        return unchecked((int)h);
    }
    #endregion
    #region TryReadNumber

    /// <summary>False for non-numeric elements; transfer floats can arrive as float32 or float64.</summary>
    public static bool TryReadNumber(ReadOnlySpan<byte> b, ref int p, out double v)
    {
        byte m = b[p];
        // A positive fixint is its own value; a byte in 0xe0..0xff is a negative fixint read as
        // sbyte, so 0xfb gives -5.
        if (m <= 0x7f) { v = m; p += 1; return true; }
        if (m >= 0xe0) { v = unchecked((sbyte)m); p += 1; return true; }

        switch (m)
        {
            case 0xcb: v = BitConverter.Int64BitsToDouble((long)ReadBE64(b, p + 1)); p += 9; return true;
            // float32 is widened to double, so callers see one type whichever width the sender
            // chose.
            case 0xca: { int bits = (int)ReadBE32(b, p + 1); v = BitConverter.Int32BitsToSingle(bits); p += 5; return true; }
            case 0xcc: v = b[p + 1]; p += 2; return true;
            case 0xcd: v = (b[p + 1] << 8) | b[p + 2]; p += 3; return true;
            case 0xce: v = ReadBE32(b, p + 1); p += 5; return true;
            case 0xcf: v = ReadBE64(b, p + 1); p += 9; return true;
            case 0xd0: v = unchecked((sbyte)b[p + 1]); p += 2; return true;
            case 0xd1: v = (short)((b[p + 1] << 8) | b[p + 2]); p += 3; return true;
            case 0xd2: v = unchecked((int)ReadBE32(b, p + 1)); p += 5; return true;
            case 0xd3: v = unchecked((long)ReadBE64(b, p + 1)); p += 9; return true;
            // Nil, booleans, strings and containers are not numbers: v is 0 and the element is
            // skipped so the caller's walk continues.
            default: v = 0; Skip(b, ref p); return false;
        }
    }
    #endregion
    #region Skip
    /// <summary>
    /// Does not clamp to the buffer: malformed blobs prove they stopped advancing.
    /// </summary>
    public static void Skip(ReadOnlySpan<byte> b, ref int p)
    {
        // p must index a byte of b; reading the marker at or past the end throws
        // IndexOutOfRangeException.
        byte m = b[p];
        if (m <= 0x7f || m >= 0xe0) { p += 1; return; }
        // A map is skipped as twice its count of elements, a key and a value per entry, e.g. 0x82
        // skips four.
        if (m >= 0x80 && m <= 0x8f) { int n = m & 0x0f; p += 1; SkipN(b, ref p, n * 2); return; }
        if (m >= 0x90 && m <= 0x9f) { int n = m & 0x0f; p += 1; SkipN(b, ref p, n); return; }
        if (m >= 0xa0 && m <= 0xbf) { p += 1 + (m & 0x1f); return; }
        switch (m)
        {
            case 0xc0: case 0xc2: case 0xc3: p += 1; return;
            case 0xcc: case 0xd0: p += 2; return;
            case 0xcd: case 0xd1: p += 3; return;
            case 0xce: case 0xd2: case 0xca: p += 5; return;
            case 0xcf: case 0xd3: case 0xcb: p += 9; return;
            // fixext sizes are marker, type byte and 1, 2, 4, 8 or 16 data bytes, e.g. 0xd6 is
            // 1+1+4 = 6.
            case 0xd4: p += 3; return;
            case 0xd5: p += 4; return;
            case 0xd6: p += 6; return;
            case 0xd7: p += 10; return;
            case 0xd8: p += 18; return;
            case 0xc4: case 0xd9: p += 2 + b[p + 1]; return;
            case 0xc5: case 0xda: p += 3 + ((b[p + 1] << 8) | b[p + 2]); return;
            case 0xc6: case 0xdb: p += 5 + (int)ReadBE32(b, p + 1); return;
            case 0xc7: p += 3 + b[p + 1]; return;
            case 0xc8: p += 4 + ((b[p + 1] << 8) | b[p + 2]); return;
            case 0xc9: p += 6 + (int)ReadBE32(b, p + 1); return;
            case 0xdc: { int n = (b[p + 1] << 8) | b[p + 2]; p += 3; SkipN(b, ref p, n); return; }
            case 0xdd: { int n = (int)ReadBE32(b, p + 1); p += 5; SkipN(b, ref p, n); return; }
            case 0xde: { int n = (b[p + 1] << 8) | b[p + 2]; p += 3; SkipN(b, ref p, n * 2); return; }
            case 0xdf: { int n = (int)ReadBE32(b, p + 1); p += 5; SkipN(b, ref p, n * 2); return; }
            // 0xc1 is unused by the spec; treated as one byte
            default: p += 1; return;
        }
    }

    static void SkipN(ReadOnlySpan<byte> b, ref int p, int n)
    {
        // Stops calling Skip once p reaches the end of b, even if fewer than n elements were
        // stepped over.
        for (int i = 0; i < n && p < b.Length; i++) Skip(b, ref p);
    }

    /// <summary>
    /// Big-endian, e.g. bytes 00 00 01 02 give 258.
    /// </summary>
    static uint ReadBE32(ReadOnlySpan<byte> b, int p)
        => ((uint)b[p] << 24) | ((uint)b[p + 1] << 16) | ((uint)b[p + 2] << 8) | b[p + 3];

    static ulong ReadBE64(ReadOnlySpan<byte> b, int p) => ((ulong)ReadBE32(b, p) << 32) | ReadBE32(b, p + 4);
    #endregion
}
