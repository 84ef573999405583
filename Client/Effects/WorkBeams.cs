/*
 * Turns the server's work-beam feeds into per-frame visuals. Drain rebuilds four fixed-size beam
 * sets from the newest numeric triples and keeps per-beam state such as wander phase and spawn
 * banks. Update then draws factory streaks, build strands, weld streaks, and the reclaim and
 * repair streams. After that it stows rigs that stopped aiming and flies the shared chunk pool.
 * Aim and StowIdle share the aiming and wasAiming sets, so every Aim call in a pass must come
 * before that pass's StowIdle. Welds are drawn straight from the RepairWelds queue, so the weld
 * set filled by Drain is read only through WeldCount.
 */
using System.Collections.Generic;
using Perimeter.Client.Structures;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// The build / reclaim / repair beams, each a persistent per-unit link taken from the
    /// server's work events:
    ///
    ///  • CommanderBuildBeam: the unit's emitters all converge on one point above the site;
    ///    the point wanders over the site as the job progresses, and a stalled job leaves
    ///    the beam dim.
    ///  • ReclaimBeam: a stream from the wreck back into the unit's muzzle, with chunks
    ///    flying from the wreck into the muzzle.
    ///  • RepairBeam: unit → damaged target; the beam follows the contact point on the
    ///    target's surface, with chunks and a stream flying from the muzzle into the hit.
    ///  • Factory beams are drawn as plain streaks.
    /// </summary>
    public sealed class WorkBeams
    {
        /// <summary>
        /// Caps each set. Take stops reading a feed after 64 links and drops any further triples.
        /// </summary>
        const int MaxBeams = 64;

        // The build rig's wander: the point a unit's beams converge on drifts over the site,
        // scaled by the site's footprint, and only advances while the job progresses.
        const float WanderSpread = 0.3f;         // wander radius per footprint cell
        const float WanderHeightFraction = 0.6f; // fraction of the model's height the rig hovers above
        /// <summary>
        /// Ride height floor. Site also returns it when the record lookup fails. For example, a
        /// model 0.8 tall gives 0.8 × 0.6 = 0.48, which is raised to 0.55.
        /// </summary>
        const float WanderHeightMin = 0.55f;
        const float WanderLift = 0.135f;         // extra bob on top of the ride height
        const float StalledDim = 0.25f;          // brightness floor of a fully stalled job

        const float CoreRadius = 0.012f;
        const float HaloRadius = 0.045f;
        const float CoreOpacity = 0.95f;
        const float HaloOpacity = 0.34f;
        const float EmitterLift = 0.9f;
        const float FactoryBeamRadius = 0.014f;
        const float FactoryBeamOpacity = 0.75f;
        const float LensFraction = 0.75f;

        // Chunks tumbling along the beams. The pool is FIXED and RECYCLES: a new chunk takes
        // the next slot whether or not it is still live.
        const float ChunksPerSecond = 6f;
        /// <summary>
        /// Chunks advances T by dt / 0.5, so a chunk lives half a second, which is 30 frames at 60
        /// fps.
        /// </summary>
        const float ChunkFlightS = 0.5f;
        const float ChunkSize = 0.11f;
        const float ChunkArc = 0.35f;
        const float SpawnSpread = 0.28f;         // spread of chunk targets around the site
        /// <summary>
        /// Repair chunks grow while T is between 0 and 0.35, and reclaim chunks shrink while T is
        /// between 0.65 and 1. At T = 0.8 a reclaim chunk is drawn at (1 − 0.8) / 0.35 ≈ 0.57 of
        /// full size.
        /// </summary>
        const float AbsorbFraction = 0.35f;      // the share of the flight spent growing or shrinking
        /// <summary>
        /// At 6 chunks per second and 0.5 s flights, each full beam keeps about 3 chunks airborne.
        /// About ten such beams fill the 32 slots, and beyond that new chunks overwrite ones still
        /// in flight.
        /// </summary>
        const int ChunkPool = 32;

        /// <summary>
        /// Reclaim banks dt × 26 particles per frame. Repair multiplies this by dim, so a fully
        /// stalled repair (dim 0.25) emits 6.5 per second.
        /// </summary>
        const float StreamRate = 26f;            // stream particles per second for a full beam
        const uint StreamColor = 0x4FB4FF;

        /// <summary>
        /// Unequal frequencies for the x, y and z sines keep the three axes out of step, so the
        /// point traces a Lissajous-like path rather than a circle.
        /// </summary>
        static readonly float[] WanderRates = { 1.7f, 2.3f, 1.1f };
        /// <summary>
        /// Fixed weld colours are used for lathe weld streaks and for repair beam lights. Build
        /// beams take the owner's colour instead.
        /// </summary>
        static readonly uint WeldHalo = Fx.Pack(0xF0C81E, 1f);
        static readonly uint WeldCore = Fx.Pack(0xFFF6D0, 1f);
        /// <summary>
        /// Particle preset for the reclaim stream. RepairStream differs from it only in its two
        /// colour arguments.
        /// </summary>
        static readonly Preset Stream = new Preset(1, 0.4f, 0.6f, 2.6f, 3.6f, 0.035f, 0.07f, 1.5f, 0.15f, 0f, 0.18f, 0f, 0xD8F0FF, 0.5f, StreamColor, 0f, 2f, 1u);
        static readonly uint StreamLight = Fx.Pack(StreamColor, 1f);
        static readonly Preset RepairStream = new Preset(1, 0.4f, 0.6f, 2.6f, 3.6f, 0.035f, 0.07f, 1.5f, 0.15f, 0f, 0.18f, 0f, 0xFFF6D0, 0.5f, 0xF0C81E, 0f, 2f, 1u);
        static readonly uint FactoryBeamColor = Fx.Pack(0x35DFFF, 1f);

        /// <summary>
        /// Only the first count entries of each set are live. Entries past count are left over from
        /// earlier feeds and are never drawn.
        /// </summary>
        int buildCount, reclaimCount, weldCount, repairCount;

        public int BuildCount => buildCount;
        public int ReclaimCount => reclaimCount;
        public int WeldCount => weldCount;
        public int RepairCount => repairCount;

        readonly Beam[] build = new Beam[MaxBeams];
        readonly Beam[] reclaim = new Beam[MaxBeams];
        readonly Beam[] weld = new Beam[MaxBeams];
        readonly Beam[] repair = new Beam[MaxBeams];
        readonly Chunk[] chunks = new Chunk[ChunkPool];
        /// <summary>
        /// Index of the next pool slot to overwrite. It wraps modulo ChunkPool whether or not that
        /// slot is still live.
        /// </summary>
        int chunkCursor;
        /// <summary>Units aiming their rig at a target this pass.</summary>
        readonly HashSet<int> aiming = new HashSet<int>();
        /// <summary>Last pass's aiming units; those that stop aiming are stowed.</summary>
        readonly HashSet<int> wasAiming = new HashSet<int>();
        /// <summary>
        /// Staging buffer. It lets Take search the old set for matches while building the new one,
        /// then copy the result back.
        /// </summary>
        readonly Beam[] scratch = new Beam[MaxBeams];

        /// <summary>
        /// Number of slots with Live set. SpawnChunk raises it only when it reuses a dead slot, so
        /// overwriting a live chunk is not counted twice. Chunks lowers it on expiry and skips the
        /// whole pool while it is zero.
        /// </summary>
        public int LiveChunks;

        /// <summary>
        /// Zeroing the counts makes Update draw no beams, and StowAll releases every rig. Chunks
        /// already in flight are left to finish.
        /// </summary>
        public void Clear()
        {
            buildCount = reclaimCount = weldCount = repairCount = 0;
            StowAll();
        }

        /// <summary>Point the unit's beam rig at its target, with x mirrored into the rig's frame,
        /// and remember the unit as aiming this pass.</summary>
        void Aim(int unit, Vector3 unityTarget)
        {
            // Without an AimBuilder hook the unit is never recorded as aiming, so StowIdle will
            // never stow it either.
            if (RigPoses.AimBuilder == null) return;
            RigPoses.AimBuilder(unit, new Vector3(-unityTarget.x, unityTarget.y, unityTarget.z));
            aiming.Add(unit);
        }

        /// <summary>Units that aimed last pass but not this one are told to stow.</summary>
        void StowIdle()
        {
            // Stows prior units that are absent this pass, then rolls aiming into wasAiming and
            // empties aiming for the next pass. For example, wasAiming {4,7} and aiming {7,9} stow
            // unit 4 and leave wasAiming {7,9}.
            foreach (int prior in wasAiming)
                if (!aiming.Contains(prior)) RigPoses.ClearBuilder?.Invoke(prior);
            wasAiming.Clear();
            foreach (int unit in aiming) wasAiming.Add(unit);
            aiming.Clear();
        }

        void StowAll()
        {
            // Clears both sets, including units that aimed this pass but have not yet rolled over.
            // A unit in both sets is cleared twice.
            foreach (int prior in wasAiming) RigPoses.ClearBuilder?.Invoke(prior);
            foreach (int unit in aiming) RigPoses.ClearBuilder?.Invoke(unit);
            wasAiming.Clear();
            aiming.Clear();
        }

        /// <summary>
        /// Only the weld set matches old beams by drone index. The other three match by unit and
        /// target.
        /// </summary>
        public void Drain()
        {
            Take(GameEvents.CommanderBuildBeams, build, ref buildCount, false);
            Take(GameEvents.ReclaimBeams, reclaim, ref reclaimCount, false);
            Take(GameEvents.RepairLatheBeams, weld, ref weldCount, true);
            Take(GameEvents.RepairBeams, repair, ref repairCount, false);
        }

        /// <summary>Rebuild a beam set from the latest feed (unit, target, rate triples), keeping
        /// the state of beams that match by unit and target (or by unit and drone index).</summary>
        void Take(GameEventQueue<NumberFeed> feed, Beam[] set, ref int count, bool drones)
        {
            // With no new event, the set and its state are kept unchanged, so beams persist
            // between feeds. An event holding no triples empties the set.
            if (feed.Count == 0) return;
            // Only the newest event is read, and earlier events in the same queue are ignored.
            ref NumberFeed latest = ref feed[feed.Count - 1];
            int n = 0;
            int lastUnit = -1;
            int drone = 0;
            // Consumes whole triples only, and a trailing one or two values are ignored. For
            // example, 7 values give links at i = 0 and 3, then 6 + 2 < 7 fails.
            for (int i = 0; i + 2 < latest.Count && n < MaxBeams; n++, i += 3)
            {
                BeamLink link = new BeamLink
                {
                    Unit = (int)latest.Values[i],
                    Target = (int)latest.Values[i + 1],
                    Rate = (float)latest.Values[i + 2]
                };
                // Counts consecutive triples for the same unit, so units 5,5,5,8 get drones
                // 0,1,2,0. A unit whose triples are not adjacent restarts at drone 0.
                if (link.Unit == lastUnit)
                {
                    drone++;
                }
                else
                {
                    lastUnit = link.Unit;
                    drone = 0;
                }

                int match = -1;
                // Linear search of the old set, up to 64 × 64 comparisons. If two new links match
                // the same old beam, both copy its state.
                for (int j = 0; j < count; j++)
                {
                    if (set[j].Link.Unit != link.Unit) continue;
                    if (drones ? set[j].Drone == drone : set[j].Link.Target == link.Target)
                    {
                        match = j;
                        break;
                    }
                }

                if (match >= 0)
                {
                    // The matched beam keeps its phase, banks and contact. Only Link is replaced,
                    // so a new rate or target takes effect at once.
                    scratch[n] = set[match];
                    scratch[n].Link = link;
                }
                else
                {
                    // Golden-ratio offsets spread new beams around the circle. For example, n = 1
                    // gives 0.618 × 2π ≈ 3.88 rad, and n = 2 gives 0.236 × 2π ≈ 1.48 rad.
                    scratch[n] = new Beam { Link = link, Phase = n * 0.618034f % 1f * Mathf.PI * 2f, Drone = drone };
                }
            }
            // Only the first n entries are copied back. Older entries past n stay in the array but
            // are hidden by count.
            System.Array.Copy(scratch, set, n);
            count = n;
        }

        public void Update(EffectsContext fx, float dt)
        {
            // Factory segments are redrawn every frame with a fixed width and opacity, independent
            // of the drained sets.
            List<FactoryBeam> segments = FactoryBeams.Segments;
            for (int i = 0; i < segments.Count; i++)
            {
                FactoryBeam segment = segments[i];
                fx.Streaks.Add(segment.From, segment.To, 0.028f, 1f, FactoryBeamColor, 1f, FactoryBeamOpacity, FactoryBeamOpacity);
            }
            // Build, Reclaim and Repair all call Aim, so StowIdle must follow them. Chunks runs
            // last, so chunks spawned this frame advance immediately.
            for (int i = 0; i < buildCount; i++) Build(fx, ref build[i], dt);
            Welds(fx);
            for (int i = 0; i < reclaimCount; i++) Reclaim(fx, ref reclaim[i], dt);
            for (int i = 0; i < repairCount; i++) Repair(fx, ref repair[i], dt);
            StowIdle();
            Chunks(fx, dt);
        }

        /// <summary>
        /// Resolves a structure id into its rotated footprint, centre cell and ride height. The
        /// fallback height grows 0.25 per extra cell: a 3×2 footprint gives 1.5, so ride =
        /// max(0.55, 0.9) = 0.9. On a failed lookup it returns false with a zero centre, a 1×1
        /// footprint and a 0.55 ride.
        /// </summary>
        static bool Site(int id, out Vector3 centre, out int w, out int h, out float ride)
        {
            centre = default(Vector3);
            w = h = 1;
            ride = WanderHeightMin;
            if (!CoreBridge.TryRecord(id, out EntityRecord record)) return false;
            int rot = TypeInfo.FootprintRot(record.Type, record.Rot, record.BaseRot);
            TypeInfo.Footprint(record.Type, rot, out w, out h);
            Vector2 offset = TypeInfo.CentreOffset(record.Type, rot);
            centre = CoreBridge.AboveCell(record.X + offset.x, record.Y + offset.y, 0f);
            float height = ModelHeight(record.Type, 1f + 0.25f * (Mathf.Max(w, h) - 1));
            ride = Mathf.Max(WanderHeightMin, height * WanderHeightFraction);
            return true;
        }

        static float ModelHeight(int type, float fallback)
        {
            // The model height is used only when the library is loaded and the height is positive.
            // The negated comparison also rejects NaN.
            if (!ModelLibrary.Loaded) return fallback;
            ModelEntry entry = ModelLibrary.ForType(type);
            if (entry == null || !(entry.height > 0f)) return fallback;
            return entry.height;
        }

        /// <summary>
        /// x and z swing within ±w × spread and ±h × spread around the centre, and y stays between
        /// ride and ride + 0.135. A 2×2 site at spread 0.3 wanders ±0.6 in x and z.
        /// </summary>
        static Vector3 Wander(Vector3 centre, int w, int h, float ride, float phase, float spread)
        {
            return new Vector3(
                centre.x - w * spread * Mathf.Sin(phase * WanderRates[0]),
                centre.y + ride + WanderLift * (0.5f + 0.5f * Mathf.Sin(phase * WanderRates[1] + 1f)),
                centre.z + h * spread * Mathf.Cos(phase * WanderRates[2]));
        }

        void Build(EffectsContext fx, ref Beam beam, float dt)
        {
            // Phase advances by dt × rate, so a stalled job (rate 0) freezes the point. The clamp
            // stops rates above 1 from speeding the wander. Phase still advances when the record
            // lookups below fail.
            float rate = Mathf.Clamp01(beam.Link.Rate);
            beam.Phase += dt * rate;
            if (!CoreBridge.TryRecord(beam.Link.Unit, out EntityRecord unit)) return;
            if (!Site(beam.Link.Target, out Vector3 centre, out int w, out int h, out float ride)) return;

            Vector3 point = Wander(centre, w, h, ride, beam.Phase, WanderSpread);
            Aim(beam.Link.Unit, point);

            // Brightness runs from 0.25 at rate 0 to 1.0 at rate 1. For example, rate 0.4 gives
            // 0.55.
            float dim = StalledDim + 0.75f * rate;
            Color owner = World.OwnerColor(unit.OwnerSlot);
            uint halo = Pack(owner);
            uint core = Pack(Color.Lerp(owner, Color.white, 0.25f));

            // With no hook or no emitters, a single strand starts above the unit at three quarters
            // of its model height, never below 0.3.
            int emitters = RigPoses.EmitterCount != null ? RigPoses.EmitterCount(beam.Link.Unit) : 0;
            if (emitters == 0)
            {
                Vector3 from = CoreBridge.AboveGround(unit.X, unit.Y, Mathf.Max(0.3f, ModelHeight(unit.Type, 1.1999999f) * 0.75f));
                Strand(fx, from, point, halo, core, dim, true);
                return;
            }

            // light stays true until a strand is actually drawn, so each unit gets at most one
            // beam light. Emitters that fail lookup or are hidden do not use it up.
            bool light = true;
            Vector3 emitter = default(Vector3);
            for (int i = 0; i < emitters; i++)
            {
                if (RigPoses.Emitter(beam.Link.Unit, i, out emitter) && Strand(fx, emitter, point, halo, core, dim, light))
                    light = false;
            }
        }

        /// <summary>
        /// Returns false when the source is not visible or the endpoints are within 0.01 units, so
        /// the caller can pass the light to the next emitter. It draws a wide faint halo, then a
        /// thin bright core.
        /// </summary>
        static bool Strand(EffectsContext fx, Vector3 from, Vector3 to, uint halo, uint core, float dim, bool light)
        {
            if (!CoreBridge.VisibleAt(from)) return false;
            if ((to - from).sqrMagnitude < 0.0001f) return false;
            fx.Streaks.Add(from, to, 0.09f, 0.26666665f, halo, 1.6f, HaloOpacity * dim, HaloOpacity * dim);
            fx.Streaks.Add(from, to, 0.024f, 0.8f, core, 2.2f, CoreOpacity * dim, CoreOpacity * dim);
            if (light) fx.BeamLights.Add(from, to, halo, BeamLightKind.Build, dim);
            return true;
        }

        /// <summary>
        /// Reads every event in the queue this frame, not just the newest. Each one is drawn like a
        /// build strand in the fixed weld colours, with no visibility test.
        /// </summary>
        static void Welds(EffectsContext fx)
        {
            GameEventQueue<RepairWeldBeam> welds = GameEvents.RepairWelds;
            for (int i = 0; i < welds.Count; i++)
            {
                ref RepairWeldBeam weldBeam = ref welds[i];
                float dim = StalledDim + 0.75f * Mathf.Clamp01(weldBeam.Rate);
                fx.Streaks.Add(weldBeam.From, weldBeam.To, 0.09f, 0.26666665f, WeldHalo, 1.6f, HaloOpacity * dim, HaloOpacity * dim);
                fx.Streaks.Add(weldBeam.From, weldBeam.To, 0.024f, 0.8f, WeldCore, 2.2f, CoreOpacity * dim, CoreOpacity * dim);
                fx.BeamLights.Add(weldBeam.From, weldBeam.To, WeldHalo, BeamLightKind.Weld, dim);
            }
        }

        void Reclaim(EffectsContext fx, ref Beam beam, float dt)
        {
            if (!CoreBridge.TryRecord(beam.Link.Unit, out EntityRecord unit)) return;
            if (!CoreBridge.TryRecord(beam.Link.Target, out EntityRecord target)) return;

            Vector3 site = CoreBridge.AboveGround(target.X, target.Y, 0.15f);
            // Aiming happens before the visibility test, so the rig still turns toward a hidden
            // wreck even though nothing is drawn.
            Aim(beam.Link.Unit, site);

            Vector3 emitter = default(Vector3);
            Vector3 mouth = RigPoses.Emitter != null && RigPoses.Emitter(beam.Link.Unit, 0, out emitter)
                ? emitter
                : CoreBridge.AboveGround(unit.X, unit.Y, 0.5f);
            if (!CoreBridge.VisibleAt(site)) return;

            fx.BeamLights.Add(site, mouth, StreamLight, BeamLightKind.Reclaim, 1f);

            // The bank accumulates fractional spawns: at 60 fps each frame adds 0.1, giving one
            // chunk every 10 frames. A long frame can spawn several at once. Chunks start from a
            // point jittered ±0.28 in x and z around the wreck.
            beam.ChunkBank += dt * ChunksPerSecond;
            while (beam.ChunkBank >= 1f)
            {
                beam.ChunkBank--;
                Vector3 from = site + new Vector3(Fx.Range(-SpawnSpread, SpawnSpread), 0f, Fx.Range(-SpawnSpread, SpawnSpread));
                SpawnChunk(from, mouth, false, default(SurfaceContact));
            }

            beam.StreamBank += dt * StreamRate;
            // Stream particles start at the wreck and head toward the mouth, the opposite
            // direction to the repair stream.
            Vector3 direction = (mouth - site).normalized;
            while (beam.StreamBank >= 1f)
            {
                beam.StreamBank--;
                Blasts.EmitAlong(fx, in Stream, site, direction, 0.12f, 1f, 0u);
            }
        }

        void Repair(EffectsContext fx, ref Beam beam, float dt)
        {
            if (!CoreBridge.TryRecord(beam.Link.Unit, out EntityRecord unit)) return;
            if (!CoreBridge.TryRecord(beam.Link.Target, out EntityRecord target)) return;

            Vector3 emitter = default(Vector3);
            Vector3 muzzle = RigPoses.Emitter != null && RigPoses.Emitter(beam.Link.Unit, 0, out emitter)
                ? emitter
                : CoreBridge.AboveGround(unit.X, unit.Y, 0.5f);
            Vector3 centre = TargetCentre(ref target);

            // Reuses the last contact while it is for the same target and Follow succeeds.
            // Otherwise it resolves a fresh contact from the muzzle. If both fail, the contact is
            // marked invalid and the beam falls back to TargetCentre.
            bool followed = beam.Aim.Valid && beam.Aim.Target == beam.Link.Target && fx.Surfaces.Follow(ref beam.Aim);
            if (!followed && !fx.Surfaces.Resolve(beam.Link.Target, muzzle, out beam.Aim))
                beam.Aim.Valid = false;

            Vector3 point = beam.Aim.Valid ? beam.Aim.Point : centre;
            Aim(beam.Link.Unit, point);
            if (!CoreBridge.VisibleAt(muzzle)) return;

            float dim = StalledDim + 0.75f * Mathf.Clamp01(beam.Link.Rate);
            fx.BeamLights.Add(muzzle, point, WeldHalo, BeamLightKind.Weld, dim);

            // Chunk and stream rates are scaled by dim, so a stalled repair spawns 1.5 chunks per
            // second.
            beam.ChunkBank += dt * ChunksPerSecond * dim;
            while (beam.ChunkBank >= 1f)
            {
                beam.ChunkBank--;
                // Each chunk resolves its own contact. On failure it aims at a jittered spot
                // around the centre and carries an invalid contact, which Chunks will not follow.
                bool hit = fx.Surfaces.Resolve(beam.Link.Target, muzzle, out SurfaceContact contact);
                Vector3 to = hit
                    ? contact.Point
                    : centre + new Vector3(Fx.Range(-SpawnSpread, SpawnSpread), 0f, Fx.Range(-SpawnSpread, SpawnSpread));
                SpawnChunk(muzzle, to, true, hit ? contact : default(SurfaceContact));
            }

            beam.StreamBank += dt * StreamRate * dim;
            Vector3 direction = (point - muzzle).normalized;
            while (beam.StreamBank >= 1f)
            {
                beam.StreamBank--;
                Blasts.EmitAlong(fx, in RepairStream, muzzle, direction, 0.12f, 1f, 0u);
            }
        }

        /// <summary>
        /// A structure's point is its footprint centre raised by half its ride height. Units, and
        /// structures whose Site lookup fails, use a point 0.3 above the ground.
        /// </summary>
        static Vector3 TargetCentre(ref EntityRecord target)
        {
            if (target.Kind == EntityKind.Structure && Site(target.Id, out Vector3 centre, out _, out _, out float ride))
                return centre + new Vector3(0f, ride * 0.5f, 0f);
            return CoreBridge.AboveGround(target.X, target.Y, 0.3f);
        }

        void SpawnChunk(Vector3 from, Vector3 to, bool repair, SurfaceContact contact)
        {
            ref Chunk chunk = ref chunks[chunkCursor];
            chunkCursor = (chunkCursor + 1) % ChunkPool;
            if (!chunk.Live) LiveChunks++;
            chunk.Live = true;
            chunk.T = 0f;
            chunk.From = from;
            chunk.To = to;
            // Each axis scale is between 0.6 and 1.4 times 0.11, that is 0.066 to 0.154.
            chunk.Scale = new Vector3(Fx.Range(0.6f, 1.4f), Fx.Range(0.6f, 1.4f), Fx.Range(0.6f, 1.4f)) * ChunkSize;
            chunk.Rot = Quaternion.Euler(Fx.Range(0f, 360f), Fx.Range(0f, 360f), Fx.Range(0f, 360f));
            chunk.Spin = new Vector3(Fx.Range(-400f, 400f), Fx.Range(-400f, 400f), Fx.Range(-400f, 400f));
            chunk.Repair = repair;
            chunk.Contact = contact;
        }

        void Chunks(EffectsContext fx, float dt)
        {
            if (LiveChunks == 0) return;
            for (int i = 0; i < ChunkPool; i++)
            {
                ref Chunk chunk = ref chunks[i];
                if (!chunk.Live) continue;

                // Expiry is checked before drawing, so a chunk that reaches T ≥ 1 is not drawn in
                // that frame.
                chunk.T += dt / ChunkFlightS;
                if (chunk.T >= 1f)
                {
                    chunk.Live = false;
                    LiveChunks--;
                    continue;
                }

                // Repair chunks retarget to the followed contact each frame so they land on a
                // moving target. If Follow fails, To stays where it was.
                if (chunk.Repair && chunk.Contact.Valid && fx.Surfaces.Follow(ref chunk.Contact))
                    chunk.To = chunk.Contact.Point;

                Vector3 position = Vector3.Lerp(chunk.From, chunk.To, chunk.T);
                // The arc 1.4 × T × (1 − T) peaks at T = 0.5, lifting the chunk 0.35 above the
                // straight path.
                position.y += 1.4f * chunk.T * (1f - chunk.T);
                chunk.Rot = Quaternion.Euler(chunk.Spin * dt) * chunk.Rot;

                float size;
                if (chunk.Repair)
                    size = chunk.T < AbsorbFraction ? chunk.T / AbsorbFraction : 1f;
                else
                    size = chunk.T > 1f - AbsorbFraction ? (1f - chunk.T) / AbsorbFraction : 1f;

                // Hidden chunks still age and spin but are not drawn.
                if (!CoreBridge.VisibleAt(position)) continue;
                Matrix4x4 matrix = Matrix4x4.TRS(position, chunk.Rot, chunk.Scale * size);
                if (chunk.Repair)
                    fx.RepairScraps.Add(in matrix);
                else
                    fx.WorkScraps.Add(in matrix);
            }
        }

        /// <summary>
        /// Builds a 0xRRGGBB value from the clamped channels. For example, (1, 0.5, 0) gives 255,
        /// 128, 0, which is 0xFF8000.
        /// </summary>
        static uint Pack(Color c)
        {
            uint r = (uint)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f);
            uint g = (uint)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f);
            uint b = (uint)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f);
            return Fx.Pack(r << 16 | g << 8 | b, 1f);
        }

        /// <summary>
        /// Persistent state for one link. It is carried across feeds by Take and mutated in place
        /// through ref by the draw methods.
        /// </summary>
        struct Beam
        {
            public BeamLink Link;
            public float Phase;
            public int Drone;
            public Vector3 DronePos;
            public bool HasDrone;
            public float ChunkBank;
            public float StreamBank;
            public SurfaceContact Aim;
        }

        /// <summary>
        /// One pool slot. T runs from 0 to 1 along an arc from From to To, and Repair picks the
        /// growth curve and the instance list.
        /// </summary>
        struct Chunk
        {
            public bool Live;
            public float T;
            public Vector3 From;
            public Vector3 To;
            public Vector3 Scale;
            public Quaternion Rot;
            public Vector3 Spin;
            public bool Repair;
            public SurfaceContact Contact;
        }
    }
}
