/*
 * Decodes a batch of shell events. HowitzerShellsMessage.Read finds the "shells" array in the
 * outer map and calls HowitzerShellEventMessage.Read once per element, adding each decoded struct
 * to Shells. Each event holds an enemy id, start and end coordinates, a FlightTicks count and a
 * blast radius, all as doubles. Both Read methods clear the target first, so a reused struct
 * carries nothing over from an earlier batch. Unknown keys are skipped at both levels.
 */
namespace Perimeter.Protocol
{
    public struct HowitzerShellsMessage
    {
        public global::System.Collections.Generic.List<HowitzerShellEventMessage> Shells;
        public static void Clear(ref HowitzerShellsMessage m)
        {
            // Empties the existing list but keeps it so later batches reuse it. A null list stays
            // null.
            m.Shells?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref HowitzerShellsMessage m)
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
                        // The list is created lazily, so Shells is still null after a batch whose
                        // "shells" key was missing or absent, unless an earlier read allocated it.
                        // Callers need to handle both null and empty.
                        if (m.Shells == null) { m.Shells = new global::System.Collections.Generic.List<HowitzerShellEventMessage>(); }
                        int h = r.ReadArrayHeader();
                        // With h = 3 the loop decodes three nested maps back to back from the same
                        // reader. Each element's Read has to stop just after its own map for the
                        // next one to start correctly.
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(HowitzerShellEventMessage);
                            // The decoded struct is copied into the list by Add. A repeated
                            // "shells" key appends to the entries already there.
                            global::Perimeter.Protocol.HowitzerShellEventMessage.Read(ref r, ref __v);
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
    public struct HowitzerShellEventMessage
    {
        public double EnemyId;
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public double FlightTicks;
        public double BlastRadius;
        public static void Clear(ref HowitzerShellEventMessage m)
        {
            m.EnemyId = 0;
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.FlightTicks = 0;
            m.BlastRadius = 0;
        }
        /// <summary>
        /// A missing key leaves its field at 0. Unlike the lancer and stinger events, BlastRadius
        /// has no presence flag, so a missing blast radius reads the same as a radius of 0.
        /// </summary>
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref HowitzerShellEventMessage m)
        {
            Clear(ref m);
            // An absent element decodes as an all-zero event, and the batch loop still adds it to
            // Shells.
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
                else if (r.SpanEquals(__kOff, __kLen, "blastRadius"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.BlastRadius = r.ReadDouble();
                    }
                }
                else
                {
                    // Skipping an unknown key's value keeps the reader on the next key.
                    r.Skip();
                }
            }
        }
    }
}
