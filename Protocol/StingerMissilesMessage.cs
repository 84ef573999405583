/*
 * Decodes a batch of missile events. StingerMissilesMessage.Read finds the "missiles" array and
 * hands each element to StingerMissileEventMessage.Read, appending the result to Missiles. An
 * event carries an enemy id, a tube, start and end points, a target id with an X/Y offset, a
 * FlightTicks count and a blast radius that may be missing. Every Read starts by clearing its
 * target, and the list is emptied and reused rather than replaced. The event decodes the same keys
 * into the same fields as LancerMissileEventMessage.
 */
namespace Perimeter.Protocol
{
    public struct StingerMissilesMessage
    {
        public global::System.Collections.Generic.List<StingerMissileEventMessage> Missiles;
        public static void Clear(ref StingerMissilesMessage m)
        {
            // The list object survives between reads; it stays null if none exists yet.
            m.Missiles?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref StingerMissilesMessage m)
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
                        // Missiles is created only once a "missiles" value is seen, so it may be
                        // null after Read. An empty array gives an empty list, and a repeated
                        // "missiles" key appends to it.
                        if (m.Missiles == null) { m.Missiles = new global::System.Collections.Generic.List<StingerMissileEventMessage>(); }
                        int h = r.ReadArrayHeader();
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(StingerMissileEventMessage);
                            // Each element's Read must finish just past its own map for the next
                            // element to decode. An absent element is still added, as an all-zero
                            // event.
                            global::Perimeter.Protocol.StingerMissileEventMessage.Read(ref r, ref __v);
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
    public struct StingerMissileEventMessage
    {
        /// <summary>
        /// Set only when "blastRadius" came with a value; otherwise BlastRadius is 0 and should be
        /// ignored.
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
        public static void Clear(ref StingerMissileEventMessage m)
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
        /// For example, {"enemyId":5,"targetId":8,"offsetX":-1,"blastRadius":2} gives EnemyId 5,
        /// TargetId 8, OffsetX -1, HasBlastRadius true and BlastRadius 2, with every other field 0.
        /// </summary>
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref StingerMissileEventMessage m)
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
                    // The flag records whether a value follows, so a "blastRadius" key that
                    // carries an absent value gives HasBlastRadius false and leaves BlastRadius at
                    // 0.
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
                    // Skipping an unknown key's value lets the loop resume on the next key.
                    r.Skip();
                }
            }
        }
    }
}
