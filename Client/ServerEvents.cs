/*
 * Connects raw server messages to per-type event queues. Register binds each message type name to
 * a handler through RawMessages. Each handler claims the next slot of its GameEventQueue and has a
 * reader decode the payload straight into it. There are three handler shapes: Add for struct
 * events, Numbers for NumberFeed arrays, and direct Reg lambdas for the two types that need custom
 * handling. Register binds only once until ResetForPlay clears its guard.
 */
using System.Collections.Generic;
using Perimeter.Client.Packed;
using Perimeter.Protocol;

namespace Perimeter.Client
{
    // Server event bridge. Each registered message type is decoded straight
    // into a slot of its GameEvents queue; a decode that fails drops the slot
    // it claimed and rethrows. The queues live in GameEvents; this class is
    // their one writer.
    public static class ServerEvents
    {
        /// <summary>
        /// Guards Register so handlers are bound once; ResetForPlay clears it.
        /// </summary>
        static bool _registered;

        /// <summary>
        /// Counts the Reg calls since the last reset; Reg increments it itself.
        /// </summary>
        public static int RegisteredTypes { get; private set; }

        /// <summary>
        /// Unity runs this at subsystem registration, before the first scene loads, so static state
        /// left from an earlier run does not stop Register from binding again.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForPlay()
        {
            _registered = false;
            RegisteredTypes = 0;
        }

        public static void Register()
        {
            // Repeated calls return at once, so this class never registers a type name twice.
            if (_registered)
                return;
            _registered = true;

            RegisteredTypes = 0;
            Add("commandResult", GameEvents.CommandResults, ServerMessageReaders.ReadCommandResult);
            // The payload is ignored: only the arrival is queued, stamped with Clock.NowMs when
            // the message is handled.
            Reg("removedFromGame", (b, o, n) => GameEvents.RemovedFromGame.Next()
                .ReceivedMs = Clock.NowMs);
            Add("pingPlaced", GameEvents.PingsPlaced, ServerMessageReaders.ReadPingPlaced);
            Add("chatPosted", GameEvents.ChatPosted, ServerMessageReaders.ReadChatPosted);
            Add("chatHistory", GameEvents.ChatHistory, ServerMessageReaders.ReadChatHistory);

            // These feeds decode into NumberFeed slots through Numbers rather than Add.
            Numbers("beltItems", GameEvents.BeltItems,
                ServerMessageReaders.ReadBeltItems);
            Numbers("splitterTransits", GameEvents.SplitterTransits,
                ServerMessageReaders.ReadSplitterTransits);
            Numbers("commanderBuildBeams", GameEvents.CommanderBuildBeams,
                ServerMessageReaders.ReadCommanderBuildBeams);
            Numbers("reclaimBeams", GameEvents.ReclaimBeams,
                ServerMessageReaders.ReadReclaimBeams);
            Numbers("repairLatheBeams", GameEvents.RepairLatheBeams,
                ServerMessageReaders.ReadRepairLatheBeams);
            Numbers("repairBeams", GameEvents.RepairBeams,
                ServerMessageReaders.ReadRepairBeams);
            Numbers("beamFire", GameEvents.BeamFire,
                ServerMessageReaders.ReadBeamFire);
            Reg("interceptorLaunch", (b, o, n) =>
            {
                var launches = GameEvents.InterceptorLaunches;
                // The batch is taken by reference so the list assigned below stays in the queue
                // slot.
                ref var batch = ref launches.Next();
                // A list, with room for four launches, is created only when the claimed slot has
                // none, and the reader appends into it.
                if (batch.Launches == null)
                    batch.Launches = new List<InterceptorLaunchMessage>(4);
                try
                {
                    ServerMessageReaders.ReadInterceptorLaunch(b, o, n, batch.Launches);
                }
                catch
                {
                    // As in Add, a failed decode gives back the slot before the exception
                    // continues.
                    launches.DropLast();
                    throw;
                }
            });
            Add("spitterShells", GameEvents.SpitterShells,
                ServerMessageReaders.ReadSpitterShells);
            Add("howitzerShells", GameEvents.HowitzerShells,
                ServerMessageReaders.ReadHowitzerShells);
            Add("stingerMissiles", GameEvents.StingerMissiles,
                ServerMessageReaders.ReadStingerMissiles);
            Add("lancerMissiles", GameEvents.LancerMissiles,
                ServerMessageReaders.ReadLancerMissiles);
            Add("runnerPulses", GameEvents.RunnerPulses,
                ServerMessageReaders.ReadRunnerPulses);
            Add("runnerPulseImpacts", GameEvents.RunnerPulseImpacts,
                ServerMessageReaders.ReadRunnerPulseImpacts);
            Add("colossusCharges", GameEvents.ColossusCharges,
                ServerMessageReaders.ReadColossusCharges);
            Add("spiderExperimentalCharges",
                GameEvents.SpiderExperimentalCharges,
                ServerMessageReaders.ReadSpiderExperimentalCharges);
            Add("spiderExperimentalBeams",
                GameEvents.SpiderExperimentalBeams,
                ServerMessageReaders.ReadSpiderExperimentalBeams);
            Add("mortarShots", GameEvents.MortarShots,
                ServerMessageReaders.ReadMortarShots);
            Add("mortarImpacts", GameEvents.MortarImpacts,
                ServerMessageReaders.ReadMortarImpacts);
            Add("prismHits", GameEvents.PrismHits,
                ServerMessageReaders.ReadPrismHits);
            Add("structure_destroyed",
                GameEvents.StructuresDestroyed, ServerMessageReaders.ReadStructureDestroyed);
            Add("structureDeathBlasts",
                GameEvents.StructureDeathBlasts,
                ServerMessageReaders.ReadStructureDeathBlasts);
            Add("strategicLaunches", GameEvents.StrategicLaunches,
                ServerMessageReaders.ReadStrategicLaunches);
            Add("strategicImpacts", GameEvents.StrategicImpacts,
                ServerMessageReaders.ReadStrategicImpacts);
            Add("shieldHits", GameEvents.ShieldHits,
                ServerMessageReaders.ReadShieldHits);
            Add("turretShots", GameEvents.TurretShots,
                ServerMessageReaders.ReadTurretShots);
            Add("missileTowerShots", GameEvents.MissileTowerShots,
                ServerMessageReaders.ReadMissileTowerShots);
            Add("autocannonShots", GameEvents.AutocannonShots,
                ServerMessageReaders.ReadAutocannonShots);
            Add("railgunShots", GameEvents.RailgunShots,
                ServerMessageReaders.ReadRailgunShots);
            Add("overchargeShots", GameEvents.OverchargeShots,
                ServerMessageReaders.ReadOverchargeShots);
            Add("unitShots", GameEvents.UnitShots,
                ServerMessageReaders.ReadUnitShots);
            Add("aircraftShots", GameEvents.AircraftShots,
                ServerMessageReaders.ReadAircraftShots);
            Add("waveAnnounce", GameEvents.WaveAnnounces,
                ServerMessageReaders.ReadWaveAnnounce);
            Add("meteorAnnounce", GameEvents.MeteorAnnounces,
                ServerMessageReaders.ReadMeteorAnnounce);
            Add("meteorImpact", GameEvents.MeteorImpacts,
                ServerMessageReaders.ReadMeteorImpact);
            Add("serverStats", GameEvents.ServerStats,
                ServerMessageReaders.ReadServerStats);
            Add("benchStatus", GameEvents.BenchStatus,
                ServerMessageReaders.ReadBenchStatus);
        }

