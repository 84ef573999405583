/*
 * Decodes a batch of missile events. LancerMissilesMessage.Read finds the "missiles" array and
 * calls LancerMissileEventMessage.Read for each element, appending the decoded struct to Missiles.
 * Each event holds an enemy id, a tube number, start and end points, a target id with an X/Y
 * offset, a FlightTicks count and an optional blast radius. Clear runs at the start of every Read,
 * so reused structs start from zero and the reused list is emptied rather than replaced. The
 * event's fields and decoding match StingerMissileEventMessage field for field.
 */
namespace Perimeter.Protocol
{
    public struct LancerMissilesMessage
    {
        public global::System.Collections.Generic.List<LancerMissileEventMessage> Missiles;
        public static void Clear(ref LancerMissilesMessage m)
        {
            // Keeps the list instance for reuse; it stays null if none has been allocated yet.
            m.Missiles?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref LancerMissilesMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "missiles"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // Missiles stays null until some read sees a "missiles" key with a value.
                        // An empty array gives an empty, non-null list, and a repeated "missiles"
                        // key appends to the same list.
                        if (m.Missiles == null) { m.Missiles = new global::System.Collections.Generic.List<LancerMissileEventMessage>(); }
                        int h = r.ReadArrayHeader();
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(LancerMissileEventMessage);
                            // The decoded struct is copied into the list. An absent element is
                            // still added, as an all-zero event.
                            global::Perimeter.Protocol.LancerMissileEventMessage.Read(ref r, ref __v);
                            m.Missiles.Add(__v);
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
    public struct LancerMissileEventMessage
    {
        /// <summary>
        /// True only when "blastRadius" was present with a value; BlastRadius has meaning only in
        /// that case.
        /// </summary>
        public bool HasBlastRadius;
        public double BlastRadius;
        public double EnemyId;
        public double Tube;
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public double TargetId;
        public double OffsetX;
        public double OffsetY;
        public double FlightTicks;
        public static void Clear(ref LancerMissileEventMessage m)
        {
            m.BlastRadius = 0;
            m.HasBlastRadius = false;
            m.EnemyId = 0;
            m.Tube = 0;
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.TargetId = 0;
            m.OffsetX = 0;
            m.OffsetY = 0;
            m.FlightTicks = 0;
        }
        /// <summary>
        /// For example, {"tube":2,"toX":10,"toY":5} gives Tube 2, ToX 10 and ToY 5, with
        /// HasBlastRadius false and every other field 0. The order of keys in the map does not
        /// matter.
        /// </summary>
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref LancerMissileEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "blastRadius"))
                {
                    // The flag is set before any value is read, so a "blastRadius" key followed by
                    // an absent value still reports no radius.
                    m.HasBlastRadius = !r.TryReadAbsent();
                    if (m.HasBlastRadius)
                    {
                        m.BlastRadius = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "enemyId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.EnemyId = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "tube"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Tube = r.ReadDouble();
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
                else if (r.SpanEquals(__kOff, __kLen, "targetId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.TargetId = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "offsetX"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.OffsetX = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "offsetY"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.OffsetY = r.ReadDouble();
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
                    // Skipping an unknown key's value keeps the loop aligned on the next key.
                    r.Skip();
                }
            }
        }
    }
}
