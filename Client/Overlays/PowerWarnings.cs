/*
 * Decides which powered structures get a blinking power warning, and draws it. Every 200 ms Scan
 * walks the entity table and keeps one Record per qualifying structure, keyed by entity id. Each
 * record holds the icon position, the time its power problem started (or -1) and the pass it was
 * last seen in. Frame runs every frame and draws from those records, so the blink follows the
 * current time even between scans. Producers get the unplugged mesh and the disconnected timings;
 * other power consumers get the bolt.
 */
using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Client.Packed;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>
    /// The late "no power" mark: on a structure that draws energy but gets
    /// none, a bolt appears high above and blinks - late enough (5 s of the
    /// standing condition) that a player who already moved on to something
    /// else is left alone, loud enough that long-ignored starvation is seen.
    /// A producer cut off from the grid shows an unplugged mark instead,
    /// sooner (1 s) and blinking slower.
    /// </summary>
    public static class PowerWarningRules
    {
        public const double DelayMs = 5000;
        public const double BlinkMs = 400;
        public const double DisconnectedDelayMs = 1000;
        public const double DisconnectedBlinkMs = 600;

        public static bool Needs(int type, int state) =>
            OverlayGeometry.IsOperational(state) && TypeTables.StructurePowerDraw(type) > 0.0;

        public static bool NeedsDisconnected(int type, int state) =>
            OverlayGeometry.IsOperational(state) && PowerGridRules.IsProducer(type);

        public static bool Visible(double sinceMs, double nowMs) =>
            Lit(sinceMs, nowMs, DelayMs, BlinkMs);

        public static bool DisconnectedVisible(double sinceMs, double nowMs) =>
            Lit(sinceMs, nowMs, DisconnectedDelayMs, DisconnectedBlinkMs);

        /// <summary>
        /// Shared blink test: the mark stays dark for delayMs after the condition starts, then
        /// alternates halfMs lit and halfMs dark, starting lit.
        /// </summary>
        static bool Lit(double sinceMs, double nowMs, double delayMs, double halfMs)
        {
            // A negative start is the -1 that Scan stores while the condition is absent.
            if (sinceMs < 0) return false;
            double t = nowMs - sinceMs - delayMs;
            // With the bolt timings and since = 1000: at now = 6200, t = 200 and floor(0.5) = 0,
            // even, so lit; at now = 6500, t = 500 and floor(1.25) = 1, odd, so dark.
            return t >= 0 && (((long)Math.Floor(t / halfMs)) & 1) == 0;
        }
    }

    public sealed class PowerWarnings : IOverlay
    {
        const float IconSize = 0.72f;
        const float UnpluggedSize = 0.95f;
        const float IconGap = 1.34f;
        const float Opacity = 0.96f;
        const double ScanIntervalMs = 200;

        MarkPool _pool;
        MarkPool _unplugged;
        /// <summary>
        /// Entity id to Record. Ids not seen in the latest Scan are removed at its end.
        /// </summary>
        readonly Dictionary<int, Record> _records = new Dictionary<int, Record>(256);
        readonly List<int> _drop = new List<int>(32);
        readonly SubstrateStateView _substrate = new SubstrateStateView();
        double _lastScan = double.NegativeInfinity;
        /// <summary>
        /// Goes up once per Scan. A record whose Pass lags behind it was not seen in that scan.
        /// </summary>
        int _pass;

        struct Record
        {
            public Vector3 Position;
            public double SinceMs;
            public int Pass;
            public bool Producer;
            /// <summary>
            /// The substrate string instance that SubstrateLacks was worked out from, compared by
            /// reference in LacksPower.
            /// </summary>
            public string Substrate;
            public bool SubstrateLacks;
        }

        public void Init()
        {
            _pool = new MarkPool("PowerWarning", OverlayMeshes.Bolt, OverlayDraw.Mark("PowerWarning", OverlayQueue.PowerWarning, false, false, false));
            _unplugged = new MarkPool("PowerDisconnected", OverlayMeshes.Unplugged, OverlayDraw.Mark("PowerDisconnected", OverlayQueue.PowerWarning, false, false, false));
            _records.Clear();
            _lastScan = double.NegativeInfinity;
        }

        public void Frame(in OverlayFrame f)
        {
            if (f.NowMs - _lastScan >= ScanIntervalMs)
            {
                _lastScan = f.NowMs;
                Scan(f.NowMs);
            }
            var s = new Vector3(IconSize, IconSize, IconSize);
            var unplugged = new Vector3(UnpluggedSize, UnpluggedSize, UnpluggedSize);
            var color = new Color(1f, 1f, 1f, Opacity);
            foreach (KeyValuePair<int, Record> kv in _records)
            {
                Record r = kv.Value;
                if (r.Producer)
                {
                    if (!PowerWarningRules.DisconnectedVisible(r.SinceMs, f.NowMs)) continue;
                    Matrix4x4 m = Matrix4x4.TRS(r.Position, f.CameraRotation, unplugged);
                    _unplugged.Add(in m, color);
                }
                else
                {
                    if (!PowerWarningRules.Visible(r.SinceMs, f.NowMs)) continue;
                    Matrix4x4 m = Matrix4x4.TRS(r.Position, f.CameraRotation, s);
                    _pool.Add(in m, color);
                }
            }
        }

        void Scan(double nowMs)
        {
            _pass++;
            EntityTable ents = World.Entities;
            for (int i = 0; i < ents.Count; i++)
            {
                ref EntityRecord rec = ref ents[i];
                if (rec.Kind != EntityKind.Structure) continue;
                // The producer test runs first, so a producer that also draws power is tracked as
                // a producer.
                bool producer = PowerWarningRules.NeedsDisconnected(rec.Type, rec.State);
                if (!producer && !PowerWarningRules.Needs(rec.Type, rec.State)) continue;
                Record r;
                // A record is rebuilt, with its start time cleared, when none exists or when the
                // structure's producer role has flipped. This is the only place the icon position
                // is computed, above the structure's visual height.
                if (!_records.TryGetValue(rec.Id, out r) || r.Producer != producer)
                {
                    Vector3 centre = OverlayGeometry.StructureCentreWorld(in rec);
                    r = new Record
                    {
                        Position = OverlayDraw.W(centre.x, World.HeightAt(rec.X, rec.Y)
                                                        + OverlayGeometry.VisualHeight(rec.Type) + IconGap, centre.z),
                        SinceMs = -1,
                        Producer = producer
                    };
                }
                bool lacks = producer
                    ? PowerGridRules.IsDisconnectedProducer(rec.Type, true, rec.Powered)
                    : LacksPower(ref rec, ref r);
                // The start time is set only on the first scan that finds the problem, so the
                // delay counts from when the problem began. Any scan without it resets the start
                // time.
                if (!lacks) r.SinceMs = -1;
                else if (r.SinceMs < 0) r.SinceMs = nowMs;
                r.Pass = _pass;
                _records[rec.Id] = r;
            }
            // Removals are collected first, because the dictionary cannot be changed while it is
            // being enumerated.
            _drop.Clear();
            foreach (KeyValuePair<int, Record> kv in _records)
                if (kv.Value.Pass != _pass) _drop.Add(kv.Key);
            for (int i = 0; i < _drop.Count; i++) _records.Remove(_drop[i]);
        }

        bool LacksPower(ref EntityRecord rec, ref Record r)
        {
            // A substrate structure says so on the wire: the reading is
            // cached per received substrate register.
            EntityState raw = rec.Raw;
            string code = raw != null ? raw.substrateState : null;
            // Without a substrate code, the Powered flag alone decides.
            if (string.IsNullOrEmpty(code)) return !rec.Powered;
            // Only a new string instance is parsed again. Scan writes r back into _records, so the
            // cached reading persists between scans.
            if (!ReferenceEquals(code, r.Substrate))
            {
                r.Substrate = code;
                // If the code reads as present, only a pause reason of "power" counts as lacking
                // power. Otherwise the check falls back to the Powered flag.
                r.SubstrateLacks = _substrate.Read(code) && _substrate.Present
                    ? _substrate.HasPauseReason && _substrate.PauseReason == "power"
                    : !rec.Powered;
            }
            return r.SubstrateLacks;
        }

        public int Submit(Camera camera) => _pool.Submit(camera) + _unplugged.Submit(camera);

        public void Shutdown()
        {
            _pool?.Release();
            _unplugged?.Release();
            _records.Clear();
        }
    }
}
