using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// Routes raw frames to handlers by type. Each type keeps its UTF-8 bytes so a frame's key is
    /// compared in place, with no string built per frame.
    /// </summary>
    public static class RawMessages
    {
        private sealed class Entry
        {
            public byte[] Name;
            public string Type;
            public RawHandler[] Handlers = new RawHandler[0];
        }

        private static readonly List<Entry> Entries = new();

        // A type's handler list is replaced, never changed in place, so a dispatch in progress keeps
        // the list it started with.
        public static void Register(string type, RawHandler handler)
        {
            if (string.IsNullOrEmpty(type) || handler == null)
                throw new ArgumentException("RawMessages.Register: type and handler are required");
            // One entry per type: registering the same type again appends to its list, and
            // registering the same handler twice makes it run twice.
            Entry entry = null;
            foreach (Entry e in Entries)
            {
                if (e.Type == type) { entry = e; break; }
            }
            if (entry == null)
            {
                entry = new Entry { Name = System.Text.Encoding.UTF8.GetBytes(type), Type = type };
                Entries.Add(entry);
            }
            List<RawHandler> hs = new List<RawHandler>(entry.Handlers);
            hs.Add(handler);
            entry.Handlers = hs.ToArray();
        }

        public static bool IsRegistered(string type)
        {
            foreach (Entry e in Entries) if (e.Type == type) return true;
            return false;
        }

        // The type-key bytes of a MessagePack frame, read in place after its one-byte map header.
        // For any other shape returns false.
        public static bool TryReadType(byte[] frame, out int typeOffset, out int typeLength)
        {
            typeOffset = 0; typeLength = 0;
            if (frame == null || frame.Length < 2) return false;
            // Byte 0 is taken as the map header and is not itself checked.
            int p = 1;
            byte head = frame[p++];
            int keyLen;
            if ((head & 0xE0) == 0xA0) keyLen = head & 0x1F;                      // fixstr
            else if (head == 0xD9 && frame.Length > p) { keyLen = frame[p++]; }   // str8
            else if (head == 0xDA && frame.Length > p + 1) { keyLen = (frame[p] << 8) | frame[p + 1]; p += 2; }
            else if (head == 0xDB && frame.Length > p + 3)
            {
                keyLen = (frame[p] << 24) | (frame[p + 1] << 16) | (frame[p + 2] << 8) | frame[p + 3];
                p += 4;
            }
            else return false;
            // A 32-bit length with its top bit set reads as negative and is rejected here.
            if (keyLen < 0 || p + keyLen > frame.Length) return false;
            typeOffset = p; typeLength = keyLen;
            return true;
        }

        public static bool TypeIs(byte[] frame, string type)
        {
            // Bytes are compared with chars one to one, so a match needs each character of the
            // type to equal one key byte, as with ASCII.
            if (!TryReadType(frame, out int o, out int l) || l != type.Length) return false;
            for (int i = 0; i < l; i++) { if (frame[o + i] != type[i]) return false; }
            return true;
        }

        // Statics can outlive a Play Mode session, so an abandoned session's registrations
        // would otherwise survive into the next and double-dispatch every frame.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        internal static void ResetForPlay() => Entries.Clear();

        // Called with the raw frame and where the typed envelope's payload starts.
        // Returns whether any handler claimed the type.
        internal static bool Dispatch(byte[] frame, int typeOffset, int typeLength, int payloadOffset)
        {
            // Register keeps one entry per type, so at most one entry can match and the first
            // match ends the search.
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry e = Entries[i];
                byte[] name = e.Name;
                if (name.Length != typeLength) continue;
                bool same = true;
                for (int k = 0; k < typeLength; k++)
                    if (frame[typeOffset + k] != name[k]) { same = false; break; }
                if (!same) continue;
                // Snapshot this type's handler list: handlers added mid-dispatch wait for the next frame.
                RawHandler[] hs = e.Handlers;
                int length = frame.Length - payloadOffset;
                for (int k = 0; k < hs.Length; k++)
                {
                    // A throwing handler is logged and the remaining handlers still run.
                    try { hs[k](frame, payloadOffset, length); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                return true;
            }
            return false;
        }
    }
}
