/*
 * Decodes server messages from a map of named fields into reusable structs: wave announcements
 * with their spawn arcs, meteor warnings and impacts, server performance stats, and benchmark
 * status with nested placement counts. Each struct pairs a static Clear, which zeroes scalars and
 * empties any list or dictionary but keeps the instance, with a static Read that calls Clear
 * first, returns early when the reader reports the whole value absent, then walks the map header's
 * entries and matches each key by span. Nested structs and list elements are decoded by calling
 * the child type's Read on the same reader, so all Reads advance one shared cursor and must
 * consume exactly one value per key. Unlisted keys go to Skip, and keys missing from the input
 * keep their cleared defaults.
 */
using Perimeter.Client;

#pragma warning disable 0219

namespace Perimeter.Protocol
{
    /// <summary>
    /// Wave announcement decoded by Read below. Every numeric field, counts included, is held as a
    /// double because each is read with ReadDouble. Because this is a struct holding a List,
    /// copying it copies the reference to Arcs, so a later Clear or Read on either copy empties or
    /// refills the list both copies see.
    /// </summary>
    public struct WaveAnnounceEventMessage
    {
        public double WaveNumber;
        public double SecondsUntilSpawn;
        /// <summary>
        /// Stays null until an "arcs" entry with a present value is read; after that Clear only
        /// empties it, so a reused message keeps the same list instance across reads.
        /// </summary>
        public System.Collections.Generic.List<WaveAnnounceArcMessage> Arcs;
        public bool RadarAnnounce;
        public string Theme;
        public double Faction;
        public double Runners;
        public double Brutes;
        public double Spitters;
        public double Bursters;
        public double Stingers;
        public double Lancers;
        public double Outriders;
        public double Ironclads;
        public double Howitzers;
        public double Salvos;
        /// <summary>
        /// Each Has flag records whether its count arrived with a value, so a count of 0.0 can be
        /// told apart from no count. Example: "detonators" mapped to 3 gives HasDetonators true and
        /// Detonators 3; mapped to an absent value gives HasDetonators false and Detonators 0.0; no
        /// "detonators" key leaves both at their Clear values.
        /// </summary>
        public bool HasDetonators;
        public double Detonators;
        public bool HasHarriers;
        public double Harriers;
        public bool HasRivets;
        public double Rivets;
        public bool HasBulwarks;
        public double Bulwarks;
        public bool HasRazors;
        public double Razors;
        public bool HasAnvils;
        public double Anvils;
        public bool HasCrucibles;
        public double Crucibles;
        public double Mark;
        public double SubWaveCount;
        public double SecondaryArcSubWaves;
        /// <summary>
        /// Resets every field so Read can fill only the keys present in the input. Arcs is emptied
        /// rather than set to null, which keeps its allocation for the next read.
        /// </summary>
        public static void Clear(ref WaveAnnounceEventMessage m)
        {
            m.WaveNumber = 0.0;
            m.SecondsUntilSpawn = 0.0;
            // A null list is left null; only a list that already exists is emptied.
            if (m.Arcs != null) m.Arcs.Clear();
            m.RadarAnnounce = false;
            m.Theme = null;
            m.Faction = 0.0;
            m.Runners = 0.0;
            m.Brutes = 0.0;
            m.Spitters = 0.0;
            m.Bursters = 0.0;
            m.Stingers = 0.0;
            m.Lancers = 0.0;
            m.Outriders = 0.0;
            m.Ironclads = 0.0;
            m.Howitzers = 0.0;
            m.Salvos = 0.0;
            m.Detonators = 0.0;
            m.HasDetonators = false;
            m.Harriers = 0.0;
            m.HasHarriers = false;
            m.Rivets = 0.0;
            m.HasRivets = false;
            m.Bulwarks = 0.0;
            m.HasBulwarks = false;
            m.Razors = 0.0;
            m.HasRazors = false;
            m.Anvils = 0.0;
            m.HasAnvils = false;
            m.Crucibles = 0.0;
            m.HasCrucibles = false;
            m.Mark = 0.0;
            m.SubWaveCount = 0.0;
            m.SecondaryArcSubWaves = 0.0;
        }

