/*
 * Turns raw MessagePack combat messages into pooled CombatEvent entries. RegisterAll binds each
 * named channel to a handler, each handler counts the message and hands the bytes to EventParser,
 * and EventParser fills the matching FeedQueue in CombatFeeds. ParseLists walks a map of named
 * arrays of event maps, and ReadEvent matches each field by its precomputed hash in Keys;
 * ParseTriples handles the flat triple layout used only by beamFire. Queues only grow here until
 * Reset sets their counts back to zero, and each claimed slot is cleared before it is written, so
 * fields from an earlier fill do not carry into a new entry.
 */
using System;
using System.Collections.Generic;
using Colyseus.Schema;
using Perimeter.Client.Effects;
using UnityEngine;

namespace Perimeter.Client.Effects;

/// <summary>Field-name hash constants, so the readers never compare strings.</summary>
public static class Keys
{
    /// <summary>
    /// These are computed once at type initialisation with the same FNV-1a loop as
    /// Mp.ReadStringHash, so a wire key's hash compares equal to these integers; several names feed
    /// one field, e.g. radius and blastRadius both land in Radius.
    /// </summary>
    public static readonly int FromX = Mp.Hash("fromX"), FromY = Mp.Hash("fromY"),
        ToX = Mp.Hash("toX"), ToY = Mp.Hash("toY"),
        X = Mp.Hash("x"), Y = Mp.Hash("y"),
        OffsetX = Mp.Hash("offsetX"), OffsetY = Mp.Hash("offsetY"),
        BlastRadius = Mp.Hash("blastRadius"), Radius = Mp.Hash("radius"),
        Height = Mp.Hash("height"), Damage = Mp.Hash("damage"),
        EnemyId = Mp.Hash("enemyId"), Turret = Mp.Hash("turret"), Unit = Mp.Hash("unit"),
        Mortar = Mp.Hash("mortar"), Tower = Mp.Hash("tower"), Railgun = Mp.Hash("railgun"), Launcher = Mp.Hash("launcher"),
        Generator = Mp.Hash("generator"), Shooter = Mp.Hash("shooter"),
        Target = Mp.Hash("target"), TargetId = Mp.Hash("targetId"), EnemyType = Mp.Hash("enemyType"),
        Tube = Mp.Hash("tube"), Mount = Mp.Hash("mount"), Barrel = Mp.Hash("barrel"),
        Plasma = Mp.Hash("plasma"), Hits = Mp.Hash("hits"), FlightTicks = Mp.Hash("flightTicks"),
        Type = Mp.Hash("type"), LauncherType = Mp.Hash("launcherType"), Rot = Mp.Hash("rot"),
        Id = Mp.Hash("id"),
        Profile = Mp.Hash("profile"), Kind = Mp.Hash("kind"), Altitude = Mp.Hash("altitude"),
        Hits_List = Mp.Hash("hits"), Collapses = Mp.Hash("collapses"), Splashes = Mp.Hash("splashes"),
        ProfileGun = Mp.Hash("gun"), ProfileFlak = Mp.Hash("flak"), ProfileRocket = Mp.Hash("rocket"),
        ProfileLightLaser = Mp.Hash("lightLaser"), ProfileMediumLaser = Mp.Hash("mediumLaser"),
        ProfileHeavyLaser = Mp.Hash("heavyLaser"), ProfileHeavyCannon = Mp.Hash("heavyCannon"),
        ProfileRapidCannon = Mp.Hash("rapidCannon"),
        KindBomb = Mp.Hash("bomb"), KindBeam = Mp.Hash("beam");
}

/// <summary>One ValueDict blob → typed lists, zero allocation.</summary>
public static class EventParser
{
    /// <summary>
    /// Parse an event-list map: list-name → array of event maps. Each event becomes
    /// a pooled entry in the queue, tagged with its list-name hash. Returns the
    /// entries parsed; dropped ones are skipped and not counted.
    /// </summary>
    public static int ParseLists(ReadOnlySpan<byte> b, FeedQueue queue)
    {
        // p is the single cursor through the blob; every nested read advances it, so entries must
        // be consumed in wire order.
        int p = 0;
        int count = 0;
        // A blob that is not a map gives -1, the loop never runs, and the call returns 0.
        int lists = Mp.ReadMapHeader(b, ref p);
        for (int li = 0; li < lists && p < b.Length; li++)
        {
            // Each list's name hash is stamped onto its entries, so one queue can hold several
            // lists that the consumer can tell apart.
            int listHash = Mp.ReadStringHash(b, ref p);
            // A value that is not an array gives -1 after being skipped, so the inner loop does
            // not run and parsing moves on to the next list name.
            int n = Mp.ReadArrayHeader(b, ref p);
            for (int i = 0; i < n && p < b.Length; i++)
            {
                // A full queue still counts the arrival in Received and Dropped, but the returned
                // count includes only stored entries.
                if (!queue.TryAdd(out int index))
                {
                    Mp.Skip(b, ref p); // a dropped entry still has to be stepped over
                    continue;
                }
                // The ref points into the pool array, so ReadEvent writes straight into the slot
                // instead of a copy.
                ref CombatEvent e = ref queue.Items[index];
                // Clear must run before ReadEvent: fields absent from this event would otherwise
                // keep values from the slot's last occupant, and Mount and State must start at -1
                // rather than 0.
                e.Clear();
                e.List = listHash;
                ReadEvent(b, ref p, ref e);
                count++;
            }
        }
        // This is the number of entries stored by this call, not queue.Count.
        return count;
    }

