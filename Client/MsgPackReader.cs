/*
 * Decodes MessagePack bytes from a window of a caller-owned array without copying them. A cursor
 * in Position moves forward as each Read or Skip consumes a value's head byte and payload, and
 * _end bounds the window. A typical caller calls ReadMapHeader, then for each entry matches the
 * key with ReadStringSpan or ReadStringEquals, and reads the value with the matching Read method
 * or steps over it with Skip. PeekKind and the TryRead methods let a caller branch on the next
 * value before committing to a type. Numbers of every width converge on ReadDouble, and unexpected
 * heads raise FormatException.
 */
using System;
using System.Text;

namespace Perimeter.Client
{
    // The reader half of MsgPackWriter. Decoding is pull-style: callers pull fields
    // one at a time, skipping the ones they don't need, and compare keys against
    // their raw bytes instead of binding a struct.
    public struct MsgPackReader
    {
        readonly byte[] _b;
        /// <summary>
        /// Exclusive end of the readable window, offset + count, so reads stop here rather than at
        /// the array's length.
        /// </summary>
        readonly int _end;
        /// <summary>
        /// Public and mutable, so a caller can save and restore it for lookahead. Because the
        /// reader is a struct, copies made by assignment or by-value passing advance independently,
        /// so share one cursor by ref.
        /// </summary>
        public int Position;

        public MsgPackReader(byte[] buffer, int offset, int count)
        {
            _b = buffer;
            Position = offset;
            _end = offset + count;
        }

        public bool AtEnd { get { return Position >= _end; } }

        /// <summary>
        /// Classifies the next value from its head byte alone and does not advance. Fixints
        /// (0x00–0x7f and 0xe0–0xff) are tested first, then the fixmap, fixarray and fixstr ranges,
        /// so the switch only sees 0xc0–0xdf. The integer heads 0xcc–0xd3 reach the default branch.
        /// </summary>
        public MsgPackKind PeekKind()
        {
            if (Position >= _end) return MsgPackKind.End;
            byte h = _b[Position];
            if (h <= 0x7f || h >= 0xe0) return MsgPackKind.Int;
            if (h <= 0x8f) return MsgPackKind.Map;
            if (h <= 0x9f) return MsgPackKind.Array;
            if (h <= 0xbf) return MsgPackKind.String;
            switch (h)
            {
                case 0xc0: return MsgPackKind.Nil;
                case 0xc2: case 0xc3: return MsgPackKind.Bool;
                case 0xc4: case 0xc5: case 0xc6: return MsgPackKind.Binary;
                case 0xc7: case 0xc8: case 0xc9: case 0xd4: case 0xd5: case 0xd6:
                case 0xd7: case 0xd8: return MsgPackKind.Ext;
                case 0xca: case 0xcb: return MsgPackKind.Float;
                case 0xd9: case 0xda: case 0xdb: return MsgPackKind.String;
                case 0xdc: case 0xdd: return MsgPackKind.Array;
                case 0xde: case 0xdf: return MsgPackKind.Map;
                default: return MsgPackKind.Int;
            }
        }

        // A missing value arrives either as nil or as undefined (fixext1 type 0 = 0x00).
        public bool TryReadNil()
        {
            if (Position < _end && _b[Position] == 0xc0) { Position++; return true; }
            return false;
        }

