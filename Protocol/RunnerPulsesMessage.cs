/*
 * Decodes a "pulses" array into Pulses, calling RunnerPulseEventMessage.Read once per element with
 * the same reader. Clear runs first, so a reused message starts with an emptied list.
 */
namespace Perimeter.Protocol
{
    public struct RunnerPulsesMessage
    {
        public global::System.Collections.Generic.List<RunnerPulseEventMessage> Pulses;
        public static void Clear(ref RunnerPulsesMessage m)
        {
            // Keeps the list object for reuse; a null list stays null.
            m.Pulses?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref RunnerPulsesMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "pulses"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // The list is created only when "pulses" has a value, so Pulses can stay
                        // null. An empty array leaves it empty but non-null, and a repeated
                        // "pulses" key appends.
                        if (m.Pulses == null) { m.Pulses = new global::System.Collections.Generic.List<RunnerPulseEventMessage>(); }
                        int h = r.ReadArrayHeader();
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(RunnerPulseEventMessage);
                            global::Perimeter.Protocol.RunnerPulseEventMessage.Read(ref r, ref __v);
                            m.Pulses.Add(__v);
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
}