    /// <summary>
    /// One event map → CombatEvent. Values are read as numbers, never boxed.
    /// </summary>
    public static void ReadEvent(ReadOnlySpan<byte> b, ref int p, ref CombatEvent e)
    {
        // Fields are read in whatever order they arrive; a field missing from the map keeps the
        // value Clear left.
        int n = Mp.ReadMapHeader(b, ref p);
        for (int i = 0; i < n && p < b.Length; i++)
        {
            int key = Mp.ReadStringHash(b, ref p);
            // Profile and Kind values go through ReadStringHash, so a value that is not a string
            // stores 0 and is skipped.
            if (key == Keys.Profile || key == Keys.Kind)
            {
                // profile on hits; kind is alternate wire vocabulary on prismHit.
                e.Profile = Mp.ReadStringHash(b, ref p);
            }
            // mortarShots' mount is a string (turret mounts are numbers) — stash
            // its hash, leave HasMount clear.
            else if (key == Keys.Mount && Mp.IsString(b, p)) { e.MountName = Mp.ReadStringHash(b, ref p); }
            else
            {
                // numbers only from here on; anything else is skipped
                if (Mp.TryReadNumber(b, ref p, out double num))
                {
                    // Each number is converted both ways up front; (int) truncates toward zero, so
                    // 3.7 stored into an int field becomes 3.
                    float v = (float)num;
                    int iv = (int)num;
                    // An unknown key with a numeric value falls through every test and is
                    // discarded; a key that appears twice keeps its last value.
                    if (key == Keys.FromX) e.FromX = v;
                    else if (key == Keys.FromY) e.FromY = v;
                    else if (key == Keys.ToX) e.ToX = v;
                    else if (key == Keys.ToY) e.ToY = v;
                    else if (key == Keys.X) e.X = v;
                    else if (key == Keys.Y) e.Y = v;
                    else if (key == Keys.OffsetX) e.OffsetX = v;
                    else if (key == Keys.OffsetY) e.OffsetY = v;
                    else if (key == Keys.BlastRadius || key == Keys.Radius) e.Radius = v;
                    else if (key == Keys.Height || key == Keys.Altitude) e.Height = v;
                    else if (key == Keys.Damage) e.Damage = v;
                    else if (key == Keys.EnemyId || key == Keys.Turret || key == Keys.Unit || key == Keys.Mortar || key == Keys.Tower || key == Keys.Railgun || key == Keys.Launcher || key == Keys.Generator || key == Keys.Shooter) e.Shooter = iv;
                    else if (key == Keys.Target || key == Keys.TargetId) e.Target = iv;
                    else if (key == Keys.EnemyType) e.EnemyType = iv;
                    else if (key == Keys.Tube) e.Tube = iv;
                    else if (key == Keys.Mount) { e.Mount = iv; e.HasMount = true; }
                    else if (key == Keys.Barrel) e.Barrel = iv;
                    else if (key == Keys.Plasma) e.Plasma = iv;
                    else if (key == Keys.Hits) e.Hits = iv;
                    else if (key == Keys.FlightTicks) e.FlightTicks = iv;
                    else if (key == Keys.Type || key == Keys.LauncherType) e.Type = iv;
                    else if (key == Keys.Rot) e.Rot = iv;
                    else if (key == Keys.Id) e.Id = iv;
                }
            }
        }
    }

