/*
 * Holds the client's per-frame event queues as static fields, one per event message type, each
 * with a starting capacity that doubles on demand. Every GameEventQueue constructor calls Track,
 * so the tracked list holds these fields and any queue built elsewhere, and ClearFrame empties
 * them all. FrameLoop calls ClearFrame after the frame systems and before the hud callback. Events
 * pushed before FrameLoop.Run are therefore visible to every frame system in that frame, while
 * events pushed during the hud callback survive until the next frame's clear.
 */
using System.Collections.Generic;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client
{
    public static class GameEvents
    {
        /// <summary>
        /// A queue built without reuseSlots, like this one, has its used slots zeroed on clear, so
        /// nothing from the previous frame remains in its array.
        /// </summary>
        public static readonly GameEventQueue<ProjectileImpact> ProjectileImpacts = new GameEventQueue<ProjectileImpact>(64);
        public static readonly GameEventQueue<HqTransfer> HqTransfers = new GameEventQueue<HqTransfer>(8);
        public static readonly GameEventQueue<RepairWeldBeam> RepairWelds = new GameEventQueue<RepairWeldBeam>(16);
        /// <summary>
        /// reuseSlots: true leaves old contents in place on clear. A producer that fills a slot
        /// through Next therefore sees the previous occupant's values and has to overwrite every
        /// field it relies on.
        /// </summary>
        public static readonly GameEventQueue<CommandResultMessage> CommandResults = new GameEventQueue<CommandResultMessage>(16, reuseSlots: true);
        /// <summary>
        /// A capacity of 1 is only a starting size: the second push doubles it to 2 and the third
        /// doubles it to 4.
        /// </summary>
        public static readonly GameEventQueue<RemovedFromGameEvent> RemovedFromGame = new GameEventQueue<RemovedFromGameEvent>(1, reuseSlots: true);
        public static readonly GameEventQueue<PingPlacedMessage> PingsPlaced = new GameEventQueue<PingPlacedMessage>(4, reuseSlots: true);
        public static readonly GameEventQueue<ChatLine> ChatPosted = new GameEventQueue<ChatLine>(4, reuseSlots: true);
        public static readonly GameEventQueue<ChatHistoryMessage> ChatHistory = new GameEventQueue<ChatHistoryMessage>(1, reuseSlots: true);
        /// <summary>
        /// Several feeds share the NumberFeed type but are separate queues with separate contents.
        /// </summary>
        public static readonly GameEventQueue<NumberFeed> BeltItems = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> SplitterTransits = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> CommanderBuildBeams = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> ReclaimBeams = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> RepairLatheBeams = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> RepairBeams = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<NumberFeed> BeamFire = new GameEventQueue<NumberFeed>(2, reuseSlots: true);
        public static readonly GameEventQueue<InterceptorLaunchBatch> InterceptorLaunches = new GameEventQueue<InterceptorLaunchBatch>(2, reuseSlots: true);
        public static readonly GameEventQueue<SpitterShellsMessage> SpitterShells = new GameEventQueue<SpitterShellsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<HowitzerShellsMessage> HowitzerShells = new GameEventQueue<HowitzerShellsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<StingerMissilesMessage> StingerMissiles = new GameEventQueue<StingerMissilesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<LancerMissilesMessage> LancerMissiles = new GameEventQueue<LancerMissilesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<RunnerPulsesMessage> RunnerPulses = new GameEventQueue<RunnerPulsesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<RunnerPulseImpactsMessage> RunnerPulseImpacts = new GameEventQueue<RunnerPulseImpactsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<ColossusChargesMessage> ColossusCharges = new GameEventQueue<ColossusChargesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<SpiderExperimentalChargesMessage> SpiderExperimentalCharges = new GameEventQueue<SpiderExperimentalChargesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<SpiderExperimentalBeamsMessage> SpiderExperimentalBeams = new GameEventQueue<SpiderExperimentalBeamsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<MortarShotsMessage> MortarShots = new GameEventQueue<MortarShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<MortarImpactsMessage> MortarImpacts = new GameEventQueue<MortarImpactsMessage>(2, reuseSlots: true);
        /// <summary>
        /// Along with the first three queues, this is the only queue here that zeroes its used
        /// slots on clear.
        /// </summary>
        public static readonly GameEventQueue<Perimeter.Protocol.PrismHitsMessage> PrismHits = new GameEventQueue<Perimeter.Protocol.PrismHitsMessage>(64);
        public static readonly GameEventQueue<StructureDestroyedMessage> StructuresDestroyed = new GameEventQueue<StructureDestroyedMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<StructureDeathBlastsMessage> StructureDeathBlasts = new GameEventQueue<StructureDeathBlastsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<StrategicLaunchesMessage> StrategicLaunches = new GameEventQueue<StrategicLaunchesMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<StrategicImpactsMessage> StrategicImpacts = new GameEventQueue<StrategicImpactsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<ShieldHitsMessage> ShieldHits = new GameEventQueue<ShieldHitsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<TurretShotsMessage> TurretShots = new GameEventQueue<TurretShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<MissileTowerShotsMessage> MissileTowerShots = new GameEventQueue<MissileTowerShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<AutocannonShotsMessage> AutocannonShots = new GameEventQueue<AutocannonShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<RailgunShotsMessage> RailgunShots = new GameEventQueue<RailgunShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<OverchargeShotsMessage> OverchargeShots = new GameEventQueue<OverchargeShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<UnitShotsMessage> UnitShots = new GameEventQueue<UnitShotsMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<AircraftShotMessage> AircraftShots = new GameEventQueue<AircraftShotMessage>(2, reuseSlots: true);
        public static readonly GameEventQueue<WaveAnnounceMessage> WaveAnnounces = new GameEventQueue<WaveAnnounceMessage>(1, reuseSlots: true);
        public static readonly GameEventQueue<MeteorAnnounceMessage> MeteorAnnounces = new GameEventQueue<MeteorAnnounceMessage>(1, reuseSlots: true);
        public static readonly GameEventQueue<MeteorImpactMessage> MeteorImpacts = new GameEventQueue<MeteorImpactMessage>(1, reuseSlots: true);
        public static readonly GameEventQueue<ServerStatsMessage> ServerStats = new GameEventQueue<ServerStatsMessage>(1, reuseSlots: true);
        public static readonly GameEventQueue<BenchStatusMessage> BenchStatus = new GameEventQueue<BenchStatusMessage>(1, reuseSlots: true);

        /// <summary>
        /// Has no initializer and is created on first use by Queues. The queue fields above call
        /// Track while the static initializers run, and an initializer here would run after them in
        /// textual order and replace the list they filled.
        /// </summary>
        private static List<IFrameQueue> _queues;
        private static List<IFrameQueue> Queues => _queues ?? (_queues = new List<IFrameQueue>());
        /// <summary>
        /// Counts every tracked queue, including any GameEventQueue constructed outside this class.
        /// </summary>
        public static int QueueCount => Queues.Count;

        /// <summary>
        /// Queues are only ever added, so every constructed queue stays tracked and keeps being
        /// cleared each frame.
        /// </summary>
        internal static void Track(IFrameQueue queue) => Queues.Add(queue);

        /// <summary>Per-frame clear of every tracked queue, after the frame systems.</summary>
        public static void ClearFrame()
        {
            // Clears in tracking order. Each queue resets only its Count, and zeroes its used
            // slots if it does not reuse them, so its array keeps its grown size.
            for (int i = 0; i < Queues.Count; i++)
                Queues[i].Clear();
        }

        /// <summary>Play re-entry: no queue replays the previous session's last batch.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForPlay() => ClearFrame();
    }
}
