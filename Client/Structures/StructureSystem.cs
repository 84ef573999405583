/*
 * Keeps one drawable record per structure entity and, each frame, places, animates and submits it
 * to a shared fill system that batches the drawing. Frame clears last frame's beams, pairs destroy
 * notices with removals, feeds shot events to animators, and refreshes wall cells, conduit facts
 * and conduit flow. It then runs two passes over the entities: the first makes sure each structure
 * has a matching record, and the second calls Update on each one. Update chooses a piece and rig,
 * calls Build to redo placement matrices when their inputs change, and emits either a construction
 * site or the static and per-part motion matrices in the fill's arena. Init publishes delegates
 * that let other systems read muzzle tips, collision shapes and posed meshes from those matrices,
 * and Shutdown removes them; Init must run before Frame, which uses the fill it creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unity.Mathematics;
using UnityEngine;
using Perimeter.Client.Packed;
using Perimeter.Protocol;
using Perimeter.Sim;
using GenStructureType = Perimeter.Sim.StructureType;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Structures drawn from their model rigs.
    ///
    /// Static parts go out as batched instances; animated parts take a
    /// motion per part: a tower's yaw follows its facing, the collector
    /// turns toward its mine target, rotors spin while firing, spinning
    /// and stroking parts run while the structure works, and authored
    /// clips pose the rest. Walls and conduits pick their piece from
    /// their neighbours.
    ///
    /// Destroy notices pair with removals: a removed structure whose
    /// notice matches its type and cell leaves a wreck; an unpaired one
    /// frees after a short window.
    /// </summary>
    internal sealed class StructureSystem : IFrameSystem
    {
        const float CullShadowMargin = 8f; // clears casters beyond the frustum
        const float FloorEpsilon = 0.02f;  // settles the floor above the highest corner
        /// <summary>
        /// Pedestals are placed only when the footprint's highest and lowest ground samples differ
        /// by at least this much, and never under wall, splitter or conduit runs.
        /// </summary>
        const float PedestalMinSpread = 0.08f;
        /// <summary>
        /// Lift added to the mean corner height of the build pad in PadMatrix.
        /// </summary>
        const float PadEpsilon = 0.03f;
        /// <summary>
        /// Radians per second added to the rotor angle while firing; the angle wraps into 0 to 2π.
        /// </summary>
        const float RotorRadPerS = 25.132742f;
        /// <summary>
        /// Exponential rate at which displayed site progress closes on its target: each frame the
        /// remaining gap is scaled by exp(-4·dt), so at dt = 0.25 s a gap of 0.4 shrinks to about
        /// 0.147.
        /// </summary>
        const float BuildProgressRate = 4f;
        /// <summary>
        /// Gaps at or below this jump straight to the target instead of easing, so progress reaches
        /// it in finite time.
        /// </summary>
        const float BuildProgressSnap = 0.005f; // snaps the last scrap to the pad
        /// <summary>
        /// How long, in seconds, a removal or a destroy notice waits in the pending table for its
        /// partner before it is dropped and any held block is freed.
        /// </summary>
        const float NoticeWindowS = 2f;

        // The weapons' fire cadences, in seconds.
        const float TurretShotReload = 0.2f;
        const float AutocannonReload = 0.15f;
        const float MissileTowerReload = 2.5f;
        const float HeavyLaserReload = 0.45f;
        const float InterceptorReload = 2f;
        const float StrategicReload = 4f;
        /// <summary>
        /// Added to the ground height under the aim point in Aim before the point is converted to
        /// Unity space.
        /// </summary>
        const float AimHeight = 0.4f; // the sim aims at the target's centre
        const float MissileAimHeight = 0.4f; // the sim's physical radius
        /// <summary>
        /// Pools for floor tiles, pedestals and build pads, registered in Init; their slots are
        /// handed to the fill's Schedule every frame.
        /// </summary>
        DrawPool _floor, _pedestal, _pad;
        /// <summary>
        /// Slot table the fill resolves rigs against; created once and disposed in Shutdown.
        /// </summary>
        PoolSlots _slots;
        /// <summary>
        /// Tracked structures by entity id. An entry is replaced when the entity's type or serial
        /// differs, and removed when a removal event arrives, its instance then passing to the
        /// pending table or being freed.
        /// </summary>
        readonly Dictionary<int, Inst> _byId = new Dictionary<int, Inst>(2048);
        /// <summary>
        /// Keys come from CellKey on rounded positions; WallVariant probes the four neighbours of a
        /// cell against this set.
        /// </summary>
        readonly HashSet<long> _wallCells = new HashSet<long>(); // live wall tops by cell, rebuilt on churn
        /// <summary>
        /// Index d here matches bit d of the wall mask and the neighbour order of the conduit flow
        /// search.
        /// </summary>
        static readonly int[] DirX = { 1, 0, -1, 0 }, DirY = { 0, 1, 0, -1 }; // east, north, west, south

        // Conduit facts by id, taken again when the session's facts change.
        readonly Dictionary<int, ConduitFact> _conduitPiece = new Dictionary<int, ConduitFact>(512);
        /// <summary>
        /// Filled by RebuildFlow; Working treats an ungated conduit as working only when its id is
        /// here.
        /// </summary>
        readonly HashSet<int> _flowing = new HashSet<int>(); // conduits on a supplied run
        /// <summary>
        /// Indexed by a conduit fact's shape; PieceModel falls back to cross for an index outside
        /// this table.
        /// </summary>
        static readonly string[] ConduitShapeNames = { "node", "end", "straight", "corner", "tee", "cross" };

        const float PlasmaPitchTolerance = 0.05235988f; // 3 degrees
        /// <summary>
        /// Destroy notices and removals waiting for their partner, by entity id; TrackDeaths
        /// resolves or expires them.
        /// </summary>
        readonly Dictionary<int, Pending> _pending = new Dictionary<int, Pending>(64);
        /// <summary>
        /// Scratch list of pending ids to drop after the dictionary walk, since a Dictionary cannot
        /// be changed while it is enumerated.
        /// </summary>
        readonly List<int> _expired = new List<int>(64);
        /// <summary>
        /// Reused for every collector's substrate word; Feed clears it before each read.
        /// </summary>
        readonly SubstrateStateView _substrate = new SubstrateStateView();
        /// <summary>
        /// Reused to parse the harvester garage's slots word in PaintOf.
        /// </summary>
        readonly HarvestersView _harvesters = new HarvestersView();
        /// <summary>
        /// Camera frustum planes, recomputed each frame when a camera exists and tested by InView.
        /// </summary>
        readonly Plane[] _planes = new Plane[6];
        /// <summary>
        /// Unit positions gathered at most once per Unity frame for apron tests; _unitsFrame holds
        /// the frame they were taken on.
        /// </summary>
        readonly List<Vector2> _units = new List<Vector2>(512);
        int _unitsFrame = -1;
        /// <summary>
        /// Owns the arena of matrices and the per-structure blocks in it; Begin and Schedule
        /// bracket each frame's emission.
        /// </summary>
        StructureFill _fill;
        int _floorSlot;
        int _pedestalSlot;
        int _padSlot;
        /// <summary>
        /// Counts this system's frames; muzzle data stamped with another value is refused by
        /// MuzzleOf.
        /// </summary>
        int _frame;
        /// <summary>
        /// Accumulated seconds that drive the build-beam sweep in AimEmitters.
        /// </summary>
        float _beamClock;
        /// <summary>
        /// When true, RebuildWallCells runs before pieces are chosen; it starts true so the first
        /// frame fills the set.
        /// </summary>
        bool _wallsDirty = true;
        /// <summary>
        /// The facts version last taken; Frame compares it with the session's each frame.
        /// </summary>
        int _factsVersion = -1;
        /// <summary>
        /// The last conduit flow key; long.MinValue forces a rebuild on the next frame, which
        /// TakeConduitFacts relies on.
        /// </summary>
        long _tapSignature = long.MinValue;
        /// <summary>
        /// Scratch world matrices per rig part, grown to the largest rig met; PoseMuzzles and
        /// AimEmitters each overwrite it in turn.
        /// </summary>
        Matrix4x4[] _chain = new Matrix4x4[64];

        public int Order { get { return 400; } }
        public string Stage { get { return "rigs"; } }

        /// <summary>
        /// Builds the type table if its HQ entry is missing, registers the three auxiliary pools,
        /// creates the slot table and fill only when absent, then publishes the delegates other
        /// systems call.
        /// </summary>
        public void Init()
        {
            // The HQ entry serves as a probe: when it is missing the whole table is taken as
            // unbuilt.
            if (StructureTypes.Get((int)GenStructureType.HQ) == null) StructureTypes.Build();
            _floor = PoolRegistry.Add(new DrawPool("FloorTile", StructureAssets.FloorTile, 0, StructureAssets.Kit, false, true, true));
            _pedestal = PoolRegistry.Add(new DrawPool("Pedestal", StructureAssets.Pedestal, 0, StructureAssets.Kit, true, true, true));
            _pad = PoolRegistry.Add(new DrawPool("BuildPad", StructureAssets.PadFrame, 0, StructureAssets.PadMaterial, false, true, true));
            if (_slots == null) _slots = new PoolSlots(null);
            if (_fill == null) _fill = new StructureFill();
            // Slots are taken after the pools are registered and the slot table exists; Schedule
            // receives these three every frame.
            _floorSlot = _slots.SlotOf(_floor);
            _pedestalSlot = _slots.SlotOf(_pedestal);
            _padSlot = _slots.SlotOf(_pad);
            // The effect systems need the live matrices to plant their
            // beams, which only this system knows.
            StructureShapes.Source = CollectShape;
            StructureMuzzles.Source = MuzzleOf;
            RigPoses.StructureMeshes = CollectPosed;
        }

        /// <summary>
        /// Unhooks the delegates before clearing the tables they read, then drops tracked
        /// structures, pending deaths and this frame's wrecks, and disposes the fill before the
        /// slot table.
        /// </summary>
        public void Shutdown()
        {
            StructureShapes.Source = null;
            StructureMuzzles.Source = null;
            RigPoses.StructureMeshes = null;
            FactoryBeams.Segments.Clear();
            EmittersByRig.Clear();
            _byId.Clear();
            StructureDeaths.Broken.Clear();
            _pending.Clear();
            _fill?.Dispose();
            _fill = null;
            _slots?.Dispose();
            _slots = null;
        }

        /// <summary>
        /// Order within a frame: frustum, fill begin, beams cleared, deaths paired, shots fed to
        /// animators, transfer cues, wall dirtiness, conduit facts, a sync pass over entities, wall
        /// and flow rebuilds, then an update pass. Splitting the passes lets every piece choice see
        /// the complete wall and flow sets.
        /// </summary>
        public void Frame(float dt)
        {
            // The try/finally records the elapsed time even when a step throws.
            long structureStart = StructureTimings.Start();
            try
            {
            var freeCamera = World.Camera;
            // Without a camera the planes keep their last values; Update skips the cull test in
            // that case.
            if (freeCamera != null) GeometryUtility.CalculateFrustumPlanes(freeCamera, _planes);
            _fill.Begin();
            _frame++;
            // AimEmitters adds this frame's beam segments during Update, so last frame's are
            // dropped first.
            FactoryBeams.Segments.Clear();
            _beamClock += dt;
            // StructureDeaths.Broken holds only this frame's wrecks, since TrackDeaths clears it
            // before pairing.
            TrackDeaths(dt);
            // Shots are read before Update so the aims and fire triggers they set are posed in
            // this same frame.
            ReadShots();
            // A transfer cue plays on the structure it names, if that
            // structure is still tracked.
            {
            var handoffs = GameEvents.HqTransfers;
            for (int i = 0; i < handoffs.Count; i++)
            { Inst box; if (_byId.TryGetValue(handoffs[i].Id, out box)) box.Anim?.Transfer(); }
            }
            // An arriving wall piece changes its neighbours' shapes, so the
            // wall set is rebuilt before the pieces are chosen.
            {
            var added = WorldEvents.EntityAdded;
            for (int i = 0; i < added.Count; i++)
            {
                ref var notice = ref added[i];
                // One wall arrival is enough to mark the set dirty, so the scan stops there.
                if (notice.Kind == EntityKind.Structure
                    && StructureTypes.Get(notice.Type) is { } grew && (grew.WallFamily))
                { _wallsDirty = true; break; }
            }
            }
            // Conduit pieces come from the session's facts, taken again
            // only when the session has new ones.
            if (RulesSession.FactsVersion != _factsVersion) TakeConduitFacts();
            var entities = World.Entities.Items;
            int count = World.Entities.Count;
            // The flow key folds each supplier's id and whether it is
            // powered and standing; the conduit flow is rebuilt when it
            // changes.
            long beatKey = 17;
            // First pass: folds the flow key and makes sure each drawable structure has an
            // instance matching its type and serial.
            for (int i = 0; i < count; i++)
            {
                ref var er = ref entities[i];
                if (er.Kind != EntityKind.Structure) continue;
                if (er.Type == (int)GenStructureType.FactoryT1)
                {
                    // Example: from 17, a supplier with id 5 that is powered and standing gives
                    // 17·31 + 10 + 1 = 538. The same suppliers met in another order give another
                    // key and so a rebuild.
                    long paint = beatKey * 31 + er.Id * 2 +
                        (er.Powered && !StructureTypes.IsSite(er.State) ? 1 : 0);
                    beatKey = paint;
                }
                var info = StructureTypes.Get(er.Type);
                if (info == null || info.Belt) continue; // blocks carry the structure

                // With no raw state the serial is 0; a serial that differs from the instance's
                // forces a fresh instance.
                double serial = er.Raw != null ? er.Raw.serial : 0;
                Inst inst;
                // A type or serial change frees the old block and builds a fresh instance, losing
                // its animator, yaw and progress.
                if (!_byId.TryGetValue(er.Id, out inst) || inst.Type != er.Type || inst.Serial != serial)
                {
                    if (inst != null) FreeBlock(inst);
                    inst = Create(ref er, info, serial);
                    _byId[er.Id] = inst;
                }
                // A wall passing between site and standing enters or leaves the wall set, so its
                // neighbours' shapes must be recomputed.
                if (info.WallFamily && StructureTypes.IsSite(er.State) != inst.Site) _wallsDirty = true;
                if (inst.OwnerSlot != er.OwnerSlot)
                {
                    // A capture repaints its structures in place, not only
                    // future ones.
                    inst.OwnerSlot = er.OwnerSlot;
                    inst.Owner = World.OwnerColor(er.OwnerSlot).linear;
                }
            }
            if (_wallsDirty) RebuildWallCells();
            // The flow set is rebuilt only when the supplier key changes, or after
            // TakeConduitFacts reset the stored key.
            if (beatKey != _tapSignature)
            {
                _tapSignature = beatKey;
                RebuildFlow();
            }
            // Second pass, in entity order, over structures with an instance; belt types and
            // unknown types never got one and are skipped.
            for (int i = 0; i < count; i++)
            {
                ref var er = ref entities[i];
                Inst inst;
                if (er.Kind == EntityKind.Structure && _byId.TryGetValue(er.Id, out inst))
                    Update(inst, ref er, dt);
            }
            // Hands the frame's emitted instances, with the floor, pedestal and pad slots, to the
            // fill.
            _fill.Schedule(_slots, _floorSlot, _pedestalSlot, _padSlot);
            }
            finally { StructureTimings.Stop(StructureTimings.Rigs, structureStart); }
        }

        /// <summary>
        /// A new instance starts with KeyPiece -1 and Built false, so its first Update resolves the
        /// piece and builds placement.
        /// </summary>
        Inst Create(ref EntityRecord rec, StructureTypeInfo info, double serial)
        {
            var inst = new Inst
            {
                Id = rec.Id,
                Type = rec.Type,
                Serial = serial,
                Info = info,
                OwnerSlot = rec.OwnerSlot,
            };
            // With no rig found the instance keeps a null rig, and Update returns early until a
            // piece change supplies one.
            SetRig(inst, RigFor(info, info.ModelKey));
            inst.Owner = World.OwnerColor(rec.OwnerSlot).linear;
            return inst;
        }

        /// <summary>
        /// Looks up the model rig for a key; null when none exists and the type is not a placeable.
        /// </summary>
        static ModelRig RigFor(StructureTypeInfo info, string key)
        {
            // Only the second-tier mass fabricator asks for a band variant of its model.
            var band = info.Type == (int)GenStructureType.MassFabricatorT2 ? StructureAssets.BandT2 : null;
            var rig = ModelRigs.Get(key, band);
            // A placeable without a shipped model falls back to the
            // placeable cube.
            if (rig == null && info.Type == (int)GenStructureType.Placeable)
                rig = ModelRigs.FromMesh("Placeable", StructureAssets.PlaceableCube,
                    new[] { StructureAssets.Kit }, true);
            return rig;
        }

        /// <summary>
        /// Switching rigs resets everything sized or keyed by the rig: fill id, per-part angles,
        /// animator, muzzle buffers and the posed and built flags. A null rig or the current rig is
        /// ignored, so the instance keeps what it has.
        /// </summary>
        void SetRig(Inst inst, ModelRig rig)
        {
            if (rig == null || ReferenceEquals(rig, inst.Rig)) return;
            inst.Rig = rig;
            inst.RigId = _fill.RigId(rig, _slots);
            inst.PartAngle = new float[rig.Parts.Length];
            inst.Anim = rig.Clips != null
                ? new AuthoredAnimator(inst.Type, rig.Clips)
                : null;
            // Muzzle arrays exist only for rigs with muzzles; MuzzleOf and Update test them for
            // null.
            bool tips = rig.Muzzles.Length != 0;
            inst.MuzzleTip = tips ? new Vector3[rig.Muzzles.Length] : null;
            inst.MuzzleAxis = tips ? new Vector3[rig.Muzzles.Length] : null;
            // -1 marks the muzzles as never posed, so MuzzleOf refuses them until PoseMuzzles
            // stamps a frame.
            inst.MuzzleFrame = -1;
            inst.Posed = false;
            inst.Built = false;
            Placeholders.ClaimType(inst.Type);
        }

        /// <summary>
        /// Maps WallVariant's shape codes 0 to 3 to variant names; any other code reads as
        /// straight.
        /// </summary>
        static string WallShapeName(int shape)
        {
            switch (shape)
            {
                case 1: return "corner";
                case 2: return "tee";
                case 3: return "cross";
                default: return "straight";
            }
        }

        // The piece's index, shape * 4 + quarter turns, or -1 for a
        // one-piece structure. Walls read their neighbours, conduits
        // their facts; a site keeps the whole model.
        int PieceOf(Inst inst, ref EntityRecord rec, int footRot, bool site, out int steps)
        {
            var info = inst.Info;
            // Steps defaults to the footprint rotation, which one-piece structures keep.
            steps = footRot;
            if (site) return -1; // the pad marks its footprint

            if (info.WallFamily)
            {
                int shape;
                // The wall position is rounded to its cell to match the keys in _wallCells.
                return WallVariant(Mathf.RoundToInt(rec.X), Mathf.RoundToInt(rec.Y),
                    footRot, out shape, out steps);
            }
            ConduitFact fact;
            if (info.Conduit && _conduitPiece.TryGetValue(rec.Id, out fact))
            {
                steps = fact.Steps;
                // Example: a conduit fact with shape 3 and steps 2 gives piece 14.
                return (int)fact.Shape * 4 + steps;
            }
            return -1;
        }

        /// <summary>
        /// Example: wall piece 6 is shape 1, a corner, so the corner variant of the type is asked
        /// for; an empty answer falls back to the type's own model.
        /// </summary>
        static string PieceModel(StructureTypeInfo info, int piece)
        {
            if (piece < 0) return info.ModelKey;
            int shape = piece / 4;
            string shapeName = info.WallFamily
                ? WallShapeName(shape)
                : (shape >= 0 && shape < ConduitShapeNames.Length ? ConduitShapeNames[shape] : "cross");
            var variant = StructureCatalogAdapter.VariantKey(info.Type, shapeName);
            if (!string.IsNullOrEmpty(variant)) return variant;
            return info.ModelKey;
        }

        /// <summary>
        /// Chooses piece and rig, rebuilds placement when its inputs changed, culls, and emits as a
        /// site or as a standing structure with per-part motion matrices. Progress, yaw and rotor
        /// still advance for culled structures, so they are current when next drawn.
        /// </summary>
        unsafe void Update(Inst inst, ref EntityRecord rec, float dt)
        {
            var info = inst.Info;
            int footRot = StructureTypes.FootprintRot(info, rec);
            bool site = StructureTypes.IsSite(rec.State);
            int piece = PieceOf(inst, ref rec, footRot, site, out var steps);
            // A change of piece, or between site and standing, swaps rigs; Built is cleared even
            // when SetRig kept the same rig, so placement is redone.
            if (piece != inst.KeyPiece || site != inst.Site)
            {
                // The shape's model, or the type's when the shape has none.
                SetRig(inst, RigFor(info, PieceModel(info, piece)) ?? RigFor(info, info.ModelKey));
                inst.Built = false;
            }
            if (inst.Rig == null) return;

            // Towers skip the rotation check because their rotation drives the yaw motion, not the
            // placement.
            if (!inst.Built || inst.KeyX != rec.X || inst.KeyY != rec.Y
                || inst.KeyFootRot != footRot || (!info.Tower && inst.KeyRot != rec.Rot))
                Build(inst, ref rec, footRot, piece, steps, site);

            var rig = inst.Rig;
            bool visible = true;
            // Only authored rigs are culled; other rigs are emitted regardless of the frustum.
            if (rig.Authored && World.Camera != null)
                visible = InView(inst.Center, inst.CullRadius);
            if (site)
            {
                // Build progress only moves forward and eases toward the
                // reported amount.
                float fraction = Mathf.Clamp01(rec.Amount / 100f);
                if (fraction > inst.ProgressTarget) inst.ProgressTarget = fraction;
                float gap = inst.ProgressTarget - inst.Progress;
                if (gap > 0f)
                    inst.Progress = gap <= BuildProgressSnap
                        ? inst.ProgressTarget
                        : inst.ProgressTarget - gap * Mathf.Exp(-BuildProgressRate * dt);
                if (!visible) return;

                _fill.ResolveGhosts(inst.RigId, rig, _slots);
                // x carries progress, y the level the site grows from, z the taller of the type's
                // and rig's heights.
                var build = new float4(inst.Progress, inst.LevelY,
                    Mathf.Max(info.Height, rig.Height), 0f);
                _fill.EmitSite(inst.RigId, inst.Block, inst.PedestalCount, inst.Owner, build);
                return;
            }
            // A standing structure resets its progress, should a site
            // ever revert.
            inst.Progress = 0f;
            inst.ProgressTarget = 0f;

            if (info.Tower && rig.YawPart >= 0)
            {
                // Towers turn toward their facing at the type's traverse rate.
                float want = -rec.Rot + rec.BaseRot * (float)(Math.PI / 2d);
                // The first standing frame snaps to the facing, so a tower never sweeps in from
                // zero.
                if (!inst.YawReady) { inst.Yaw = want; inst.YawReady = true; }
                else
                {
                    // DeltaAngle takes the shorter way round, so a turn from 350° to 10° moves
                    // +20°, clamped to TraverseRate·dt.
                    float step = Mathf.DeltaAngle(inst.Yaw * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                    float limit = info.TraverseRate * dt;
                    inst.Yaw += Mathf.Clamp(step, -limit, limit);
                }
            }
            // The collector turns toward its mine target.
            if (inst.Type == (int)GenStructureType.CrystalExtractor && rig.YawPart >= 0)
                AimExtractor(inst, rig, ref rec, dt, visible);
            // Plasma towers keep their elevation on the held target.
            if (inst.Anim != null && AuthoredAnimator.IsPlasma(inst.Type))
            {
                // NaN coordinates make Aim act only when the held target is a live entity.
                if (rec.WeaponTarget > 0) Aim(inst, rec.WeaponTarget, float.NaN, float.NaN, AimHeight);
                // Off screen the pitch is slewed here, since the animator's Update below is
                // skipped when not visible.
                if (!visible) inst.Anim.SlewPitch(dt);
            }
            var anim = inst.Anim;
            // Without an animator, a held weapon target counts as firing.
            bool firing = anim != null ? anim.Firing : rec.WeaponTarget > 0;
            // The rotor spins while firing.
            if (rig.RotorPart >= 0 & firing)
                inst.Rotor = Mathf.Repeat(inst.Rotor + RotorRadPerS * dt, Mathf.PI * 2f);
            bool working = Working(info, ref rec);
            if (!visible) return;
            if (anim != null)
            {
                Feed(anim, inst, info, ref rec, working);
                anim.Update(dt);
            }
            var state = (float4)StateFor(info, ref rec, working);

            var owner = (float4)inst.Owner;
            // The owner colour's fourth channel carries the paint state.
            owner.w = PaintOf(inst, ref rec);
            // Static rigs emit from the matrices Build stored and need no per-part work.
            if (!rig.Animated)
            {
                _fill.EmitStatic(inst.RigId, inst.Block, inst.FloorCount, inst.PedestalCount,
                    owner, state);
                return;
            }

            // EmitAnimated returns this structure's per-part motion slots; every slot is written
            // below, identity for parts with no role.
            var matrices = _fill.EmitAnimated(inst.RigId, inst.Block,
                inst.FloorCount, inst.PedestalCount, owner, state);
            var parts = rig.Parts;
            for (int i = 0; i < parts.Length; i++)
            {
                var part = parts[i];
                Matrix4x4 motionTRS = Matrix4x4.identity;
                switch (part.Role)
                {
                    case RigRole.Yaw:
                        // Yaw parts on any other type stay at rest.
                        if (info.Tower || inst.Type == (int)GenStructureType.CrystalExtractor)
                            motionTRS = Matrix4x4.Rotate(Quaternion.AngleAxis(
                                inst.Yaw * Mathf.Rad2Deg, part.Axis));
                        break;
                    case RigRole.Rotor:
                        motionTRS = Matrix4x4.Rotate(Quaternion.AngleAxis(
                            inst.Rotor * Mathf.Rad2Deg, part.Axis));
                        break;
                    case RigRole.Spin:
                    case RigRole.Stroke:
                        // Spin and stroke parts keep their phase while idle and resume from it
                        // when work restarts.
                        if (working) inst.PartAngle[i] += dt;
                        if (part.Source != null) motionTRS = part.Source.MotionAt(inst.PartAngle[i]);
                        break;
                }
                matrices[i] = motionTRS;
            }
            anim?.Pose(rig, matrices);
            // Emitters and muzzles read the matrices after the animator has posed them, so beams
            // and tips follow what is drawn.
            if (anim != null && anim.BuildBeams) AimEmitters(inst, ref rec, anim, matrices);
            if (inst.MuzzleTip != null) PoseMuzzles(inst, matrices);
            // Posed tells PitchPivot, StartWreck and CollectPosed that the arena holds this
            // structure's part matrices.
            inst.Posed = true;
        }

        // The muzzle tips and axes from the same matrix chain that just
        // drew the structure, for the effect systems to read this frame.
        unsafe void PoseMuzzles(Inst inst, float4x4* motions)
        {
            var rig = inst.Rig;
            var parts = rig.Parts;
            // Grown, never shrunk, so one buffer serves every rig.
            if (_chain.Length < parts.Length) _chain = new Matrix4x4[parts.Length];
            // Only the ancestors a muzzle actually rides matter.
            foreach (var part in StructureMuzzles.Chain(rig))
            {
                // Each chain entry reads its parent's, so the muzzle chain must list parents
                // before their children.
                var parent = parts[part].Parent >= 0 ? _chain[parts[part].Parent] : inst.Root;
                // World matrix = parent world · rest offset from parent · this frame's motion.
                _chain[part] = parent * parts[part].Rel * (Matrix4x4)motions[part];
            }
            var muzzles = rig.Muzzles;
            for (int m = 0; m < muzzles.Length; m++)
            {
                var frame = muzzles[m].Part >= 0 ? _chain[muzzles[m].Part] : inst.Root;
                StructureMuzzles.Place(in muzzles[m], in frame,
                    out inst.MuzzleTip[m], out inst.MuzzleAxis[m]);
            }
            inst.MuzzleFrame = _frame;
        }

        /// <summary>
        /// Answers another system's request for a barrel's world tip and axis, only from muzzles
        /// posed in this very frame and never for a site. A negative barrel asks for the current
        /// one.
        /// </summary>
        bool MuzzleOf(int id, int barrel, out Vector3 tip, out Vector3 axis)
        {
            tip = default; axis = default;
            Inst inst;
            if (!_byId.TryGetValue(id, out inst) || inst.MuzzleTip == null
                || inst.MuzzleFrame != _frame || inst.Site) return false;
            int slot;
            // Missile towers take their top tube rather than a barrel sequence.
            if (barrel < 0 && inst.Type == (int)GenStructureType.MissileTower)
            {
                // The top tube carries the exit point.
                slot = StructureMuzzles.Top(inst.MuzzleTip);
            }
            else
            {
                if (barrel < 0)
                    barrel = StructureMuzzles.Current(inst.Rig, inst.Type, inst.Anim, inst.Shots);
                slot = StructureMuzzles.Index(inst.Rig, barrel);
            }
            if (slot < 0) return false;
            tip = inst.MuzzleTip[slot];
            axis = inst.MuzzleAxis[slot];
            return true;
        }

        /// <summary>
        /// Returns the owner colour's fourth channel: 0 or 1 for the mass fabricator, packed charge
        /// levels for the harvester garage, 1 for every other type.
        /// </summary>
        float PaintOf(Inst inst, ref EntityRecord rec)
        {
            var state = rec.Raw;
            // The reactor paints dark when unpowered or switched off.
            if (inst.Type == (int)GenStructureType.MassFabricator)
            {
                if (!rec.Powered || (state != null && !state.machineEnabled)) return 0;
                return 1f;
            }
            if (inst.Type != (int)GenStructureType.HarvesterGarage) return 1f;

            string word = state?.harvesters ?? "";
            // The last result is cached per instance; the word is parsed again only when it
            // changes.
            if (word == inst.HarvesterKey) return inst.ChargePaint;

            // Each pad packs the charge level of up to eight slots, three
            // bits a slot.
            inst.HarvesterKey = word; // parsed or not, don't re-read this word
            var rule = SimTables.HARVESTER_BALANCE;
            // With no balance table the step is 0 and every slot packs as level 0.
            double step = rule != null ? rule.charge : 0;
            int packed = 0;
            if (step > 0 && _harvesters.Read(word) && _harvesters.HasSlots)
            {
                // Slots past the eighth are ignored, keeping the packed value within 24 bits.
                for (int slot = 0; slot < _harvesters.Slots.Count && (uint)slot < 8; slot++)
                {
                    var view = _harvesters.Slots[slot];
                    if (view == null || view.IsNull) continue;
                    // Example: with a charge step of 60, the marks are 10, 20, 30 and up; a slot
                    // at charge 25 reaches level 2 and a full slot level 6.
                    int filled = 0;
                    // A level fills at its own mark.
                    for (int level = 1; level <= 6; level++)
                        if (view.Charge >= level * step / 6) filled = level;
                    // Example: slot 2 at level 2 sets bits 6 to 8, adding 128.
                    packed |= filled << 3 * slot;
                }
            }
            inst.ChargePaint = packed;
            return inst.ChargePaint;
        }

        // The rig's parts that carry a build-beam emitter, read out of the
        // model's anchors once per rig.
        static Emitter[] EmittersOf(ModelRig rig)
        {
            Emitter[] cached;
            if (EmittersByRig.TryGetValue(rig, out cached)) return cached;
            var found = new List<Emitter>();
            ModelEntry entry;
            if (ModelLibrary.TryGet(rig.Key, out entry) && entry.anchors != null)
            {
                foreach (var anchor in entry.anchors)
                {
                    // Only anchors named with the emitter prefix count; the rest of the name is
                    // the part the emitter rides.
                    if (anchor.name == null || !anchor.name.StartsWith("emitter:", StringComparison.Ordinal)) continue;
                    string node = anchor.name.Substring("emitter:".Length);
                    int part = Array.FindIndex(rig.Parts, p => p.Name == node);
                    if (part < 0) continue;
                    // The tip is the translation of a BUILD_BEAM child of that part, or the part's
                    // own origin when it has none.
                    int beam = Array.FindIndex(rig.Parts, p => p.Parent == part
                        && p.Name.EndsWith("BUILD_BEAM", StringComparison.Ordinal));
                    found.Add(new Emitter
                    {
                        Part = part,
                        Tip = beam >= 0
                            ? (Vector3)rig.Parts[beam].Rel.GetColumn(3)
                            : Vector3.zero,
                    });
                }
            }
            // An empty result is cached too, so a rig with no emitters is scanned only once.
            cached = found.ToArray();
            EmittersByRig[rig] = cached;
            return cached;
        }

        // Turns each emitter part toward a sweep over the structure being
        // built and records the beam segment it casts.
        unsafe void AimEmitters(Inst inst, ref EntityRecord rec,
            AuthoredAnimator anim, float4x4* motions)
        {
            var rig = inst.Rig;
            var emitters = EmittersByRig.TryGetValue(rig, out var cached) ? cached : EmittersOf(rig);
            if (emitters.Length == 0) return;

            var parts = rig.Parts;
            if (_chain.Length < parts.Length) _chain = new Matrix4x4[parts.Length];
            // Builds the whole part chain from this frame's motions, relying on each parent coming
            // before its child, because emitters may sit anywhere in the hierarchy.
            for (int i = 0; i < parts.Length; i++)
            {
                var parent = parts[i].Parent >= 0 ? _chain[parts[i].Parent] : inst.Root;
                _chain[i] = parent * parts[i].Rel * (Matrix4x4)motions[i];
            }

            // The first queued type sizes the sweep; with an empty queue the sweep uses a 1 by 1
            // column.
            int top = FirstQueued(rec.Raw?.factoryQueue ?? "");
            float targetTop = 1f;
            float targetSpan = 1f;
            if (top > 0)
            {
                var targetInfo = ModelLibrary.ForType(top);
                if (targetInfo != null)
                {
                    if (targetInfo.height > 0) targetTop = targetInfo.height;
                    targetSpan = targetInfo.bounds.size.x;
                }
            }

            Vector3 at = inst.Root.GetColumn(3);
            // Offset between the ground under the root and the root's own height, added to every
            // sweep point.
            float deckY = GroundSurface.SurfaceHeight(-at.x, at.z) - at.y;
            for (int e = 0; e < emitters.Length; e++)
            {
                var emitter = emitters[e];
                // Each emitter rides its own sweep of the target column,
                // rising with the build's progress.
                var sweep = new Vector3(
                    -Mathf.Sin(_beamClock * 2f + e) * targetSpan * 0.22f,
                    Mathf.Max(0.15f, targetTop * (0.18f + anim.Progress * 0.72f)),
                    Mathf.Cos(_beamClock * 1.3f + e) * targetSpan * 0.15f);
                // Example: at progress 0.5 on a target of height 2 the sweep point sits 2·(0.18 +
                // 0.36) = 1.08 above the root; adding the emitter index to each phase keeps
                // emitters apart.
                var want = inst.Root.MultiplyPoint3x4(sweep);
                want.y += deckY;

                var part = parts[emitter.Part];
                var parentFrame = part.Parent >= 0 ? _chain[part.Parent] : inst.Root;
                Vector3 socket = _chain[emitter.Part].GetColumn(3);
                var to = want - socket;
                // A target on the socket gives no direction to turn toward.
                if (to.sqrMagnitude < 1e-8f) continue;

                var restRotation = part.HasLocalRest ? part.InvLocalRest.inverse : Matrix4x4.identity;
                var restFrame = parentFrame * part.Rel
                    * (part.HasLocalRest ? part.InvLocalRest : Matrix4x4.identity);
                var motion = restRotation * (Matrix4x4)motions[emitter.Part];
                // Rotates the part so its local down axis points at the target, expressed in the
                // part's rest frame.
                var lookAt = Quaternion.Inverse(restFrame.rotation)
                    * Quaternion.FromToRotation(Vector3.down, to.normalized);
                var turned = (part.HasLocalRest ? part.InvLocalRest : Matrix4x4.identity)
                    * Matrix4x4.TRS(motion.GetColumn(3), lookAt, motion.lossyScale);
                // Writing back into the motion slot makes the drawn emitter match its beam; the
                // chain entry is refreshed so the beam origin uses the turned part.
                motions[emitter.Part] = turned;
                _chain[emitter.Part] = parentFrame * part.Rel * turned;

                var from = _chain[emitter.Part].MultiplyPoint3x4(emitter.Tip);
                FactoryBeams.Segments.Add(new FactoryBeam { From = from, To = want });
            }
        }

        // Hands the state each structure's animator reads this frame:
        // power and enable, machine stalls and charge, the factory's
        // queue, progress and apron, a launcher's loaded order, and the
        // collector's substrate upgrade.
        void Feed(AuthoredAnimator anim, Inst inst, StructureTypeInfo info,
            ref EntityRecord rec, bool working)
        {
            var state = rec.Raw;
            anim.Powered = rec.Powered;
            anim.Enabled = state == null || state.machineEnabled;
            // Only machine-gated types stall on not working; a factory replaces this with its
            // stall code below.
            anim.Stalled = info.Gate == WorkGate.Machine && !working;
            anim.Charge = Mathf.Clamp01(rec.Charge / 100f);
            switch (anim.What)
            {
                case AuthoredAnimator.Kind.Factory:
                    string queue = state?.factoryQueue ?? "";
                    int top = FirstQueued(queue);
                    // A build target id is taken only while something is queued.
                    anim.TargetId = top > 0 && state != null ? (int)state.factoryBuildingId : 0;
                    anim.Progress = state != null ? (float)state.factoryProgress / 100f : 0f;
                    anim.Stalled = state != null && state.factoryStallCode != 0;
                    anim.Queued = queue.Length > 0;
                    // The apron is scanned only for an idle factory, since the short-circuit skips
                    // ApronOccupied otherwise.
                    anim.Occupied = !anim.Queued && anim.TargetId <= 0
                        && ApronOccupied(info, ref rec);
                    break;
                case AuthoredAnimator.Kind.Launcher:
                    anim.Queued = rec.Amount > 0f; // an order is loaded
                    break;
                case AuthoredAnimator.Kind.Collector:
                    // The substrate word is parsed only when it changes; the derived work and
                    // duration are cached on the instance.
                    if (state != null && state.substrateState != inst.SubstrateKey)
                    {
                        inst.SubstrateKey = state.substrateState;
                        _substrate.Clear(); // stale levels wait for a word that parses
                        if (!string.IsNullOrEmpty(state.substrateState))
                            _substrate.Read(state.substrateState);
                        var tiers = SimTables.SUBSTRATE_BALANCE?.tiers;
                        int upgrade = (int)_substrate.Upgrade;
                        inst.UpgradeWork = (float)_substrate.UpgradeWork;
                        // Upgrade n reads the duration at index n − 1; upgrade 0 or one past the
                        // table gives 0 seconds.
                        inst.UpgradeSeconds = upgrade > 0 && tiers != null && upgrade - 1 < tiers.Length
                            ? (float)tiers[upgrade - 1].seconds : 0f;
                    }
                    anim.SubstrateUpgrade(inst.UpgradeWork, inst.UpgradeSeconds);
                    break;
            }
        }

        static int FirstQueued(string queue)
        {
            // First id of the comma list the factory names, without the
            // split: this runs every frame and only the leading run matters.
            int id = 0;
            for (int i = 0; i < queue.Length; i++)
            {
                char c = queue[i];
                // Example: "12,7" yields 12; an empty queue or one starting with a non-digit
                // yields 0.
                if (c < '0' || c > '9') break;
                id = id * 10 + (c - '0');
            }
            return id;
        }

        // Plasma towers' reload by type.
        static float PlasmaReload(int type)
        {
            if (type == (int)GenStructureType.PlasmaT1) return 1.5f;
            if (type == (int)GenStructureType.PlasmaT2) return 1f;
            return 1.25f;
        }

        // Reads this frame's shot, beam and launch events and fires the
        // matching structures' animators.
        void ReadShots()
        {
            var turretShots = GameEvents.TurretShots;
            for (int i = 0; i < turretShots.Count; i++)
            {
                var shots = turretShots[i].Shots;
                if (shots == null) continue;
                for (int s = 0; s < shots.Count; s++)
                {
                    var shot = shots[s];
                    // Shots with a live target entity aim at it; the shot's X and Y serve when
                    // there is none.
                    Shot((int)shot.Turret, (int)shot.Target, (float)shot.X, (float)shot.Y, AimHeight, TurretShotReload);
                }
            }
            var autocannonShots = GameEvents.AutocannonShots;
            for (int i = 0; i < autocannonShots.Count; i++)
            {
                var shots = autocannonShots[i].Shots;
                if (shots == null) continue;
                for (int s = 0; s < shots.Count; s++)
                {
                    var shot = shots[s];
                    Shot((int)shot.Tower, (int)shot.Target, (float)shot.X, (float)shot.Y, AimHeight, AutocannonReload);
                }
            }
            var railgunShots = GameEvents.RailgunShots;
            for (int i = 0; i < railgunShots.Count; i++)
            {
                var shots = railgunShots[i].Shots;
                if (shots == null) continue;
                for (int s = 0; s < shots.Count; s++)
                {
                    var shot = shots[s];
                    Shot((int)shot.Railgun, (int)shot.Target, (float)shot.X, (float)shot.Y, AimHeight, 0.4f);
                }
            }
            var missileShots = GameEvents.MissileTowerShots;
            for (int i = 0; i < missileShots.Count; i++)
            {
                var shots = missileShots[i].Shots;
                if (shots == null) continue;
                for (int s = 0; s < shots.Count; s++)
                {
                    var shot = shots[s];
                    Shot((int)shot.Tower, (int)shot.TargetId, (float)shot.ToX, (float)shot.ToY, MissileAimHeight, MissileTowerReload);
                }
            }
            var mortarShots = GameEvents.MortarShots;
            for (int i = 0; i < mortarShots.Count; i++)
            {
                var shots = mortarShots[i].Shots;
                if (shots == null) continue;
                for (int s = 0; s < shots.Count; s++)
                {
                    var shot = shots[s];
                    int mortar = (int)shot.Mortar;
                    Inst inst;
                    if (!_byId.TryGetValue(mortar, out inst) || inst.Anim == null) continue;
                    // Plasma mortars realign yaw and pitch and fire from the reported barrel;
                    // other mortars only fire, with the longer cadence for the heavy one.
                    if (AuthoredAnimator.IsPlasma(inst.Type))
                    {
                        Aim(inst, -1, (float)shot.X, (float)shot.Y, AimHeight);
                        AlignPlasma(inst, mortar);
                        inst.Anim.Fire(PlasmaReload(inst.Type), (int)shot.Barrel);
                    }
                    else
                    {
                        bool heavy = inst.Type == (int)GenStructureType.SuperMortar;
                        inst.Anim.Fire(heavy ? 8f : 3f, -1);
                    }
                }
            }
            var beams = GameEvents.BeamFire;
            for (int i = 0; i < beams.Count; i++)
            {
                var feed = beams[i];
                // Values come in triples of source, target and a third value passed to Beam; a
                // trailing partial triple is ignored.
                for (int v = 0; v + 2 < feed.Count; v += 3)
                {
                    int source = (int)feed.Values[v];
                    int target = (int)feed.Values[v + 1];
                    Inst inst;
                    if (source < 0 || target < 0 || !_byId.TryGetValue(source, out inst) || inst.Anim == null) continue;
                    // Heavy lasers count as discrete shots with a barrel sequence; other beam
                    // emitters are aimed on each event.
                    if (inst.Type == (int)GenStructureType.HeavyLaserTurret)
                        Shot(source, target, float.NaN, float.NaN, AimHeight, HeavyLaserReload);
                    else
                    {
                        inst.Anim.Beam((float)feed.Values[v + 2]);
                        Aim(inst, target, float.NaN, float.NaN, AimHeight);
                    }
                }
            }
            var interceptors = GameEvents.InterceptorLaunches;
            for (int i = 0; i < interceptors.Count; i++)
            {
                var launches = interceptors[i].Launches;
                if (launches == null) continue;
                for (int l = 0; l < launches.Count; l++)
                {
                    Inst inst;
                    // The launch cell is passed where a barrel index would go.
                    if (_byId.TryGetValue((int)launches[l].Battery, out inst) && inst.Anim != null)
                        inst.Anim.Fire(InterceptorReload, (int)launches[l].Cell);
                }
            }
            var strategic = GameEvents.StrategicLaunches;
            for (int i = 0; i < strategic.Count; i++)
            {
                var launches = strategic[i].Launches;
                if (launches == null) continue;
                for (int l = 0; l < launches.Count; l++)
                {
                    Inst inst;
                    if (_byId.TryGetValue((int)launches[l].Launcher, out inst) && inst.Anim != null)
                        inst.Anim.Fire(StrategicReload, -1);
                }
            }
        }

        // On a plasma shot, snaps the tower's yaw and pitch to the firing
        // solution when they have drifted past tolerance.
        void AlignPlasma(Inst inst, int id)
        {
            StructureMuzzles.Shots++;
            float yawError = 0f;
            int held = 0;
            int entity;
            if (inst.YawReady && inst.Rig != null && inst.Rig.YawPart >= 0
                && World.Entities.TryGetIndex(id, out entity))
            {
                ref var er = ref World.Entities.Items[entity];
                held = er.WeaponTarget;
                // The tower entity's facing, read as Update reads it; an error above 0.05 rad
                // snaps the yaw outright.
                float want = -er.Rot + er.BaseRot * (float)(Math.PI / 2d);
                yawError = Mathf.DeltaAngle(inst.Yaw * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                if (Mathf.Abs(yawError) > 0.05f)
                {
                    inst.Yaw = want;
                    StructureMuzzles.YawFixes++;
                }
            }
            var anim = inst.Anim;
            float pitchError = anim.Elevation - anim.PitchAngle;
            if (Mathf.Abs(pitchError) > PlasmaPitchTolerance)
            {
                anim.SnapPitch(anim.Elevation);
                StructureMuzzles.PitchFixes++;
            }
            // The logged posed flag reports whether the muzzles were placed on the previous frame.
            if (StructureMuzzles.AimLog)
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[plasma-align] id {0} type {1} held {2} yaw {3:F2} pitch {4:F2} elevation {5:F2} posed {6}",
                    id, inst.Type, held, yawError * Mathf.Rad2Deg, pitchError * Mathf.Rad2Deg,
                    anim.Elevation * Mathf.Rad2Deg, inst.MuzzleFrame == _frame - 1 ? 1 : 0));
        }

        /// <summary>
        /// Mounts a shot: aims the turret at the target entity or, when
        /// there is none, at the given world point, then fires it with the
        /// weapon's cadence.
        /// </summary>
        void Shot(int turret, int target, float x, float y, float aimHeight, float reload)
        {
            Inst inst;
            if (!_byId.TryGetValue(turret, out inst) || inst.Anim == null) return;
            Aim(inst, target, x, y, aimHeight);
            inst.Anim.Fire(reload);
            // Advances the count that MuzzleOf passes to StructureMuzzles.Current for the barrel
            // sequence.
            inst.Shots++;
        }

        // Slews a built structure's elevation to the named target, or to
        // a world point when the target is not an entity.
        void Aim(Inst inst, int target, float x, float y, float aimHeight)
        {
            var rig = inst.Rig;
            // Needs a pitch part and a built placement; otherwise the pose is left alone.
            if (rig == null || rig.PitchPart < 0 || !inst.Built) return;
            int entity;
            // A live target entity overrides the given point, so callers pass NaN when only an
            // entity will do.
            if (World.Entities.TryGetIndex(target, out entity))
            { ref var er = ref World.Entities.Items[entity]; x = er.X; y = er.Y; }
            if (float.IsNaN(x) || float.IsNaN(y)) return;
            // The aim point's height is the ground at its cell plus aimHeight.
            float deck = World.HeightAt(Mathf.FloorToInt(x), Mathf.FloorToInt(y));
            var worldPoint = Perimeter.Client.Coords.WorldToUnity(x, deck + aimHeight, y);
            inst.Anim.Aim(PitchPivot(inst), worldPoint);
        }

        // The collector turns its head toward the mine target cell and
        // pitches its probe at it.
        void AimExtractor(Inst inst, ModelRig rig, ref EntityRecord rec, float dt, bool visible)
        {
            var map = World.Map;
            int mapSize = map != null ? map.Size : 0;
            int target = rec.Raw != null ? (int)rec.Raw.mineTarget : -1;
            // A missing map or a target index outside the square map leaves the head as it is.
            if (mapSize <= 0 || target < 0 || target >= mapSize * mapSize) return;

            // Example: on a 64-wide map, target 130 is cell (2, 2), aimed at its centre 2.5, 2.5.
            float tx = target % mapSize + 0.5f, ty = target / mapSize + 0.5f;
            var socket = Perimeter.Client.Coords.WorldToUnity(tx,
                World.HeightAt(Mathf.FloorToInt(tx), Mathf.FloorToInt(ty)) + 0.45f, ty);

            var parts = rig.Parts;
            int yaw = rig.YawPart;
            // The yaw part's rest transform in model space, composed up through its ancestors, so
            // the target is expressed in the frame the yaw turns in.
            var fromRest = parts[yaw].Rel;
            for (int p = parts[yaw].Parent; p >= 0; p = parts[p].Parent)
                fromRest = parts[p].Rel * fromRest;
            var worldToRig = (inst.Root * fromRest).inverse;
            float want = ExtractorHead.Yaw(worldToRig.MultiplyPoint3x4(socket), parts[yaw].Axis);
            if (!inst.YawReady) { inst.Yaw = want; inst.YawReady = true; }
            else
            {
                float step = Mathf.DeltaAngle(inst.Yaw * Mathf.Rad2Deg, want * Mathf.Rad2Deg) * Mathf.Deg2Rad;
                // The collector turns at most 4 radians per second.
                float limit = 4f * dt;
                inst.Yaw += Mathf.Clamp(step, -limit, limit);
            }

            if (inst.Anim == null || rig.PitchPart < 0) return;
            inst.Anim.Aim(PitchPivot(inst), socket);
            if (!visible) inst.Anim.SlewPitch(dt);
        }

        // The pitch pivot's world position as it last stood.
        Vector3 PitchPivot(Inst inst)
        {
            var rig = inst.Rig;
            int pivot = rig.PitchPart;
            // Once posed, the fill's live part matrix gives the pivot; before that, the pivot's
            // rest position under the root.
            if (inst.Posed && inst.Block.Size > 0)
            {
                // The pivot's last posed matrix in the fill's arena.
                var matrix = (Matrix4x4)_fill.Get(inst.Block.PartNow + pivot);
                return matrix.GetColumn(3);
            }
            var fromRest = rig.Parts[pivot].Rel;
            for (int p = rig.Parts[pivot].Parent; p >= 0; p = rig.Parts[p].Parent)
                fromRest = rig.Parts[p].Rel * fromRest;
            return (inst.Root * fromRest).GetColumn(3);
        }

        // Whether a unit stands on the factory's footprint or its apron in
        // front; the unit positions are gathered once a frame.
        bool ApronOccupied(StructureTypeInfo info, ref EntityRecord factory)
        {
            // Keyed to Unity's frame count, so several factories in one frame share a single scan.
            if (_unitsFrame != Time.frameCount)
            {
                _unitsFrame = Time.frameCount;
                _units.Clear();
                var all = World.Entities.Items;
                int total = World.Entities.Count;
                for (int i = 0; i < total; i++)
                    if (all[i].Kind == EntityKind.Unit)
                        _units.Add(new Vector2(all[i].X, all[i].Y));
            }
            int anchorX = Mathf.RoundToInt(factory.X), anchorY = Mathf.RoundToInt(factory.Y);
            // Wraps rotation into 0 to 3 even when negative: −1 gives 3.
            int rot = ((Mathf.RoundToInt(factory.Rot) % 4) + 4) % 4;
            TypeTables.FootprintCenterCell(info.Type, anchorX, anchorY, rot,
                out var centerX, out var centerY);
            // The rectangle is taken unrotated at the origin, so width lies across the facing and
            // depth along it.
            TypeTables.FootprintRect(info.Type, 0, 0, 0, out var minX, out var maxX, out var minY, out var maxY);
            float width = maxX - minX + 1;
            float depth = maxY - minY + 1;
            var heading = rot * (float)(Math.PI / 2);
            // Rounding yields a cardinal unit vector: rot 0 faces (0, −1), rot 1 faces (1, 0).
            var forwardX = Mathf.Round(Mathf.Sin(heading));
            var forwardY = -Mathf.Round(Mathf.Cos(heading));
            for (int u = 0; u < _units.Count; u++)
            {
                var at = _units[u];
                float dx = at.x - centerX - 0.5f, dy = at.y - centerY - 0.5f;
                float forward = dx * forwardX + dy * forwardY;
                float across = dx * forwardY - dy * forwardX;
                // A unit counts when it is within half the width plus half a cell across, and from
                // half a cell behind the footprint to 1.7 cells past its front.
                if (Mathf.Abs(across) <= width / 2 + 0.5f
                    && forward >= -depth / 2 - 0.5f
                    && forward <= depth / 2 + 1.2f + 0.5f) return true;
            }
            return false;
        }

        // Places the structure: its root on the ground or run plane, its
        // static and rest matrices, floor tiles and pedestals under the
        // footprint, and the build pad of a site.
        unsafe void Build(Inst inst, ref EntityRecord rec, int footRot, int piece, int steps, bool site)
        {
            var info = inst.Info;
            var rig = inst.Rig;
            int x = Mathf.RoundToInt(rec.X);
            int y = Mathf.RoundToInt(rec.Y);
            // These keys record what this placement was built from; Update rebuilds whenever any
            // differs.
            inst.KeyX = rec.X;
            inst.KeyY = rec.Y;
            inst.KeyFootRot = footRot;
            inst.KeyRot = rec.Rot;
            inst.KeyPiece = piece;
            if (LogBuilds && (inst.Site != site || !inst.Built))
                Debug.Log(string.Format("[structures] {0} {1} at {2},{3}: {4} state {5} amount {6}",
                    (GenStructureType)info.Type, rec.Id, x, y, site ? "site" : "built", rec.State, rec.Amount));
            inst.Site = site;
            inst.Built = true;

            int minX, maxX, minY, maxY;
            // The rotated footprint bounds and centre; ground heights are then sampled at every
            // cell.
            TypeTables.FootprintRect(info.Type, x, y, footRot, out minX, out maxX, out minY, out maxY);
            float centerX, centerY;
            TypeTables.FootprintCenterCell(info.Type, x, y, footRot, out centerX, out centerY);
            int width = maxX - minX + 1;
            int depth = maxY - minY + 1;
            float high = float.MinValue;
            float low = float.MaxValue;
            for (int cy = minY; cy <= maxY; cy++)
            {
                for (int cx = minX; cx <= maxX; cx++)
                {
                    float height = World.HeightAt(cx, cy);
                    if (height > high) high = height;
                    if (height < low) low = height;
                }
            }
            // Standing structures rest on the highest cell so no corner is buried; runs replace
            // this with their fitted plane's level.
            inst.LevelY = high;
            bool run = info.WallFamily || info.Splitter || info.Conduit;
            if (run)
            {
                float level, slopeX, slopeY;
                // Walls, splitters and conduits tilt with a plane fitted at their cell instead of
                // sitting flat.
                RunPlane.Fit(x, y, out level, out slopeX, out slopeY);
                inst.Root = RunPlane.PieceMatrix(x, y, steps, level, slopeX, slopeY, 0f);
                inst.LevelY = level;
            }
            else
            {
                inst.Root = Matrix4x4.TRS(Coords.ToUnity(centerX, centerY, high),
                    Coords.RotToUnity(footRot), Vector3.one);
            }
            inst.Center = Coords.ToUnity(centerX, centerY, inst.LevelY + rig.Height * 0.5f);
            inst.CullRadius = rig.Reach + 2f + CullShadowMargin;

            var block = inst.Block;
            // The block is reallocated only when its shape no longer fits the rig or footprint;
            // otherwise its slots are rewritten in place.
            if (block.Size == 0 || block.Pools != rig.Pools.Length || block.Parts != rig.Parts.Length
                || block.Cells != width * depth)
            {
                _fill.Free(block);
                block = _fill.Allocate(rig.Pools.Length, rig.Parts.Length, width * depth);
                inst.Block = block;
            }
            var arena = _fill.Arena;
            arena[block.Root] = inst.Root;
            for (int i = 0; i < rig.Pools.Length; i++)
            {
                ref var pool = ref rig.Pools[i];
                // Static pools get their final world matrix; pools riding a part get identity here
                // and are composed from part motions instead.
                arena[block.Static + i] = pool.Part < 0 ? inst.Root * pool.LocalToModel : Matrix4x4.identity;
                arena[block.Rest + i] = inst.Root * pool.RestToModel;
            }

            inst.FloorCount = 0;
            inst.PedestalCount = 0;
            // No floor for sites, for types marked without one or without a model key, or on cells
            // the commander zones already floor.
            if (!info.NoFloor && !site && !string.IsNullOrEmpty(info.ModelKey))
            {
                for (int cy = minY; cy <= maxY; cy++)
                    for (int cx = minX; cx <= maxX; cx++)
                        if (!CommanderZones.IsFloor(cx, cy))
                            arena[block.Floors + inst.FloorCount++] =
                                Matrix4x4.Translate(Coords.ToUnity(cx, cy, high + FloorEpsilon));
            }
            // Example: footprint heights 1.00 and 1.10 differ by 0.10, past 0.08, so each cell not
            // already floored gets a pedestal at 1.10.
            if (!run && high - low >= PedestalMinSpread)
            {
                for (int cy = minY; cy <= maxY; cy++)
                    for (int cx = minX; cx <= maxX; cx++)
                        if (!CommanderZones.IsFloor(cx, cy))
                            arena[block.Pedestals + inst.PedestalCount++] =
                                Matrix4x4.Translate(Coords.ToUnity(cx, cy, high));
            }
            // The half-cell offset moves the pad from the centre cell's corner to the centre
            // point.
            if (site) arena[block.Pad] = PadMatrix(centerX + 0.5f, centerY + 0.5f, width, depth);
        }

        // The build pad's matrix: its footprint scaled and sheared onto the
        // plane through the ground at its four corners.
        static Matrix4x4 PadMatrix(float wx, float wz, int w, int h)
        {
            float x0 = wx - w * 0.5f;
            float x1 = wx + w * 0.5f;
            float z0 = wz - h * 0.5f;
            float z1 = wz + h * 0.5f;
            float g00 = RunPlane.GroundAtWorld(x0, z0);
            float g10 = RunPlane.GroundAtWorld(x1, z0);
            float g01 = RunPlane.GroundAtWorld(x0, z1);
            float g11 = RunPlane.GroundAtWorld(x1, z1);
            // Mean slopes across the footprint. Example: corners at height 0 on the near x edge
            // and 1 on the far edge, with w = 2, give slopeX = (1 + 1 − 0 − 0) / 4 = 0.5.
            float slopeX = (g10 + g11 - g00 - g01) / (2f * w);
            float slopeZ = (g01 + g11 - g00 - g10) / (2f * h);
            var matrix = Matrix4x4.identity;
            // The diagonal scales the unit pad to the footprint, m10 and m12 shear its height with
            // x and z so it lies on the slope, and m13 lifts it to the mean corner height.
            matrix.m00 = w;
            matrix.m03 = -wx;
            matrix.m10 = -slopeX * w;
            matrix.m12 = slopeZ * h;
            matrix.m13 = (g00 + g10 + g01 + g11) * 0.25f + PadEpsilon;
            matrix.m22 = h;
            matrix.m23 = wz;
            return matrix;
        }

        /// <summary>
        /// A sphere is rejected only when it lies wholly behind some frustum plane, so spheres near
        /// the frustum's corners may still pass.
        /// </summary>
        bool InView(Vector3 center, float radius)
        {
            for (int i = 0; i < 6; i++)
                if (_planes[i].GetDistanceToPoint(center) < -radius) return false;
            return true;
        }

        /// <summary>
        /// Whether the structure's work runs, by its gate: machine status, power, or a charged
        /// shield pool; ungated types work only when they are conduits in the flow set.
        /// </summary>
        bool Working(StructureTypeInfo info, ref EntityRecord rec)
        {
            switch (info.Gate)
            {
                case WorkGate.Machine:
                    return RulesSession.StatusOf(rec.Id) == MachineStatus.Working;
                case WorkGate.Powered:
                    return rec.Powered;
                case WorkGate.Shield:
                    return rec.Raw != null && rec.Raw.shieldPool > 0;
                default:
                    return info.Conduit && _flowing.Contains(rec.Id);
            }
        }

        // Glow, machine level and dimming for the structure's shader.
        static Vector4 StateFor(StructureTypeInfo info, ref EntityRecord rec, bool working)
        {
            var state = rec.Raw;
            bool enabled = state == null || state.machineEnabled;
            float glow;
            // Turret-glow types glow only when powered and enabled; radar glows faintly while
            // powered.
            if (info.TurretGlow)
                glow = rec.Powered & enabled ? 1f : 0f;
            else if (info.Type == (int)GenStructureType.Radar)
                glow = rec.Powered ? 0.2f : 0f;
            else
                glow = working ? 1f : 0f;
            // Shifted down by one and floored at 0: level 3 gives 2, level 0 gives 0.
            float level = state != null ? Mathf.Max(0f, (float)state.machineLevel - 1f) : 0f;
            float dim = 1f;
            if (info.AmmoDim && rec.State == (int)StructureState.OutOfAmmo)
                dim = 0.006f;
            else if (info.Type == (int)GenStructureType.Watchtower && !rec.Powered)
                dim = 0.102f;
            return new Vector4(glow, level, dim, 0f);
        }

        // Reads only the conduits' own rows.
        void TakeConduitFacts()
        {
            _factsVersion = RulesSession.FactsVersion;
            _conduitPiece.Clear();
            var facts = RulesSession.ConduitFacts;
            // A later row with the same id replaces an earlier one.
            for (int i = 0; i < facts.Count; i++) _conduitPiece[facts[i].Id] = facts[i];
            _tapSignature = long.MinValue; // the flow redrives with the facts
        }

        // The set of conduits that carry supply: each connected run of
        // standing conduits flows when any of its cells lies within reach
        // of a powered supplier.
        void RebuildFlow()
        {
            _flowing.Clear();
            var entities = World.Entities.Items;
            int count = World.Entities.Count;
            // Conduits are keyed by cell; two on one cell keep the later id.
            var conduits = new Dictionary<long, int>();
            var suppliers = new List<Vector2>();
            for (int i = 0; i < count; i++)
            {
                ref var er = ref entities[i];
                if (er.Kind != EntityKind.Structure || StructureTypes.IsSite(er.State)) continue;
                if (er.Type == (int)GenStructureType.Conduit)
                    conduits[CellKey(Mathf.RoundToInt(er.X), Mathf.RoundToInt(er.Y))] = er.Id;
                else if (er.Type == (int)GenStructureType.FactoryT1 && er.Powered)
                    suppliers.Add(StructureTypes.Centre(in er));
            }
            // With no conduits or no suppliers the flow set stays empty.
            if (conduits.Count == 0 || suppliers.Count == 0) return;

            var seen = new HashSet<long>();
            var run = new List<long>();
            var queue = new Queue<long>();
            // Breadth-first search over cardinal neighbours; seen keeps every cell in exactly one
            // run.
            foreach (var start in conduits.Keys)
            {
                if (!seen.Add(start)) continue;
                run.Clear();
                queue.Enqueue(start);
                bool supplied = false;
                while (queue.Count > 0)
                {
                    long cell = queue.Dequeue();
                    run.Add(cell);
                    // Unpacks CellKey: x from the high half, y from the low half read back as
                    // signed.
                    int cx = (int)(cell >> 32);
                    int cy = (int)(uint)cell;
                    // Once one cell is in reach the supplier checks stop, but the search still
                    // gathers the rest of the run.
                    for (int s = 0; s < suppliers.Count && !supplied; s++)
                        supplied = ConduitInReach(suppliers[s], cx, cy);
                    for (int d = 0; d < 4; d++)
                    {
                        long next = CellKey(cx + DirX[d], cy + DirY[d]);
                        if (conduits.ContainsKey(next) && seen.Add(next)) queue.Enqueue(next);
                    }
                }
                if (supplied)
                    for (int r = 0; r < run.Count; r++) _flowing.Add(conduits[run[r]]);
            }
        }

        /// <summary>
        /// Manhattan distance from the supplier's centre. Example: from centre (10, 10), cell (12,
        /// 10) is at 2 and in reach, cell (11, 12) at 3 is not.
        /// </summary>
        static bool ConduitInReach(Vector2 centre, int x, int y)
        {
            return Mathf.Abs(x - centre.x) + Mathf.Abs(y - centre.y) <= 2.5;
        }

        // Destroy notices and removals pair up by id, whichever arrives
        // first. A paired removal whose notice names its type and cell
        // leaves a wreck; a removal of an unbuilt or site structure frees
        // at once, and an unpaired entry frees after the notice window.
        void TrackDeaths(float dt)
        {
            // Broken holds only this frame's wrecks.
            StructureDeaths.Broken.Clear();
            var destroyed = GameEvents.StructuresDestroyed;
            for (int i = 0; i < destroyed.Count; i++)
            {
                var list = destroyed[i].Destroyed;
                if (list == null) continue;
                for (int d = 0; d < list.Count; d++)
                {
                    var notice = list[d];
                    Notice(in notice);
                }
            }
            var removed = WorldEvents.EntityRemoved;
            for (int i = 0; i < removed.Count; i++)
            {
                ref var gone = ref removed[i];
                if (gone.Kind != EntityKind.Structure) continue;
                var info = StructureTypes.Get(gone.Type);
                // Removing a wall, even one without an instance, changes its neighbours' shapes.
                if (info != null && info.WallFamily) _wallsDirty = true;
                Inst inst;
                if (!_byId.TryGetValue(gone.Id, out inst)) continue;
                _byId.Remove(gone.Id);
                // Structures never drawn, or still sites, leave no wreck and free at once.
                if (inst.Rig == null || !inst.Built || inst.Site)
                {
                    FreeBlock(inst);
                    continue;
                }
                Pending pending;
                if (!_pending.TryGetValue(gone.Id, out pending))
                {
                    pending = new Pending();
                    _pending[gone.Id] = pending;
                }
                // A second removal for the same id frees the instance held from the first.
                if (pending.Removed != null) FreeBlock(pending.Removed);
                pending.Removed = inst;
            }
            if (_pending.Count == 0) return;

            _expired.Clear();
            foreach (var entry in _pending)
            {
                var pending = entry.Value;
                if (pending.HasNotice && pending.Removed != null)
                {
                    var inst = pending.Removed;
                    // A notice that disagrees with the removed instance's type or rounded cell
                    // frees the instance without a wreck.
                    if (pending.Type == inst.Type
                        && pending.X == Mathf.RoundToInt(inst.KeyX)
                        && pending.Y == Mathf.RoundToInt(inst.KeyY))
                        StartWreck(inst);
                    // StartWreck copies its matrices out first, so the block can be freed right
                    // after.
                    FreeBlock(inst);
                    _expired.Add(entry.Key);
                }
                else
                {
                    // A notice with no removal, or a removal with no notice, ages out after
                    // NoticeWindowS.
                    pending.Age += dt;
                    if (pending.Age > NoticeWindowS)
                    {
                        if (pending.Removed != null) FreeBlock(pending.Removed);
                        _expired.Add(entry.Key);
                    }
                }
            }
            for (int i = 0; i < _expired.Count; i++) _pending.Remove(_expired[i]);
        }

        /// <summary>
        /// Records the notice half of a pending pair; a repeated notice overwrites the earlier type
        /// and cell.
        /// </summary>
        void Notice(in StructureDestroyedMessageDestroyed n)
        {
            int id = (int)n.Id;
            Pending have;
            if (!_pending.TryGetValue(id, out have))
            {
                have = new Pending();
                _pending[id] = have;
            }
            have.HasNotice = true;
            have.Type = (int)n.Type;
            have.X = (int)n.X;
            have.Y = (int)n.Y;
        }

        /// <summary>
        /// Size 0 afterwards tells Build, PitchPivot and the collectors that there is no block.
        /// </summary>
        void FreeBlock(Inst inst)
        {
            _fill.Free(inst.Block);
            inst.Block = default;
        }

        // A destroyed structure's model pieces at their current
        // placement: static pools from the block, animated ones through
        // their posed matrices, or the rest pose if never posed.
        unsafe void StartWreck(Inst inst)
        {
            var rig = inst.Rig;
            var pieces = new Matrix4x4[rig.Pools.Length];
            var arena = _fill.Arena;
            var block = inst.Block;
            for (int i = 0; i < rig.Pools.Length; i++)
            {
                var pool = rig.Pools[i];
                if (pool.Part < 0)
                {
                    pieces[i] = arena[block.Static + i];
                    continue;
                }
                // For posed parts, the live part matrix times the inverse rest maps the pool's
                // model-space placement into the current pose.
                pieces[i] = inst.Posed
                    ? (Matrix4x4)arena[block.PartNow + pool.Part]
                        * rig.Parts[pool.Part].InvRest * pool.LocalToModel
                    : (Matrix4x4)arena[block.Rest + i];
            }
            StructureDeaths.Broken.Add(new BrokenStructure
            {
                Id = inst.Id,
                Type = inst.Type,
                Rig = rig,
                Matrices = pieces,
                Owner = inst.Owner,
            });
            StructureDeaths.Total++;
        }

        /// <summary>
        /// Gives the rest outline of a standing structure: every solid pool at its static or rest
        /// matrix, without glow or band pools. Returns false for unknown, unplaced or site
        /// structures.
        /// </summary>
        unsafe bool CollectShape(int id, List<ShapePart> parts)
        {
            Inst inst;
            if (_fill == null || !_byId.TryGetValue(id, out inst)) return false;
            if (inst.Rig == null || !inst.Built || inst.Site || inst.Block.Size <= 0) return false;
            var rig = inst.Rig;
            var arena = _fill.Arena;
            var block = inst.Block;
            for (int i = 0; i < rig.Pools.Length; i++)
            {
                var pool = rig.Pools[i];
                if (pool.Glow || pool.Band || pool.Pool == null || pool.Pool.Mesh == null) continue;
                var matrix = pool.Part < 0
                    ? (Matrix4x4)arena[block.Static + i]
                    : (Matrix4x4)arena[block.Rest + i];
                parts.Add(new ShapePart { Mesh = pool.Pool.Mesh, Submesh = pool.Pool.Submesh, Matrix = matrix });
            }
            return true;
        }

        /// <summary>
        /// Gives the meshes as currently posed: sites use rest matrices and drop machine parts,
        /// unposed parts use rest, and posed parts are composed from live part matrices.
        /// </summary>
        unsafe bool CollectPosed(int id, List<PosedMesh> into)
        {
            Inst inst;
            if (_fill == null || !_byId.TryGetValue(id, out inst)) return false;
            if (inst.Rig == null || !inst.Built || inst.Block.Size <= 0) return false;
            var rig = inst.Rig;
            // The arena settles before it is read.
            _fill.Complete();
            var arena = _fill.Arena;
            var block = inst.Block;
            for (int i = 0; i < rig.Pools.Length; i++)
            {
                var pool = rig.Pools[i];
                if (pool.Glow || pool.Pool == null || pool.Pool.Mesh == null) continue;
                if (inst.Site && pool.MachinePart) continue;
                Matrix4x4 matrix;
                if (inst.Site || (pool.Part >= 0 && !inst.Posed))
                    matrix = arena[block.Rest + i];
                else if (pool.Part < 0)
                    matrix = arena[block.Static + i];
                else
                    matrix = (Matrix4x4)arena[block.PartNow + pool.Part]
                        * rig.Parts[pool.Part].InvRest * pool.LocalToModel;
                into.Add(new PosedMesh { Mesh = pool.Pool.Mesh, Submesh = pool.Pool.Submesh, Matrix = matrix });
            }
            return true;
        }

        /// <summary>
        /// Reads the running wreck total kept on StructureDeaths.
        /// </summary>
        public int WreckCount { get { return StructureDeaths.Total; } }

        /// <summary>
        /// Packs x into the high 32 bits and y's bit pattern into the low 32. Example: (3, −1)
        /// gives 0x3FFFFFFFF; the uint cast stops a negative y from filling the high half with sign
        /// bits.
        /// </summary>
        static long CellKey(int x, int y)
        {
            return ((long)x << 32) | (uint)y;
        }

        // Standing wall pieces by cell; sites stay out of the wall graph.
        void RebuildWallCells()
        {
            _wallCells.Clear();
            var entities = World.Entities.Items;
            int count = World.Entities.Count;
            for (int i = 0; i < count; i++)
            {
                ref var r = ref entities[i];
                if (r.Kind != EntityKind.Structure) continue;
                var info = StructureTypes.Get(r.Type);
                if (info == null || !info.WallFamily) continue;
                if (StructureTypes.IsSite(r.State)) continue;
                // Keys use rounded positions, matching the probes in WallVariant.
                _wallCells.Add(CellKey(Mathf.RoundToInt(r.X), Mathf.RoundToInt(r.Y)));
            }
            _wallsDirty = false;
        }

        // Cardinal neighbour test: bit 0 east, 1 north, 2 west, 3 south.
        // A piece with no neighbours keeps the straight shape along its
        // own facing.
        int WallVariant(int x, int y, int rot, out int shape, out int steps)
        {
            int mask = 0;
            int count = 0;
            for (int d = 0; d < 4; d++)
            {
                if (_wallCells.Contains(CellKey(x + DirX[d], y + DirY[d])))
                {
                    mask |= 1 << d;
                    count++;
                }
            }
            shape = 0;
            // The default is straight along the facing, reduced to 0 or 1: rot 3 gives 1, and rot
            // −1 gives 1 too.
            steps = ((rot % 2) + 2) % 2;
            if (count == 4) { shape = 3; steps = 0; } // cross
            else if (count == 3)
            {
                // The tee turns one step past its missing side. Example: mask 0b1011 lacks west (d
                // = 2), so steps 3.
                for (int d = 0; d < 4; d++)
                    if ((mask & (1 << d)) == 0) { shape = 2; steps = (d + 1) % 4; break; } // tee
            }
            else if (count == 2)
            {
                bool cornered = false;
                // Adjacent pairs, south with east included, make a corner turned to the first of
                // the pair; an opposite pair stays straight, east-west at steps 0 and north-south
                // at steps 1.
                for (int d = 0; d < 4; d++)
                    if ((mask & (1 << d)) != 0 && (mask & (1 << ((d + 1) % 4))) != 0)
                    { shape = 1; steps = d; cornered = true; break; } // corner
                if (!cornered) { shape = 0; steps = (mask & 1) != 0 ? 0 : 1; }
            }
            else if (count == 1)
            {
                // A single neighbour turns the straight piece along that neighbour's axis.
                for (int d = 0; d < 4; d++)
                    if ((mask & (1 << d)) != 0) { steps = d % 2; break; }
            }
            // Example: a corner with steps 2 returns 6.
            return shape * 4 + steps;
        }

        /// <summary>
        /// Build logging is on only when the command line holds the -structureLog flag.
        /// </summary>
        static readonly bool LogBuilds = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-structureLog") >= 0;
        /// <summary>
        /// Per-structure drawing state: identity, placement keys and matrices, the fill block,
        /// motion angles, animator, cached parse results and muzzle data.
        /// </summary>
        sealed class Inst
        {
            public int Id;
            public int Type;
            /// <summary>
            /// Compared with the entity's serial to detect a replaced entity under the same id.
            /// </summary>
            public double Serial;
            public StructureTypeInfo Info;
            public ModelRig Rig;
            public bool Built;
            public bool Site;
            /// <summary>
            /// The inputs the current placement was built from.
            /// </summary>
            public float KeyX, KeyY, KeyFootRot, KeyRot;
            /// <summary>
            /// World matrix of the structure's base; pool and part matrices are composed under it.
            /// </summary>
            public Matrix4x4 Root;
            public Vector3 Center;
            public float CullRadius;
            /// <summary>
            /// The level the structure stands on: the footprint's highest height, or the run
            /// plane's level.
            /// </summary>
            public float LevelY;
            /// <summary>
            /// This structure's slots in the fill's arena; Size 0 means none.
            /// </summary>
            public StructureFill.Block Block;
            public int FloorCount, PedestalCount;
            /// <summary>
            /// Current head angle in radians, eased toward its target; while YawReady is false the
            /// next update snaps it.
            /// </summary>
            public float Yaw;
            public bool YawReady;
            public float Rotor; // accumulated rotor angle
            /// <summary>
            /// Per-part running time for spin and stroke parts, indexed like the rig's parts.
            /// </summary>
            public float[] PartAngle;
            public bool Posed;
            /// <summary>
            /// Linear owner colour; its w is replaced with the paint state at emission.
            /// </summary>
            public Vector4 Owner;
            public int OwnerSlot;
            /// <summary>
            /// Displayed and reported site progress in 0 to 1; the target only rises.
            /// </summary>
            public float Progress, ProgressTarget;
            public AuthoredAnimator Anim;
            /// <summary>
            /// The substrate word last parsed for this collector.
            /// </summary>
            public string SubstrateKey;
            public string HarvesterKey;  // the word the harvesters layer was last read from
            public float ChargePaint;    // the packed charge levels at that read
            public float UpgradeWork, UpgradeSeconds; // what the upgrade has paid and costs
            public Vector3[] MuzzleTip;  // world space
            public Vector3[] MuzzleAxis;
            public int Shots;            // shots fired, the barrel sequence's cursor
            public int KeyPiece = -1;    // the piece the block is built for
            public int RigId = -1;       // the rig's id in the fill system
            public int MuzzleFrame = -1;
        }

        /// <summary>
        /// One or both halves of a death pair, keyed by id in _pending; Age counts the time waited.
        /// </summary>
        sealed class Pending
        {
            public bool HasNotice;
            public int Type, X, Y;
            public Inst Removed;
            public float Age;
        }

        /// <summary>
        /// A build-beam emitter: its part index and the beam tip in that part's local space.
        /// </summary>
        sealed class Emitter
        {
            public int Part;
            public Vector3 Tip;
        }

        // Rig → the parts a build beam can emit from, with their beam
        // tips, read once from the model's anchors.
        static readonly Dictionary<ModelRig, Emitter[]> EmittersByRig =
            new Dictionary<ModelRig, Emitter[]>();
    }
}