        /// <summary>
        /// Every handler goes through here, so RegisteredTypes counts every registration made.
        /// </summary>
        static void Reg(string type, RawHandler handler)
        {
            RawMessages.Register(type, handler);
            RegisteredTypes++;
        }

        /// <summary>
        /// Decodes one message into a caller-supplied struct by reference.
        /// </summary>
        delegate void StructReader<T>(byte[] buffer, int offset, int count, ref T message);
        /// <summary>
        /// Fills a double array that the reader can replace through the ref parameter, and returns
        /// an int that Numbers stores as the count.
        /// </summary>
        delegate int NumberReader(byte[] buffer, int offset, int count, ref double[] values);

        /// <summary>
        /// Handlers built here write directly into queue storage, so decoding needs no extra struct
        /// copy.
        /// </summary>
        static void Add<T>(string type, GameEventQueue<T> queue, StructReader<T> read) where T : struct
        {
            Reg(type, (b, o, n) =>
            {
                ref var slot = ref queue.Next();
                try
                {
                    read(b, o, n, ref slot);
                }
                catch
                {
                    // DropLast removes the slot just claimed, so consumers never see a
                    // half-decoded event; the exception still reaches the caller.
                    queue.DropLast();
                    throw;
                }
            });
        }

        static void Numbers(string type, GameEventQueue<NumberFeed> queue, NumberReader read)
        {
            Reg(type, (b, o, n) =>
            {
                ref var slot = ref queue.Next();
                try
                {
                    // Values is passed by reference so a reader can swap in a larger array, and
                    // its return value becomes Count.
                    slot.Count = read(b, o, n, ref slot.Values);
                }
                catch
                {
                    queue.DropLast();
                    throw;
                }
            });
        }
    }
}