        public bool TryReadUndefined()
        {
            // Needs three bytes inside the window: the 0xd4 head, type byte 0x00 and one data
            // byte. All three are consumed on success.
            if (Position + 2 < _end && _b[Position] == 0xd4 && _b[Position + 1] == 0x00)
            {
                Position += 3;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nil is tried first. When neither form matches, nothing is consumed.
        /// </summary>
        public bool TryReadAbsent() { return TryReadNil() || TryReadUndefined(); }

        /// <summary>
        /// Compares a byte span, usually one returned by ReadStringSpan, against a string one char
        /// per byte, so it only matches keys whose UTF-8 bytes equal their chars, i.e. ASCII.
        /// Position does not move.
        /// </summary>
        public bool SpanEquals(int offset, int length, string ascii)
        {
            if (length != ascii.Length) return false;
            for (int i = 0; i < length; i++)
            {
                if (_b[offset + i] != ascii[i]) return false;
            }
            return true;
        }

        public int ReadArrayHeader()
        {
            byte h = Next();
            // Fixarray heads 0x90–0x9f carry the count in the low nibble, so 0x93 means three
            // elements. Otherwise a 16- or 32-bit big-endian count follows the head.
            if ((h & 0xf0) == 0x90) return h & 0x0f;
            if (h == 0xdc) return ReadU16();
            if (h == 0xdd) return (int)ReadU32();
            throw Mismatch("array", h);
        }

        public int ReadMapHeader()
        {
            byte h = Next();
            // The count is in entries, not values: 0x82 announces two key/value pairs, so four
            // values follow.
            if ((h & 0xf0) == 0x80) return h & 0x0f;
            if (h == 0xde) return ReadU16();
            if (h == 0xdf) return (int)ReadU32();
            throw Mismatch("map", h);
        }

        public bool ReadBool()
        {
            byte h = Next();
            if (h == 0xc3) return true;
            if (h == 0xc2) return false;
            throw Mismatch("bool", h);
        }

        /// <summary>
        /// Accepts every integer and float encoding and widens it to double, so a field reads the
        /// same whether it was written as an integer or as a float64. Nil reads as 0.0.
        /// </summary>
        public double ReadDouble()
        {
            byte h = Next();
            if (h <= 0x7f) return h;
            // Negative fixints are reinterpreted as sbyte, so 0xfb gives -5.
            if (h >= 0xe0) return (sbyte)h;
            switch (h)
            {
                case 0xc0: return 0.0;
                case 0xca: return ReadF32();
                case 0xcb: return ReadF64();
                case 0xcc: return Next();
                case 0xcd: return ReadU16();
                case 0xce: return ReadU32();
                case 0xcf: return ReadU64();
                // Signed forms go through the matching signed cast before widening; for example,
                // 0xd1 followed by 0xff 0x80 gives (short)0xff80 = -128.
                case 0xd0: return (sbyte)Next();
                case 0xd1: return (short)ReadU16();
                case 0xd2: return (int)ReadU32();
                case 0xd3: return (long)ReadU64();
                default: throw Mismatch("number", h);
            }
        }

        /// <summary>
        /// These narrow ReadDouble's result with a C# cast, which truncates fractional values
        /// toward zero.
        /// </summary>
        public float ReadFloat() { return (float)ReadDouble(); }
        public int ReadInt() { return (int)ReadDouble(); }
        public long ReadLong() { return (long)ReadDouble(); }

        /// <summary>
        /// Reports where the string's UTF-8 bytes lie in the buffer and moves past them, without
        /// allocating a string.
        /// </summary>
        public void ReadStringSpan(out int offset, out int length)
        {
            byte h = Next();
            // Fixstr heads 0xa0–0xbf hold the byte length in the low five bits, so 0xa5 is a
            // 5-byte string.
            if ((h & 0xe0) == 0xa0) length = h & 0x1f;
            else if (h == 0xd9) length = Next();
            else if (h == 0xda) length = ReadU16();
            else if (h == 0xdb) length = (int)ReadU32();
            else throw Mismatch("string", h);
            offset = Position;
            Position += length;
            // The check runs after Position has moved, so when it throws, Position already lies
            // past the window.
            if (Position > _end) throw new FormatException("MsgPackReader: string past end");
        }

        /// <summary>
        /// The string is consumed whether or not it matches. A caller testing several candidate
        /// keys should take the span once with ReadStringSpan and compare each candidate with
        /// SpanEquals.
        /// </summary>
        public bool ReadStringEquals(string ascii)
        {
            int off, len;
            ReadStringSpan(out off, out len);
            if (len != ascii.Length) return false;
            for (int i = 0; i < len; i++)
            {
                if (_b[off + i] != ascii[i]) return false;
            }
            return true;
        }

        public string ReadString()
        {
            // Nil becomes null, matching how WriteString encodes a null string.
            if (TryReadNil()) return null;
            int off, len;
            ReadStringSpan(out off, out len);
            return Encoding.UTF8.GetString(_b, off, len);
        }

        /// <summary>
        /// Works like ReadStringSpan, but for bin8/16/32 heads. The bytes stay in the buffer for
        /// the caller to read through the returned span.
        /// </summary>
        public void ReadBinarySpan(out int offset, out int length)
        {
            byte h = Next();
            if (h == 0xc4) length = Next();
            else if (h == 0xc5) length = ReadU16();
            else if (h == 0xc6) length = (int)ReadU32();
            else throw Mismatch("bin", h);
            offset = Position;
            Position += length;
        }

        // Advances past any one value; how a field the caller doesn't need, or a key
        // this build doesn't know, is stepped over.
        public void Skip()
        {
            byte h = Next();
            if (h <= 0x7f || h >= 0xe0) return;
            // Maps and arrays are skipped recursively through SkipN. A map of n entries needs 2n
            // skips, one for each key and one for each value.
            if ((h & 0xf0) == 0x80) { SkipN((h & 0x0f) * 2); return; }
            if ((h & 0xf0) == 0x90) { SkipN(h & 0x0f); return; }
            if ((h & 0xe0) == 0xa0) { Position += (h & 0x1f); return; }
            switch (h)
            {
                case 0xc0: case 0xc2: case 0xc3: return;
                case 0xc4: Position += Next(); return;
                case 0xc5: Position += ReadU16(); return;
                case 0xc6: Position += (int)ReadU32(); return;
                // In an ext with an explicit length, the length field is followed by one type byte
                // and then n data bytes, hence 1 + n.
                case 0xc7: { int n = Next(); Position += 1 + n; return; }
                case 0xc8: { int n = ReadU16(); Position += 1 + n; return; }
                case 0xc9: { int n = (int)ReadU32(); Position += 1 + n; return; }
                case 0xca: Position += 4; return;
                case 0xcb: Position += 8; return;
                case 0xcc: case 0xd0: Position += 1; return;
                case 0xcd: case 0xd1: Position += 2; return;
                case 0xce: case 0xd2: Position += 4; return;
                case 0xcf: case 0xd3: Position += 8; return;
                // Fixext heads carry one type byte plus 1, 2, 4, 8 or 16 data bytes, which gives
                // these offsets.
                case 0xd4: Position += 2; return;
                case 0xd5: Position += 3; return;
                case 0xd6: Position += 5; return;
                case 0xd7: Position += 9; return;
                case 0xd8: Position += 17; return;
                case 0xd9: Position += Next(); return;
                case 0xda: Position += ReadU16(); return;
                case 0xdb: Position += (int)ReadU32(); return;
                case 0xdc: SkipN(ReadU16()); return;
                case 0xdd: SkipN((int)ReadU32()); return;
                case 0xde: SkipN(ReadU16() * 2); return;
                case 0xdf: SkipN((int)ReadU32() * 2); return;
                default: throw Mismatch("value", h);
            }
        }

        void SkipN(int n) { for (int i = 0; i < n; i++) Skip(); }

        /// <summary>
        /// Reads one byte and advances, throwing FormatException once the window's end is reached.
        /// </summary>
        byte Next()
        {
            if (Position >= _end) throw new FormatException("MsgPackReader: read past end");
            return _b[Position++];
        }

        /// <summary>
        /// Big-endian, as MessagePack specifies: the first byte is the high byte.
        /// </summary>
        int ReadU16()
        {
            int v = (_b[Position] << 8) | _b[Position + 1];
            Position += 2;
            return v;
        }

        uint ReadU32()
        {
            uint v = (uint)((_b[Position] << 24) | (_b[Position + 1] << 16)
                | (_b[Position + 2] << 8) | _b[Position + 3]);
            Position += 4;
            return v;
        }

        ulong ReadU64()
        {
            // Combines two big-endian 32-bit halves, with the high word first.
            ulong hi = ReadU32();
            ulong lo = ReadU32();
            return (hi << 32) | lo;
        }

        /// <summary>
        /// Overlays a uint and a float at the same offset, so assigning Bits reinterprets the IEEE
        /// 754 bit pattern as Value without numeric conversion.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Explicit)]
        struct FloatBits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public uint Bits;
            [System.Runtime.InteropServices.FieldOffset(0)] public float Value;
        }

        float ReadF32()
        {
            var f = new FloatBits();
            f.Bits = ReadU32();
            return f.Value;
        }

        double ReadF64()
        {
            return BitConverter.Int64BitsToDouble((long)ReadU64());
        }

        /// <summary>
        /// Position - 1 points back at the head byte, because Next has already advanced past it.
        /// </summary>
        FormatException Mismatch(string expected, byte head)
        {
            return new FormatException("MsgPackReader: expected " + expected
                + ", found 0x" + head.ToString("x2") + " at " + (Position - 1));
        }
    }
}
