/*
 * Turns raw server message bytes into client-side values and declares the Colyseus schema classes
 * that mirror the synchronized room state. Every reader wraps the slice of count bytes starting at
 * offset in a new MsgPackReader. It then either hands that reader to the target type's static
 * Read, which fills the caller's message through a ref parameter, or decodes a flat number array
 * or a list of launches itself. The number-array readers reuse a caller-owned double array across
 * calls and return how many leading entries belong to the current message. The schema classes
 * carry no logic: the Colyseus decoder fills their fields by the index in each Type attribute, and
 * GameState links the other classes through map and ref fields.
 */
using System.Collections.Generic;
using Colyseus.Schema;
using UnityEngine.Scripting;

namespace Perimeter.Protocol
{
    /// <summary>
    /// Stateless helpers with no static fields: each call builds its own local reader, so calls can
    /// come in any order and one call never affects the next.
    /// </summary>
    public static class ServerMessageReaders
    {
        /// <summary>
        /// Decodes a command result from buffer. The message is passed by ref so Read can update
        /// the caller's existing variable rather than return a new value, which lets a caller keep
        /// one variable across many messages.
        /// </summary>
        public static void ReadCommandResult(
            byte[] buffer,
            int offset,
            int count,
            ref CommandResultMessage message)
        {
            // The reader is a local value made per call and limited to offset and count, so read
            // position never carries over from an earlier message and bytes outside the slice are
            // not part of the decode.
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            // All decoding rules for this message, including field order and absent values, live
            // in CommandResultMessage.Read; this method only supplies the reader.
            CommandResultMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Same pattern as ReadCommandResult, with PingPlacedMessage.Read doing the field work.
        /// </summary>
        public static void ReadPingPlaced(
            byte[] buffer,
            int offset,
            int count,
            ref PingPlacedMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            PingPlacedMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// The target type here is ChatLine rather than a type named after the message, so a change
        /// to ChatLine.Read changes how posted chat decodes.
        /// </summary>
        public static void ReadChatPosted(
            byte[] buffer,
            int offset,
            int count,
            ref ChatLine message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            ChatLine.Read(ref reader, ref message);
        }
        /// <summary>
        /// Decodes a history payload in one call; any per-line decoding happens inside
        /// ChatHistoryMessage.Read.
        /// </summary>
        public static void ReadChatHistory(
            byte[] buffer,
            int offset,
            int count,
            ref ChatHistoryMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            ChatHistoryMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Decodes a flat array of numbers into values and returns how many leading entries are
        /// valid. Example: values null and a 10-element array gives a new 64-slot array with
        /// entries 0 to 9 filled and 10 returned. A following 100-element message replaces it with
        /// a 100-slot array and returns 100.
        /// </summary>
        public static int ReadBeltItems(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            // When TryReadAbsent reports true, the whole payload counts as empty: 0 is returned
            // and values is left untouched, even when it is still null.
            if (reader.TryReadAbsent()) return 0;
            // The array header gives the element count that drives both the growth check and the
            // loop.
            var length = reader.ReadArrayHeader();
            // The array is reallocated only when null or shorter than length, and then to at least
            // 64 slots, so small messages share one buffer. Replacing the array drops old
            // contents, which does no harm because every slot below length is written in the loop.
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            // Each element is checked for absence before reading. An absent element becomes 0
            // instead of being skipped, so each index still lines up with its position in the
            // server's array.
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            // Only the first length slots come from this message. Slots past it keep values from
            // earlier calls or zeros from allocation, so callers must bound their loops by this
            // return value and not by values.Length.
            return length;
        }
        /// <summary>
        /// Identical decoding to ReadBeltItems: absent payload returns 0, values grows to at least
        /// 64 slots when too small, and absent elements read as 0.
        /// </summary>
        public static int ReadSplitterTransits(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            // A caller that passes one shared array to several of these readers gets it
            // reallocated by whichever message first needs more slots.
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Same flat-number decoding as ReadBeltItems. The return value, not the array length, says
        /// how many entries this message supplied.
        /// </summary>
        public static int ReadCommanderBuildBeams(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Same decoding as ReadBeltItems; an empty array header returns 0 without touching or
        /// allocating values, as long as values is not null.
        /// </summary>
        public static int ReadReclaimBeams(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Same flat-number decoding as ReadBeltItems, with the same 64-slot minimum allocation.
        /// </summary>
        public static int ReadRepairLatheBeams(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Same decoding as ReadBeltItems; a count of 0 from an absent payload and from an empty
        /// array look the same to the caller.
        /// </summary>
        public static int ReadRepairBeams(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Same decoding as ReadBeltItems. The caller's array is replaced only when it is null or
        /// too short for this message.
        /// </summary>
        public static int ReadBeamFire(byte[] buffer, int offset, int count, ref double[] values)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return 0;
            var length = reader.ReadArrayHeader();
            if (values == null || values.Length < length) values = new double[System.Math.Max(length, 64)];
            for (var index = 0; index < length; index++) values[index] = reader.TryReadAbsent() ? 0 : reader.ReadDouble();
            return length;
        }
        /// <summary>
        /// Fills a caller-owned list instead of an array, so into must not be null: Clear is called
        /// on it before anything else.
        /// </summary>
        public static void ReadInterceptorLaunch(
            byte[] buffer,
            int offset,
            int count,
            List<InterceptorLaunchMessage> into)
        {
            // Clearing before the absence check means an absent payload leaves the list empty
            // rather than holding the previous message's launches.
            into.Clear();
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            if (reader.TryReadAbsent()) return;
            // The list grows through Add, so there is no minimum size or reuse of slots as with
            // the number-array readers.
            var length = reader.ReadArrayHeader();
            for (var index = 0; index < length; index++)
            {
                // Each element starts from a fresh default value, so fields read for one launch
                // cannot carry into the next when Read receives it by ref.
                var value = default(InterceptorLaunchMessage);
                InterceptorLaunchMessage.Read(ref reader, ref value);
                into.Add(value);
            }
        }
        /// <summary>
        /// Like the other single-message readers, this relies entirely on SpitterShellsMessage.Read
        /// for layout and absent-value handling.
        /// </summary>
        public static void ReadSpitterShells(
            byte[] buffer,
            int offset,
            int count,
            ref SpitterShellsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            SpitterShellsMessage.Read(ref reader, ref message);
        }
        public static void ReadHowitzerShells(
            byte[] buffer,
            int offset,
            int count,
            ref HowitzerShellsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            HowitzerShellsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// StingerMissilesMessage.Read decides how missile entries are laid out; this method only
        /// scopes the reader to the slice.
        /// </summary>
        public static void ReadStingerMissiles(
            byte[] buffer,
            int offset,
            int count,
            ref StingerMissilesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            StingerMissilesMessage.Read(ref reader, ref message);
        }
        public static void ReadLancerMissiles(
            byte[] buffer,
            int offset,
            int count,
            ref LancerMissilesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            LancerMissilesMessage.Read(ref reader, ref message);
        }
        public static void ReadRunnerPulses(
            byte[] buffer,
            int offset,
            int count,
            ref RunnerPulsesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            RunnerPulsesMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Impacts are decoded by a separate type from ReadRunnerPulses, so the two payloads can
        /// change independently.
        /// </summary>
        public static void ReadRunnerPulseImpacts(
            byte[] buffer,
            int offset,
            int count,
            ref RunnerPulseImpactsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            RunnerPulseImpactsMessage.Read(ref reader, ref message);
        }
        public static void ReadColossusCharges(
            byte[] buffer,
            int offset,
            int count,
            ref ColossusChargesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            ColossusChargesMessage.Read(ref reader, ref message);
        }
        public static void ReadSpiderExperimentalCharges(
            byte[] buffer,
            int offset,
            int count,
            ref SpiderExperimentalChargesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            SpiderExperimentalChargesMessage.Read(ref reader, ref message);
        }
        public static void ReadSpiderExperimentalBeams(
            byte[] buffer,
            int offset,
            int count,
            ref SpiderExperimentalBeamsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            SpiderExperimentalBeamsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// MortarShotsMessage and MortarImpactsMessage are decoded by separate readers and types.
        /// </summary>
        public static void ReadMortarShots(
            byte[] buffer,
            int offset,
            int count,
            ref MortarShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            MortarShotsMessage.Read(ref reader, ref message);
        }
        public static void ReadPrismHits(
            byte[] buffer,
            int offset,
            int count,
            ref PrismHitsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            PrismHitsMessage.Read(ref reader, ref message);
        }
        public static void ReadMortarImpacts(
            byte[] buffer,
            int offset,
            int count,
            ref MortarImpactsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            MortarImpactsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// A destroyed-structure payload and a death-blast payload are read through different
        /// types, StructureDestroyedMessage and StructureDeathBlastsMessage.
        /// </summary>
        public static void ReadStructureDestroyed(
            byte[] buffer,
            int offset,
            int count,
            ref StructureDestroyedMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            StructureDestroyedMessage.Read(ref reader, ref message);
        }
        public static void ReadStructureDeathBlasts(
            byte[] buffer,
            int offset,
            int count,
            ref StructureDeathBlastsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            StructureDeathBlastsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Launches and impacts use separate reader methods and message types, mirroring the mortar
        /// pair above.
        /// </summary>
        public static void ReadStrategicLaunches(
            byte[] buffer,
            int offset,
            int count,
            ref StrategicLaunchesMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            StrategicLaunchesMessage.Read(ref reader, ref message);
        }
        public static void ReadStrategicImpacts(
            byte[] buffer,
            int offset,
            int count,
            ref StrategicImpactsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            StrategicImpactsMessage.Read(ref reader, ref message);
        }
        public static void ReadShieldHits(
            byte[] buffer,
            int offset,
            int count,
            ref ShieldHitsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            ShieldHitsMessage.Read(ref reader, ref message);
        }
        public static void ReadTurretShots(
            byte[] buffer,
            int offset,
            int count,
            ref TurretShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            TurretShotsMessage.Read(ref reader, ref message);
        }
        public static void ReadMissileTowerShots(
            byte[] buffer,
            int offset,
            int count,
            ref MissileTowerShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            MissileTowerShotsMessage.Read(ref reader, ref message);
        }
        public static void ReadAutocannonShots(
            byte[] buffer,
            int offset,
            int count,
            ref AutocannonShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            AutocannonShotsMessage.Read(ref reader, ref message);
        }
        public static void ReadRailgunShots(
            byte[] buffer,
            int offset,
            int count,
            ref RailgunShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            RailgunShotsMessage.Read(ref reader, ref message);
        }
        public static void ReadOverchargeShots(
            byte[] buffer,
            int offset,
            int count,
            ref OverchargeShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            OverchargeShotsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// The decode of every element inside the message is left to UnitShotsMessage.Read.
        /// </summary>
        public static void ReadUnitShots(
            byte[] buffer,
            int offset,
            int count,
            ref UnitShotsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            UnitShotsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// The method name is plural but the target type is AircraftShotMessage, so this reader
        /// fills a single message value per call.
        /// </summary>
        public static void ReadAircraftShots(
            byte[] buffer,
            int offset,
            int count,
            ref AircraftShotMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            AircraftShotMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Announcement decoding, like all single-message readers here, does not check for an
        /// absent payload before calling Read.
        /// </summary>
        public static void ReadWaveAnnounce(
            byte[] buffer,
            int offset,
            int count,
            ref WaveAnnounceMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            WaveAnnounceMessage.Read(ref reader, ref message);
        }
        public static void ReadMeteorAnnounce(
            byte[] buffer,
            int offset,
            int count,
            ref MeteorAnnounceMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            MeteorAnnounceMessage.Read(ref reader, ref message);
        }
        public static void ReadMeteorImpact(
            byte[] buffer,
            int offset,
            int count,
            ref MeteorImpactMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            MeteorImpactMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// ServerStatsMessage.Read receives a reader limited to this slice and cannot read bytes
        /// past offset plus count.
        /// </summary>
        public static void ReadServerStats(
            byte[] buffer,
            int offset,
            int count,
            ref ServerStatsMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            ServerStatsMessage.Read(ref reader, ref message);
        }
        /// <summary>
        /// Last reader in the class; it follows the same new-reader-then-Read pattern as the
        /// others.
        /// </summary>
        public static void ReadBenchStatus(
            byte[] buffer,
            int offset,
            int count,
            ref BenchStatusMessage message)
        {
            var reader = new Perimeter.Client.MsgPackReader(buffer, offset, count);
            BenchStatusMessage.Read(ref reader, ref message);
        }
    }

    /// <summary>
    /// Colyseus schema for shared economy figures. The decoder matches each field to the server
    /// schema by the index in its Type attribute, so indexes 0 to 11 must stay unique and in step
    /// with the server definition.
    /// </summary>
    public class EconomyState : Schema
    {
        /// <summary>
        /// A schema "number" field is held as a C# double, so whole-number values still arrive as
        /// doubles and need an explicit cast where an integer is required.
        /// </summary>
        [Type(0, "number")]
        public double powerSupply = default;

        [Type(1, "number")]
        public double energyStoredTenths = default;

        [Type(2, "number")]
        public double energyCapacityTenths = default;

        [Type(3, "number")]
        public double energyExpenseTenths = default;

        [Type(4, "number")]
        public double massStoredTenths = default;

        [Type(5, "number")]
        public double massCapacity = default;

        [Type(6, "number")]
        public double massIncome = default;

        [Type(7, "number")]
        public double massExpenseTenths = default;

        [Type(8, "number")]
        public double ammoIncomeTenths = default;

        [Type(9, "number")]
        public double ammoExpenseTenths = default;

        [Type(10, "number")]
        public double chargeIncomeTenths = default;

        [Type(11, "number")]
        public double chargeExpenseTenths = default;

        /// <summary>
        /// Preserve stops Unity's managed code stripping from removing this constructor, which no
        /// code here calls directly, so the schema decoder can still construct instances in
        /// stripped builds.
        /// </summary>
        [Preserve]
        public EconomyState()
        {
        }
    }

    /// <summary>
    /// Schema for one entity's synchronized fields, indexed 0 to 50. A new field needs the next
    /// free index and a matching field in the server schema, or the decoder will not pair them.
    /// </summary>
    public class EntityState : Schema
    {
        [Type(0, "number")]
        public double id = default;

        [Type(1, "number")]
        public double type = default;

        /// <summary>
        /// Several entity fields, such as owner, contents, orders and drones, are single strings;
        /// this class stores them as received and does no parsing of them.
        /// </summary>
        [Type(2, "string")]
        public string owner = default;

        [Type(3, "number")]
        public double x = default;

        [Type(4, "number")]
        public double y = default;

        [Type(5, "number")]
        public double rot = default;

        [Type(6, "number")]
        public double baseRot = default;

        [Type(7, "number")]
        public double hp = default;

        [Type(8, "number")]
        public double state = default;

        [Type(9, "number")]
        public double amount = default;

        [Type(10, "string")]
        public string contents = default;

        [Type(11, "string")]
        public string reservations = default;

        /// <summary>
        /// Boolean schema fields default to false until the decoder sets them.
        /// </summary>
        [Type(12, "boolean")]
        public bool powered = default;

        [Type(13, "number")]
        public double input = default;

        [Type(14, "number")]
        public double input2 = default;

        [Type(15, "number")]
        public double output = default;

        [Type(16, "number")]
        public double craftEndTick = default;

        [Type(17, "number")]
        public double productionEndTick = default;

        [Type(18, "number")]
        public double machinePriority = default;

        [Type(19, "number")]
        public double machineOverclock = default;

        [Type(20, "number")]
        public double machineLevel = default;

        [Type(21, "number")]
        public double upgradeEndTick = default;

        [Type(22, "number")]
        public double machineRecipe = default;

        [Type(23, "string")]
        public string digStatus = default;

        [Type(24, "string")]
        public string substrateState = default;

        [Type(25, "number")]
        public double magazine = default;

        [Type(26, "number")]
        public double powerFeederId = default;

        [Type(27, "number")]
        public double powerLevel = default;

        [Type(28, "boolean")]
        public bool machineEnabled = default;

        [Type(29, "number")]
        public double buildRatePerS = default;

        [Type(30, "number")]
        public double stallCode = default;

        [Type(31, "string")]
        public string factoryQueue = default;

        [Type(32, "number")]
        public double factoryProgress = default;

        [Type(33, "number")]
        public double factoryBuildingId = default;

        [Type(34, "number")]
        public double factoryStallCode = default;

        [Type(35, "number")]
        public double shieldPool = default;

        [Type(36, "string")]
        public string flight = default;

        [Type(37, "string")]
        public string exports = default;

        [Type(38, "number")]
        public double charge = default;

        [Type(39, "number")]
        public double weaponTarget = default;

        [Type(40, "string")]
        public string mountAims = default;

        [Type(41, "string")]
        public string orders = default;

        [Type(42, "number")]
        public double rallyX = default;

        [Type(43, "number")]
        public double rallyY = default;

        [Type(44, "number")]
        public double towerPriority = default;

        [Type(45, "string")]
        public string drones = default;

        [Type(46, "number")]
        public double mark = default;

        [Type(47, "number")]
        public double costScale = default;

        [Type(48, "number")]
        public double serial = default;

        [Type(49, "string")]
        public string harvesters = default;

        [Type(50, "number")]
        public double mineTarget = default;

        /// <summary>
        /// The parameterless constructor is needed for the decoder to create entities; Preserve
        /// keeps it from being stripped.
        /// </summary>
        [Preserve]
        public EntityState()
        {
        }
    }

    /// <summary>
    /// Schema that links the other state classes: collections such as members, entities, players
    /// and meteor fields are MapSchema maps, and session, stock, economy and wave data are nested
    /// ref children.
    /// </summary>
    public class GameState : Schema
    {
        /// <summary>
        /// A map field decodes into a MapSchema keyed by string. The typeof argument tells the
        /// decoder which schema class to build for each entry, so it must match the generic type of
        /// the field.
        /// </summary>
        [Type(0, "map", typeof(MapSchema<MemberState>))]
        public MapSchema<MemberState> members = default;

        [Type(1, "number")]
        public double tick = default;

        [Type(2, "map", typeof(MapSchema<EntityState>))]
        public MapSchema<EntityState> entities = default;

        [Type(3, "map", typeof(MapSchema<PlayerState>))]
        public MapSchema<PlayerState> players = default;

        [Type(4, "map", typeof(MapSchema<TitaniumCellState>))]
        public MapSchema<TitaniumCellState> titaniumCells = default;

        [Type(5, "map", typeof(MapSchema<NodeState>))]
        public MapSchema<NodeState> nodes = default;

        [Type(6, "map", typeof(MapSchema<ResearchItemState>))]
        public MapSchema<ResearchItemState> researchItems = default;

        /// <summary>
        /// A ref field holds one nested schema instance. It starts as null from its default
        /// initializer, so code that reads it must allow for null until it is assigned.
        /// </summary>
        [Type(7, "ref", typeof(WaveHudState))]
        public WaveHudState waveHud = default;

        [Type(8, "number")]
        public double hqHp = default;

        [Type(9, "boolean")]
        public bool defeated = default;

        /// <summary>
        /// Match, readiness and research fields are single strings; this class keeps them as
        /// received without parsing.
        /// </summary>
        [Type(10, "string")]
        public string matchStatus = default;

        [Type(11, "string")]
        public string supplyReadiness = default;

        [Type(12, "boolean")]
        public bool debugMode = default;

        [Type(13, "number")]
        public double techTier = default;

        [Type(14, "number")]
        public double mapSeed = default;

        [Type(15, "number")]
        public double mapPlayers = default;

        [Type(16, "map", typeof(MapSchema<MeteorFieldState>))]
        public MapSchema<MeteorFieldState> meteorFields = default;

        [Type(17, "string")]
        public string teamUnlocks = default;

        [Type(18, "ref", typeof(SessionState))]
        public SessionState session = default;

        [Type(19, "ref", typeof(StockState))]
        public StockState stock = default;

        [Type(20, "ref", typeof(EconomyState))]
        public EconomyState economy = default;

        [Type(21, "string")]
        public string substrateDiscovery = default;

        [Type(22, "string")]
        public string mapType = default;

        [Type(23, "string")]
        public string researchActive = default;

        [Type(24, "string")]
        public string researchQueue = default;

        [Type(25, "string")]
        public string researchAvailable = default;

        [Type(26, "string")]
        public string researchProgress = default;

        [Preserve]
        public GameState()
        {
        }
    }

    /// <summary>
    /// Schema for one entry of the members map in GameState; the map key, not a field here,
    /// identifies the member.
    /// </summary>
    public class MemberState : Schema
    {
        [Type(0, "string")]
        public string name = default;

        [Type(1, "number")]
        public double role = default;

        [Type(2, "boolean")]
        public bool ready = default;

        [Type(3, "number")]
        public double colorIndex = default;

        [Type(4, "boolean")]
        public bool loaded = default;

        [Type(5, "string")]
        public string unitModels = default;

        [Type(6, "number")]
        public double loadPercent = default;

        [Type(7, "boolean")]
        public bool connected = default;

        [Type(8, "string")]
        public string loadout = default;

        [Type(9, "number")]
        public double tierWon = default;

        [Preserve]
        public MemberState()
        {
        }
    }

    /// <summary>
    /// Schema for one entry of the meteorFields map in GameState, holding a position, a reserve
    /// figure and an active flag.
    /// </summary>
    public class MeteorFieldState : Schema
    {
        [Type(0, "number")]
        public double x = default;

        [Type(1, "number")]
        public double y = default;

        [Type(2, "number")]
        public double reserve = default;

        [Type(3, "boolean")]
        public bool active = default;

        [Preserve]
        public MeteorFieldState()
        {
        }
    }

    /// <summary>
    /// Schema with a single field, used as the value type of the nodes map in GameState.
    /// </summary>
    public class NodeState : Schema
    {
        [Type(0, "number")]
        public double remaining = default;

        [Preserve]
        public NodeState()
        {
        }
    }

    /// <summary>
    /// Schema for one entry of the players map in GameState; unlocks and cards are kept as plain
    /// strings.
    /// </summary>
    public class PlayerState : Schema
    {
        [Type(0, "number")]
        public double role = default;

        [Type(1, "number")]
        public double buildQueue = default;

        [Type(2, "string")]
        public string unlocks = default;

        [Type(3, "number")]
        public double spawnSeat = default;

        [Type(4, "number")]
        public double overchargeReadyTick = default;

        [Type(5, "string")]
        public string cards = default;

        [Preserve]
        public PlayerState()
        {
        }
    }

    /// <summary>
    /// Schema for one entry of the researchItems map, with required and delivered kept as separate
    /// numbers.
    /// </summary>
    public class ResearchItemState : Schema
    {
        [Type(0, "number")]
        public double required = default;

        [Type(1, "number")]
        public double delivered = default;

        [Preserve]
        public ResearchItemState()
        {
        }
    }

    /// <summary>
    /// Schema for the session ref in GameState, indexed 0 to 18; like the other classes, index
    /// order must match the server schema.
    /// </summary>
    public class SessionState : Schema
    {
        [Type(0, "string")]
        public string phase = default;

        [Type(1, "string")]
        public string code = default;

        [Type(2, "string")]
        public string hostId = default;

        [Type(3, "number")]
        public double plannedSeed = default;

        [Type(4, "boolean")]
        public bool preparing = default;

        [Type(5, "string")]
        public string visibility = default;

        [Type(6, "number")]
        public double firstWaveSeconds = default;

        [Type(7, "boolean")]
        public bool waitingForPlayers = default;

        [Type(8, "number")]
        public double generatorCap = default;

        [Type(9, "number")]
        public double fabricatorCap = default;

        [Type(10, "number")]
        public double engineerRatingCap = default;

        [Type(11, "string")]
        public string enemyFaction = default;

        [Type(12, "string")]
        public string pauseReason = default;

        [Type(13, "string")]
        public string pausedBy = default;

        [Type(14, "number")]
        public double resumeCountdown = default;

        [Type(15, "string")]
        public string tutorialChapter = default;

        [Type(16, "string")]
        public string tutorial = default;

        [Type(17, "number")]
        public double threatTier = default;

        [Type(18, "number")]
        public double threatTierMax = default;

        [Preserve]
        public SessionState()
        {
        }
    }
}