    /// <summary>
    /// beamFire is an array of 3-element triples (shooter, target, damage), not maps.
    /// Fill-and-count, same as ParseLists.
    /// </summary>
    public static int ParseTriples(ReadOnlySpan<byte> b, FeedQueue queue)
    {
        // The triples sit inline in one flat array, so n counts numbers, not events: seven
        // elements give two triples, and the seventh is never read.
        int p = 0;
        int n = Mp.ReadArrayHeader(b, ref p);
        int count = 0;
        for (int i = 0; i + 2 < n && p < b.Length; i += 3)
        {
            // All three numbers are read before TryAdd, so a dropped triple is still stepped over;
            // a non-numeric element is skipped and reads as 0.
            Mp.TryReadNumber(b, ref p, out double a0);
            Mp.TryReadNumber(b, ref p, out double a1);
            Mp.TryReadNumber(b, ref p, out double a2);
            if (!queue.TryAdd(out int index)) continue;
            ref CombatEvent e = ref queue.Items[index];
            e.Clear();
            e.Shooter = (int)a0;
            e.Target = (int)a1;
            e.Damage = (float)a2;
            count++;
        }
        return count;
    }
}

/// <summary>
/// Owns one static FeedQueue per combat channel and the handlers that fill them; all state is
/// static, so every caller shares the same queues and counters.
/// </summary>
public static class CombatFeeds
{
    // ---- Bounded queues: what the renderers drain ----

    public static readonly FeedQueue RunnerPulses = new(2048);
    public static readonly FeedQueue RunnerPulseImpacts = new(2048);
    /// <summary>
    /// Capacities are fixed at construction; once a queue fills, later arrivals are dropped until
    /// its Count is set back to 0.
    /// </summary>
    public static readonly FeedQueue TurretShots = new(1024);
    public static readonly FeedQueue UnitShots = new(1024);
    public static readonly FeedQueue AutocannonShots = new(1024);
    public static readonly FeedQueue RailgunShots = new(256);
    public static readonly FeedQueue OverchargeShots = new(64);
    public static readonly FeedQueue BeamFire = new(512);
    public static readonly FeedQueue SpitterShells = new(512);
    public static readonly FeedQueue HowitzerShells = new(256);
    public static readonly FeedQueue StingerMissiles = new(512);
    public static readonly FeedQueue LancerMissiles = new(512);
    public static readonly FeedQueue MissileTowerShots = new(512);
    public static readonly FeedQueue MortarShots = new(256);
    public static readonly FeedQueue MortarImpacts = new(256);
    public static readonly FeedQueue PrismHits = new(256);
    public static readonly FeedQueue StrategicLaunches = new(64);
    public static readonly FeedQueue StrategicImpacts = new(64);
    public static readonly FeedQueue StructureDeathBlasts = new(128);
    public static readonly FeedQueue StructureDestroyed = new(256);
    public static readonly FeedQueue ShieldHits = new(512);
    public static readonly FeedQueue AircraftShots = new(512);

    // ---- Raw handlers, registered with CoreBridge.RegisterRaw ----

    public static bool BeamFireSeen;
    /// <summary>
    /// Counts handler calls across all channels, not events; ResetCounters zeroes it along with
    /// each queue's Received.
    /// </summary>
    public static int Messages;

