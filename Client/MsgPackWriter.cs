/*
 * Encodes MessagePack into one growable byte array that the writer reuses. Each Write method calls
 * Reserve for its worst-case size, then appends head and payload bytes at Length. A caller clears
 * the writer and writes a value tree, where every array or map header must be followed by exactly
 * that many elements or key/value pairs. It then sends Buffer up to Length, or copies those bytes
 * out with ToArray.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Perimeter.Client
{
    // A reusable MessagePack builder for the Colyseus SDK's writes. Writing straight
    // into one buffer instead of Dictionary trees keeps frequent commands from
    // allocating per command.
    public sealed class MsgPackWriter
    {
        byte[] _b;

        /// <summary>
        /// The floor of 16 keeps Reserve's doubling from starting at zero.
        /// </summary>
        public MsgPackWriter(int capacity = 256) { _b = new byte[Math.Max(16, capacity)]; }

        /// <summary>
        /// Exposes the live array, which is usually longer than the message. Only the first Length
        /// bytes are valid, and a later write may replace the array through Reserve.
        /// </summary>
        public byte[] Buffer { get { return _b; } }
        public int Length { get; private set; }

        /// <summary>
        /// Keeps the grown capacity, so once the buffer is large enough, later messages stop
        /// reallocating.
        /// </summary>
        public void Clear() { Length = 0; }

        public byte[] ToArray()
        {
            var copy = new byte[Length];
            Array.Copy(_b, copy, Length);
            return copy;
        }

        public void WriteNil()
        {
            Reserve(1);
            _b[Length++] = 0xc0;
        }

        public void WriteBool(bool value)
        {
            Reserve(1);
            _b[Length++] = value ? (byte)0xc3 : (byte)0xc2;
        }

        // Whole numbers within 32-bit range go out as integers; everything else as a
        // float64.
        public void WriteNumber(double value)
        {
            // Nine bytes covers the largest form, a 0xcb head plus eight bytes.
            Reserve(9);
            if (value >= 0 && value <= uint.MaxValue && value == System.Math.Floor(value))
            {
                uint u = (uint)value;
                // For example, 100 becomes one byte, 200 becomes 0xcc 0xc8, and 300 becomes 0xcd
                // 0x01 0x2c.
                if (u < 128) { _b[Length++] = (byte)u; return; }
                if (u < 256) { _b[Length++] = 0xcc; _b[Length++] = (byte)u; return; }
                if (u < 65536) { _b[Length++] = 0xcd; PutU16(u); return; }
                _b[Length++] = 0xce; PutU32(u); return;
            }
            if (value < 0 && value >= int.MinValue && value == System.Math.Floor(value))
            {
                int i = (int)value;
                // -5 fits a negative fixint, 0xfb, while -33 needs 0xd0 0xdf.
                if (i >= -32) { _b[Length++] = (byte)(sbyte)i; return; }
                if (i >= -128) { _b[Length++] = 0xd0; _b[Length++] = (byte)(sbyte)i; return; }
                if (i >= -32768) { _b[Length++] = 0xd1; PutU16((ushort)(short)i); return; }
                _b[Length++] = 0xd2; PutU32((uint)i); return;
            }
            // Fractions, and integers outside these ranges such as 1.5 or 5e9, fall through to
            // float64.
            _b[Length++] = 0xcb;
            ulong bits = (ulong)BitConverter.DoubleToInt64Bits(value);
            PutU32((uint)(bits >> 32));
            PutU32((uint)bits);
        }

        public void WriteString(string value)
        {
            if (value == null) { WriteNil(); return; }
            int n = Encoding.UTF8.GetByteCount(value);
            // Five bytes covers the longest header, 0xdb plus a 32-bit length.
            Reserve(5 + n);
            if (n < 32) _b[Length++] = (byte)(0xa0 | n);
            else if (n < 256) { _b[Length++] = 0xd9; _b[Length++] = (byte)n; }
            else if (n < 65536) { _b[Length++] = 0xda; PutU16((uint)n); }
            else { _b[Length++] = 0xdb; PutU32((uint)n); }
            // The byte count is taken before encoding so that the header matches the payload; 40
            // UTF-8 bytes give the head 0xd9 0x28.
            Length += Encoding.UTF8.GetBytes(value, 0, value.Length, _b, Length);
        }

        public void WriteArrayHeader(int count)
        {
            Reserve(5);
            if (count < 16) _b[Length++] = (byte)(0x90 | count);
            else if (count < 65536) { _b[Length++] = 0xdc; PutU16((uint)count); }
            else { _b[Length++] = 0xdd; PutU32((uint)count); }
        }

        public void WriteMapHeader(int count)
        {
            Reserve(5);
            // Always uses the map16 or map32 form, even for a few entries, so every map header is
            // at least three bytes.
            if (count < 65536) { _b[Length++] = 0xde; PutU16((uint)count); }
            else { _b[Length++] = 0xdf; PutU32((uint)count); }
        }

        // A vector param crosses as a list of numbers, or nil for "nothing".
        public void WriteNumberList(IReadOnlyList<double> values)
        {
            if (values == null) { WriteNil(); return; }
            WriteArrayHeader(values.Count);
            for (int i = 0; i < values.Count; i++) WriteNumber(values[i]);
        }

        public void WriteStringList(IReadOnlyList<string> values)
        {
            if (values == null) { WriteNil(); return; }
            WriteArrayHeader(values.Count);
            for (int i = 0; i < values.Count; i++) WriteString(values[i]);
        }

        void PutU16(uint v) { _b[Length++] = (byte)(v >> 8); _b[Length++] = (byte)v; }
        void PutU32(uint v)
        {
            _b[Length++] = (byte)(v >> 24); _b[Length++] = (byte)(v >> 16);
            _b[Length++] = (byte)(v >> 8); _b[Length++] = (byte)v;
        }

        void Reserve(int bytes)
        {
            if (Length + bytes <= _b.Length) return;
            // Doubles until the request fits: at capacity 16 with Length 14, Reserve(9) needs 23
            // and grows to 32.
            int cap = _b.Length * 2;
            while (cap < Length + bytes) cap *= 2;
            Array.Resize(ref _b, cap);
        }
    }
}
