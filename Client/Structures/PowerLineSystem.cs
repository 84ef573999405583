using System;
using System.Collections.Generic;
using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The power overlay: a faint line from every powered hook-up to the feeder it is wired to, the
    /// power trunk between chain steps, and a glowing beam for every bridge link. Lines are routed as
    /// right-angle legs on the horizontal tile plane at fixed heights above ground.
    /// </summary>
    /// <remarks>
    /// Sizes are in world units, independent of the camera. Trunk widths follow the load each step
    /// carries, eased over time; an unpowered step stays grey at the minimum width. A bridge link draws
    /// a thin core cylinder and a wide glow cylinder between the two heads' tips, dimmed when unpowered.
    /// </remarks>
    internal sealed class PowerLineSystem : IFrameSystem
    {
        /// <summary>
        /// Kept just below LineLift, so where a hook-up line crosses a trunk the hook-up line sits
        /// slightly higher.
        /// </summary>
        private const float TrunkLift = 0.1f; // trunk line height above ground
        private const float LineLift = 0.12f; // hook-up/feeder line height above ground
        private const float LineWidth = 0.055f; // the hook-up's own faint line
        /// <summary>
        /// The same value as PowerTrunk's minimum width. An unpowered step is drawn at this width
        /// whatever flow it carries.
        /// </summary>
        private const float TrunkWidthMin = 0.06f; // trunk line width, minimum
        // FlowSampleInterval / FlowFadeTau / FlowEpsilon: the flow resample cadence, the exp-ease time
        // constant, and the epsilon below which an eased flow snaps to its target.
        private const float FlowSampleInterval = 0.2f;
        /// <summary>
        /// Per-frame ease factor is 1 - exp(-dt / FlowFadeTau). With dt = 0.016 that is about
        /// 0.062, so after 0.25 s about 63% of a gap is closed.
        /// </summary>
        private const float FlowFadeTau = 0.25f;
        /// <summary>
        /// Without the snap the exp ease would only approach its target and never reach it.
        /// </summary>
        private const float FlowEpsilon = 0.05f;
        private const float LineOpacity = 0.85f;
        private const float DeadOpacity = 0.45f; // an unpowered line
        // an unpowered bridge link draws the same beam pair, dimmed: grey, thinner core, smaller glow
        private const float DeadBeamCoreRadius = 0.009f;
        private const float DeadBeamCoreOpacity = 0.35f;
        private const float DeadBeamGlowRadius = 0.032f;
        private const float DeadBeamGlowOpacity = 0.22f;
        // beams per bridge link: the beam runs from each head's beam tip anchor; a head without the
        // anchor uses its type's height.
        private const float BeamCoreRadius = 0.013f;
        private const float BeamCoreOpacity = 0.75f;
        private const float BeamGlowRadius = 0.055f;
        private const float BeamGlowOpacity = 0.14f;
        private const string TipAnchor = "beam.tip";

        private DrawPool _blue, _orange, _grey, _supply, _deadLine; // world-sized flat quads
        private DrawPool _beamCore, _beamGlow, _deadBeamCore, _deadBeamGlow; // the beam cylinders
        private float _flowTimer;
        // Colors precomputed in linear space.
        private Vector4 _blueColor, _orangeColor, _greyColor, _coreColor, _glowColor, _deadCoreColor,
            _deadGlowColor;
        /// <summary>
        /// Matrices are built on rebuild or width change and replayed into the pools every frame.
        /// </summary>
        private readonly List<Matrix4x4> _blueSegs = new List<Matrix4x4>(4096);
        private readonly List<Matrix4x4> _orangeSegs = new List<Matrix4x4>(4096);
        private readonly List<Matrix4x4> _greySegs = new List<Matrix4x4>(1024);
        private readonly List<Matrix4x4> _supplySegs = new List<Matrix4x4>(1024);
        private readonly List<Matrix4x4> _deadLineSegs = new List<Matrix4x4>(1024);
        private readonly List<Matrix4x4> _beamCores = new List<Matrix4x4>(16);
        private readonly List<Matrix4x4> _beamGlows = new List<Matrix4x4>(16);
        private readonly List<Matrix4x4> _deadBeamCores = new List<Matrix4x4>(16);
        private readonly List<Matrix4x4> _deadBeamGlows = new List<Matrix4x4>(16);
        /// <summary>
        /// Keyed by entity id. Only structures that are not belts, walls or of unknown type are in
        /// these maps.
        /// </summary>
        private readonly Dictionary<int, Vector2> _centerById = new Dictionary<int, Vector2>(4096);
        private readonly Dictionary<int, bool> _poweredById = new Dictionary<int, bool>(4096);
        private readonly Dictionary<int, int> _typeById = new Dictionary<int, int>(4096);
        /// <summary>
        /// Keyed by type, not id. It is never cleared, so a height stays cached across rebuilds for
        /// the life of this system.
        /// </summary>
        private readonly Dictionary<int, float> _tipHeight = new Dictionary<int, float>();

        // The trunk edges and their flow magnitude. The flow is a running total: every load adds to its
        // own parent step and is carried up the chain to the root. The shown number eases toward the
        // target and is resampled every FlowSampleInterval between rebuilds.
        private readonly List<TrunkEdge> _edges = new List<TrunkEdge>(256);
        /// <summary>
        /// Shown flow by step id, held only while a rebuild swaps the edge list.
        /// </summary>
        private readonly Dictionary<int, float> _shownFlow = new Dictionary<int, float>(256);
        private readonly Dictionary<int, int> _parent = new Dictionary<int, int>(256);
        // Per-step settle target = the step's own self load + its children's subtotals.
        // Scratch dictionaries the settle walk reuses every refresh.
        private readonly Dictionary<int, float> _selfLoad = new Dictionary<int, float>(256);
        private readonly Dictionary<int, float> _subtotal = new Dictionary<int, float>(256);
        // Signature: last seen hash of the structure table (id, feeder id, state, powered), and the
        // facts version.
        private long _signature = long.MinValue;
        private int _factsVersion = -1;

        public int Order => 790;
        public string Stage => "overlays";

        public void Init()
        {
            // Flat line quads in three tones, each drawn in two passes: back faces culled on the
            // first, front faces on the second.
            _blue = PoolRegistry.Add(new DrawPool("PowerHookup", StructureAssets.Quad, 0,
                LineMaterial("PowerHookup", 3001), false, false, true));
            _orange = PoolRegistry.Add(new DrawPool("PowerTrunk", StructureAssets.Quad, 0,
                LineMaterial("PowerTrunk", 3000), false, false, true));
            _grey = PoolRegistry.Add(new DrawPool("PowerDead", StructureAssets.Quad, 0,
                LineMaterial("PowerDead", 3000), false, false, true));
            _supply = PoolRegistry.Add(new DrawPool("PowerHookupSupply", StructureAssets.Quad, 0,
                LineMaterial("PowerHookupSupply", 3001), false, false, true));
            _deadLine = PoolRegistry.Add(new DrawPool("PowerDeadHookup", StructureAssets.Quad, 0,
                LineMaterial("PowerDeadHookup", 3001), false, false, true));
            // Must run after the pools are created, because each back material copies its pool's
            // material name and queue. Hook-up pools at queue 3001 come after the trunk pools at
            // 3000.
            TwoPass(_blue);
            TwoPass(_orange);
            TwoPass(_grey);
            TwoPass(_supply);
            TwoPass(_deadLine);
            // The beam pair per bridge link: a thin core and a wide glow cylinder, blended and unculled.
            CullMode cull = CullMode.Off;
            // Glow at queue 3002 and core at 3003, so the core is drawn over its glow.
            _beamGlow = PoolRegistry.Add(new DrawPool("PowerBeamGlow",
                StructureAssets.Cylinder, 0,
                StructureAssets.OverlayMaterial("PowerBeamGlow", 3002, additive: true, cull),
                false, false, true));
            _beamCore = PoolRegistry.Add(new DrawPool("PowerBeamCore",
                StructureAssets.Cylinder, 0,
                StructureAssets.OverlayMaterial("PowerBeamCore", 3003, additive: true, cull),
                false, false, true));
            _deadBeamGlow = PoolRegistry.Add(new DrawPool("PowerDeadBeamGlow",
                StructureAssets.Cylinder, 0,
                StructureAssets.OverlayMaterial("PowerDeadBeamGlow", 3002, additive: true, cull),
                false, false, true));
            _deadBeamCore = PoolRegistry.Add(new DrawPool("PowerDeadBeamCore",
                StructureAssets.Cylinder, 0,
                StructureAssets.OverlayMaterial("PowerDeadBeamCore", 3003, additive: true, cull),
                false, false, true));
            // colors: blue/orange/grey 0x4fb4ff/0xff9a33/0x6a737d, glow/core 0xff9a33/0xffd9a8,
            // dead core/glow 0x9aa3ad/0x6a737d, stored in linear space.
            _blueColor = Linear(0x4fb4ff, LineOpacity);
            _orangeColor = Linear(0xff9a33, LineOpacity);
            _greyColor = Linear(0x6a737d, DeadOpacity);
            _coreColor = Linear(0xffd9a8, BeamCoreOpacity);
            _glowColor = Linear(0xff9a33, BeamGlowOpacity);
            _deadCoreColor = Linear(0x9aa3ad, DeadBeamCoreOpacity);
            _deadGlowColor = Linear(0x6a737d, DeadBeamGlowOpacity);
        }

        private static Material LineMaterial(string name, int queue, CullMode cull = CullMode.Back)
        {
            return StructureAssets.OverlayMaterial(name, queue, additive: false, cull: cull);
        }

        /// <summary>
        /// The first pass culls back faces and this one culls front faces, so together the two
        /// passes draw both sides of a flat quad.
        /// </summary>
        private static void TwoPass(DrawPool pool)
        {
            // The second pass's material: the same name suffixed " back", the same queue, front faces culled.
            pool.BackFaces = LineMaterial(pool.Material.name + " back", pool.Material.renderQueue, CullMode.Front);
        }

        /// <summary>
        /// Unpacks 0xRRGGBB, so 0xff9a33 gives 255/154/51 over 255, then converts gamma to linear.
        /// Alpha is passed through unconverted.
        /// </summary>
        private static Vector4 Linear(int rgb, float alpha)
        {
            Color color = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
            color = color.linear;
            return new Vector4(color.r, color.g, color.b, alpha);
        }

        public void Shutdown() { }

        public void Frame(float dt)
        {
            long t = StructureTimings.Start();
            try
            {
                // Rescans every structure each frame. Any change to an id, feeder, state or
                // powered flag, or a new facts version, triggers a full Rebuild.
                long sig = Signature();
                if (sig != _signature || RulesSession.FactsVersion != _factsVersion)
                {
                    _signature = sig;
                    _factsVersion = RulesSession.FactsVersion;
                    Rebuild();
                    _flowTimer = 0f; // a rebuild re-derives every subtotal: restart the sample interval
                }
                else
                {
                    _flowTimer += dt;
                    // A zero or negative dt resamples on every frame.
                    if (_flowTimer >= FlowSampleInterval || dt <= 0f)
                    {
                        _flowTimer = 0f;
                        RefreshFlows();
                    }
                }

                // Runs after either branch, so edges from a fresh rebuild start easing in the same
                // frame.
                StepFlows(dt);
                // the trunk lines first, then the hook-up lines, the beams last
                Vector4 clip = new Vector4(1f, 0f, 1f, 0f);
                for (int i = 0; i < _orangeSegs.Count; i++) _orange.Add(_orangeSegs[i], _orangeColor, clip);
                for (int i = 0; i < _greySegs.Count; i++) _grey.Add(_greySegs[i], _greyColor, clip);
                // hook-up lines: fed ones blue, supplying structures' lines orange, unfed ones grey
                for (int i = 0; i < _blueSegs.Count; i++) _blue.Add(_blueSegs[i], _blueColor, clip);
                for (int i = 0; i < _supplySegs.Count; i++) _supply.Add(_supplySegs[i], _orangeColor, clip);
                for (int i = 0; i < _deadLineSegs.Count; i++) _deadLine.Add(_deadLineSegs[i], _greyColor, clip);
                // the beams: a wide glow and a thin core per bridge link
                for (int i = 0; i < _beamGlows.Count; i++) _beamGlow.Add(_beamGlows[i], _glowColor, clip);
                for (int i = 0; i < _beamCores.Count; i++) _beamCore.Add(_beamCores[i], _coreColor, clip);
                for (int i = 0; i < _deadBeamGlows.Count; i++) _deadBeamGlow.Add(_deadBeamGlows[i], _deadGlowColor, clip);
                for (int i = 0; i < _deadBeamCores.Count; i++) _deadBeamCore.Add(_deadBeamCores[i], _deadCoreColor, clip);
            }
            finally { StructureTimings.Stop(StructureTimings.Overlays, t); }
        }

        /// <summary>
        /// Order-dependent running hash. Long arithmetic wraps silently on overflow, and a record
        /// without Raw counts as feeder 0.
        /// </summary>
        private long Signature()
        {
            long h = 17;
            EntityRecord[] items = World.Entities.Items;
            int count = World.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                ref EntityRecord rec = ref items[i];
                if (rec.Kind != EntityKind.Structure) continue;
                long fid = rec.Raw != null ? (long)rec.Raw.powerFeederId : 0;
                h = h * 31 + rec.Id * 7 + fid * 13 + rec.State + (rec.Powered ? 5 : 0);
            }
            return h;
        }

        /// <summary>
        /// Rebuilds every cached matrix from the entity table and RulesSession.Trunk. Eased flows
        /// survive it by step id.
        /// </summary>
        private void Rebuild()
        {
            _blueSegs.Clear();
            _supplySegs.Clear();
            _deadLineSegs.Clear();
            _orangeSegs.Clear();
            _greySegs.Clear();
            _beamCores.Clear();
            _beamGlows.Clear();
            _deadBeamCores.Clear();
            _deadBeamGlows.Clear();
            _centerById.Clear();
            _poweredById.Clear();
            _typeById.Clear();
            EntityRecord[] items = World.Entities.Items;
            int count = World.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                ref EntityRecord rec = ref items[i];
                if (rec.Kind != EntityKind.Structure) continue;
                StructureTypeInfo info = StructureTypes.Get(rec.Type);
                // Belts, walls and unknown types get no centre. Any edge or hook-up that touches
                // one is skipped below.
                if (info == null || info.Belt || info.WallFamily) continue;
                _centerById[rec.Id] = StructureTypes.Centre(in rec);
                _poweredById[rec.Id] = rec.Powered;
                _typeById[rec.Id] = rec.Type;
            }

            // remember the eased numbers across the rebuild: a rebuild re-derives targets but each step
            // keeps gliding from its own number
            _shownFlow.Clear();
            // Must run before _edges is cleared, or the eased numbers are lost.
            foreach (TrunkEdge old in _edges) _shownFlow[old.Id] = old.ShownFlow;
            _edges.Clear();
            // parent map read first, so the settle walk can climb each step's chain
            _parent.Clear();
            List<Perimeter.Client.TrunkEdge> trunk = RulesSession.Trunk;
            // Every trunk edge enters the parent map, including bridges and edges skipped below.
            // The flow walk therefore climbs through them. For a duplicate id the later entry
            // wins.
            for (int i = 0; i < trunk.Count; i++) _parent[trunk[i].Id] = trunk[i].ParentId;
            for (int i = 0; i < trunk.Count; i++)
            {
                Perimeter.Client.TrunkEdge edge = trunk[i];
                if (!_centerById.TryGetValue(edge.Id, out Vector2 from)
                    || !_centerById.TryGetValue(edge.ParentId, out Vector2 to)) continue;
                // Both ends must be powered. An end missing from the powered map counts as
                // unpowered.
                bool live = Powered(edge.Id) && Powered(edge.ParentId);
                // a bridge draws as a beam between the two head tips, no line between
                if (edge.Bridge)
                {
                    Vector3 fromTip = Tip(edge.Id, from);
                    Vector3 toTip = Tip(edge.ParentId, to);
                    if (live)
                    {
                        _beamGlows.Add(Beam(fromTip, toTip, BeamGlowRadius)); // the wide glow, behind
                        _beamCores.Add(Beam(fromTip, toTip, BeamCoreRadius));
                    }
                    else
                    {
                        _deadBeamGlows.Add(Beam(fromTip, toTip, DeadBeamGlowRadius));
                        _deadBeamCores.Add(Beam(fromTip, toTip, DeadBeamCoreRadius));
                    }
                }
                else
                {
                    // Only non-bridge edges become TrunkEdges, so bridges carry no eased flow or
                    // width of their own.
                    TrunkEdge e = new TrunkEdge { Id = edge.Id, Live = live };
                    // Points are kept rather than quads, so a width change can rewrite the quads
                    // without rerouting.
                    RoutePoints(from, to, TrunkLift, e.Points);
                    _edges.Add(e);
                }
            }

            // Targets must exist before shown flows are restored. A step new to this rebuild
            // starts at its target instead of easing in from zero.
            RefreshFlows();
            foreach (TrunkEdge e in _edges) e.ShownFlow = _shownFlow.TryGetValue(e.Id, out float shown) ? shown : e.TargetFlow;
            WriteTrunk();

            // hook-up lines: the two-leg route from each structure to its feeder
            for (int i = 0; i < count; i++)
            {
                ref EntityRecord rec = ref items[i];
                if (rec.Kind != EntityKind.Structure || rec.Raw == null) continue;
                int fid = (int)rec.Raw.powerFeederId;
                // No feeder (0) or a self-feed gives no line.
                if (fid == 0 || fid == rec.Id) continue;
                // a structure with power coverage is no hook-up endpoint
                if (Perimeter.Sim.TypeTables.StructurePowerCoverage(rec.Type) > 0) continue;
                if (StructureTypes.IsSite(rec.State)) continue;
                if (!_centerById.TryGetValue(rec.Id, out Vector2 from)
                    || !_centerById.TryGetValue(fid, out Vector2 to)) continue;
                // A structure that supplies power is drawn orange even while it is wired as a
                // hook-up.
                bool supplying = Perimeter.Sim.TypeTables.StructurePowerSupply(rec.Type) > 0;
                bool fed = Powered(fid);
                // Hook-up quads are baked at a fixed width and change only on the next Rebuild.
                Route(from, to, LineLift, LineWidth,
                    !fed ? _deadLineSegs : (supplying ? _supplySegs : _blueSegs));
            }
        }

        private bool Powered(int id) { return _poweredById.TryGetValue(id, out bool p) && p; }

        /// <summary>
        /// The trunk line width for a step load. PowerTrunk.Width owns the constants and the rounding.
        /// </summary>
        public static float TrunkWidth(float flow)
        {
            return PowerTrunk.Width(flow);
        }

        private static float WidthOf(TrunkEdge edge)
        {
            // An unpowered edge still eases its flow, but its width stays at the minimum until it
            // is live again.
            return !edge.Live ? TrunkWidthMin : TrunkWidth(edge.ShownFlow);
        }

        /// <summary>
        /// The flow refresh: every load sits on its feeder's step, and every step carries its subtotal
        /// up the parent chain to the root. A structure with power coverage subtracts its supply from
        /// its own step. Targets are the magnitudes of the subtotals; each step still eases.
        /// </summary>
        private void RefreshFlows()
        {
            // With no line edges there is nothing to target, and the scratch maps keep their
            // previous contents.
            if (_edges.Count == 0) return;
            _selfLoad.Clear();
            _subtotal.Clear();
            EntityRecord[] items = World.Entities.Items;
            int count = World.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                ref EntityRecord rec = ref items[i];
                // Sites contribute neither supply nor load.
                if (rec.Kind != EntityKind.Structure || StructureTypes.IsSite(rec.State)) continue;
                double coverage = Perimeter.Sim.TypeTables.StructurePowerCoverage(rec.Type);
                if (coverage > 0)
                {
                    float cur;
                    // Charged to the structure's own id, not its feeder, so its supply offsets its
                    // own step.
                    _selfLoad[rec.Id] = (_selfLoad.TryGetValue(rec.Id, out cur) ? cur : 0f)
                        - (float)Perimeter.Sim.TypeTables.StructurePowerSupply(rec.Type);
                    continue; // supply only, no upstream charge
                }
                if (rec.Raw == null) continue;
                int fid = (int)rec.Raw.powerFeederId;
                if (fid == 0 || fid == rec.Id) continue;
                float load = LoadOf(ref rec); // negative for a supplying node
                float cur2;
                // A load is charged to its feeder's step, never to the consumer itself.
                _selfLoad[fid] = (_selfLoad.TryGetValue(fid, out cur2) ? cur2 : 0f) + load;
            }

            // carry each self load up the parent chain; the step count guards against cycles
            foreach (KeyValuePair<int, float> self in _selfLoad)
            {
                // A zero self load would add nothing anywhere along the chain.
                if (self.Value == 0f) continue;
                float add = self.Value;
                int node = self.Key;
                int steps = 0;
                for (;;)
                {
                    float cur;
                    _subtotal[node] = (_subtotal.TryGetValue(node, out cur) ? cur : 0f) + add;
                    // A step with no parent entry is a root and ends the walk. Each walk adds at
                    // most _parent.Count + 1 times. A load of 3 on A whose parent is B adds 3 to A
                    // and then 3 to B.
                    if (++steps > _parent.Count + 1 || !_parent.TryGetValue(node, out node)) break;
                }
            }

            foreach (TrunkEdge e in _edges)
            {
                float sub;
                // Magnitude only, so a step with net supply of 40 is as wide as one with a net
                // load of 40. A step with no subtotal targets 0.
                e.TargetFlow = _subtotal.TryGetValue(e.Id, out sub) ? Mathf.Abs(sub) : 0f;
            }
        }

        private static float LoadOf(ref EntityRecord rec)
        {
            if (Perimeter.Sim.TypeTables.IsPowerNodeType(rec.Type))
                return -(float)Perimeter.Sim.TypeTables.StructurePowerSupply(rec.Type); // a power node: pure supply
            Perimeter.Protocol.EntityState raw = rec.Raw;
            // powerLevel is a percentage clamped to 0..1, so 150 reads as 1 and a negative value
            // as 0. Raw is non-null here because the caller checks it.
            float ratio = Mathf.Clamp01((float)raw.powerLevel / 100f);
            // the type's draw, overclock-squared while enabled, scaled by the power level
            return EffectivePowerDraw(rec.Type, raw.machineOverclock, raw.machineEnabled) * ratio;
        }

        /// <summary>
        /// The effective power draw: the type's power draw times its overclock squared while enabled,
        /// zero when disabled. An overclock of zero or less counts as one.
        /// </summary>
        public static float EffectivePowerDraw(int type, double overclock, bool enabled)
        {
            if (!enabled) return 0f;
            // The draw scales with overclock squared: 1.5 gives 2.25 times the type's draw, and 0
            // or below gives 1 times.
            double oc = overclock > 0 ? overclock : 1;
            return (float)(TypeTables.StructurePowerDraw(type) * Math.Pow(oc, 2));
        }

        /// <summary>
        /// The exp ease of each step's shown flow toward its target, snapping once within FlowEpsilon.
        /// The trunk mesh is rewritten only when some step's width changed.
        /// </summary>
        private void StepFlows(float dt)
        {
            if (_edges.Count == 0) return;
            // A zero or negative dt gives alpha 1, which jumps straight to the target.
            float alpha = dt > 0f ? 1f - Mathf.Exp(-dt / FlowFadeTau) : 1f;
            bool widthChanged = false;
            foreach (TrunkEdge e in _edges)
            {
                if (e.ShownFlow != e.TargetFlow)
                {
                    e.ShownFlow += (e.TargetFlow - e.ShownFlow) * alpha;
                    if (Mathf.Abs(e.TargetFlow - e.ShownFlow) < FlowEpsilon) e.ShownFlow = e.TargetFlow;
                }
                // Width is quantised, so most small flow moves leave it unchanged and skip
                // WriteTrunk.
                if (WidthOf(e) != e.DrawnWidth) widthChanged = true;
            }
            if (widthChanged) WriteTrunk();
        }

        /// <summary>
        /// (Re)writes the trunk quads from the edges' eased widths: a live edge goes to the orange list
        /// at its flow width, an unpowered one to the grey list at the minimum width.
        /// </summary>
        private void WriteTrunk()
        {
            _orangeSegs.Clear();
            _greySegs.Clear();
            foreach (TrunkEdge e in _edges)
            {
                float width = WidthOf(e);
                // Recorded so StepFlows can tell whether the quantised width actually moved.
                e.DrawnWidth = width;
                List<Matrix4x4> list = e.Live ? _orangeSegs : _greySegs;
                // One quad per consecutive pair of points. A route with fewer than two points adds
                // nothing.
                for (int i = 1; i < e.Points.Count; i++) list.Add(Segment(e.Points[i - 1], e.Points[i], width));
            }
        }

        /// <summary>
        /// Right-angle legs from the source tile's centre to the corner, then to the target's centre,
        /// at the given height above ground.
        /// </summary>
        private static void RoutePoints(Vector2 from, Vector2 to, float lift, List<Vector3> points)
        {
            // Adding 0.5 moves from the tile corner to the tile centre.
            float c1x = from.x + 0.5f, c1y = from.y + 0.5f;
            float c2x = to.x + 0.5f, c2y = to.y + 0.5f;
            points.Add(Point(c1x, c1y, lift));
            // The corner sits at (target x, source y), so the x leg comes first. A zero-length leg
            // adds no points.
            LegPoints(c1x, c1y, c2x, c1y, lift, points);
            LegPoints(c2x, c1y, c2x, c2y, lift, points);
        }

        /// <summary>One leg's points, about a unit per step, the end point included.</summary>
        private static void LegPoints(float ax, float ay, float bx, float by, float lift, List<Vector3> points)
        {
            float length = Mathf.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            if (length < 1e-5f) return;
            // A leg of length 2.3 gives 3 steps of about 0.77 each.
            int steps = Mathf.Max(1, Mathf.CeilToInt(length));
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                points.Add(Point(ax + (bx - ax) * t, ay + (by - ay) * t, lift));
            }
        }

        /// <summary>
        /// A head's beam origin: its type's beam tip anchor height, or the type's nominal height when
        /// the model has no such anchor (1 for an unknown type), above the ground at its centre. Cached
        /// per type.
        /// </summary>
        private Vector3 Tip(int id, Vector2 centre)
        {
            // An id with no recorded type falls back to type 0, which is cached like any other
            // type.
            int type = _typeById.TryGetValue(id, out int t) ? t : 0;
            if (!_tipHeight.TryGetValue(type, out float h))
            {
                StructureTypeInfo info = StructureTypes.Get(type);
                h = info != null ? info.Height : 1f;
                if (info != null && ModelRigs.Anchor(info.ModelKey, TipAnchor, out Vector3 tip))
                    h = tip.y;
                _tipHeight[type] = h;
            }
            float x = centre.x + 0.5f, z = centre.y + 0.5f;
            // Ground is sampled at the tile centre, and the tip height is measured above it.
            return Coords.WorldToUnity(x, RunPlane.GroundAtWorld(x, z) + h, z);
        }

        /// <summary>
        /// A beam's matrix: +Y along the unit direction a→b, placed at a, scaled to the radius across
        /// and to |b − a| along.
        /// </summary>
        private static Matrix4x4 Beam(Vector3 a, Vector3 b, float radius)
        {
            Vector3 d = b - a;
            float len = d.magnitude;
            // A zero-length beam keeps the identity rotation and gets zero scale along its axis.
            Quaternion rot = len > 1e-5f ? Quaternion.FromToRotation(Vector3.up, d / len) : Quaternion.identity;
            return Matrix4x4.TRS(a, rot, new Vector3(radius, len, radius));
        }

        private static void Route(Vector2 from, Vector2 to, float lift, float width, List<Matrix4x4> output)
        {
            // each endpoint is its tile centre: + 0.5, z mapped from the grid y.
            float c1x = from.x + 0.5f, c1y = from.y + 0.5f;
            float c2x = to.x + 0.5f, c2y = to.y + 0.5f;
            Vector3 last = Point(c1x, c1y, lift);
            // Same shape as RoutePoints, but segments are written directly at a fixed width.
            Leg(ref last, c1x, c1y, c2x, c1y, lift, width, output);
            Leg(ref last, c2x, c1y, c2x, c2y, lift, width, output);
        }

        /// <summary>
        /// One leg as line segments, about a unit per step; every point is lifted off the ground height
        /// at its own position (RunPlane.GroundAtWorld), so the line follows the terrain.
        /// </summary>
        private static void Leg(
            ref Vector3 last, float ax, float ay, float bx, float by, float lift,
            float width, List<Matrix4x4> output)
        {
            float length = Mathf.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            if (length < 1e-5f) return;
            int steps = Mathf.Max(1, Mathf.CeilToInt(length));
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps;
                Vector3 p = Point(ax + (bx - ax) * t, ay + (by - ay) * t, lift);
                output.Add(Segment(last, p, width));
                last = p;
            }
        }

        private static Vector3 Point(float wx, float wz, float lift)
        {
            return Coords.WorldToUnity(wx, RunPlane.GroundAtWorld(wx, wz) + lift, wz);
        }

        private static Matrix4x4 Segment(Vector3 a, Vector3 b, float width)
        {
            Vector3 delta = b - a;
            Vector3 across = new Vector3(delta.x, 0f, delta.z);
            // The horizontal perpendicular to the segment, scaled by width. A zero horizontal
            // delta normalises to zero and gives no width.
            Vector3 side = Vector3.Cross(Vector3.up, across.normalized) * width;
            Matrix4x4 m = new Matrix4x4();
            // Local x maps onto the whole a→b delta, local y onto the side vector and local z onto
            // world up. The origin is placed at the midpoint.
            m.SetColumn(0, new Vector4(delta.x, delta.y, delta.z, 0f));
            m.SetColumn(1, new Vector4(side.x, side.y, side.z, 0f));
            m.SetColumn(2, new Vector4(0f, 1f, 0f, 0f));
            Vector3 mid = (a + b) * 0.5f;
            m.SetColumn(3, new Vector4(mid.x, mid.y, mid.z, 1f));
            return m;
        }

        /// <summary>
        /// A trunk step drawn as a line: its routed points, whether it is powered, and its flow state.
        /// </summary>
        /// <remarks>
        /// Bridge edges in the trunk list are drawn as beams, not as line edges.
        /// </remarks>
        private sealed class TrunkEdge
        {
            public int Id;
            public bool Live;
            public readonly List<Vector3> Points = new List<Vector3>(32);
            // target refreshed each sample, shown eased per frame, width recorded so the mesh is
            // rewritten only when the eased width actually moved.
            public float TargetFlow;
            public float ShownFlow;
            public float DrawnWidth;
        }
    }
}