    /// <summary>
    /// Each plain handler counts the message, then appends to its queue; the parsed count it gets
    /// back is discarded.
    /// </summary>
    public static void RunnerPulsesRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, RunnerPulses); }
    public static void RunnerPulseImpactsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, RunnerPulseImpacts); }
    public static void TurretShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, TurretShots); }
    public static void UnitShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, UnitShots); }
    public static void AutocannonShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, AutocannonShots); }
    public static void RailgunShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, RailgunShots); }
    public static void OverchargeShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, OverchargeShots); }
    /// <summary>
    /// beamFire alone uses the triple layout, and BeamFireSeen records that at least one such
    /// message arrived since the last Reset.
    /// </summary>
    public static void BeamFireRaw(ReadOnlySpan<byte> b) { Messages++; BeamFireSeen = true; EventParser.ParseTriples(b, BeamFire); }
    public static void SpitterShellsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, SpitterShells); }
    public static void HowitzerShellsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, HowitzerShells); }
    public static void StingerMissilesRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, StingerMissiles); }
    public static void LancerMissilesRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, LancerMissiles); }
    public static void MissileTowerShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, MissileTowerShots); }
    public static void MortarShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, MortarShots); }
    public static void PrismHitsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, PrismHits); }
    public static void MortarImpactsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, MortarImpacts); }
    public static void StrategicLaunchesRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, StrategicLaunches); }
    public static void StrategicImpactsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, StrategicImpacts); }
    public static void StructureDeathBlastsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, StructureDeathBlasts); }
    public static void StructureDestroyedRaw(ReadOnlySpan<byte> b)
    {
        Messages++;
        // Count is captured before parsing so the loop below touches only the entries this message
        // added, not ones still queued from earlier messages.
        int from = StructureDestroyed.Count;
        EventParser.ParseLists(b, StructureDestroyed);
        // copy state and footprint rot from the entity's record, where it still has one
        for (int i = from; i < StructureDestroyed.Count; i++)
        {
            ref CombatEvent e = ref StructureDestroyed.Items[i];
            // With no record, State stays -1 from Clear and Rot keeps whatever the event map
            // supplied, or 0.
            if (CoreBridge.TryRecord(e.Id, out var rec))
            {
                e.State = rec.State;
                e.Rot = TypeInfo.FootprintRot(rec.Type, rec.Rot, rec.BaseRot);
            }
        }
    }
    public static void ShieldHitsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, ShieldHits); }
    public static void AircraftShotsRaw(ReadOnlySpan<byte> b) { Messages++; EventParser.ParseLists(b, AircraftShots); }

    /// <summary>
    /// Builds a fresh array on every access and lists all 22 queues; a queue added above must also
    /// be listed here, or Reset and ResetCounters will not touch it.
    /// </summary>
    static FeedQueue[] All => new[]
    {
        RunnerPulses, RunnerPulseImpacts, TurretShots, UnitShots, AutocannonShots,
        RailgunShots, BeamFire, SpitterShells, HowitzerShells, StingerMissiles,
        LancerMissiles, MissileTowerShots, MortarShots, MortarImpacts, PrismHits,
        StrategicLaunches, StrategicImpacts, StructureDeathBlasts, StructureDestroyed,
        ShieldHits, AircraftShots, OverchargeShots,
    };

    /// <summary>Empties every queue and clears all counters and flags.</summary>
    public static void Reset()
    {
        // Only the counters and Count are zeroed; old slot contents stay until Clear runs on the
        // slot's next use.
        foreach (var q in All) { q.Count = 0; q.Received = 0; q.Dropped = 0; }
        Messages = 0;
        BeamFireSeen = false;
    }

    /// <summary>Per-second rate numbers without losing the pool.</summary>
    public static void ResetCounters()
    {
        // Count and Dropped are left alone, so queued entries survive and Dropped keeps
        // accumulating across rate windows.
        foreach (var q in All) { q.Received = 0; }
        Messages = 0;
    }

    /// <summary>
    /// Register every raw handler in one place.
    /// </summary>
    public static void RegisterAll()
    {
        // Each string is the message name its handler is bound to; structure_destroyed is the one
        // snake_case name and is matched exactly as written.
        CoreBridge.RegisterRaw("runnerPulses", RunnerPulsesRaw);
        CoreBridge.RegisterRaw("runnerPulseImpacts", RunnerPulseImpactsRaw);
        CoreBridge.RegisterRaw("turretShots", TurretShotsRaw);
        CoreBridge.RegisterRaw("unitShots", UnitShotsRaw);
        CoreBridge.RegisterRaw("autocannonShots", AutocannonShotsRaw);
        CoreBridge.RegisterRaw("railgunShots", RailgunShotsRaw);
        CoreBridge.RegisterRaw("overchargeShots", OverchargeShotsRaw);
        CoreBridge.RegisterRaw("beamFire", BeamFireRaw);
        CoreBridge.RegisterRaw("spitterShells", SpitterShellsRaw);
        CoreBridge.RegisterRaw("howitzerShells", HowitzerShellsRaw);
        CoreBridge.RegisterRaw("stingerMissiles", StingerMissilesRaw);
        CoreBridge.RegisterRaw("lancerMissiles", LancerMissilesRaw);
        CoreBridge.RegisterRaw("missileTowerShots", MissileTowerShotsRaw);
        CoreBridge.RegisterRaw("mortarShots", MortarShotsRaw);
        CoreBridge.RegisterRaw("mortarImpacts", MortarImpactsRaw);
        CoreBridge.RegisterRaw("prismHits", PrismHitsRaw);
        CoreBridge.RegisterRaw("strategicLaunches", StrategicLaunchesRaw);
        CoreBridge.RegisterRaw("strategicImpacts", StrategicImpactsRaw);
        CoreBridge.RegisterRaw("structureDeathBlasts", StructureDeathBlastsRaw);
        CoreBridge.RegisterRaw("structure_destroyed", StructureDestroyedRaw);
        CoreBridge.RegisterRaw("shieldHits", ShieldHitsRaw);
        CoreBridge.RegisterRaw("aircraftShots", AircraftShotsRaw);
    }
}
