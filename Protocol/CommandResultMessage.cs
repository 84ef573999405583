/*
 * Decodes a command-result map into a CommandResultMessage. The HasReason and HasEntityId flags
 * let a missing or absent reason or entity id be told apart from a real value of 0.
 */
using Perimeter.Client;

namespace Perimeter.Protocol
{
    public struct CommandResultMessage
    {
        public double CommandId;
        public bool Ok;
        public bool HasReason;
        public double Reason;
        public bool HasEntityId;
        public double EntityId;
        public static void Clear(ref CommandResultMessage m)
        {
            m.CommandId = 0;
            m.Ok = false;
            m.Reason = 0;
            m.HasReason = false;
            m.EntityId = 0;
            m.HasEntityId = false;
        }
        /// <summary>
        /// For {"commandId":7,"ok":true,"entityId":12} the result is CommandId 7, Ok true,
        /// HasEntityId true with EntityId 12, and HasReason false with Reason 0. Ok stays false
        /// whenever "ok" is missing.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref CommandResultMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "commandId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.CommandId = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "ok"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Ok = r.ReadBool();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "reason"))
                {
                    // The flag reflects whether a value follows the key. A "reason" key that
                    // carries an absent value therefore reads as no reason, not as reason 0.
                    m.HasReason = !r.TryReadAbsent();
                    if (m.HasReason)
                    {
                        m.Reason = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "entityId"))
                {
                    m.HasEntityId = !r.TryReadAbsent();
                    if (m.HasEntityId)
                    {
                        m.EntityId = r.ReadDouble();
                    }
                }
                else
                {
                    // Skipping an unknown key's value keeps the reader lined up on the next key.
                    r.Skip();
                }
            }
        }
    }
}
