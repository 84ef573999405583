/*
 * Decodes server event payloads from a MsgPackReader into value-type message structs that a caller
 * can keep and refill. Each struct pairs a static Clear with a static Read that first clears it,
 * returns early when the reader reports an absent value, then walks a key/value map in whatever
 * order the keys arrive and skips unknown keys. Container messages decode each list element by
 * calling the element struct's own Read on the same reader, so the reader's position carries
 * through the nested calls. Lists are created on first use and only emptied afterwards, so
 * refilling one instance reuses them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Colyseus;
using Perimeter.Client;

namespace Perimeter.Protocol
{
    /// <summary>
    /// One decoded event with four kinds of field data: three ids and a mount and barrel value that
    /// may be missing and so carry Has flags, plus a from and to coordinate pair that falls back to
    /// 0 when missing.
    /// </summary>
    public struct RunnerPulseEventMessage {
        /// <summary>
        /// Each Has flag is true only when its key appeared with a non-absent value in the last
        /// Read; when false, the paired value is the 0 left by Clear, never a stale value.
        /// </summary>
        public bool HasEnemyId; public double EnemyId;
        public bool HasEnemyType; public double EnemyType;
        public bool HasTargetId; public double TargetId;
        /// <summary>
        /// Coordinates have no Has flag, so a missing key and an explicit 0 decode to the same
        /// value.
        /// </summary>
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public bool HasMount; public double Mount;
        public bool HasBarrel; public double Barrel;

        /// <summary>
        /// Resets every field, flags included, so a struct reused across Read calls never keeps a
        /// value from an earlier message whose key is missing from the current one.
        /// </summary>
        public static void Clear(ref RunnerPulseEventMessage m)
        {
            m.EnemyId = 0; m.HasEnemyId = false;
            m.EnemyType = 0; m.HasEnemyType = false;
            m.TargetId = 0; m.HasTargetId = false;
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.Mount = 0; m.HasMount = false;
            m.Barrel = 0; m.HasBarrel = false;
        }

        /// <summary>
        /// Fills m from the map at the reader's current position. For example, a map {"enemyId": 7,
        /// "fromX": 1.5, "other": ...} gives HasEnemyId true, EnemyId 7, FromX 1.5, every other
        /// field 0, and "other" passed over by Skip.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref RunnerPulseEventMessage m)
        {
            Clear(ref m);
            // When the whole message is absent, m stays in its cleared state and no map header is
            // consumed.
            if (r.TryReadAbsent()) return;
            // The header count drives the loop, so exactly that many key/value pairs are consumed
            // whether or not their keys are known.
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                // The key is obtained as two ints that SpanEquals then compares against each
                // literal, so matching a key creates no string.
                r.ReadStringSpan(out int ks, out int kl);
                // The value is read only when TryReadAbsent reports it present; otherwise the
                // field keeps its cleared 0. If a key appears twice, the later pair overwrites the
                // earlier one, and the Skip in the final branch keeps unknown keys from
                // misaligning the reader.
                if (r.SpanEquals(ks, kl, "enemyId")) { m.HasEnemyId = !r.TryReadAbsent(); if (m.HasEnemyId) m.EnemyId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "enemyType")) { m.HasEnemyType = !r.TryReadAbsent(); if (m.HasEnemyType) m.EnemyType = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "targetId")) { m.HasTargetId = !r.TryReadAbsent(); if (m.HasTargetId) m.TargetId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "fromX")) { if (!r.TryReadAbsent()) m.FromX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "fromY")) { if (!r.TryReadAbsent()) m.FromY = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "mount")) { m.HasMount = !r.TryReadAbsent(); if (m.HasMount) m.Mount = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "barrel")) { m.HasBarrel = !r.TryReadAbsent(); if (m.HasBarrel) m.Barrel = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of impact events read from the "impacts" key.
    /// </summary>
    public struct RunnerPulseImpactsMessage {
        /// <summary>
        /// Null until a message containing a non-absent "impacts" key is read; after that the same
        /// list instance is kept and emptied by Clear, so consumers must handle both null and
        /// empty.
        /// </summary>
        public List<RunnerPulseImpactEventMessage> Impacts;

        /// <summary>
        /// Empties the list but keeps the instance, so its capacity survives for the next Read; a
        /// null list stays null.
        /// </summary>
        public static void Clear(ref RunnerPulseImpactsMessage m)
        {
            m.Impacts?.Clear();
        }

        /// <summary>
        /// Decodes the batch; missing "impacts" leaves the list as Clear left it, null or empty.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref RunnerPulseImpactsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // The list is created only when the key is present and not absent, so a present
                // but empty array yields an empty list rather than null. The array header count
                // runs down to 0, so a count of 3 gives three Read and Add calls. Each element is
                // decoded into a fresh default local and then copied into the list as a struct
                // value. A repeated "impacts" key appends to the same list, because Clear runs
                // only once at the start.
                if (r.SpanEquals(ks, kl, "impacts")) { if (!r.TryReadAbsent()) { if (m.Impacts == null) m.Impacts = new List<RunnerPulseImpactEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(RunnerPulseImpactEventMessage); RunnerPulseImpactEventMessage.Read(ref r, ref el); m.Impacts.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One impact inside a pulse impacts batch: an id and a mount value that may be missing and so
    /// carry flags, plus an x and y pair that defaults to 0.
    /// </summary>
    public struct RunnerPulseImpactEventMessage {
        public bool HasEnemyId; public double EnemyId;
        public bool HasMount; public double Mount;
        public double X;
        public double Y;

        /// <summary>
        /// Resets the flags with their values so an element reused outside a list also starts
        /// empty.
        /// </summary>
        public static void Clear(ref RunnerPulseImpactEventMessage m)
        {
            m.EnemyId = 0; m.HasEnemyId = false;
            m.Mount = 0; m.HasMount = false;
            m.X = 0;
            m.Y = 0;
        }

        /// <summary>
        /// Decodes one array element; on an absent element it returns the cleared struct, which the
        /// caller still adds to its list.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref RunnerPulseImpactEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Same pattern as the pulse event: each flag records presence, values are read
                // only when present, and keys "x" and "y" fill X and Y.
                if (r.SpanEquals(ks, kl, "enemyId")) { m.HasEnemyId = !r.TryReadAbsent(); if (m.HasEnemyId) m.EnemyId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "mount")) { m.HasMount = !r.TryReadAbsent(); if (m.HasMount) m.Mount = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of charge events read from the "charges" key, with the same lazy creation and reuse of
    /// the list as the other batches.
    /// </summary>
    public struct ColossusChargesMessage {
        /// <summary>
        /// Null until the first message carrying a non-absent "charges" key; afterwards it is
        /// emptied in place on every Read.
        /// </summary>
        public List<ColossusChargeEventMessage> Charges;

        /// <summary>
        /// Keeps the list instance so repeated decoding reuses its storage.
        /// </summary>
        public static void Clear(ref ColossusChargesMessage m)
        {
            m.Charges?.Clear();
        }

        /// <summary>
        /// A message without a "charges" key leaves the list null or empty depending on earlier
        /// calls.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref ColossusChargesMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Elements are decoded in array order and appended, so list order matches wire
                // order; a second "charges" key in one map appends after the first key's elements.
                if (r.SpanEquals(ks, kl, "charges")) { if (!r.TryReadAbsent()) { if (m.Charges == null) m.Charges = new List<ColossusChargeEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(ColossusChargeEventMessage); ColossusChargeEventMessage.Read(ref r, ref el); m.Charges.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One charge event; all three fields are plain doubles with no presence flags.
    /// </summary>
    public struct ColossusChargeEventMessage {
        /// <summary>
        /// Decoded as a double even though the field holds an id, so a missing key gives 0.
        /// </summary>
        public double EnemyId;
        /// <summary>
        /// StartTick and DurationTicks are stored exactly as sent; nothing here combines them, so a
        /// start of 100 and a duration of 30 stay 100 and 30.
        /// </summary>
        public double StartTick;
        public double DurationTicks;

        /// <summary>
        /// Resets all three fields to 0 before any decoding.
        /// </summary>
        public static void Clear(ref ColossusChargeEventMessage m)
        {
            m.EnemyId = 0;
            m.StartTick = 0;
            m.DurationTicks = 0;
        }

        /// <summary>
        /// Decodes one charge element, with absent values leaving their fields at 0.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref ColossusChargeEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Each branch reads a double only for a present value, and the Skip branch
                // consumes any other key's value.
                if (r.SpanEquals(ks, kl, "enemyId")) { if (!r.TryReadAbsent()) m.EnemyId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "startTick")) { if (!r.TryReadAbsent()) m.StartTick = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "durationTicks")) { if (!r.TryReadAbsent()) m.DurationTicks = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of charge events read from the "charges" key, decoded the same way as the colossus
    /// batch but into a different element type.
    /// </summary>
    public struct SpiderExperimentalChargesMessage {
        /// <summary>
        /// Same lifecycle as the other batch lists: null until first filled, then emptied and
        /// reused.
        /// </summary>
        public List<SpiderExperimentalChargeEventMessage> Charges;

        /// <summary>
        /// Empties the list without releasing it.
        /// </summary>
        public static void Clear(ref SpiderExperimentalChargesMessage m)
        {
            m.Charges?.Clear();
        }

        /// <summary>
        /// Decodes the batch; only the "charges" key is consumed into data.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref SpiderExperimentalChargesMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // A present empty array still creates the list, so after that call it is empty
                // rather than null.
                if (r.SpanEquals(ks, kl, "charges")) { if (!r.TryReadAbsent()) { if (m.Charges == null) m.Charges = new List<SpiderExperimentalChargeEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(SpiderExperimentalChargeEventMessage); SpiderExperimentalChargeEventMessage.Read(ref r, ref el); m.Charges.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One charge event carrying only an id and a start tick, both defaulting to 0 when missing.
    /// </summary>
    public struct SpiderExperimentalChargeEventMessage {
        public double EnemyId;
        public double StartTick;

        /// <summary>
        /// Clears both fields so a reused element holds nothing from a prior message.
        /// </summary>
        public static void Clear(ref SpiderExperimentalChargeEventMessage m)
        {
            m.EnemyId = 0;
            m.StartTick = 0;
        }

        /// <summary>
        /// Decodes one element; keys other than "enemyId" and "startTick" are skipped.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref SpiderExperimentalChargeEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Fields are read only when present, leaving missing ones at the 0 set by Clear.
                if (r.SpanEquals(ks, kl, "enemyId")) { if (!r.TryReadAbsent()) m.EnemyId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "startTick")) { if (!r.TryReadAbsent()) m.StartTick = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of beam events read from the "beams" key.
    /// </summary>
    public struct SpiderExperimentalBeamsMessage {
        /// <summary>
        /// Created lazily on the first non-absent "beams" key and reused after that.
        /// </summary>
        public List<SpiderExperimentalBeamEventMessage> Beams;

        /// <summary>
        /// Keeps list capacity across decodes.
        /// </summary>
        public static void Clear(ref SpiderExperimentalBeamsMessage m)
        {
            m.Beams?.Clear();
        }

        /// <summary>
        /// Decodes the batch; the element struct's Read advances the shared reader past each
        /// element.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref SpiderExperimentalBeamsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Repeated "beams" keys in one map accumulate into one list, since the list is
                // emptied only before the loop.
                if (r.SpanEquals(ks, kl, "beams")) { if (!r.TryReadAbsent()) { if (m.Beams == null) m.Beams = new List<SpiderExperimentalBeamEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(SpiderExperimentalBeamEventMessage); SpiderExperimentalBeamEventMessage.Read(ref r, ref el); m.Beams.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One beam event whose seven fields are read from keys of the same names in lower camel case,
    /// all as doubles with 0 as the default.
    /// </summary>
    public struct SpiderExperimentalBeamEventMessage {
        public double EnemyId;
        public double Cx;
        public double Cy;
        public double Aim;
        public double Sx;
        public double Sy;
        public double StartTick;

        /// <summary>
        /// Resets all seven fields so that keys missing from a message read as 0.
        /// </summary>
        public static void Clear(ref SpiderExperimentalBeamEventMessage m)
        {
            m.EnemyId = 0;
            m.Cx = 0;
            m.Cy = 0;
            m.Aim = 0;
            m.Sx = 0;
            m.Sy = 0;
            m.StartTick = 0;
        }

        /// <summary>
        /// Decodes one beam; for example {"cx": 4, "aim": 1.2} sets Cx to 4 and Aim to 1.2 and
        /// leaves the other five fields at 0.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref SpiderExperimentalBeamEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Key order on the wire does not matter, because every pair is checked against
                // every known key.
                if (r.SpanEquals(ks, kl, "enemyId")) { if (!r.TryReadAbsent()) m.EnemyId = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "cx")) { if (!r.TryReadAbsent()) m.Cx = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "cy")) { if (!r.TryReadAbsent()) m.Cy = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "aim")) { if (!r.TryReadAbsent()) m.Aim = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "sx")) { if (!r.TryReadAbsent()) m.Sx = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "sy")) { if (!r.TryReadAbsent()) m.Sy = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "startTick")) { if (!r.TryReadAbsent()) m.StartTick = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of mortar shot events read from the "shots" key.
    /// </summary>
    public struct MortarShotsMessage {
        /// <summary>
        /// Null before the first decode that sees a non-absent "shots" key.
        /// </summary>
        public List<MortarShotEventMessage> Shots;

        /// <summary>
        /// Empties the shot list in place.
        /// </summary>
        public static void Clear(ref MortarShotsMessage m)
        {
            m.Shots?.Clear();
        }

        /// <summary>
        /// Decodes the batch, leaving the list untouched apart from clearing when the key is
        /// missing.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MortarShotsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Appends one element per array entry, in wire order.
                if (r.SpanEquals(ks, kl, "shots")) { if (!r.TryReadAbsent()) { if (m.Shots == null) m.Shots = new List<MortarShotEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(MortarShotEventMessage); MortarShotEventMessage.Read(ref r, ref el); m.Shots.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One shot event; every field is a double defaulting to 0, including Mortar and Barrel.
    /// </summary>
    public struct MortarShotEventMessage {
        public double Mortar;
        public double X;
        public double Y;
        public double FlightTicks;
        public double Barrel;

        /// <summary>
        /// Resets the five fields before decoding.
        /// </summary>
        public static void Clear(ref MortarShotEventMessage m)
        {
            m.Mortar = 0;
            m.X = 0;
            m.Y = 0;
            m.FlightTicks = 0;
            m.Barrel = 0;
        }

        /// <summary>
        /// Decodes one shot, with keys "x" and "y" filling X and Y.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MortarShotEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // A present value is read as a double; an absent one leaves the cleared 0.
                if (r.SpanEquals(ks, kl, "mortar")) { if (!r.TryReadAbsent()) m.Mortar = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "flightTicks")) { if (!r.TryReadAbsent()) m.FlightTicks = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "barrel")) { if (!r.TryReadAbsent()) m.Barrel = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch holding two independent lists, arcs and splashes, that a single map can carry
    /// together.
    /// </summary>
    public struct PrismHitsMessage {
        /// <summary>
        /// Filled from the "arcs" key; may be null until an arcs array has been read.
        /// </summary>
        public List<PrismArcEventMessage> Arcs;
        /// <summary>
        /// Filled from the "splashes" key; its null or empty state is independent of Arcs.
        /// </summary>
        public List<PrismSplashEventMessage> Splashes;

        /// <summary>
        /// Empties both lists so neither keeps entries from the previous message.
        /// </summary>
        public static void Clear(ref PrismHitsMessage m)
        {
            m.Arcs?.Clear();
            m.Splashes?.Clear();
        }

        /// <summary>
        /// Decodes both lists from one map; if only "arcs" is sent, Splashes stays null or empty.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref PrismHitsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Each list is created only when its own key is present, so one message can leave
                // Arcs populated and Splashes null.
                if (r.SpanEquals(ks, kl, "arcs")) { if (!r.TryReadAbsent()) { if (m.Arcs == null) m.Arcs = new List<PrismArcEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(PrismArcEventMessage); PrismArcEventMessage.Read(ref r, ref el); m.Arcs.Add(el); } } }
                else if (r.SpanEquals(ks, kl, "splashes")) { if (!r.TryReadAbsent()) { if (m.Splashes == null) m.Splashes = new List<PrismSplashEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(PrismSplashEventMessage); PrismSplashEventMessage.Read(ref r, ref el); m.Splashes.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One arc event with from and to coordinates, each defaulting to 0.
    /// </summary>
    public struct PrismArcEventMessage {
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;

        /// <summary>
        /// Resets all four coordinates.
        /// </summary>
        public static void Clear(ref PrismArcEventMessage m)
        {
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
        }

        /// <summary>
        /// Decodes one arc element; unknown keys are passed to Skip.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref PrismArcEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Present values are read as doubles; absent ones stay 0.
                if (r.SpanEquals(ks, kl, "fromX")) { if (!r.TryReadAbsent()) m.FromX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "fromY")) { if (!r.TryReadAbsent()) m.FromY = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One splash event with a position and a radius, each defaulting to 0.
    /// </summary>
    public struct PrismSplashEventMessage {
        public double X;
        public double Y;
        public double Radius;

        /// <summary>
        /// Resets the position and radius.
        /// </summary>
        public static void Clear(ref PrismSplashEventMessage m)
        {
            m.X = 0;
            m.Y = 0;
            m.Radius = 0;
        }

        /// <summary>
        /// Decodes one splash element.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref PrismSplashEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Keys "x" and "y" fill X and Y, and "radius" fills Radius.
                if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "radius")) { if (!r.TryReadAbsent()) m.Radius = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of mortar impact events read from the "impacts" key; its element type differs from the
    /// pulse impacts batch.
    /// </summary>
    public struct MortarImpactsMessage {
        /// <summary>
        /// Null until first filled, then reused.
        /// </summary>
        public List<MortarImpactEventMessage> Impacts;

        /// <summary>
        /// Empties the impact list without releasing it.
        /// </summary>
        public static void Clear(ref MortarImpactsMessage m)
        {
            m.Impacts?.Clear();
        }

        /// <summary>
        /// Decodes the batch in the same way as the other single-list messages.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MortarImpactsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Each array entry becomes one appended element, even when the entry itself is
                // absent and decodes to all zeros.
                if (r.SpanEquals(ks, kl, "impacts")) { if (!r.TryReadAbsent()) { if (m.Impacts == null) m.Impacts = new List<MortarImpactEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(MortarImpactEventMessage); MortarImpactEventMessage.Read(ref r, ref el); m.Impacts.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One mortar impact; all five fields are doubles defaulting to 0.
    /// </summary>
    public struct MortarImpactEventMessage {
        public double Mortar;
        public double X;
        public double Y;
        public double Radius;
        public double Plasma;

        /// <summary>
        /// Resets the five fields.
        /// </summary>
        public static void Clear(ref MortarImpactEventMessage m)
        {
            m.Mortar = 0;
            m.X = 0;
            m.Y = 0;
            m.Radius = 0;
            m.Plasma = 0;
        }

        /// <summary>
        /// Decodes one impact; for example {"x": 10, "y": 20, "radius": 3} leaves Mortar and Plasma
        /// at 0.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MortarImpactEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Unmatched keys fall through to Skip so later pairs stay aligned.
                if (r.SpanEquals(ks, kl, "mortar")) { if (!r.TryReadAbsent()) m.Mortar = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "radius")) { if (!r.TryReadAbsent()) m.Radius = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "plasma")) { if (!r.TryReadAbsent()) m.Plasma = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of destroyed-structure entries read from the "destroyed" key.
    /// </summary>
    public struct StructureDestroyedMessage {
        /// <summary>
        /// Null until a non-absent "destroyed" key has been read.
        /// </summary>
        public List<StructureDestroyedMessageDestroyed> Destroyed;

        /// <summary>
        /// Empties the list in place.
        /// </summary>
        public static void Clear(ref StructureDestroyedMessage m)
        {
            m.Destroyed?.Clear();
        }

        /// <summary>
        /// Decodes the batch; missing keys leave the list as Clear left it.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StructureDestroyedMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Appends one entry per array element, in wire order.
                if (r.SpanEquals(ks, kl, "destroyed")) { if (!r.TryReadAbsent()) { if (m.Destroyed == null) m.Destroyed = new List<StructureDestroyedMessageDestroyed>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(StructureDestroyedMessageDestroyed); StructureDestroyedMessageDestroyed.Read(ref r, ref el); m.Destroyed.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One destroyed-structure entry whose id, type and position are all doubles defaulting to 0.
    /// </summary>
    public struct StructureDestroyedMessageDestroyed {
        public double Id;
        public double Type;
        public double X;
        public double Y;

        /// <summary>
        /// Resets all four fields.
        /// </summary>
        public static void Clear(ref StructureDestroyedMessageDestroyed m)
        {
            m.Id = 0;
            m.Type = 0;
            m.X = 0;
            m.Y = 0;
        }

        /// <summary>
        /// Decodes one entry, with keys "id", "type", "x" and "y" filling Id, Type, X and Y.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StructureDestroyedMessageDestroyed m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Because Id has no presence flag, an entry that omits "id" decodes with Id 0.
                if (r.SpanEquals(ks, kl, "id")) { if (!r.TryReadAbsent()) m.Id = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "type")) { if (!r.TryReadAbsent()) m.Type = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of death blast events read from the "blasts" key.
    /// </summary>
    public struct StructureDeathBlastsMessage {
        /// <summary>
        /// Null before the first non-absent "blasts" key, then reused.
        /// </summary>
        public List<StructureDeathBlastEventMessage> Blasts;

        /// <summary>
        /// Empties the blast list without releasing it.
        /// </summary>
        public static void Clear(ref StructureDeathBlastsMessage m)
        {
            m.Blasts?.Clear();
        }

        /// <summary>
        /// Decodes the batch.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StructureDeathBlastsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Repeated "blasts" keys within one map append into the same list.
                if (r.SpanEquals(ks, kl, "blasts")) { if (!r.TryReadAbsent()) { if (m.Blasts == null) m.Blasts = new List<StructureDeathBlastEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(StructureDeathBlastEventMessage); StructureDeathBlastEventMessage.Read(ref r, ref el); m.Blasts.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One blast event with type, position, rotation and radius, all doubles defaulting to 0.
    /// </summary>
    public struct StructureDeathBlastEventMessage {
        public double Type;
        public double X;
        public double Y;
        public double Rot;
        public double Radius;

        /// <summary>
        /// Resets the five fields.
        /// </summary>
        public static void Clear(ref StructureDeathBlastEventMessage m)
        {
            m.Type = 0;
            m.X = 0;
            m.Y = 0;
            m.Rot = 0;
            m.Radius = 0;
        }

        /// <summary>
        /// Decodes one blast; the key "rot" fills Rot.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StructureDeathBlastEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // Missing or absent values keep the 0 from Clear.
                if (r.SpanEquals(ks, kl, "type")) { if (!r.TryReadAbsent()) m.Type = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "x")) { if (!r.TryReadAbsent()) m.X = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "y")) { if (!r.TryReadAbsent()) m.Y = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "rot")) { if (!r.TryReadAbsent()) m.Rot = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "radius")) { if (!r.TryReadAbsent()) m.Radius = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// Batch of launch events read from the "launches" key.
    /// </summary>
    public struct StrategicLaunchesMessage {
        /// <summary>
        /// Null until first filled, then emptied and reused.
        /// </summary>
        public List<StrategicLaunchEventMessage> Launches;

        /// <summary>
        /// Empties the launch list in place.
        /// </summary>
        public static void Clear(ref StrategicLaunchesMessage m)
        {
            m.Launches?.Clear();
        }

        /// <summary>
        /// Decodes the batch, skipping every key except "launches".
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StrategicLaunchesMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // A present empty array creates an empty list, while a missing key leaves the list
                // as Clear left it.
                if (r.SpanEquals(ks, kl, "launches")) { if (!r.TryReadAbsent()) { if (m.Launches == null) m.Launches = new List<StrategicLaunchEventMessage>(); for (int x = r.ReadArrayHeader(); x > 0; x--) { var el = default(StrategicLaunchEventMessage); StrategicLaunchEventMessage.Read(ref r, ref el); m.Launches.Add(el); } } }
                else { r.Skip(); }
            }
        }
    }

    /// <summary>
    /// One launch event with launcher id and type, start and end coordinates, flight ticks and
    /// blast radius, all doubles defaulting to 0.
    /// </summary>
    public struct StrategicLaunchEventMessage {
        public double Launcher;
        public double LauncherType;
        public double FromX;
        public double FromY;
        public double ToX;
        public double ToY;
        public double FlightTicks;
        public double BlastRadius;

        /// <summary>
        /// Resets all eight fields.
        /// </summary>
        public static void Clear(ref StrategicLaunchEventMessage m)
        {
            m.Launcher = 0;
            m.LauncherType = 0;
            m.FromX = 0;
            m.FromY = 0;
            m.ToX = 0;
            m.ToY = 0;
            m.FlightTicks = 0;
            m.BlastRadius = 0;
        }

        /// <summary>
        /// Decodes one launch; nothing here derives values, so FlightTicks and BlastRadius are
        /// stored exactly as sent.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref StrategicLaunchEventMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            var count = r.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                r.ReadStringSpan(out int ks, out int kl);
                // The key "launcherType" is checked separately from "launcher", so the two fields
                // never overwrite each other.
                if (r.SpanEquals(ks, kl, "launcher")) { if (!r.TryReadAbsent()) m.Launcher = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "launcherType")) { if (!r.TryReadAbsent()) m.LauncherType = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "fromX")) { if (!r.TryReadAbsent()) m.FromX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "fromY")) { if (!r.TryReadAbsent()) m.FromY = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toX")) { if (!r.TryReadAbsent()) m.ToX = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "toY")) { if (!r.TryReadAbsent()) m.ToY = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "flightTicks")) { if (!r.TryReadAbsent()) m.FlightTicks = r.ReadDouble(); }
                else if (r.SpanEquals(ks, kl, "blastRadius")) { if (!r.TryReadAbsent()) m.BlastRadius = r.ReadDouble(); }
                else { r.Skip(); }
            }
        }
    }

}
