/*
 * Decodes a MessagePack map that holds a "lines" array into a ChatHistoryMessage, with one
 * ChatLine per array element. ChatHistoryMessage.Read walks the outer map and passes the same
 * reader to ChatLine.Read for each element. Each ChatLine.Read call has to leave the reader just
 * past its element so the next one starts at the right place. Both Read methods clear their target
 * first, so a struct can be reused across messages without earlier values showing through.
 */
namespace Perimeter.Protocol
{
    public struct ChatLine
    {
        public double Id;
        public string PlayerId;
        public string Name;
        public double ColorIndex;
        public string Text;
        public string Event;
        public static void Clear(ref ChatLine m)
        {
            m.Id = 0;
            m.PlayerId = null;
            m.Name = null;
            m.ColorIndex = 0;
            m.Text = null;
            m.Event = null;
        }
        /// <summary>
        /// Keys may come in any order. A missing key leaves its field at the zero or null that
        /// Clear set, and a key that appears twice keeps the later value. For example,
        /// {"id":4,"text":"hi"} gives Id 4 and Text "hi", with PlayerId, Name and Event null and
        /// ColorIndex 0.
        /// </summary>
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref ChatLine m)
        {
            Clear(ref m);
            // An absent value counts as a line with no fields, so the struct is returned in its
            // cleared state.
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "id"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Id = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "playerId"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.PlayerId = r.ReadString();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "name"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Name = r.ReadString();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "colorIndex"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.ColorIndex = r.ReadDouble();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "text"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Text = r.ReadString();
                    }
                }
                else if (r.SpanEquals(__kOff, __kLen, "event"))
                {
                    if (!r.TryReadAbsent())
                    {
                        m.Event = r.ReadString();
                    }
                }
                else
                {
                    // An unknown key's value is skipped so the next pass of the loop starts on a
                    // key, not inside an unread value.
                    r.Skip();
                }
            }
        }
    }
    public struct ChatHistoryMessage
    {
        public global::System.Collections.Generic.List<ChatLine> Lines;
        public static void Clear(ref ChatHistoryMessage m)
        {
            // The list instance is emptied and kept so repeated reads reuse it. A list that is
            // null stays null.
            m.Lines?.Clear();
        }
        public static void Read(ref global::Perimeter.Client.MsgPackReader r, ref ChatHistoryMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) { return; }
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int __kOff, __kLen;
                r.ReadStringSpan(out __kOff, out __kLen);
                if (r.SpanEquals(__kOff, __kLen, "lines"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // The list is created only when "lines" is present with a value. After
                        // Read, Lines may still be null if the key was missing or absent and no
                        // earlier read allocated it.
                        if (m.Lines == null) { m.Lines = new global::System.Collections.Generic.List<ChatLine>(); }
                        // An empty array leaves a non-null, empty list. A second "lines" key in
                        // the same map appends to the entries already read, because Clear runs
                        // only at the start.
                        int h = r.ReadArrayHeader();
                        for (int j = 0; j < h; j++)
                        {
                            var __v = default(ChatLine);
                            // An absent element is still added, as a cleared ChatLine. Entries in
                            // the list are struct copies, so changing one means writing it back.
                            global::Perimeter.Protocol.ChatLine.Read(ref r, ref __v);
                            m.Lines.Add(__v);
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
