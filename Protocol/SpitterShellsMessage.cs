/*
 * Decodes a batch of shell events. SpitterShellsMessage.Read finds the "shells" array and calls
 * SpitterShellEventMessage.Read for each element, adding each decoded struct to Shells. An event
 * holds an enemy id, start and end coordinates and a FlightTicks count, all doubles, with no blast
 * radius. Both Read methods clear first, so a reused struct or list carries nothing from an
 * earlier batch.
 */
namespace Perimeter.Protocol
{
    public struct SpitterShellsMessage
    {
        public global::System.Collections.Generic.List<SpitterShellEventMessage> Shells;
        public static void Clear(ref SpitterShellsMessage m)
        {
            // Empties but keeps the list; a null list stays null.
            m.Shells?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref SpitterShellsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "shells"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // Shells stays null until some read sees "shells" with a value. An empty
                        // array yields a non-null empty list, and a second "shells" key appends.
                        if (m.Shells == null) { m.Shells = new global::System.Collections.Generic.List<SpitterShellEventMessage>(); }
                        int h = r.ReadArrayHeader();
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(SpitterShellEventMessage);
                            // An absent element is still added as an all-zero event. The struct is
                            // copied into the list.
                            global::Perimeter.Protocol.SpitterShellEventMessage.Read(ref r, ref __v);
                            m.Shells.Add(__v);
                        }
                    }
                }
                else
                {
                    r.Skip();
                }
            }
        }
    }
    public struct SpitterShellEventMessage
    {
        public double EnemyId;
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public double FlightTicks;
        public static void Clear(ref SpitterShellEventMessage m)
        {
            m.EnemyId = 0;
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.FlightTicks = 0;
        }
        /// <summary>
        /// Keys may arrive in any order. For example, {"fromX":1,"toX":9,"flightTicks":30} gives
        /// FromX 1, ToX 9 and FlightTicks 30, with EnemyId, FromY and ToY at 0.
        /// </summary>
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref SpitterShellEventMessage m)
        {
            Clear(ref m);
            // An absent event keeps the cleared zero values.
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "enemyId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.EnemyId = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "fromX"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.FromX = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "fromY"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.FromY = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "toX"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.ToX = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "toY"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.ToY = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "flightTicks"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.FlightTicks = r.ReadDouble();
                    }
                }
                else
                {
                    // Skipping an unknown key's value keeps the reader aligned on the next key.
                    r.Skip();
                }
            }
        }
    }
}
