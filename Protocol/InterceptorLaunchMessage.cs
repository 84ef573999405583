/*
 * Decodes an interceptor launch map into two doubles, Battery and Cell. A key that is missing or
 * carries an absent value leaves its field at 0, and other keys are skipped.
 */
namespace Perimeter.Protocol
{
    public struct InterceptorLaunchMessage
    {
        public double Battery;
        public double Cell;
        public static void Clear(ref InterceptorLaunchMessage m)
        {
            m.Battery = 0;
            m.Cell = 0;
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref InterceptorLaunchMessage m)
        {
            Clear(ref m);
            // An absent message returns with both fields at 0, the same result as an empty map.
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "battery"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Battery = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "cell"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Cell = r.ReadDouble();
                    }
                }
                else
                {
                    r.Skip();
                }
            }
        }
    }
}
