using System;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// Living combat effects (LASERS.md), isolated from the applied game truth
    /// (structures, movers, walls, ore) — nothing here is saved, networked, or
    /// read by gameplay state.
    public sealed class EffectsContext
    {
        /// One buffer then draws per effect class.
        public static readonly bool Batched =
            Array.IndexOf(System.Environment.GetCommandLineArgs(), "-batchedEffects") >= 0;

        /// Capture switch: keep record and state, emit no VFX geometry or
        /// materials — both outputs should then stop changing.
        public static readonly bool NoVfxDraw =
            Array.IndexOf(System.Environment.GetCommandLineArgs(), "-noVfxDraw") >= 0;

        /// <summary>
        /// Always allocated, in both modes. Under -batchedEffects it is the one particle buffer
        /// that Ring hands out for every effect class.
        /// </summary>
        public readonly ParticleRing Particles = new ParticleRing(ParticleRing.DefaultCapacity, "vfxParticles");
        public readonly StreakList Streaks;     // hits, bursts, beams, muzzle, gas
        public readonly LaserBeamList Lasers = new LaserBeamList(2048);
        public readonly FlashLights Lights = new FlashLights();
        public readonly BeamLights BeamLights = new BeamLights();
        public readonly SurfaceHits Surfaces =
            new SurfaceHits(SurfaceHits.ModelParts);
        public readonly BurstPlayer Bursts = new BurstPlayer();
        public readonly GroundMarkPools MarkPools = new GroundMarkPools();
        public readonly StrategicMarks Strategic = new StrategicMarks();
        public readonly Fireballs Fireballs = new Fireballs();
        public readonly Shockwave Shockwave = new Shockwave();
        // Projectile shells are the one mixed-texture pool: charred flyers and
        // steel rounds resolve their texture per instance through the SHELL
        // block.
        public BodyBatch Projectiles;
        public BodyBatch WorkScraps;
        public BodyBatch RepairScraps;

        /// <summary>
        /// These five stay null under -batchedEffects, so every use below goes through ?. or a null
        /// check.
        /// </summary>
        public StreakList Tracers, SpitterGlow;
        public ParticleRing Flames, Decals;
        public BodyBatch[] Bodies;
        public float Time;

        public EffectsContext()
        {
            // The shared streak list's draw mode follows -batchedEffects. Both variants have the
            // same 4096 capacity.
            Streaks = Batched
                ? new StreakList(4096, "streaks", StreakDraw.Batched)
                : new StreakList(4096, "batched beams", StreakDraw.CoreAndGlow);
        }

        /// <summary>
        /// Must run before ClearFrame or UploadAndDraw. Those call Projectiles, WorkScraps and
        /// RepairScraps without a null check, and those three are only created here.
        /// </summary>
        public void Init()
        {
            Particles.Init();
            Streaks.Init();
            Lasers.Init();
            Lights.Init();
            BeamLights.Init();
            Bursts.Init();
            // Under -batchedEffects every BodyPool request lands in this one batch (see Body), so
            // its 1024 slots serve all pools.
            Projectiles = new BodyBatch(Meshes.Box(),
                Fx.ToColor(0x2A2A2Eu), 0.15f, 1024, false, "projectiles");
            Projectiles.Init();
            MarkPools.Init();
            Strategic.Init();
            Fireballs.Init();
            Shockwave.Init();
            WorkScraps = new BodyBatch(Meshes.Box(), Fx.ToColor(0x2E343Cu), 0.55f,
                64, false, "reclaim scraps");
            WorkScraps.Init();
            RepairScraps = new BodyBatch(Meshes.Box(),
                Fx.ToColor(0xF0C81Eu), 0.55f,
                64, false, "repair scraps");
            RepairScraps.Init();

            // The tracer and spitter-glow rings, the flames/decals rings and
            // the fixed-type body blocks below exist only when -batchedEffects
            // is not given.
            if (Batched) return;

            Tracers = new StreakList(512, "tracers", StreakDraw.PerStreak);
            Tracers.Init();
            SpitterGlow = new StreakList(256, "spitter glow", StreakDraw.Batched);
            SpitterGlow.Init();
            Flames = new ParticleRing(2048, "barFlames", twoSided: true);
            Flames.Init();
            Decals = new ParticleRing(1024, "barDecals", twoSided: true);
            Decals.Init();
            // One batch per BodyPool value 0..6, indexed by the enum's integer value. A pool value
            // outside that range would make Body throw.
            Bodies = new BodyBatch[7];
            for (int p = 0; p < Bodies.Length; p++)
            {
                var pool = (BodyPool)p;
                // Only the MortarShell pool passes true as the fifth argument. Every other pool
                // passes false.
                Bodies[p] = new BodyBatch(Meshes.Box(), Fx.ToColor(0x2A2A2Eu), 0.15f,
                    512, pool == BodyPool.MortarShell, "bodies " + pool);
                Bodies[p].Init();
            }
        }

        /// Effect class → buffer: the shared particle buffer under
        /// -batchedEffects; the per-type rings otherwise.
        public ParticleRing Ring(RingId id) => Batched ? Particles : id switch
        {
            RingId.Flames => Flames,
            RingId.Decals => Decals,
            _ => Particles,
        };

        /// <summary>
        /// Both modes return a batch for any pool. Under -batchedEffects they all share
        /// Projectiles.
        /// </summary>
        public BodyBatch Body(BodyPool pool)
        {
            return !Batched ? Bodies[(int)pool] : Projectiles;
        }

        /// Per-type tracer list by default; the shared batched list under
        /// -batchedEffects.
        public StreakList TracerList => !Batched ? Tracers : Streaks;
        /// <summary>
        /// Same rule as TracerList: both the tracer and the spitter-glow emitters feed Streaks when
        /// batched.
        /// </summary>
        public StreakList SpitterGlowList => !Batched ? SpitterGlow : Streaks;

        /// A frame is emitted from empty buffers; call once per presented frame.
        public void ClearFrame()
        {
            // Only the per-frame lists are emptied here. Particle rings, flash lights, bursts,
            // ground marks, strategic marks, fireballs and the shockwave carry their contents
            // across frames.
            Streaks.Clear();
            Lasers.Clear();
            BeamLights.Clear();
            Projectiles.Clear();
            Tracers?.Clear();
            SpitterGlow?.Clear();
            if (Bodies != null) foreach (var b in Bodies) b.Clear();
            WorkScraps.Clear();
            RepairScraps.Clear();
        }

        /// Upload every buffer, then draw in the blend/order discipline: all
        /// additive first (particles, streaks, lasers), then transparent the
        /// way the shaders are tagged (structures Queue=Transparent; movers
        /// Queue=AlphaTest) — which also makes the less-than depth test stable.
        public void UploadAndDraw(Camera camera)
        {
            // Every buffer is uploaded before the first draw below, so no draw reads a buffer
            // still holding last frame's data.
            Particles.Upload();
            Streaks.Upload();
            Lasers.Upload();
            Tracers?.Upload();
            SpitterGlow?.Upload();
            Flames?.Upload();
            Decals?.Upload();

            // Ground marks before particles and bodies: terrain and level
            // chains are opaque writers — the one existing service layer the
            // blood family sits beneath.
            MarkPools.UploadAndDraw(camera);
            BeamLights.PublishAndDraw(camera);
            Strategic.UploadAndDraw(camera);
            // Substrate blasts under the fireballs: opaque ordinary-depth
            // writes, same discipline as the decals.
            Shockwave.Draw(camera);
            // Bodies before the additive pass: the burning tails are default
            // additive ("Transparent/VertexLit"), and Source One refuses to
            // slot a default-blend burning body below a later additive draw in
            // a test-only chain (structures have no ZWrite Off at all).
            Fireballs.Draw(camera);

            // This switch only skips the decal, particle and flame draws and the burst camera.
            // Streaks, lasers, tracers and bodies below still draw.
            if (NoVfxDraw)
            {
                // No VFX output — but the playback clock and the discrete
                // events must keep running: the capture isolates output, and
                // it is the played run's own countdown that starts the lease.
                Bursts.UploadAndDraw(null);
            }
            else
            {
                // Opaque ordinary-depth surfaces before any additive draw:
                // the lit-stuff contract's earlier-layer rule decides every
                // decal/particle against bodies and terrain per pixel — no
                // reliance on (broken) ordering among CLASSES straddling the
                // transparent queue boundary.
                Decals?.Draw(camera, Time);
                Particles.Draw(camera, Time);
                Flames?.Draw(camera, Time);
                // Bursts die before the flat additive batches: the withhold-
                // send drain and the assimilation tint retire structure batch
                // instances on the next presented frame.
                Bursts.UploadAndDraw(camera);
            }
            Streaks.Draw(camera);
            // Lasers drain later in each callback than the streak/charge marks
            // above; the presented frame is the marks' frame, not a new one.
            Lasers.Draw(camera);
            Tracers?.Draw(camera);
            SpitterGlow?.Draw(camera);

            // Drawn in both modes. Under -batchedEffects it also holds every body that would
            // otherwise go to the per-pool batches.
            Projectiles.Draw(camera);
            if (Bodies != null) foreach (var b in Bodies) b.Draw(camera);
            // Reclaim as the ordered player act:
            // the dissolving body reads in the destructive amber, the scrap is
            // one work-cream cube easing from the settled corpse to the depot —
            // below the shadow JOIN's retire threshold, above the exclusive
            // LOD's 20 px band, one serialized body forced visible.
            WorkScraps.Draw(camera);
            RepairScraps.Draw(camera);
        }

        public void Shutdown()
        {
            Particles.Shutdown();
            Streaks.Shutdown();
            Lasers.Shutdown();
            Lights.Shutdown();
            BeamLights.Shutdown();
            Bursts.Shutdown();
            // The ?. lets Shutdown run after a failed or skipped Init, when these batches may
            // still be null.
            Projectiles?.Shutdown();
            Tracers?.Shutdown();
            SpitterGlow?.Shutdown();
            Flames?.Shutdown();
            Decals?.Shutdown();
            MarkPools.Shutdown();
            Strategic.Shutdown();
            Fireballs.Shutdown();
            Shockwave.Shutdown();
            // Also tolerates a Bodies array left partly filled if Init stopped inside the loop.
            if (Bodies != null) foreach (var b in Bodies) b?.Shutdown();
            WorkScraps?.Shutdown();
            RepairScraps?.Shutdown();
        }
    }
}
