/*
 * Decodes lists of combat and wave events from maps read through Client.MsgPackReader into
 * value-type structs. Each container struct holds one or two lists of event structs; its Read
 * walks the map, builds each element with that element type's own Read, and appends it. Every Read
 * first calls its type's Clear, so one struct can be decoded into again and again: scalar fields
 * go back to zero, false or null, while list instances are emptied and kept. Keys are matched by
 * name and unknown keys are skipped. A key whose value the reader reports as absent leaves its
 * field at the cleared value.
 */
using System.Collections.Generic;
using Client = Perimeter.Client;

namespace Perimeter.Protocol
{
    // ----- StrategicImpactsMessage -----
    public struct StrategicImpactsMessage
    {
        /// <summary>
        /// Null until a payload with a present "impacts" value is read. After that the same list
        /// instance is kept and refilled on every later Read.
        /// </summary>
        public List<StrategicImpactEventMessage> Impacts;

        /// <summary>
        /// Empties the list in place rather than replacing it, so its capacity is reused. Any copy
        /// of this struct shares the list and sees it emptied too, because copying the struct
        /// copies only the reference.
        /// </summary>
        public static void Clear(ref StrategicImpactsMessage m)
        {
            if (m.Impacts != null) m.Impacts.Clear();
        }

        /// <summary>
        /// Fills the caller's struct in place. It resets, then either stops on an absent payload or
        /// reads a map of key-value pairs, decoding the array under "impacts" one element at a time
        /// through StrategicImpactEventMessage.Read.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref StrategicImpactsMessage m)
        {
            // Must come first so entries from an earlier decode into the same struct never leak
            // into this one. Without it the list would keep growing across reads.
            Clear(ref m);
            // An absent payload leaves the message cleared. Impacts stays empty, or null if it was
            // never allocated, so code reading this struct must accept both.
            if (r.TryReadAbsent()) return;
            // The header gives the number of key-value pairs. Each pass of the loop consumes one
            // key and then either decodes or skips its value, which keeps the reader aligned for
            // the next pair.
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                // The key comes back from ReadStringSpan as two ints and is compared through
                // SpanEquals instead of being read as a string.
                r.ReadStringSpan(out __ks, out __kl);
                // Any key other than "impacts" is skipped whole. A fresh default element is filled
                // by the element Read and then added, which stores a copy of the struct in the
                // list. If "impacts" occurs twice in one map, the second array is appended after
                // the first, since the list is cleared only at the start of Read. Example: an
                // array of 3 events gives Impacts.Count of 3.
                if (r.SpanEquals(__ks, __kl, "impacts")) { if (!r.TryReadAbsent()) { if (m.Impacts == null) m.Impacts = new List<StrategicImpactEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { StrategicImpactEventMessage __e0 = default(StrategicImpactEventMessage); StrategicImpactEventMessage.Read(ref r, ref __e0); m.Impacts.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- StrategicImpactEventMessage -----
    public struct StrategicImpactEventMessage
    {
        /// <summary>
        /// All five values decode as doubles. A key that is missing or absent leaves zero, which
        /// cannot be told apart from a real zero.
        /// </summary>
        public double Launcher;
        public double LauncherType;
        public double X;
        public double Y;
        public double BlastRadius;

        /// <summary>
        /// Zeros every field, so a reused struct keeps no value from its last decode.
        /// </summary>
        public static void Clear(ref StrategicImpactEventMessage m)
        {
            m.Launcher = 0;
            m.LauncherType = 0;
            m.X = 0;
            m.Y = 0;
            m.BlastRadius = 0;
        }

        /// <summary>
        /// Uses the same reset-then-map pattern as the container reads. An absent element value
        /// yields an all-zero event, and the caller's list still receives it.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref StrategicImpactEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Each key is tested in turn and the first match reads its value. If a key
                // repeats, the later value overwrites the earlier one. Unmatched keys are skipped,
                // so extra fields in the map do not stop decoding.
                if (r.SpanEquals(__ks, __kl, "launcher")) { if (!r.TryReadAbsent()) m.Launcher = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "launcherType")) { if (!r.TryReadAbsent()) m.LauncherType = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "blastRadius")) { if (!r.TryReadAbsent()) m.BlastRadius = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- ShieldHitsMessage -----
    public struct ShieldHitsMessage
    {
        /// <summary>
        /// Hits and Collapses are separate arrays in the payload and are allocated independently,
        /// so one can be null while the other holds entries.
        /// </summary>
        public List<ShieldHitEventMessage> Hits;
        public List<ShieldCollapseEventMessage> Collapses;

        /// <summary>
        /// Empties both lists in place. Either may still be null here if its key has never been
        /// read.
        /// </summary>
        public static void Clear(ref ShieldHitsMessage m)
        {
            if (m.Hits != null) m.Hits.Clear();
            if (m.Collapses != null) m.Collapses.Clear();
        }

        /// <summary>
        /// Reads a map whose "hits" and "collapses" values are arrays of event maps. The keys may
        /// come in any order, because each loop pass tests both names.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref ShieldHitsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Both branches follow one pattern: allocate the list on first use, read the array
                // length, and append each decoded element. A map carrying only "collapses" leaves
                // Hits empty or null.
                if (r.SpanEquals(__ks, __kl, "hits")) { if (!r.TryReadAbsent()) { if (m.Hits == null) m.Hits = new List<ShieldHitEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { ShieldHitEventMessage __e0 = default(ShieldHitEventMessage); ShieldHitEventMessage.Read(ref r, ref __e0); m.Hits.Add(__e0); } } } else if (r.SpanEquals(__ks, __kl, "collapses")) { if (!r.TryReadAbsent()) { if (m.Collapses == null) m.Collapses = new List<ShieldCollapseEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { ShieldCollapseEventMessage __e0 = default(ShieldCollapseEventMessage); ShieldCollapseEventMessage.Read(ref r, ref __e0); m.Collapses.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- ShieldHitEventMessage -----
    public struct ShieldHitEventMessage
    {
        /// <summary>
        /// Decoded as doubles. Generator is read from the "generator" key and Height from "height",
        /// and each defaults to zero when missing.
        /// </summary>
        public double Generator;
        public double X;
        public double Y;
        public double Height;
        public double Damage;

        public static void Clear(ref ShieldHitEventMessage m)
        {
            m.Generator = 0;
            m.X = 0;
            m.Y = 0;
            m.Height = 0;
            m.Damage = 0;
        }

        /// <summary>
        /// Resets the event, then reads up to five known keys from the map. An absent value gives
        /// an all-zero hit.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref ShieldHitEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Example: the map {"x": 4.5, "damage": 10.0, "extra": 1.0} sets X to 4.5 and
                // Damage to 10, skips "extra", and leaves Generator, Y and Height at zero.
                if (r.SpanEquals(__ks, __kl, "generator")) { if (!r.TryReadAbsent()) m.Generator = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "height")) { if (!r.TryReadAbsent()) m.Height = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "damage")) { if (!r.TryReadAbsent()) m.Damage = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- ShieldCollapseEventMessage -----
    public struct ShieldCollapseEventMessage
    {
        /// <summary>
        /// Only the generator and the position are carried. A collapse has no damage or height.
        /// </summary>
        public double Generator;
        public double X;
        public double Y;

        public static void Clear(ref ShieldCollapseEventMessage m)
        {
            m.Generator = 0;
            m.X = 0;
            m.Y = 0;
        }

        /// <summary>
        /// Resets, then decodes the three known keys and skips any other key.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref ShieldCollapseEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Matching is against the names "generator", "x" and "y". A key under any other
                // name leaves its field at zero.
                if (r.SpanEquals(__ks, __kl, "generator")) { if (!r.TryReadAbsent()) m.Generator = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- TurretShotsMessage -----
    public struct TurretShotsMessage
    {
        /// <summary>
        /// Null until the first present "shots" array, then refilled in place on later reads.
        /// </summary>
        public List<TurretShotEventMessage> Shots;

        public static void Clear(ref TurretShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Resets the list, then decodes the "shots" array through TurretShotEventMessage.Read.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref TurretShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // A zero-length array leaves Shots allocated but empty. A missing key is
                // different: Shots may then stay null.
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<TurretShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { TurretShotEventMessage __e0 = default(TurretShotEventMessage); TurretShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- TurretShotEventMessage -----
    public struct TurretShotEventMessage
    {
        /// <summary>
        /// Turret and Target are decoded as doubles, like the coordinates.
        /// </summary>
        public double Turret;
        public double Target;
        public double X;
        public double Y;

        /// <summary>
        /// Zeros all four fields so nothing from a previous shot survives a reuse.
        /// </summary>
        public static void Clear(ref TurretShotEventMessage m)
        {
            m.Turret = 0;
            m.Target = 0;
            m.X = 0;
            m.Y = 0;
        }

        /// <summary>
        /// Reads up to four known keys and skips the rest. An absent value yields an all-zero shot.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref TurretShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "turret")) { if (!r.TryReadAbsent()) m.Turret = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "target")) { if (!r.TryReadAbsent()) m.Target = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- MissileTowerShotsMessage -----
    public struct MissileTowerShotsMessage
    {
        /// <summary>
        /// Uses the same lazy allocation and in-place reuse as the other shot lists.
        /// </summary>
        public List<MissileTowerShotEventMessage> Shots;

        public static void Clear(ref MissileTowerShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Resets, then decodes the "shots" array one element at a time through
        /// MissileTowerShotEventMessage.Read.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref MissileTowerShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<MissileTowerShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { MissileTowerShotEventMessage __e0 = default(MissileTowerShotEventMessage); MissileTowerShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- MissileTowerShotEventMessage -----
    public struct MissileTowerShotEventMessage
    {
        /// <summary>
        /// Records whether "blastRadius" carried a value, so a BlastRadius of zero can be told
        /// apart from no radius. The other fields of this struct have no such flag.
        /// </summary>
        public bool HasBlastRadius;
        public double BlastRadius;
        public double Tower;
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public double TargetId;
        public double OffsetX;
        public double OffsetY;
        public double FlightTicks;

        /// <summary>
        /// Resets the optional pair together, so HasBlastRadius is false unless this decode finds
        /// the key with a value.
        /// </summary>
        public static void Clear(ref MissileTowerShotEventMessage m)
        {
            m.BlastRadius = 0;
            m.HasBlastRadius = false;
            m.Tower = 0;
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
        /// Decodes up to ten known keys. Only "blastRadius" sets a presence flag; the rest fall
        /// back to zero when missing.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref MissileTowerShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // For "blastRadius" the flag is the negation of TryReadAbsent, and the value is
                // read only when the flag is true. Example: {"blastRadius": 2.5} gives
                // HasBlastRadius true and BlastRadius 2.5. An absent value gives false and 0, and
                // a map without the key also gives false and 0 through Clear.
                if (r.SpanEquals(__ks, __kl, "blastRadius")) { m.HasBlastRadius = !r.TryReadAbsent(); if (m.HasBlastRadius) { m.BlastRadius = r.ReadDouble(); } } else if (r.SpanEquals(__ks, __kl, "tower")) { if (!r.TryReadAbsent()) m.Tower = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "fromX")) { if (!r.TryReadAbsent()) m.FromX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "fromY")) { if (!r.TryReadAbsent()) m.FromY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "targetId")) { if (!r.TryReadAbsent()) m.TargetId = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "offsetX")) { if (!r.TryReadAbsent()) m.OffsetX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "offsetY")) { if (!r.TryReadAbsent()) m.OffsetY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "flightTicks")) { if (!r.TryReadAbsent()) m.FlightTicks = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- AutocannonShotsMessage -----
    public struct AutocannonShotsMessage
    {
        public List<AutocannonShotEventMessage> Shots;

        public static void Clear(ref AutocannonShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Resets the list, then fills it from the "shots" array through
        /// AutocannonShotEventMessage.Read.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref AutocannonShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<AutocannonShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { AutocannonShotEventMessage __e0 = default(AutocannonShotEventMessage); AutocannonShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- AutocannonShotEventMessage -----
    public struct AutocannonShotEventMessage
    {
        /// <summary>
        /// Barrel is decoded as a double alongside the tower, target and coordinates.
        /// </summary>
        public double Tower;
        public double Target;
        public double X;
        public double Y;
        public double Barrel;

        public static void Clear(ref AutocannonShotEventMessage m)
        {
            m.Tower = 0;
            m.Target = 0;
            m.X = 0;
            m.Y = 0;
            m.Barrel = 0;
        }

        /// <summary>
        /// Resets, then reads up to five known keys. An absent value yields an all-zero shot.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref AutocannonShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "tower")) { if (!r.TryReadAbsent()) m.Tower = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "target")) { if (!r.TryReadAbsent()) m.Target = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "barrel")) { if (!r.TryReadAbsent()) m.Barrel = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- RailgunShotsMessage -----
    public struct RailgunShotsMessage
    {
        public List<RailgunShotEventMessage> Shots;

        public static void Clear(ref RailgunShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Follows the same reset-then-decode order: the list is emptied before the "shots" array
        /// is appended.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref RailgunShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<RailgunShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { RailgunShotEventMessage __e0 = default(RailgunShotEventMessage); RailgunShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- RailgunShotEventMessage -----
    public struct RailgunShotEventMessage
    {
        /// <summary>
        /// Holds eight doubles: a start X/Y, an end ToX/ToY, and Railgun, Barrel, Target and Hits.
        /// Each is zero when its key is missing.
        /// </summary>
        public double Railgun;
        public double Barrel;
        public double Target;
        public double X;
        public double Y;
        public double ToX;
        public double ToY;
        public double Hits;

        public static void Clear(ref RailgunShotEventMessage m)
        {
            m.Railgun = 0;
            m.Barrel = 0;
            m.Target = 0;
            m.X = 0;
            m.Y = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.Hits = 0;
        }

        /// <summary>
        /// Resets, then reads up to eight known keys from the map and skips any other key.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref RailgunShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "railgun")) { if (!r.TryReadAbsent()) m.Railgun = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "barrel")) { if (!r.TryReadAbsent()) m.Barrel = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "target")) { if (!r.TryReadAbsent()) m.Target = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "hits")) { if (!r.TryReadAbsent()) m.Hits = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- OverchargeShotsMessage -----
    public struct OverchargeShotsMessage
    {
        public List<OverchargeShotEventMessage> Shots;

        public static void Clear(ref OverchargeShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Decodes the "shots" array into the reused list through OverchargeShotEventMessage.Read.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref OverchargeShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<OverchargeShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { OverchargeShotEventMessage __e0 = default(OverchargeShotEventMessage); OverchargeShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- OverchargeShotEventMessage -----
    public struct OverchargeShotEventMessage
    {
        /// <summary>
        /// Has the railgun shot layout without Barrel or Target: Unit, start and end coordinates,
        /// and Hits.
        /// </summary>
        public double Unit;
        public double X;
        public double Y;
        public double ToX;
        public double ToY;
        public double Hits;

        public static void Clear(ref OverchargeShotEventMessage m)
        {
            m.Unit = 0;
            m.X = 0;
            m.Y = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.Hits = 0;
        }

        /// <summary>
        /// Resets, then reads up to six known keys. An absent value yields an all-zero shot.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref OverchargeShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "unit")) { if (!r.TryReadAbsent()) m.Unit = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "hits")) { if (!r.TryReadAbsent()) m.Hits = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- UnitShotsMessage -----
    public struct UnitShotsMessage
    {
        public List<UnitShotEventMessage> Shots;

        public static void Clear(ref UnitShotsMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        /// <summary>
        /// Empties the list, then appends one UnitShotEventMessage for each element of the "shots"
        /// array.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref UnitShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<UnitShotEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { UnitShotEventMessage __e0 = default(UnitShotEventMessage); UnitShotEventMessage.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- UnitShotEventMessage -----
    public struct UnitShotEventMessage
    {
        /// <summary>
        /// Three optional fields each pair a Has flag with a value, so a missing value is kept
        /// apart from zero or null.
        /// </summary>
        public bool HasBlastRadius;
        public double BlastRadius;
        /// <summary>
        /// When HasMount is false, Mount is null because Clear resets it. Only a present value sets
        /// it, through ReadString.
        /// </summary>
        public bool HasMount;
        public string Mount;
        /// <summary>
        /// Uses the same pairing as Mount: HasProfile says whether "profile" held a value.
        /// </summary>
        public bool HasProfile;
        public string Profile;
        public double Unit;
        public double Target;
        public double X;
        public double Y;
        public double Tube;
        public double FlightTicks;

        /// <summary>
        /// Resets each optional value together with its flag, so a reused struct never reports an
        /// old mount, profile or radius as present.
        /// </summary>
        public static void Clear(ref UnitShotEventMessage m)
        {
            m.BlastRadius = 0;
            m.HasBlastRadius = false;
            m.Mount = null;
            m.HasMount = false;
            m.Profile = null;
            m.HasProfile = false;
            m.Unit = 0;
            m.Target = 0;
            m.X = 0;
            m.Y = 0;
            m.Tube = 0;
            m.FlightTicks = 0;
        }

        /// <summary>
        /// Resets, then reads up to nine known keys, three of which also record whether they were
        /// present.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref UnitShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Example: {"mount": "a", "unit": 7.5} gives HasMount true with Mount "a" and Unit
                // 7.5. It leaves HasProfile and HasBlastRadius false, with Profile null and
                // BlastRadius 0.
                if (r.SpanEquals(__ks, __kl, "blastRadius")) { m.HasBlastRadius = !r.TryReadAbsent(); if (m.HasBlastRadius) { m.BlastRadius = r.ReadDouble(); } } else if (r.SpanEquals(__ks, __kl, "mount")) { m.HasMount = !r.TryReadAbsent(); if (m.HasMount) { m.Mount = r.ReadString(); } } else if (r.SpanEquals(__ks, __kl, "profile")) { m.HasProfile = !r.TryReadAbsent(); if (m.HasProfile) { m.Profile = r.ReadString(); } } else if (r.SpanEquals(__ks, __kl, "unit")) { if (!r.TryReadAbsent()) m.Unit = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "target")) { if (!r.TryReadAbsent()) m.Target = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "tube")) { if (!r.TryReadAbsent()) m.Tube = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "flightTicks")) { if (!r.TryReadAbsent()) m.FlightTicks = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- AircraftShotMessage -----
    public struct AircraftShotMessage
    {
        /// <summary>
        /// Elements are AircraftShotMessageShot, allocated lazily and reused like the other lists.
        /// </summary>
        public List<AircraftShotMessageShot> Shots;

        public static void Clear(ref AircraftShotMessage m)
        {
            if (m.Shots != null) m.Shots.Clear();
        }

        public static void Read(ref Client.MsgPackReader r, ref AircraftShotMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Adds every decoded element, including all-zero ones produced from absent element
                // values.
                if (r.SpanEquals(__ks, __kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<AircraftShotMessageShot>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { AircraftShotMessageShot __e0 = default(AircraftShotMessageShot); AircraftShotMessageShot.Read(ref r, ref __e0); m.Shots.Add(__e0); } } } else r.Skip();
            }
        }
    }

    // ----- AircraftShotMessageShot -----
    public struct AircraftShotMessageShot
    {
        /// <summary>
        /// Shooter, the coordinates, altitude, flight time and radius are doubles. Kind is a
        /// string, and TargetId has a presence flag.
        /// </summary>
        public double Shooter;
        /// <summary>
        /// Has no presence flag: Kind stays null when its key is missing or its value is absent.
        /// </summary>
        public string Kind;
        /// <summary>
        /// True only if "targetId" held a value, so a target of zero differs from no target.
        /// </summary>
        public bool HasTargetId;
        public double TargetId;
        public double Barrel;
        public double FromX;
        public double FromY;
        public double Altitude;
        public double X;
        public double Y;
        public double FlightTicks;
        public double Radius;

        /// <summary>
        /// Sets Kind to null, TargetId to zero with its flag false, and every double to zero, so a
        /// reused struct starts empty.
        /// </summary>
        public static void Clear(ref AircraftShotMessageShot m)
        {
            m.Shooter = 0;
            m.Kind = null;
            m.TargetId = 0;
            m.HasTargetId = false;
            m.Barrel = 0;
            m.FromX = 0;
            m.FromY = 0;
            m.Altitude = 0;
            m.X = 0;
            m.Y = 0;
            m.FlightTicks = 0;
            m.Radius = 0;
        }

        /// <summary>
        /// Resets, then reads up to eleven known keys. Kind is read with ReadString and every other
        /// value with ReadDouble.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref AircraftShotMessageShot m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Example: {"shooter": 3.0, "kind": "k", "x": 1.5} sets Shooter to 3, Kind to "k"
                // and X to 1.5. It leaves HasTargetId false with TargetId 0, and it skips nothing,
                // since all three keys are known.
                if (r.SpanEquals(__ks, __kl, "shooter")) { if (!r.TryReadAbsent()) m.Shooter = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "kind")) { if (!r.TryReadAbsent()) { m.Kind = r.ReadString(); } } else if (r.SpanEquals(__ks, __kl, "targetId")) { m.HasTargetId = !r.TryReadAbsent(); if (m.HasTargetId) { m.TargetId = r.ReadDouble(); } } else if (r.SpanEquals(__ks, __kl, "barrel")) { if (!r.TryReadAbsent()) m.Barrel = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "fromX")) { if (!r.TryReadAbsent()) m.FromX = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "fromY")) { if (!r.TryReadAbsent()) m.FromY = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "altitude")) { if (!r.TryReadAbsent()) m.Altitude = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "flightTicks")) { if (!r.TryReadAbsent()) m.FlightTicks = r.ReadDouble(); } else if (r.SpanEquals(__ks, __kl, "radius")) { if (!r.TryReadAbsent()) m.Radius = r.ReadDouble(); } else r.Skip();
            }
        }
    }

    // ----- WaveAnnounceMessage -----
    public struct WaveAnnounceMessage
    {
        /// <summary>
        /// Null until the first present "announcements" array, then emptied and refilled in place.
        /// </summary>
        public List<WaveAnnounceEventMessage> Announcements;

        public static void Clear(ref WaveAnnounceMessage m)
        {
            if (m.Announcements != null) m.Announcements.Clear();
        }

        /// <summary>
        /// Resets, then decodes each announcement through WaveAnnounceEventMessage.Read and appends
        /// it.
        /// </summary>
        public static void Read(ref Client.MsgPackReader r, ref WaveAnnounceMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int __mapsize = r.ReadMapHeader();
            for (int __i = 0; __i < __mapsize; __i++) {
                int __ks, __kl;
                r.ReadStringSpan(out __ks, out __kl);
                // Any other key is skipped. A repeated "announcements" key appends its array to
                // the entries already read.
                if (r.SpanEquals(__ks, __kl, "announcements")) { if (!r.TryReadAbsent()) { if (m.Announcements == null) m.Announcements = new List<WaveAnnounceEventMessage>(); int __n0 = r.ReadArrayHeader(); for (int __i0 = 0; __i0 < __n0; __i0++) { WaveAnnounceEventMessage __e0 = default(WaveAnnounceEventMessage); WaveAnnounceEventMessage.Read(ref r, ref __e0); m.Announcements.Add(__e0); } } } else r.Skip();
            }
        }
    }
}
