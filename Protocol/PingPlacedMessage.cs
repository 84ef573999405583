/*
 * Decodes a placed ping into PlayerId, a numeric Kind and an X/Y position. Missing keys leave null
 * or 0, and unknown keys are skipped.
 */
using Perimeter.Client;

namespace Perimeter.Protocol
{
    public struct PingPlacedMessage
    {
        public string PlayerId;
        public double Kind;
        public double X;
        public double Y;
        public static void Clear(ref PingPlacedMessage m)
        {
            m.PlayerId = null;
            m.Kind = 0;
            m.X = 0;
            m.Y = 0;
        }
        public static void Read(ref MsgPackReader r, ref PingPlacedMessage m)
        {
            // Clearing first means a reused struct drops the previous player id even when the new
            // map omits "playerId". For example, {"kind":1,"x":3,"y":4} gives Kind 1, X 3, Y 4 and
            // PlayerId null.
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "playerId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.PlayerId = r.ReadString();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "kind"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Kind = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "x"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.X = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "y"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Y = r.ReadDouble();
                    }
                }
                else
                {
                    // Skipping an unknown key's value keeps the reader at the next key.
                    r.Skip();
                }
            }
        }
    }
}
