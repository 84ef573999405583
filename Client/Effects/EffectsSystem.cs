/*
 * Turns the combat feeds, the game's effect messages and entity removals into visual effects once
 * per frame. Frame moves the shared EffectsContext clock forward and clears per-frame buffers. It
 * then drains the CombatFeeds queues, setting each Count back to zero so an event is handled only
 * once. Next it drains the GameEvents effect messages and then removals, and only after that does
 * it update each effect pool. Shots record a hit class in KillLedger so that a later death can
 * choose its effect by cause. Demo paths, switched on by command-line flags or public calls, queue
 * made-up messages from entities near the camera focus, and a stats pass can log per-second rates
 * every ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Perimeter.Client.Effects.Destruction;
using Perimeter.Client.Structures;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Effects {
  /// The client's effects, drawn from the combat feeds and the game's effect messages each frame.
  public sealed partial class EffectsSystem : IFrameSystem {
    /// <summary>
    /// Frame-system sort key and stage label, both read by whatever schedules IFrameSystem
    /// instances.
    /// </summary>
    public int Order => 500;
    public string Stage => "effects";
    /// <summary>
    /// Static handle to the running system. Init sets it, and Shutdown clears it only if it still
    /// points here, so a newer instance is left alone.
    /// </summary>
    public static EffectsSystem Instance;
    public readonly EffectsContext Context = new EffectsContext();
    /// <summary>
    /// Write index into heavyHits. It wraps modulo the array length, so once 32 hits are stored the
    /// oldest slot is overwritten.
    /// </summary>
    private int heavyHitNext;
    /// <summary>
    /// Ring of recent heavy-laser turret impacts. PrismArcStart searches it so a prism arc can
    /// start where a heavy laser just hit.
    /// </summary>
    private readonly HeavyHit[] heavyHits = new HeavyHit[32];
    private const float PrismArcHeight = 0.6f;
    /// <summary>
    /// Largest distance in sim tiles between a stored heavy hit and a prism origin for a match;
    /// PrismArcStart compares squared distances, so it squares this.
    /// </summary>
    private const float PrismHitMatchTiles = 2f;
    /// <summary>
    /// Longest age in seconds a stored heavy hit can have and still start a prism arc.
    /// </summary>
    private const float PrismHitMatchS = 0.5f;
    /// <summary>
    /// Converts feed flight times from ticks to seconds, at 15 ticks per second: 30 ticks become 2
    /// seconds.
    /// </summary>
    private const float TickS = 1f / 15f;
    private static readonly uint ShieldTint = Fx.Pack(0x7FDCFF, 1f);
    private static readonly uint DemoStreak = Fx.Pack(0x8FD8FF, 1f);

    /// <summary>
    /// A heavy-laser impact. Point is the world-space impact from bolts.Fire, X and Y are the
    /// target's sim position used for matching, and Time is the effects clock when it landed. A
    /// default slot has Time 0, which PrismArcStart skips.
    /// </summary>
    private struct HeavyHit {
      public Vector3 Point;
      public float X, Y, Time;
    }

    private readonly Bolts bolts = new Bolts();
    private readonly Beams beams = new Beams();
    private readonly Arcs arcs = new Arcs();
    private readonly OverchargeBolts overcharge = new OverchargeBolts();
    private readonly Missiles missiles = new Missiles();
    private readonly MovementMarks moverMarks = new MovementMarks();
    private readonly MeteorScorch meteors = new MeteorScorch();
    private readonly MuzzleSmoke muzzleSmoke = new MuzzleSmoke();
    private readonly PlasmaMuzzles plasmaMuzzles = new PlasmaMuzzles();
    private readonly MachineSmoke machineSmoke = new MachineSmoke();
    private readonly MiningLasers miningLasers = new MiningLasers();
    private readonly VentSteam ventSteam = new VentSteam();
    private readonly ColossusCharges colossus = new ColossusCharges();
    private readonly SpiderBeams spider = new SpiderBeams();
    private readonly WorkBeams work = new WorkBeams();
    private readonly DestructionEffects destruction = new DestructionEffects();

    /// <summary>
    /// Counters for the stats window. Stats zeroes them every ten seconds, even when logging is
    /// off.
    /// </summary>
    private int deaths;
    private int interceptors;
    private float statsClock;
    private bool logStats;
    private bool demo;
    private float nextDemoBlast;
    /// <summary>
    /// Reused builder for the stats log line, so logging does not build a fresh string piece by
    /// piece each time.
    /// </summary>
    private readonly StringBuilder line = new StringBuilder(512);
    /// <summary>
    /// Stopwatch ticks spent inside Frame during the current stats window, excluding Stats itself.
    /// </summary>
    public long BusyTicks;
    private int frames;
    /// <summary>
    /// Next effects-clock time at which DemoMessages queues a round. float.MaxValue holds rounds
    /// off while still letting timed follow-ups run.
    /// </summary>
    private float nextDemoMessages;
    private bool demoRun, demoOneShot;
    private SpiderExperimentalBeamEventMessage demoBeam;
    /// <summary>
    /// A value of -1 means nothing is pending. Otherwise this is the clock time at which the stored
    /// demoBeam is queued.
    /// </summary>
    private float demoBeamAt = -1;
    /// <summary>
    /// A value of -1 means nothing is pending. Otherwise, at this time DemoMessages sends empty
    /// work feeds that clear the demo's build, repair and reclaim beams.
    /// </summary>
    private float demoFeedsEndAt = -1;
    private LaserClass laserDemoClass;
    private float laserDemoNext;
    private int laserDemoShooter, laserDemoTarget;
    /// <summary>
    /// A value of -1 means no laser demo is running. Otherwise LaserDemo keeps firing until the
    /// clock passes this time.
    /// </summary>
    private float laserDemoUntil = -1;

    /// <summary>
    /// Must run before the first Frame. It publishes Instance, resets the context, destruction
    /// pools, kill ledger and work beams, and reads the -effectsStats and -effectsDemo switches
    /// from the process command line.
    /// </summary>
    public void Init() {
      Instance = this;
      Context.Init();
      destruction.Init();
      KillLedger.Clear();
      work.Clear();
      logStats = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-effectsStats") >= 0;
      demo = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-effectsDemo") >= 0;
    }

    /// <summary>
    /// Shuts down destruction before the context it draws into, which is the reverse of the order
    /// Init used.
    /// </summary>
    public void Shutdown() {
      destruction.Shutdown();
      Context.Shutdown();
      if (Instance == this) Instance = null;
    }

    /// <summary>
    /// The order of steps matters. ClearFrame and BeginFrame run first so this frame's work starts
    /// from empty buffers. Demo messages are queued before DrainEffectMessages so they are read in
    /// the same frame. Deaths run after every shot has been noted, so KillLedger sees the hits that
    /// caused them. Effect pools update only after they have received new work.
    /// </summary>
    public void Frame(float dt) {
      long busy = Stopwatch.GetTimestamp();
      frames++;
      var fx = Context;
      fx.Time += dt;
      fx.ClearFrame();
      fx.Surfaces.BeginFrame();
      DrainFeeds(fx);
      if (demo || demoRun) DemoMessages(fx);
      DrainEffectMessages(fx);
      Deaths(fx);
      destruction.Frame(fx, dt);
      bolts.Update(fx, dt);
      beams.Update(fx, dt);
      miningLasers.Update(fx, dt);
      arcs.Update(fx, dt);
      overcharge.Update(fx, dt);
      missiles.Update(fx, dt);
      colossus.Update(fx, dt);
      spider.Update(fx, dt);
      work.Update(fx, dt);
      moverMarks.Update(fx);
      fx.Bursts.Update(dt);
      fx.MarkPools.Update(dt);
      fx.Strategic.Update(dt);
      fx.Fireballs.Update(dt);
      fx.Shockwave.Update(dt);
      meteors.Update(fx, dt);
      muzzleSmoke.Update(fx, dt);
      plasmaMuzzles.Update(fx, dt);
      machineSmoke.Update(fx, dt);
      ventSteam.Update(fx, dt);
      fx.Lights.Update(dt);
      if (demo) Demo(fx);
      LaserDemo(fx);
      // Stats runs after this line, so its own logging cost is not counted in BusyTicks.
      BusyTicks += Stopwatch.GetTimestamp() - busy;
      Stats(dt);
    }

    /// <summary>
    /// Picks the bolt calibre for an enemy shot. A mounted weapon is a gun on the spider
    /// experimental or a combat type of ColossusReaper, a medium laser on the Citadel, and
    /// otherwise a light laser. Without a mount, Brute and Ironclad combat types fire guns,
    /// ColossusPyre a heavy laser, the Citadel a medium laser, and anything else a light laser.
    /// </summary>
    private static Calibre EnemyCalibre(int type, bool mount) {
      var c = TypeInfo.CombatType(type);
      if (mount) return type == TypeInfo.SpiderExperimental || c == TypeInfo.ColossusReaper
        ? Calibre.Gun
        : type == TypeInfo.Citadel ? Calibre.MediumLaser : Calibre.LightLaser;
      return c == TypeInfo.Brute || c == TypeInfo.Ironclad ? Calibre.Gun
        : c == TypeInfo.ColossusPyre ? Calibre.HeavyLaser
        : type == TypeInfo.Citadel ? Calibre.MediumLaser : Calibre.LightLaser;
    }

    /// <summary>
    /// Uses the shot's weapon profile first. Only when no listed profile matches does it fall back
    /// on unit type: Picket gets a light laser, Warden a heavy laser, Commander a cannon, and any
    /// other unit a gun.
    /// </summary>
    private static Calibre UnitCalibre(int profile, int unitType) {
      if (profile == Keys.ProfileLightLaser) return Calibre.LightLaser;
      if (profile == Keys.ProfileMediumLaser) return Calibre.MediumLaser;
      if (profile == Keys.ProfileHeavyLaser) return Calibre.HeavyLaser;
      if (profile == Keys.ProfileHeavyCannon || profile == Keys.ProfileRapidCannon) return Calibre.Cannon;
      if (profile == Keys.ProfileGun || profile == Keys.ProfileFlak) return Calibre.Gun;
      return unitType == TypeInfo.Picket ? Calibre.LightLaser
        : unitType == TypeInfo.Warden ? Calibre.HeavyLaser
        : unitType == TypeInfo.Commander ? Calibre.Cannon : Calibre.Gun;
    }

    /// <summary>
    /// Guns and light lasers count as light hits. Every other calibre, cannons included, counts as
    /// heavy.
    /// </summary>
    private static HitClass HitOf(Calibre c) =>
      c == Calibre.Gun || c == Calibre.LightLaser ? HitClass.Light : HitClass.Heavy;

    private static bool VisibleAt(Vector3 unity) {
      return CoreBridge.VisibleAt(unity);
    }

    // One draining pass per feed, each handing the event to its own effect.

    private void DrainFeeds(EffectsContext fx) {
      // Every hit recorded in this pass is stamped with the same clock time, so deaths handled
      // later this frame match them.
      float now = fx.Time;
      var runnerPulses = CombatFeeds.RunnerPulses;
      for (int i = 0; i < runnerPulses.Count; i++) {
        // Feed items are read by ref, straight from the backing array and without copying. The
        // loop reads only up to Count, so stale items past it are never seen.
        ref var e = ref runnerPulses.Items[i];
        int type = e.EnemyType;
        Vector3 from;
        Vector3 muzzle;
        if (CoreBridge.TryEntity(e.Shooter, out var shooterX, out var shooterY, out int mountedType)) {
          // A type of 0 means the pulse did not name its enemy type, so the type reported for the
          // live shooter entity is used instead.
          if (type == 0) type = mountedType;
          // Tries the posed mount or barrel muzzle first. It falls back to a mover muzzle at the
          // shooter's position, and if the shooter entity is gone, to a point 0.42 above the
          // event's start.
          if (!Muzzles.Posed(e.Shooter, mountedType, e.HasMount ? e.Mount : -1, e.Barrel, out from, out muzzle))
            from = Muzzles.Mover(type, shooterX, shooterY);
        } else from = CoreBridge.AboveGround(e.FromX, e.FromY, 0.42f);
        var to = Muzzles.Target(e.Target, e.ToX, e.ToY, 0.3f);
        var calibre = EnemyCalibre(type, e.HasMount);
        // The bolt's visibility is taken from its start point, since enemy shooters may be hidden
        // from the player.
        bolts.Fire(fx, from, to, calibre, e.Shooter, VisibleAt(from), e.Target);
        KillLedger.Note(e.Target, HitOf(calibre), now);
      }
      // Resetting Count empties the feed for the next batch. The same is done after every feed in
      // this method.
      runnerPulses.Count = 0;
      var runnerPulseImpacts = CombatFeeds.RunnerPulseImpacts;
      for (int i = 0; i < runnerPulseImpacts.Count; i++) {
        ref var e = ref runnerPulseImpacts.Items[i];
        bolts.SnapImpact(fx, CoreBridge.AboveGround(e.X, e.Y, 0.3f), e.Shooter);
      }
      runnerPulseImpacts.Count = 0;
      var turretShots = CombatFeeds.TurretShots;
      for (int i = 0; i < turretShots.Count; i++) {
        ref var e = ref turretShots.Items[i];
        // A turret shot needs a live, posed shooter; without one the shot is dropped with no bolt
        // and no ledger note.
        if (!Muzzles.Of(e.Shooter, out var from, out int turretType)) continue;
        var to = Muzzles.Target(e.Target, e.X, e.Y, 0.3f);
        bolts.Fire(fx, from, to, turretType == TypeInfo.GunTurret ? Calibre.Gun : Calibre.LightLaser,
          e.Shooter, true, e.Target);
        KillLedger.Note(e.Target, HitClass.Light, now);
      }
      turretShots.Count = 0;
      var unitShots = CombatFeeds.UnitShots;
      for (int i = 0; i < unitShots.Count; i++) {
        ref var e = ref unitShots.Items[i];
        bool posed = Muzzles.Of(e.Shooter, e.MountName != 0 ? e.MountName : -1, e.Tube,
          out var from, out int type);
        // A shot with flight time launches a missile; any other fires a bolt and notes its hit class.
        if (e.FlightTicks > 0) {
          // A flight-time shot that cannot be posed is skipped, and its hit class is not noted
          // either.
          if (posed) {
            missiles.Fire(fx, MissileKind.Ranger, true, from, 0f, 0f, e.Target, 0f, 0f, e.X, e.Y,
              e.FlightTicks * TickS, e.Radius);
            KillLedger.Note(e.Target, HitClass.Explosive, now);
          }
        } else if (posed) {
          var to = Muzzles.Target(e.Target, e.X, e.Y, 0.3f);
          var calibre = UnitCalibre(e.Profile, type);
          // Fire returns the point where the bolt actually ends, and the splash effect below is
          // placed there instead of at the requested target.
          to = bolts.Fire(fx, from, to, calibre, e.Shooter, true, e.Target);
          // A shot with a splash radius counts as an explosive kill, whatever its calibre.
          KillLedger.Note(e.Target, e.Radius > 0f ? HitClass.Explosive : HitOf(calibre), now);
          if (e.Radius > 0f) Missiles.Impact(fx, to, e.Radius);
        }
      }
      unitShots.Count = 0;
      var autocannonShots = CombatFeeds.AutocannonShots;
      for (int i = 0; i < autocannonShots.Count; i++) {
        ref var e = ref autocannonShots.Items[i];
        if (!Muzzles.Of(e.Shooter, -1, e.Barrel, out var from, out _)) continue;
        bolts.Fire(fx, from, Muzzles.Target(e.Target, e.X, e.Y, 0.3f), Calibre.Cannon, e.Shooter, true,
          e.Target);
        KillLedger.Note(e.Target, HitClass.Heavy, now);
      }
      autocannonShots.Count = 0;
      var railgunShots = CombatFeeds.RailgunShots;
      for (int i = 0; i < railgunShots.Count; i++) {
        ref var e = ref railgunShots.Items[i];
        if (!Muzzles.Of(e.Shooter, -1, e.Barrel, out var from, out _)) continue;
        bolts.FireRail(fx, from, CoreBridge.AboveGround(e.ToX, e.ToY, 0.4f), e.Hits);
        // Ledger lanes and scorch marks use sim coordinates, so the world-space muzzle is
        // converted back before use.
        var simFrom = CoreBridge.ToSim(from);
        KillLedger.NoteLane(simFrom.x, simFrom.y, e.ToX, e.ToY, 0.5f, HitClass.Heavy, now);
        // Burns the last stretch of the rail's path, at most 2 tiles long, ending at the target.
        // From (0,0) to (5,0) the burn runs from (3,0) to (5,0). When the length is 1, the whole
        // length is burned. Paths shorter than 0.001 are skipped, which avoids dividing by zero.
        float dx = e.ToX - simFrom.x, dy = e.ToY - simFrom.y, len = Mathf.Sqrt(dx * dx + dy * dy);
        if (len > 1e-3f) {
          float reach = Mathf.Min(2f, len);
          fx.MarkPools.Burn(e.ToX - dx / len * reach, e.ToY - dy / len * reach, e.ToX, e.ToY, 0.2f);
        }
      }
      railgunShots.Count = 0;
      var overchargeShots = CombatFeeds.OverchargeShots;
      for (int i = 0; i < overchargeShots.Count; i++) {
        ref var e = ref overchargeShots.Items[i];
        // An unposed shooter falls back to a point one unit above the event's origin.
        var barrel = Muzzles.Of(e.Shooter, out var leg, out _)
          ? leg : CoreBridge.AboveGround(e.X, e.Y, 1f);
        overcharge.Fire(fx, barrel, CoreBridge.AboveGround(e.ToX, e.ToY, 0.5f));
        var simFrom = CoreBridge.ToSim(barrel);
        KillLedger.NoteLane(simFrom.x, simFrom.y, e.ToX, e.ToY, 0.75f, HitClass.Heavy, now);
        // The scorch line is drawn only when the firing point is visible.
        if (CoreBridge.VisibleAt(barrel)) fx.MarkPools.Burn(simFrom.x, simFrom.y, e.ToX, e.ToY, 0.25f);
      }
      overchargeShots.Count = 0;
      var beamFire = CombatFeeds.BeamFire;
      for (int i = 0; i < beamFire.Count; i++) {
        ref var e = ref beamFire.Items[i];
        // Negative ids mean no shooter or no target, and the item is dropped.
        if (e.Shooter < 0 || e.Target < 0) continue;
        KillLedger.Note(e.Target, HitClass.Heavy, now);
        // Heavy-laser turrets fire a discrete bolt and log its impact for prism arcs. Every other
        // shooter renews a continuous beam, which has to be renewed every time its feed item
        // arrives.
        if (CoreBridge.TryEntity(e.Shooter, out _, out _, out int shooterType) && shooterType == TypeInfo.HeavyLaserTurret) {
          if (Muzzles.Of(e.Shooter, out var leg, out _) && CoreBridge.TryEntity(e.Target, out float tx, out float ty, out _)) {
            var impact = bolts.Fire(fx, leg, Muzzles.Target(e.Target, 0, 0, 0.3f), Calibre.HeavyLaser, e.Shooter, true, e.Target);
            if (CoreBridge.TryEntity(e.Target, out float ix, out float iy, out _)) {
              // The impact's world point is stored together with the target's sim position,
              // because PrismArcStart matches prism origins against sim coordinates.
              heavyHits[heavyHitNext] = new HeavyHit { Point = impact, X = ix, Y = iy, Time = now };
              heavyHitNext = (heavyHitNext + 1) % heavyHits.Length;
            }
          }
        } else beams.Renew(fx, e.Shooter, e.Target, e.Damage);
      }
      beamFire.Count = 0;
      // Clears the flag saying beam fire arrived, now that the queue is drained.
      CombatFeeds.BeamFireSeen = false;
      var shells = CombatFeeds.SpitterShells;
      for (int i = 0; i < shells.Count; i++) {
        ref var e = ref shells.Items[i];
        bool posed = Muzzles.Of(e.Shooter, out var muzzle, out _);
        // The muzzle flash needs a posed and visible muzzle. It points from the muzzle toward
        // ground level at the landing point. The shell arc below is fired in either case, with
        // posed telling it whether the muzzle is real.
        if (posed && VisibleAt(muzzle)) Bolts.WeaponFx(fx,
          "weapon-gun-muzzle", muzzle,
          (CoreBridge.AboveGround(e.ToX, e.ToY, 0f) - muzzle).normalized, true);
        arcs.Fire(fx, ArcKind.Spitter, e.Shooter, posed, muzzle, e.FromX, e.FromY, e.ToX, e.ToY,
          e.FlightTicks * TickS, 0f, 1f, float.NaN);
      }
      shells.Count = 0;
      var howitzers = CombatFeeds.HowitzerShells;
      for (int i = 0; i < howitzers.Count; i++) {
        ref var e = ref howitzers.Items[i];
        bool posed = Muzzles.Of(e.Shooter, out var muzzle, out _);
        arcs.Fire(fx, ArcKind.Howitzer, e.Shooter, posed, muzzle, e.FromX, e.FromY, e.ToX, e.ToY,
          e.FlightTicks * TickS, e.Radius, 1f, float.NaN);
      }
      howitzers.Count = 0;
      var missilesFired = CombatFeeds.StingerMissiles;
      for (int i = 0; i < missilesFired.Count; i++) {
        ref var e = ref missilesFired.Items[i];
        // -2 is passed where other calls pass a mount name or -1, and the tube index selects the
        // launch tube.
        bool posed = Muzzles.Of(e.Shooter, -2, e.Tube, out var muzzle, out _);
        missiles.Fire(fx, MissileKind.Stinger, posed, muzzle, e.FromX, e.FromY, e.Target,
          e.OffsetX, e.OffsetY, e.ToX, e.ToY, e.FlightTicks * TickS, e.Radius);
      }
      missilesFired.Count = 0;
      var lancerFired = CombatFeeds.LancerMissiles;
      for (int i = 0; i < lancerFired.Count; i++) {
        ref var e = ref lancerFired.Items[i];
        bool posed = Muzzles.Of(e.Shooter, -2, e.Tube, out var muzzle, out _);
        missiles.Fire(fx, MissileKind.Lancer, posed, muzzle, e.FromX, e.FromY, e.Target,
          e.OffsetX, e.OffsetY, e.ToX, e.ToY, e.FlightTicks * TickS, e.Radius);
      }
      lancerFired.Count = 0;
      var missileShots = CombatFeeds.MissileTowerShots;
      for (int i = 0; i < missileShots.Count; i++) {
        ref var e = ref missileShots.Items[i];
        bool posed = Muzzles.Of(e.Shooter, out var muzzle, out _);
        missiles.Fire(fx, MissileKind.MissileTower, posed, muzzle, e.FromX, e.FromY, e.Target,
          e.OffsetX, e.OffsetY, e.ToX, e.ToY, e.FlightTicks * TickS, e.Radius);
        KillLedger.Note(e.Target, HitClass.Explosive, now);
      }
      missileShots.Count = 0;
      var mortars = CombatFeeds.MortarShots;
      for (int i = 0; i < mortars.Count; i++) {
        ref var e = ref mortars.Items[i];
        bool posed = Muzzles.Of(e.Shooter, -1, e.Barrel, out var muzzle, out int type);
        // The plasma extras (bore, scaled arc, launch pitch, muzzle effect) need a posed shooter.
        // Bore replaces the muzzle with the bore exit and produces the line of fire.
        bool plasma = posed && TypeInfo.IsPlasma(type);
        Vector3 lineOfFire = default;
        if (plasma) PlasmaMuzzles.Bore(e.Shooter, e.Barrel, muzzle, e.X, e.Y, out muzzle, out lineOfFire);
        var kind = TypeInfo.IsPlasma(type) ? ArcKind.Plasma
                   : type == TypeInfo.SuperMortar ? ArcKind.SuperMortar
                   : ArcKind.Mortar;
        arcs.Fire(fx, kind, e.Shooter, posed, muzzle, e.X, e.Y, e.X, e.Y, e.FlightTicks * TickS, 0f,
          plasma ? PlasmaMuzzles.TierScale(type) : 1f,
          plasma ? Mathf.Asin(Mathf.Clamp(lineOfFire.y, -1f, 1f)) : float.NaN);
        if (plasma) {
          plasmaMuzzles.Fire(fx, e.Shooter, type, e.Barrel, muzzle, lineOfFire);
          if (StructureMuzzles.AimLog) PlasmaMuzzles.LogAim(
            e.Shooter, type, e.Barrel, muzzle, lineOfFire, arcs.LastLaunch, e.X, e.Y);
        }
        if (posed && type == TypeInfo.SuperMortar) muzzleSmoke.Fire(fx, e.Shooter, e.X, e.Y);
      }
      mortars.Count = 0;
      var impacts = CombatFeeds.MortarImpacts;
      for (int i = 0; i < impacts.Count; i++) {
        ref var e = ref impacts.Items[i];
        // The impact carries only a shooter, so it is offered to each of the three mortar arc
        // kinds to land whichever shell that shooter has in flight.
        arcs.Land(fx, e.Shooter, ArcKind.Mortar);
        arcs.Land(fx, e.Shooter, ArcKind.SuperMortar);
        arcs.Land(fx, e.Shooter, ArcKind.Plasma);
        var spot = CoreBridge.AboveGround(e.X, e.Y, 0.05f);
        if (e.Plasma != 0) {
          Blasts.Fire(fx, BlastKind.PlasmaImpact, spot, 1f);
          fx.MarkPools.Scorch(e.X, e.Y, DeathPaths.MortarScorchRadius(e.Radius));
          KillLedger.NoteArea(e.X, e.Y, 2.5f, HitClass.Explosive, now);
        } else {
          // Impacts with a radius above 2 get the super-mortar blast, and smaller ones get the
          // ordinary mortar blast.
          if (e.Radius > 2f) Blasts.Fire(fx, BlastKind.SuperMortarImpact, spot, 1f);
          else Blasts.Fire(fx, BlastKind.MortarImpact, spot, 1f);
          fx.MarkPools.Scorch(e.X, e.Y, DeathPaths.MortarScorchRadius(e.Radius));
          KillLedger.NoteArea(e.X, e.Y, 2.5f, HitClass.Explosive, now);
        }
      }
      impacts.Count = 0;
      var hits = CombatFeeds.PrismHits;
      for (int i = 0; i < hits.Count; i++) {
        ref var e = ref hits.Items[i];
        // Items from the splash list get a splash burst. Other items draw an arc from a recent
        // heavy-laser impact near the origin, when there is one.
        if (e.List == Keys.Splashes) Blasts.Fire(fx, BlastKind.PrismSplash,
          CoreBridge.AboveGround(e.X, e.Y, 0.3f), 1f);
        else bolts.FireArc(fx, PrismArcStart(e.FromX, e.FromY, now),
          CoreBridge.AboveGround(e.ToX, e.ToY, PrismArcHeight));
      }
      hits.Count = 0;
      var launches = CombatFeeds.StrategicLaunches;
      for (int i = 0; i < launches.Count; i++) {
        ref var e = ref launches.Items[i];
        bool posed = CoreBridge.TryEntity(e.Shooter, out _, out _, out int launcherType);
        // If the launcher is gone or cannot be posed, the shell starts above its origin at the
        // muzzle height for its type.
        if (!posed || !Muzzles.Posed(e.Shooter, launcherType, -1, -1, out var muzzle, out _))
          muzzle = CoreBridge.AboveGround(e.FromX, e.FromY, TypeInfo.TowerMuzzleHeight(e.Type));
        var kind = e.Type == TypeInfo.NuclearMissileLauncher ? ArcKind.Nuclear : ArcKind.Strategic;
        arcs.Fire(fx, kind, e.Shooter, posed, muzzle, e.FromX, e.FromY, e.ToX, e.ToY,
          e.FlightTicks * TickS, e.Radius, 1f, float.NaN);
        // Besides the visible shell, the strategic effect is told the landing point, radius,
        // flight time and origin, and whether the launch is nuclear.
        fx.Strategic.Launch(fx, CoreBridge.AboveGround(e.ToX, e.ToY, 0f), e.Radius,
          e.FlightTicks * TickS, CoreBridge.AboveGround(e.FromX, e.FromY, 0f),
          e.Type == TypeInfo.NuclearMissileLauncher);
      }
      launches.Count = 0;
      var strategicImpacts = CombatFeeds.StrategicImpacts;
      for (int i = 0; i < strategicImpacts.Count; i++) {
        ref var e = ref strategicImpacts.Items[i];
        bool nuclear = e.Type == TypeInfo.NuclearMissileLauncher;
        arcs.Land(fx, e.Shooter, nuclear ? ArcKind.Nuclear : ArcKind.Strategic);
        var spot = CoreBridge.AboveGround(e.X, e.Y, 0.05f);
        // Blast scale grows with radius and never drops below 0.5. Nuclear blasts use radius/8 (a
        // radius of 12 gives 1.5), and other strategic blasts radius/5 (a radius of 10 gives 2).
        if (nuclear) Blasts.Fire(fx, BlastKind.Nuclear, spot, Mathf.Max(0.5f, e.Radius / 8f));
        else Blasts.Fire(fx, BlastKind.Strategic, spot, Mathf.Max(0.5f, e.Radius / 5f));
        fx.MarkPools.Scorch(e.X, e.Y, e.Radius);
        // The kill area is never smaller than 2.5 tiles, so small strategic blasts still mark
        // nearby deaths as explosive.
        KillLedger.NoteArea(e.X, e.Y, Mathf.Max(e.Radius, 2.5f), HitClass.Explosive, now);
      }
      strategicImpacts.Count = 0;
      var structureDeathBlasts = CombatFeeds.StructureDeathBlasts;
      for (int i = 0; i < structureDeathBlasts.Count; i++) {
        ref var e = ref structureDeathBlasts.Items[i];
        // The blast is placed at the structure's centre, found from its cell, type and rotation.
        // AboveCell takes cell coordinates, while the ledger area adds half a tile to each axis.
        // The blast scale is radius/3 but never below 0.6.
        var center = TypeInfo.CentreOffset(e.Type, e.Rot);
        Blasts.Fire(fx, BlastKind.StructureDeathLarge,
          CoreBridge.AboveCell(e.X + center.x, e.Y + center.y, 0.05f),
          Mathf.Max(PrismArcHeight, e.Radius / 3f));
        KillLedger.NoteArea(e.X + center.x + 0.5f, e.Y + center.y + 0.5f, e.Radius,
          HitClass.Explosive, now);
      }
      structureDeathBlasts.Count = 0;
      var structureDestroyed = CombatFeeds.StructureDestroyed;
      for (int i = 0; i < structureDestroyed.Count; i++) {
        ref var e = ref structureDestroyed.Items[i];
        StructureDeath(fx, ref e);
      }
      structureDestroyed.Count = 0;
      var shieldHits = CombatFeeds.ShieldHits;
      for (int i = 0; i < shieldHits.Count; i++) {
        ref var e = ref shieldHits.Items[i];
        // Items from the collapse list get a collapse burst. Other items get a tinted flash and
        // sparks at the reported hit height.
        if (e.List == Keys.Collapses) {
          Blasts.Fire(fx, BlastKind.ShieldCollapse, CoreBridge.AboveGround(e.X, e.Y, 0.5f), 1f);
        } else {
          var spot = CoreBridge.AboveGround(e.X, e.Y, e.Height);
          Blasts.EmitAlong(fx, Blasts.HitFlash, spot, Vector3.up, 0f, 2f, ShieldTint);
          Blasts.EmitAlong(fx, Blasts.HitSpark, spot, Vector3.up, 1f, 1f, ShieldTint);
        }
      }
      shieldHits.Count = 0;
      var aircraftShots = CombatFeeds.AircraftShots;
      for (int i = 0; i < aircraftShots.Count; i++) {
        ref var e = ref aircraftShots.Items[i];
        // Uses the posed barrel when the aircraft is live, and otherwise a point at the event's
        // start and height.
        var muzzle = CoreBridge.TryEntity(e.Shooter, out _, out _, out int shooterType)
                     && Muzzles.Posed(e.Shooter, shooterType, -1, e.Barrel, out var leg, out _)
          ? leg : CoreBridge.AboveGround(e.FromX, e.FromY, e.Height);
        // Bombs fall as arcs and skip both the bolt and the ledger note.
        if (e.Profile == Keys.KindBomb) {
          arcs.Fire(fx, ArcKind.Bomb, e.Shooter, true, muzzle, e.FromX, e.FromY,
            e.X, e.Y, e.FlightTicks * TickS, e.Radius, 1f, float.NaN);
          continue;
        }
        var to = Muzzles.Target(e.Target, e.X, e.Y, 0.3f);
        bool beam = e.Profile == Keys.KindBeam;
        bolts.Fire(fx, muzzle, to, beam ? Calibre.HeavyLaser : Calibre.Gun, e.Shooter,
          VisibleAt(muzzle), e.Target);
        KillLedger.Note(e.Target, beam ? HitClass.Heavy : HitClass.Light, now);
      }
      aircraftShots.Count = 0;
    }

    // Authoritative messages: charge-ups, beams, and interceptor launches.

    private void DrainEffectMessages(EffectsContext fx) {
      var colossusCharges = GameEvents.ColossusCharges;
      for (int i = 0; i < colossusCharges.Count; i++) {
        var charges = colossusCharges[i].Charges;
        if (charges == null) continue;
        // Charge durations arrive in ticks and are converted at 15 per second, so 38 ticks open a
        // charge of about 2.53 seconds.
        for (int c = 0; c < charges.Count; c++)
          colossus.Open(fx, (int)charges[c].EnemyId,
            (float)(charges[c].DurationTicks / 15d));
      }
      var spiderCharges = GameEvents.SpiderExperimentalCharges;
      for (int i = 0; i < spiderCharges.Count; i++) {
        var charges = spiderCharges[i].Charges;
        // A message with no list is skipped, as it is for every message type in this method.
        if (charges == null) continue;
        for (int c = 0; c < charges.Count; c++) spider.OnCharge(fx, (int)charges[c].EnemyId);
      }
      var spiderBeams = GameEvents.SpiderExperimentalBeams;
      for (int i = 0; i < spiderBeams.Count; i++) {
        var beams = spiderBeams[i].Beams;
        if (beams == null) continue;
        for (int b = 0; b < beams.Count; b++) spider.OnBeam(fx, beams[b]);
      }
      var launchMessages = GameEvents.InterceptorLaunches;
      for (int i = 0; i < launchMessages.Count; i++) {
        var launches = launchMessages[i].Launches;
        if (launches == null) continue;
        for (int j = 0; j < launches.Count; j++) {
          // A launch is shown only if its battery cell can be posed and is visible. The
          // interceptor counter counts only launches that are shown.
          if (!Muzzles.Of((int)launches[j].Battery, -1, (int)launches[j].Cell, out var muzzle, out _)
            || !VisibleAt(muzzle)) continue;
          interceptors++;
          Blasts.EmitAlong(fx, Blasts.Ignition, muzzle, Vector3.up, 0.25f, 1f, 0);
          for (int p = 0; p < 3; p++) Blasts.Emit(fx, Blasts.MissileTrail, muzzle, 1f);
          fx.Lights.Flash(Flashes.MissileLaunch, muzzle);
        }
      }
      // Work beams read their own feeds inside Drain, after the messages above.
      work.Drain();
    }

    /// <summary>
    /// Handles entity removals. Surface and movement marks are dropped for every removal. A resync
    /// removal only clears ledger entries, without effects. A real removal plays an enemy or unit
    /// death first and clears the ledger afterwards, so the death can still look up its cause.
    /// </summary>
    private void Deaths(EffectsContext fx) {
      var removed = WorldEvents.EntityRemoved;
      float now = fx.Time;
      for (int i = 0; i < removed.Count; i++) {
        ref var e = ref removed[i];
        moverMarks.Forget(e.Id);
        fx.Surfaces.Remove(e.Id);
        if (e.Resync) KillLedger.Forget(e.Id);
        else {
          // A removal counts as an enemy or unit if either its event kind or its type says so.
          if (e.Kind == EntityKind.Enemy || TypeInfo.IsEnemy(e.Type)) EnemyDeath(fx, ref e, now);
          else if (e.Kind == EntityKind.Unit || TypeInfo.IsUnit(e.Type)) UnitDeath(fx, ref e, now);
          KillLedger.Forget(e.Id);
        }
      }
    }

    // A prism arc starts from the freshest recent heavy-laser impact near its origin, if there is
    // one; otherwise from above the origin itself.
    private Vector3 PrismArcStart(float x, float y, float now) {
      // The squared match distance, 4 for 2 tiles. For a prism from (11,11) at time 5.3, a hit at
      // (10,10) from time 5.0 matches: its squared distance is 2 and its age is 0.3 s.
      const float Reach = PrismHitMatchTiles * PrismHitMatchTiles;
      float fresh = -1;
      Vector3 spot = CoreBridge.AboveGround(x, y, PrismArcHeight);
      for (int i = 0; i < heavyHits.Length; i++) {
        ref var h = ref heavyHits[i];
        // Default slots (Time 0) and hits older than half a second are skipped.
        if (h.Time <= 0f || now - h.Time > PrismHitMatchS) continue;
        float hx = h.X - x, hy = h.Y - y;
        // A hit is passed over if it is out of reach or older than the best found so far. A later
        // slot with the same time replaces an earlier one.
        if (hx * hx + hy * hy > Reach || h.Time < fresh) continue;
        fresh = h.Time;
        spot = h.Point;
      }
      return spot;
    }

    /// <summary>
    /// Deaths out of view are not played and not counted. Bosses always die as explosive kills,
    /// while other enemies take their cause from the ledger's recent hits. DeathPaths turns the
    /// cause into a blast-step mask, whether debris spawns, and whether a scorch mark is left.
    /// </summary>
    private void EnemyDeath(EffectsContext fx, ref EntityEvent e, float now) {
      if (!CoreBridge.Visible(e.X, e.Y)) return;
      deaths++;
      var cause = TypeInfo.IsBoss(e.Type) ? KillCause.Explosive : KillLedger.Cause(e.Id, e.Type, now);
      DeathPaths.Effects(cause, out int mask, out bool destroyed, out bool scorch);
      bool air = TypeInfo.IsAir(e.Type);
      // Air enemies burst at their own death lift height, and ground enemies 0.3 above the ground.
      var spot = CoreBridge.AboveGround(e.X, e.Y, air ? TypeInfo.AirDeathLift(e.Type) : 0.3f);
      Blasts.Fire(fx, DeathPaths.Stepped(DeathPaths.EnemyDeath(e.Type), mask), spot, 1f);
      if (destroyed) {
        // Types the foundry can break apart become tank debris. Every other type becomes walker
        // debris at the terrain height of the floored cell.
        if (destruction.Foundry.Sheds(e.Type))
          destruction.Tank(e.Id, e.Type, e.X, e.Y, e.Rot);
        else {
          float height = World.HeightAt(Mathf.Floor(e.X), Mathf.Floor(e.Y));
          destruction.Walker(e.Type, e.X, height, e.Y);
        }
      }
      // Only ground deaths leave a scorch mark.
      if (!air && scorch) GroundMarks.Scorch(fx, CoreBridge.AboveGround(e.X, e.Y, 0f),
        DeathPaths.EnemyScorchRadius(e.Type));
    }

    private void UnitDeath(EffectsContext fx, ref EntityEvent e, float now) {
      // Removals of units that are not operational or are still at full health play no death
      // effect.
      if (!e.Operational || e.Hp >= e.MaxHp) return;
      if (!CoreBridge.Visible(e.X, e.Y)) return;
      deaths++;
      var ground = CoreBridge.AboveGround(e.X, e.Y, 0f);
      // The Commander always gets its own blast and fixed scorch radius, whatever the ledger says.
      if (e.Type == TypeInfo.Commander) {
        Blasts.Fire(fx, BlastKind.CommanderDeath, CoreBridge.AboveGround(e.X, e.Y, 0.3f), 1f);
        GroundMarks.Scorch(fx, ground, DeathPaths.CommanderScorchRadius);
        return;
      }
      var cause = KillLedger.Cause(e.Id, e.Type, now);
      DeathPaths.Effects(cause, out int mask, out _, out bool scorch);
      bool air = TypeInfo.IsAir(e.Type);
      var spot = CoreBridge.AboveGround(e.X, e.Y, air ? TypeInfo.AirDeathLift(e.Type) : 0.3f);
      Blasts.Fire(fx, DeathPaths.Stepped(DeathPaths.UnitDeath(e.Type), mask), spot, 1f);
      if (!air && scorch) GroundMarks.Scorch(fx, ground, DeathPaths.UnitScorchRadius(e.Type));
    }

    /// Plays the demo messages once at the camera focus.
    public void PlayDemoMessagesOnce() {
      // Setting the next round to time 0 makes the next DemoMessages queue a round straight away.
      // Because of the one-shot flag, that round then pushes the following one to float.MaxValue.
      demoRun = true;
      demoOneShot = true;
      nextDemoMessages = 0f;
    }

    /// Plays one repair or reclaim feed from the unit nearest the camera focus.
    public void PlayWorkFeedOnce(bool repair) {
      // Needs a camera focus, a unit and a structure. A reclaim beam prefers the nearest corpse
      // and falls back to the structure.
      if (!DemoFocus(out var focus)) return;
      int unit = Nearest(focus, EntityKind.Unit, 0);
      int structure = Nearest(focus, EntityKind.Structure, 0);
      if (unit <= 0 || structure <= 0) return;
      if (repair) DemoFeed(GameEvents.RepairBeams, 1, unit, structure);
      else {
        int resource = Nearest(focus, EntityKind.Corpse, 0);
        DemoFeed(GameEvents.ReclaimBeams, 1, unit, resource > 0 ? resource : structure);
      }
      // Starts DemoMessages without scheduling a round, so only the timed feed clear runs four
      // seconds later. Four seconds later DemoMessages sends empty feeds that stop the beam.
      if (!demoRun) {
        demoRun = true;
        nextDemoMessages = float.MaxValue;
      }
      demoFeedsEndAt = Context.Time + 4f;
    }

    /// <summary>
    /// Finds where the camera's forward ray meets the ground plane y = 0, at distance -origin.y /
    /// forward.y. A camera at height 20 looking down with forward.y = -0.5 hits the plane 40 units
    /// ahead. Views that are level or point upward have no hit and return false.
    /// </summary>
    private static bool DemoFocus(out Vector2 focus) {
      focus = default;
      var camera = CoreBridge.Camera;
      if (camera == null) return false;
      var origin = camera.transform.position;
      var forward = camera.transform.forward;
      if (forward.y > -0.001f) return false;
      focus = CoreBridge.ToSim(origin + forward * (-origin.y / forward.y));
      return true;
    }

    // Demo-only messages, produced from live world entities at the camera's looked-at focus: each
    // one drives the effect the corresponding game event would. Runs under -effectsDemo or once
    // requested.

    private static List<T> Fresh<T>(List<T> list) {
      // Reuses the list held by a recycled queue slot, clearing it, and creates a small list only
      // when the slot has none.
      if (list == null) return new List<T>(4);
      list.Clear();
      return list;
    }

    /// <summary>
    /// Writes one row into the next slot of a numeric feed as triples of unit, target and 1,
    /// repeated rows times. The buffer is grown to at least 64 values or rows*3. Zero rows sets
    /// Count to 0, which is how the demo clears a feed.
    /// </summary>
    private static void DemoFeed(GameEventQueue<NumberFeed> feed, int rows, int unit, int target) {
      ref var row = ref feed.Next();
      if (row.Values == null || row.Values.Length < rows * 3) {
        row.Values = new double[Math.Max(64, rows * 3)];
      }
      for (int i = 0; i < rows; i++) {
        row.Values[i * 3] = unit;
        row.Values[i * 3 + 1] = target;
        row.Values[i * 3 + 2] = 1;
      }
      row.Count = rows * 3;
    }

    private void DemoMessages(EffectsContext fx) {
      // The spider beam stored by an earlier round is queued once its delay has passed.
      if (demoBeamAt >= 0 && fx.Time >= demoBeamAt) {
        demoBeamAt = -1;
        ref var beamMessage = ref GameEvents.SpiderExperimentalBeams.Next();
        beamMessage.Beams = Fresh(beamMessage.Beams);
        beamMessage.Beams.Add(demoBeam);
      }
      if (demoFeedsEndAt >= 0 && fx.Time >= demoFeedsEndAt) {
        demoFeedsEndAt = -1;
        DemoFeed(GameEvents.CommanderBuildBeams, 0, 0, 0);
        DemoFeed(GameEvents.ReclaimBeams, 0, 0, 0);
        DemoFeed(GameEvents.RepairLatheBeams, 0, 0, 0);
        DemoFeed(GameEvents.RepairBeams, 0, 0, 0);
      }
      if (fx.Time < nextDemoMessages) return;
      // Rounds repeat every 8 seconds unless the one-shot flag is set. The next time is set before
      // the focus check, so a round with no focus is skipped, not retried each frame.
      nextDemoMessages = demoOneShot ? float.MaxValue : fx.Time + 8f;
      if (!DemoFocus(out var focus)) return;
      int enemy = Nearest(focus, EntityKind.Enemy, 0);
      // Leaving out the nearest enemy makes this the second-nearest enemy, so the charge and the
      // beam use a different entity.
      int experimental = Nearest(focus, EntityKind.Enemy, enemy);
      int unit = Nearest(focus, EntityKind.Unit, 0);
      int structure = Nearest(focus, EntityKind.Structure, 0);
      int resource = Nearest(focus, EntityKind.Corpse, 0);
      if (enemy > 0) {
        ref var message = ref GameEvents.ColossusCharges.Next();
        message.Charges = Fresh(message.Charges);
        message.Charges.Add(new ColossusChargeEventMessage {
          EnemyId = enemy,
          DurationTicks = 38
        });
      }
      // A spider charge is queued at once, and its beam is stored to follow 5 seconds later. The
      // beam aims from the experimental's recorded position toward the focus.
      if (experimental > 0 && CoreBridge.TryRecord(experimental, out var source)) {
        ref var charge = ref GameEvents.SpiderExperimentalCharges.Next();
        charge.Charges = Fresh(charge.Charges);
        charge.Charges.Add(new SpiderExperimentalChargeEventMessage { EnemyId = experimental });
        demoBeam = new SpiderExperimentalBeamEventMessage {
          EnemyId = experimental, Cx = focus.x, Cy = focus.y,
          Sx = source.X, Sy = source.Y, Aim = Mathf.Atan2(focus.y - source.Y, focus.x - source.X)
        };
        demoBeamAt = fx.Time + 5f;
      }
      if (structure > 0) {
        ref var interceptor = ref GameEvents.InterceptorLaunches.Next();
        interceptor.Launches = Fresh(interceptor.Launches);
        interceptor.Launches.Add(new InterceptorLaunchMessage { Battery = structure, Cell = 0 });
      }
      // Build and lathe-repair beams need both a unit and a structure. Each feed started here
      // schedules the clear 4 seconds later, and a later round pushes that time back.
      if (unit > 0 && structure > 0) {
        DemoFeed(GameEvents.CommanderBuildBeams, 1, unit, structure);
        DemoFeed(GameEvents.RepairLatheBeams, 2, unit, structure);
        demoFeedsEndAt = fx.Time + 4f;
      }
      if (unit > 0 && resource > 0) {
        DemoFeed(GameEvents.ReclaimBeams, 1, unit, resource);
        demoFeedsEndAt = fx.Time + 4f;
      }
    }

    /// <summary>
    /// Beamer uses the beam turret, Light and Medium the light turret, and every other class the
    /// heavy-laser turret. The chosen structure is the one nearest the given point, and the target
    /// is the enemy nearest that structure. On success it returns the midpoint between them and
    /// starts the hold. The first shot fires on the next frame because the next-shot time starts at
    /// now.
    /// </summary>
    public bool StartLaserDemo(LaserClass c, float x, float y, float seconds, out Vector2 middle) {
      middle = default;
      // Each laser class is shown from a structure type that carries it, falling back to the
      // nearest structure, aimed at the enemy nearest that shooter.
      var shooterType = c == LaserClass.Beamer ? TypeInfo.BeamTurret
        : c == LaserClass.Light || c == LaserClass.Medium ? TypeInfo.LightTurret
        : TypeInfo.HeavyLaserTurret;
      int shooter = NearestOfType(new Vector2(x, y), shooterType);
      if (shooter <= 0) shooter = Nearest(new Vector2(x, y), EntityKind.Structure, 0);
      if (shooter <= 0 || !CoreBridge.TryEntity(shooter, out float sx, out float sy, out _)) return false;
      int target = Nearest(new Vector2(sx, sy), EntityKind.Enemy, 0);
      if (target <= 0 || !CoreBridge.TryEntity(target, out float tx, out float ty, out _)) return false;
      laserDemoClass = c;
      laserDemoShooter = shooter;
      laserDemoTarget = target;
      laserDemoUntil = Context.Time + seconds;
      laserDemoNext = Context.Time;
      middle = new Vector2((sx + tx) * 0.5f, (sy + ty) * 0.5f);
      // A siege demo hands its beam to the spider beam effect up front.
      if (c == LaserClass.Siege) spider.OnBeam(Context, new SpiderExperimentalBeamEventMessage {
        EnemyId = target, Cx = sx, Cy = sy, Sx = tx, Sy = ty, Aim = Mathf.Atan2(sy - ty, sx - tx)
      });
      return true;
    }

    // Fires the chosen laser class from the demo shooter at its target until the hold runs out;
    // the demo ends early once either of them is gone.
    private void LaserDemo(EffectsContext fx) {
      // Stops the demo when the hold has expired, the shooter can no longer be posed, or the
      // target is gone.
      if (laserDemoUntil < 0) return;
      if (fx.Time > laserDemoUntil
        || !Muzzles.Of(laserDemoShooter, out var from, out _)
        || !CoreBridge.TryEntity(laserDemoTarget, out float tx, out float ty, out int targetType)) {
        laserDemoUntil = -1;
        return;
      }
      var point = CoreBridge.AboveGround(tx, ty, TypeInfo.HitHeight(targetType));
      switch (laserDemoClass) {
        case LaserClass.Siege:
          break;
        case LaserClass.Beamer:
          // Beams need renewing every frame to stay alive, so Beamer renews without any shot
          // timer.
          beams.Renew(fx, laserDemoShooter, laserDemoTarget, 1f);
          break;
        default:
          if (fx.Time >= laserDemoNext) {
            switch (laserDemoClass) {
              case LaserClass.Rail:
                laserDemoNext = fx.Time + 1.2f;
                // The rail is drawn 6 units past the target along the line of fire, with a hit
                // count of 2.
                bolts.FireRail(fx, from, point + (point - from).normalized * 6f, 2);
                break;
              case LaserClass.Light:
                laserDemoNext = fx.Time + 0.3f;
                bolts.Fire(fx, from, point, Calibre.LightLaser, laserDemoShooter, true,
                  laserDemoTarget);
                break;
              case LaserClass.Medium:
                laserDemoNext = fx.Time + 0.4f;
                bolts.Fire(fx, from, point, Calibre.MediumLaser, laserDemoShooter, true,
                  laserDemoTarget);
                break;
              default: // Arc
                laserDemoNext = fx.Time + 0.6f;
                bolts.Fire(fx, from, point, Calibre.HeavyLaser, laserDemoShooter, true,
                  laserDemoTarget);
                break;
            }
          }
          break;
      }
    }

    /// <summary>
    /// Returns the id of the closest structure of the given type, compared by squared distance, or
    /// 0 if there is none. On an exact tie the entity listed first wins.
    /// </summary>
    private static int NearestOfType(Vector2 focus, int type) {
      int best = 0;
      float bestDistance = float.MaxValue;
      var entities = World.Entities;
      for (int n = 0; n < entities.Count; n++) {
        ref var candidate = ref entities[n];
        if (candidate.Kind != EntityKind.Structure || candidate.Type != type) continue;
        float d = (candidate.X - focus.x) * (candidate.X - focus.x)
          + (candidate.Y - focus.y) * (candidate.Y - focus.y);
        if (d >= bestDistance) continue;
        bestDistance = d;
        best = candidate.Id;
      }
      return best;
    }

    /// <summary>
    /// Closest entity of the given kind, skipping the id in except. Callers pass 0 when nothing is
    /// to be skipped and treat a result of 0 or less as none found.
    /// </summary>
    private static int Nearest(Vector2 focus, EntityKind kind, int except) {
      int best = 0;
      float bestDistance = float.MaxValue;
      var entities = World.Entities;
      for (int n = 0; n < entities.Count; n++) {
        ref var candidate = ref entities[n];
        if (candidate.Kind != kind || candidate.Id == except) continue;
        float dx = candidate.X - focus.x, dy = candidate.Y - focus.y;
        float d = dx * dx + dy * dy;
        if (d >= bestDistance) continue;
        bestDistance = d;
        best = candidate.Id;
      }
      return best;
    }

    /// <summary>
    /// Under -effectsDemo, draws eight projectiles on a circle of radius 4 around the camera focus.
    /// The circle turns at 0.5 rad per second, and each projectile has a streak from the centre.
    /// Every half second a mortar blast lands within 2 tiles of the focus on each axis.
    /// </summary>
    private void Demo(EffectsContext fx) {
      var camera = CoreBridge.Camera;
      if (camera == null) return;
      var origin = camera.transform.position;
      var forward = camera.transform.forward;
      if (forward.y > -0.001f) return;
      var focus = CoreBridge.ToSim(origin + forward * (-origin.y / forward.y));
      float cx = focus.x, cy = focus.y;
      for (int i = 0; i < 8; i++) {
        float angle = i * Mathf.PI / 4f + fx.Time * 0.5f;
        float x = cx + Mathf.Cos(angle) * 4f;
        float y = cy + Mathf.Sin(angle) * 4f;
        var p = CoreBridge.AboveGround(x, y, 1.5f);
        fx.Projectiles.Add(Matrix4x4.TRS(p, Quaternion.Euler(0, 0, 90f), new Vector3(0.3f, 1.2f, 0.3f)));
        fx.Streaks.Add(CoreBridge.AboveGround(cx, cy, 0.5f), p, 0.2f, 0.4f, DemoStreak, 1f, 1f, 1f);
      }
      if (fx.Time >= nextDemoBlast) {
        nextDemoBlast = fx.Time + 0.5f;
        Blasts.Fire(fx, BlastKind.MortarImpact,
          CoreBridge.AboveGround(cx + Fx.Range(-2f, 2f), cy + Fx.Range(-2f, 2f), 0.05f), 1f);
      }
    }

    /// <summary>
    /// Collects time and reports once at least ten seconds have passed. Rates are divided by the
    /// real span, which is at least ten seconds. CPU time per frame is BusyTicks converted to
    /// milliseconds and divided by frames, so 1.2 s of busy time over 600 frames gives 2.000.
    /// </summary>
    private void Stats(float dt) {
      statsClock += dt;
      if (statsClock < 10f) return;
      float span = statsClock;
      statsClock = 0f;
      if (logStats) {
        line.Clear();
        line.Append("[effects] per s: pulses ").Append((CombatFeeds.RunnerPulses.Received / span).ToString("F1"))
          .Append(" turret ").Append((CombatFeeds.TurretShots.Received / span).ToString("F1"))
          .Append(" unit ").Append((CombatFeeds.UnitShots.Received / span).ToString("F1"))
          .Append(" beamTriples ").Append((CombatFeeds.BeamFire.Received / span).ToString("F1"))
          .Append(" spitter ").Append((CombatFeeds.SpitterShells.Received / span).ToString("F1"))
          .Append(" stinger ").Append((CombatFeeds.StingerMissiles.Received / span).ToString("F1"))
          .Append(" missileTower ").Append((CombatFeeds.MissileTowerShots.Received / span).ToString("F1"))
          .Append(" mortar ").Append((CombatFeeds.MortarShots.Received / span).ToString("F1"))
          .Append(" strategic ").Append((CombatFeeds.StrategicLaunches.Received / span).ToString("F1"))
          .Append(" interceptors ").Append((interceptors / span).ToString("F1"))
          .Append(" | bolts ").Append((bolts.Spawned / span).ToString("F1"))
          .Append(" missiles ").Append((missiles.Spawned / span).ToString("F1"))
          .Append(" shells ").Append((arcs.Spawned / span).ToString("F1"))
          .Append(" blasts ").Append((Blasts.Fired / span).ToString("F1"))
          .Append(" deaths ").Append((deaths / span).ToString("F1"))
          .Append(" particles ").Append((Context.Particles.Spawned / span).ToString("F0"))
          .Append(" | peak streaks ").Append(Context.Streaks.Peak)
          .Append(" lights ").Append(Context.Lights.PeakLive)
          .Append(" beams ").Append(beams.PeakLive)
          .Append(" missilesLive ").Append(missiles.PeakLive)
          .Append(" charges ").Append(colossus.Live + spider.Live)
          .Append(" work ").Append(work.BuildCount).Append('/').Append(work.ReclaimCount)
          .Append('/').Append(work.WeldCount)
          .Append(" ledger ").Append(KillLedger.Count)
          .Append(" dropped ").Append(CombatFeeds.RunnerPulses.Dropped)
          .Append(" | cpu ms/frame ").Append(
            (BusyTicks * 1000.0 / Stopwatch.Frequency / Mathf.Max(1, frames)).ToString("F3"));
        UnityEngine.Debug.Log(line);
      }
      // Counters and peaks are reset whether or not logging is on, so each window starts from
      // zero.
      CombatFeeds.ResetCounters();
      BusyTicks = 0;
      frames = 0;
      bolts.Spawned = 0;
      missiles.Spawned = 0;
      arcs.Spawned = 0;
      Blasts.Fired = 0;
      deaths = 0;
      interceptors = 0;
      Context.Particles.Spawned = 0;
      Context.Streaks.Peak = 0;
      Context.Lights.PeakLive = 0;
      beams.PeakLive = 0;
      missiles.PeakLive = 0;
    }
  }
}