        /// <summary>
        /// Fills m from the reader's current value. Clear runs first, so fields whose keys are
        /// missing end up at zero, false or null rather than keeping values from an earlier message
        /// decoded into the same struct.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref WaveAnnounceEventMessage m)
        {
            Clear(ref m);
            // An absent top-level value leaves m fully cleared and reads no map header.
            if (r.TryReadAbsent()) return;
            // n is the number of key-value pairs; the loop runs once per pair, so each branch must
            // consume exactly one value or the next ReadStringSpan would land on a value instead
            // of a key.
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                // ks and kl come from ReadStringSpan and are compared with SpanEquals against each
                // literal, so matching a key builds no string. The else-if chain stops at the
                // first match; with distinct literals the order affects only how many comparisons
                // run.
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "waveNumber"))
                {
                    // Without the TryReadAbsent check a present key with no value would be handed
                    // to ReadDouble; with it the field simply stays 0.0.
                    if (!r.TryReadAbsent()) m.WaveNumber = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "secondsUntilSpawn"))
                {
                    if (!r.TryReadAbsent()) m.SecondsUntilSpawn = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "arcs"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // The list is created lazily and only when the key has a present value, so
                        // a message without arcs keeps Arcs null after its first decode.
                        if (m.Arcs == null) m.Arcs = new System.Collections.Generic.List<WaveAnnounceArcMessage>();
                        // Elements are appended, not assigned by index, and the list is emptied
                        // only once at the start of Read. If "arcs" appeared twice in one map, say
                        // with 2 and then 3 elements, Arcs would hold all 5.
                        int m0 = r.ReadArrayHeader();
                        for (int j = 0; j < m0; j++)
                        {
                            // A fresh struct per element means each entry is decoded from zero;
                            // the Read call also clears it, and Add stores a copy of the finished
                            // value.
                            var v0 = new WaveAnnounceArcMessage();
                            WaveAnnounceArcMessage.Read(ref r, ref v0);
                            m.Arcs.Add(v0);
                        }
                    }
                }
                else if (r.SpanEquals(ks, kl, "radarAnnounce"))
                {
                    if (!r.TryReadAbsent()) m.RadarAnnounce = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "theme"))
                {
                    // Theme stays null both when the key is missing and when its value is absent;
                    // callers cannot tell those two cases apart.
                    if (!r.TryReadAbsent()) m.Theme = r.ReadString();
                }
                else if (r.SpanEquals(ks, kl, "faction"))
                {
                    if (!r.TryReadAbsent()) m.Faction = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "runners"))
                {
                    if (!r.TryReadAbsent()) m.Runners = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "brutes"))
                {
                    if (!r.TryReadAbsent()) m.Brutes = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "spitters"))
                {
                    if (!r.TryReadAbsent()) m.Spitters = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "bursters"))
                {
                    if (!r.TryReadAbsent()) m.Bursters = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "stingers"))
                {
                    if (!r.TryReadAbsent()) m.Stingers = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "lancers"))
                {
                    if (!r.TryReadAbsent()) m.Lancers = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "outriders"))
                {
                    if (!r.TryReadAbsent()) m.Outriders = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "ironclads"))
                {
                    if (!r.TryReadAbsent()) m.Ironclads = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "howitzers"))
                {
                    if (!r.TryReadAbsent()) m.Howitzers = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "salvos"))
                {
                    if (!r.TryReadAbsent()) m.Salvos = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "detonators"))
                {
                    // The flag is set from TryReadAbsent itself, so a repeated "detonators" key
                    // would overwrite both flag and count with the later entry's state.
                    m.HasDetonators = !r.TryReadAbsent();
                    if (m.HasDetonators) m.Detonators = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "harriers"))
                {
                    m.HasHarriers = !r.TryReadAbsent();
                    if (m.HasHarriers) m.Harriers = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "rivets"))
                {
                    m.HasRivets = !r.TryReadAbsent();
                    if (m.HasRivets) m.Rivets = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "bulwarks"))
                {
                    m.HasBulwarks = !r.TryReadAbsent();
                    if (m.HasBulwarks) m.Bulwarks = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "razors"))
                {
                    m.HasRazors = !r.TryReadAbsent();
                    if (m.HasRazors) m.Razors = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "anvils"))
                {
                    m.HasAnvils = !r.TryReadAbsent();
                    if (m.HasAnvils) m.Anvils = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "crucibles"))
                {
                    m.HasCrucibles = !r.TryReadAbsent();
                    if (m.HasCrucibles) m.Crucibles = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "mark"))
                {
                    // Mark, SubWaveCount and SecondaryArcSubWaves have no Has flag, so a missing
                    // value and an explicit 0 both read as 0.0.
                    if (!r.TryReadAbsent()) m.Mark = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "subWaveCount"))
                {
                    if (!r.TryReadAbsent()) m.SubWaveCount = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "secondaryArcSubWaves"))
                {
                    if (!r.TryReadAbsent()) m.SecondaryArcSubWaves = r.ReadDouble();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// One spawn arc inside a wave announcement, decoded per list element by the wave's Read. All
    /// fields are value types, so copies of this struct are fully independent.
    /// </summary>
    public struct WaveAnnounceArcMessage
    {
        public double Edge;
        public double Angle;
        public bool CoveredByRadar;
        public bool Secondary;
        public double SubWavesFromArc;
        /// <summary>
        /// Only scalars, so clearing is just resetting every field to its zero value.
        /// </summary>
        public static void Clear(ref WaveAnnounceArcMessage m)
        {
            m.Edge = 0.0;
            m.Angle = 0.0;
            m.CoveredByRadar = false;
            m.Secondary = false;
            m.SubWavesFromArc = 0.0;
        }

        /// <summary>
        /// Same pattern as the wave Read: clear, return on an absent value, then read one value per
        /// map entry. The bools CoveredByRadar and Secondary stay false when their key is missing
        /// or absent.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref WaveAnnounceArcMessage m)
        {
            Clear(ref m);
            // This early return is what the wave's Read relies on when an array element itself is
            // absent: the element is still added to Arcs, fully cleared.
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "edge"))
                {
                    if (!r.TryReadAbsent()) m.Edge = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "angle"))
                {
                    if (!r.TryReadAbsent()) m.Angle = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "coveredByRadar"))
                {
                    if (!r.TryReadAbsent()) m.CoveredByRadar = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "secondary"))
                {
                    if (!r.TryReadAbsent()) m.Secondary = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "subWavesFromArc"))
                {
                    if (!r.TryReadAbsent()) m.SubWavesFromArc = r.ReadDouble();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Meteor warning. Coordinates are optional, each paired with a Has flag, while Corridor,
    /// ImpactTick and Exact fall back to zero or false.
    /// </summary>
    public struct MeteorAnnounceMessage
    {
        public double MeteorId;
        public bool HasX;
        public double X;
        public bool HasY;
        public double Y;
        public double Corridor;
        public double ImpactTick;
        public bool Exact;
        /// <summary>
        /// X and Y are reset along with their flags, so a previous message's coordinates cannot
        /// remain visible behind a false flag.
        /// </summary>
        public static void Clear(ref MeteorAnnounceMessage m)
        {
            m.MeteorId = 0.0;
            m.X = 0.0;
            m.HasX = false;
            m.Y = 0.0;
            m.HasY = false;
            m.Corridor = 0.0;
            m.ImpactTick = 0.0;
            m.Exact = false;
        }

        /// <summary>
        /// Decodes the warning fields in any order the map supplies them; a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MeteorAnnounceMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "meteorId"))
                {
                    if (!r.TryReadAbsent()) m.MeteorId = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "x"))
                {
                    // HasX is true only when the "x" key carries a value. Example: {"x": 12} gives
                    // HasX true, X 12, while HasY stays false and Y stays 0.0 if "y" is missing.
                    m.HasX = !r.TryReadAbsent();
                    if (m.HasX) m.X = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "y"))
                {
                    m.HasY = !r.TryReadAbsent();
                    if (m.HasY) m.Y = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "corridor"))
                {
                    if (!r.TryReadAbsent()) m.Corridor = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "impactTick"))
                {
                    if (!r.TryReadAbsent()) m.ImpactTick = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "exact"))
                {
                    // Exact reads as false both when its key is missing and when its value is
                    // absent.
                    if (!r.TryReadAbsent()) m.Exact = r.ReadBool();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Meteor impact. Unlike the announcement, X and Y have no presence flags, so an impact at 0
    /// and an impact with no coordinate decode the same.
    /// </summary>
    public struct MeteorImpactMessage
    {
        public double MeteorId;
        public double X;
        public double Y;
        public double Corridor;
        public static void Clear(ref MeteorImpactMessage m)
        {
            m.MeteorId = 0.0;
            m.X = 0.0;
            m.Y = 0.0;
            m.Corridor = 0.0;
        }

        /// <summary>
        /// Clears first, then fills the four numeric fields; unmatched keys are skipped.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref MeteorImpactMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "meteorId"))
                {
                    if (!r.TryReadAbsent()) m.MeteorId = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "x"))
                {
                    if (!r.TryReadAbsent()) m.X = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "y"))
                {
                    if (!r.TryReadAbsent()) m.Y = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "corridor"))
                {
                    if (!r.TryReadAbsent()) m.Corridor = r.ReadDouble();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Server performance snapshot. Every number is read as a double and defaults to 0.0; TickState
    /// is the only string and defaults to null.
    /// </summary>
    public struct ServerStatsMessage
    {
        public string TickState;
        public double TickRateHz;
        public double TickTargetHz;
        public double TickAvgMs;
        public double TickMaxMs;
        public double TickBudgetMs;
        public double TickGapMaxMs;
        public double LateTicks;
        public double PatchAvgMs;
        public double PatchMaxMs;
        public double CpuPercent;
        public double LoopBusyPercent;
        public double LoopLagP99Ms;
        public double LoopLagMaxMs;
        public double RssMib;
        public double HeapUsedMib;
        public double HeapTotalMib;
        public double GcCount;
        public double GcMs;
        public double Rooms;
        public double Clients;
        public double UptimeS;
        /// <summary>
        /// Resets all fields so a reused stats struct shows zero for any metric omitted from the
        /// newest message.
        /// </summary>
        public static void Clear(ref ServerStatsMessage m)
        {
            m.TickState = null;
            m.TickRateHz = 0.0;
            m.TickTargetHz = 0.0;
            m.TickAvgMs = 0.0;
            m.TickMaxMs = 0.0;
            m.TickBudgetMs = 0.0;
            m.TickGapMaxMs = 0.0;
            m.LateTicks = 0.0;
            m.PatchAvgMs = 0.0;
            m.PatchMaxMs = 0.0;
            m.CpuPercent = 0.0;
            m.LoopBusyPercent = 0.0;
            m.LoopLagP99Ms = 0.0;
            m.LoopLagMaxMs = 0.0;
            m.RssMib = 0.0;
            m.HeapUsedMib = 0.0;
            m.HeapTotalMib = 0.0;
            m.GcCount = 0.0;
            m.GcMs = 0.0;
            m.Rooms = 0.0;
            m.Clients = 0.0;
            m.UptimeS = 0.0;
        }

        /// <summary>
        /// Flat decoder with one branch per field; no nested values or collections are read here.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref ServerStatsMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                // The first comparison in the chain; each further key costs one more SpanEquals
                // call before a match or Skip.
                if (r.SpanEquals(ks, kl, "tickState"))
                {
                    // ReadString allocates only for this value; the keys themselves are matched
                    // without creating strings.
                    if (!r.TryReadAbsent()) m.TickState = r.ReadString();
                }
                else if (r.SpanEquals(ks, kl, "tickRateHz"))
                {
                    if (!r.TryReadAbsent()) m.TickRateHz = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tickTargetHz"))
                {
                    if (!r.TryReadAbsent()) m.TickTargetHz = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tickAvgMs"))
                {
                    if (!r.TryReadAbsent()) m.TickAvgMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tickMaxMs"))
                {
                    if (!r.TryReadAbsent()) m.TickMaxMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tickBudgetMs"))
                {
                    if (!r.TryReadAbsent()) m.TickBudgetMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tickGapMaxMs"))
                {
                    if (!r.TryReadAbsent()) m.TickGapMaxMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "lateTicks"))
                {
                    if (!r.TryReadAbsent()) m.LateTicks = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "patchAvgMs"))
                {
                    if (!r.TryReadAbsent()) m.PatchAvgMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "patchMaxMs"))
                {
                    if (!r.TryReadAbsent()) m.PatchMaxMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "cpuPercent"))
                {
                    if (!r.TryReadAbsent()) m.CpuPercent = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loopBusyPercent"))
                {
                    if (!r.TryReadAbsent()) m.LoopBusyPercent = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loopLagP99Ms"))
                {
                    if (!r.TryReadAbsent()) m.LoopLagP99Ms = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loopLagMaxMs"))
                {
                    if (!r.TryReadAbsent()) m.LoopLagMaxMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "rssMib"))
                {
                    if (!r.TryReadAbsent()) m.RssMib = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "heapUsedMib"))
                {
                    if (!r.TryReadAbsent()) m.HeapUsedMib = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "heapTotalMib"))
                {
                    if (!r.TryReadAbsent()) m.HeapTotalMib = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "gcCount"))
                {
                    if (!r.TryReadAbsent()) m.GcCount = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "gcMs"))
                {
                    if (!r.TryReadAbsent()) m.GcMs = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "rooms"))
                {
                    if (!r.TryReadAbsent()) m.Rooms = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "clients"))
                {
                    if (!r.TryReadAbsent()) m.Clients = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "uptimeS"))
                {
                    if (!r.TryReadAbsent()) m.UptimeS = r.ReadDouble();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Benchmark status. Placement is an embedded struct, so it is cleared and filled in place
    /// through ref rather than replaced.
    /// </summary>
    public struct BenchStatusMessage
    {
        public double Scale;
        public double Seed;
        public bool Seeded;
        public bool Ready;
        public bool ReadyTimedOut;
        public double ReadySeconds;
        public double Tick;
        public double ReadyTick;
        public double LoopsFull;
        public double Loops;
        public double EnemiesAlive;
        public double EnemyTarget;
        public double Launches;
        /// <summary>
        /// Holds a list of structures inside; copying a BenchStatusMessage shares that list between
        /// the copies.
        /// </summary>
        public BenchStatusMessagePlacement Placement;
        /// <summary>
        /// Delegates to the placement's Clear so nested counts and the structures list are reset
        /// together with the top-level fields.
        /// </summary>
        public static void Clear(ref BenchStatusMessage m)
        {
            m.Scale = 0.0;
            m.Seed = 0.0;
            m.Seeded = false;
            m.Ready = false;
            m.ReadyTimedOut = false;
            m.ReadySeconds = 0.0;
            m.Tick = 0.0;
            m.ReadyTick = 0.0;
            m.LoopsFull = 0.0;
            m.Loops = 0.0;
            m.EnemiesAlive = 0.0;
            m.EnemyTarget = 0.0;
            m.Launches = 0.0;
            // Passing ref m.Placement resets the field stored in m itself, not a copy.
            BenchStatusMessagePlacement.Clear(ref m.Placement);
        }

        /// <summary>
        /// Clears everything, then reads the map. Nested placement is decoded by its own Read on
        /// the same reader, which advances the shared cursor past the whole nested map.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref BenchStatusMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "scale"))
                {
                    if (!r.TryReadAbsent()) m.Scale = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "seed"))
                {
                    if (!r.TryReadAbsent()) m.Seed = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "seeded"))
                {
                    // Seeded, Ready and ReadyTimedOut are read as bools and stay false when
                    // missing or absent.
                    if (!r.TryReadAbsent()) m.Seeded = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "ready"))
                {
                    if (!r.TryReadAbsent()) m.Ready = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "readyTimedOut"))
                {
                    if (!r.TryReadAbsent()) m.ReadyTimedOut = r.ReadBool();
                }
                else if (r.SpanEquals(ks, kl, "readySeconds"))
                {
                    if (!r.TryReadAbsent()) m.ReadySeconds = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "tick"))
                {
                    if (!r.TryReadAbsent()) m.Tick = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "readyTick"))
                {
                    if (!r.TryReadAbsent()) m.ReadyTick = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loopsFull"))
                {
                    if (!r.TryReadAbsent()) m.LoopsFull = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loops"))
                {
                    if (!r.TryReadAbsent()) m.Loops = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "enemiesAlive"))
                {
                    if (!r.TryReadAbsent()) m.EnemiesAlive = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "enemyTarget"))
                {
                    if (!r.TryReadAbsent()) m.EnemyTarget = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "launches"))
                {
                    if (!r.TryReadAbsent()) m.Launches = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "placement"))
                {
                    // Placement's Read clears it again before filling, so only the keys in this
                    // nested map survive; an absent value leaves the clear done by the outer
                    // Clear.
                    if (!r.TryReadAbsent()) BenchStatusMessagePlacement.Read(ref r, ref m.Placement);
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Placement summary: plain totals for bases and belts, placed-versus-planned pairs for loops
    /// and units, and a list with one entry per structure type.
    /// </summary>
    public struct BenchStatusMessagePlacement
    {
        public double Bases;
        public BenchPlacementCountMessage Loops;
        public double Belts;
        public BenchPlacementCountMessage Units;
        public System.Collections.Generic.List<BenchStatusMessagePlacementStructure> Structures;
        /// <summary>
        /// Nested counts are cleared through their own Clear; the structures list is emptied but
        /// kept.
        /// </summary>
        public static void Clear(ref BenchStatusMessagePlacement m)
        {
            m.Bases = 0.0;
            BenchPlacementCountMessage.Clear(ref m.Loops);
            m.Belts = 0.0;
            BenchPlacementCountMessage.Clear(ref m.Units);
            if (m.Structures != null) m.Structures.Clear();
        }

        /// <summary>
        /// Decodes a placement map. The loops and units entries recurse into the count decoder;
        /// structures builds a list in the same way as the wave's arcs.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref BenchStatusMessagePlacement m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "bases"))
                {
                    if (!r.TryReadAbsent()) m.Bases = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "loops"))
                {
                    // Writes straight into m.Loops by ref, so no temporary copy is needed.
                    if (!r.TryReadAbsent()) BenchPlacementCountMessage.Read(ref r, ref m.Loops);
                }
                else if (r.SpanEquals(ks, kl, "belts"))
                {
                    if (!r.TryReadAbsent()) m.Belts = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "units"))
                {
                    if (!r.TryReadAbsent()) BenchPlacementCountMessage.Read(ref r, ref m.Units);
                }
                else if (r.SpanEquals(ks, kl, "structures"))
                {
                    if (!r.TryReadAbsent())
                    {
                        // Created on first present value only; afterwards reused and emptied by
                        // Clear.
                        if (m.Structures == null) m.Structures = new System.Collections.Generic.List<BenchStatusMessagePlacementStructure>();
                        // m0 elements follow, each decoded into a fresh struct; as with arcs, a
                        // repeated "structures" key appends rather than replaces.
                        int m0 = r.ReadArrayHeader();
                        for (int j = 0; j < m0; j++)
                        {
                            // Each element starts with a null Refused dictionary, so dictionaries
                            // are never shared between list entries.
                            var v0 = new BenchStatusMessagePlacementStructure();
                            BenchStatusMessagePlacementStructure.Read(ref r, ref v0);
                            m.Structures.Add(v0);
                        }
                    }
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Pair of counts reused for both loops and units; a missing key leaves its count at 0.0.
    /// </summary>
    public struct BenchPlacementCountMessage
    {
        public double Placed;
        public double Planned;
        public static void Clear(ref BenchPlacementCountMessage m)
        {
            m.Placed = 0.0;
            m.Planned = 0.0;
        }

        /// <summary>
        /// Same clear-then-read pattern; extra keys are skipped so a wider count object still
        /// decodes.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref BenchPlacementCountMessage m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "placed"))
                {
                    if (!r.TryReadAbsent()) m.Placed = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "planned"))
                {
                    if (!r.TryReadAbsent()) m.Planned = r.ReadDouble();
                }
                else { r.Skip(); }
            }
        }

    }

    /// <summary>
    /// Per-structure placement result. Type is read as a number, and Refused maps string keys to
    /// numeric values.
    /// </summary>
    public struct BenchStatusMessagePlacementStructure
    {
        public double Placed;
        public double Planned;
        public double Type;
        public System.Collections.Generic.Dictionary<string, double> Refused;
        /// <summary>
        /// Refused is emptied rather than dropped, mirroring how the lists are handled.
        /// </summary>
        public static void Clear(ref BenchStatusMessagePlacementStructure m)
        {
            m.Placed = 0.0;
            m.Planned = 0.0;
            m.Type = 0.0;
            if (m.Refused != null) m.Refused.Clear();
        }

        /// <summary>
        /// Decodes one list element; the structures loop in the placement Read calls this once per
        /// array item.
        /// </summary>
        public static void Read(ref MsgPackReader r, ref BenchStatusMessagePlacementStructure m)
        {
            Clear(ref m);
            if (r.TryReadAbsent()) return;
            int n = r.ReadMapHeader();
            for (int i = 0; i < n; i++)
            {
                int ks, kl;
                r.ReadStringSpan(out ks, out kl);
                if (r.SpanEquals(ks, kl, "placed"))
                {
                    if (!r.TryReadAbsent()) m.Placed = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "planned"))
                {
                    if (!r.TryReadAbsent()) m.Planned = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "type"))
                {
                    if (!r.TryReadAbsent()) m.Type = r.ReadDouble();
                }
                else if (r.SpanEquals(ks, kl, "refused"))
                {
                    // An absent value leaves Refused as it was after Clear: null on a fresh
                    // element, or empty on a reused one.
                    if (!r.TryReadAbsent())
                    {
                        if (m.Refused == null) m.Refused = new System.Collections.Generic.Dictionary<string, double>();
                        // Refused is read as its own map; keys here are turned into strings
                        // because they become dictionary keys.
                        int m0 = r.ReadMapHeader();
                        for (int j = 0; j < m0; j++)
                        {
                            string k0 = r.ReadString();
                            // An absent value is stored as 0.0 instead of being left out, so the
                            // key still appears in Refused. Example: {"a": 2, "b": absent} gives
                            // Refused["a"] = 2 and Refused["b"] = 0.0. The indexer assignment
                            // means a repeated key keeps its last value rather than throwing.
                            m.Refused[k0] = r.TryReadAbsent() ? 0.0 : r.ReadDouble();
                        }
                    }
                }
                else { r.Skip(); }
            }
        }

    }

}
#pragma warning restore 0219
