/*
 * Turns polled game state into alert cues. A per-frame Step feeds the wave countdown and the
 * sub-wave detector from the music input, and at a fixed interval scans every world entity for
 * structures short of ammunition, lacking power, or an HQ losing hit points. Cues go to the
 * injected sink; all are flat except the ammunition cue, which is placed at the tower. State
 * carried between calls (last countdown value, last wave and sub-wave, the set of empty towers, HQ
 * hit points and the held power state) lets each alert fire on a change rather than a level. Reset
 * returns all of it to an unarmed state, so the next scan and wave reading only record a baseline.
 * Cues maps catalogue names to the integer ids the sink plays.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// Raises the cues no event carries. These are the countdown to the next
    /// wave, each new sub-wave, towers running out of ammunition, lasting power
    /// shortfalls and damage to the HQ.
    /// </summary>
    public sealed class AudioAlerts
    {
        private readonly ICueSink _sink;
        private readonly IAudioWorld _world;

        /// <summary>
        /// Seconds left until the next scan. A scan runs when this reaches zero or below, and it
        /// starts at zero, so the first Step scans at once.
        /// </summary>
        private float _scanIn;
        /// <summary>
        /// False until the first scan after construction or Reset; that scan records the ammunition
        /// and power state without playing anything.
        /// </summary>
        private bool _scanned;
        /// <summary>
        /// The announced power state, changed only after the hold in Scan; it is not the raw result
        /// of the latest scan.
        /// </summary>
        private bool _brownout;

        /// A change in power is not announced until it has held for two seconds.
        private float _powerHeld;
        /// <summary>
        /// Ids of structures that were AmmoShort at the previous scan. _ammoScratch is refilled
        /// each scan, and then the two sets are swapped.
        /// </summary>
        private HashSet<int> _ammoEmpty = new HashSet<int>();
        private HashSet<int> _ammoScratch = new HashSet<int>();
        /// <summary>
        /// Last hit points read for each HQ id, used as the baseline for the next scan's drop
        /// check; entries are removed only by Reset.
        /// </summary>
        private readonly Dictionary<int, float> _hqHp = new Dictionary<int, float>();

        /// <summary>
        /// Seconds until the wave at the previous frame, or zero when not between waves, so the
        /// first countdown reading can never tick.
        /// </summary>
        private float _lastUntil;
        /// <summary>
        /// -1 means disarmed: the next in-wave reading only records the wave and sub-wave.
        /// </summary>
        private int _lastWave = -1;
        private int _lastSub = -1;

        public AudioAlerts(ICueSink sink, IAudioWorld world)
        {
            _sink = sink;
            _world = world;
        }

        /// <summary>
        /// Exposes the held power state, so it lags a real change by the hold time.
        /// </summary>
        public bool Brownout => _brownout;

        public void Reset()
        {
            // _ammoScratch is left alone because Scan clears it before use. With _scanIn at zero
            // the next Step scans at once, and with _scanned false that scan is silent.
            _ammoEmpty.Clear();
            _hqHp.Clear();
            _scanIn = 0f;
            _scanned = false;
            _brownout = false;
            _powerHeld = 0f;
            _lastUntil = 0f;
            _lastWave = -1;
            _lastSub = -1;
        }

        public void Step(float dt, in MusicInput wave)
        {
            // Wave cues are checked on every call; only the entity scan is throttled by the timer.
            StepWave(in wave);

            _scanIn -= dt;
            if (_scanIn > 0f) return;
            // elapsed is the interval plus the overshoot below zero: if the interval were 0.5 and
            // _scanIn fell to -0.1, elapsed is 0.6, so the power hold counts real time even across
            // long frames.
            float elapsed = AudioPolicy.AlertScanSeconds - _scanIn;
            _scanIn = AudioPolicy.AlertScanSeconds;
            Scan(elapsed);
        }

        private void StepWave(in MusicInput wave)
        {
            bool present = !string.IsNullOrEmpty(wave.Phase);
            bool between = wave.Phase == "betweenWaves";
            // until is zero outside the between-waves phase, which disables the countdown and
            // gives the next between-waves period a zero baseline.
            float until = present && between ? wave.SecondsUntilWave : 0f;

            // One tick for each whole second crossed. A jump of a second or
            // more, such as a join, a resync or a stalled frame, plays nothing.
            if (until > 0f && _lastUntil > until && _lastUntil - until < 1f)
            {
                // The drop is under one second, so at most one whole n lies in the crossed range
                // and at most one tick plays per frame. For example, 3.05 then 2.98 crosses 3 and
                // ticks if CountdownTicks is 3 or more; only n from 1 to CountdownTicks can tick.
                for (int n = AudioPolicy.CountdownTicks; n >= 1; n--)
                    if (_lastUntil > n && until <= n)
                        _sink.PlayFlat(Cues.WaveCountdown);
            }
            _lastUntil = until;

            // Between waves, with no phase, or after defeat, the detector disarms, so the next
            // wave's first reading is silent.
            if (!present || between || wave.Defeated)
            {
                _lastWave = -1;
                _lastSub = -1;
                return;
            }

            // The first reading of a wave only arms the detector, so joining
            // in the middle of a wave stays quiet.
            if (wave.WaveNumber == _lastWave && wave.SubWaveIndex > _lastSub && _lastSub >= 0)
                _sink.PlayFlat(Cues.WaveSubwave);
            // A new wave number rearms without a cue, even if no between-waves phase came first. A
            // sub-wave index that jumps by more than one still plays only once.
            _lastWave = wave.WaveNumber;
            _lastSub = wave.SubWaveIndex;
        }

        private void Scan(float elapsed)
        {
            // staffed counts structures whose need is NoPower; that count decides the brownout
            // below.
            int staffed = 0;
            _ammoScratch.Clear();
            int count = _world.Count;
            for (int i = 0; i < count; i++)
            {
                _world.At(i, out int id, out EntityKind kind, out int type,
                          out float x, out float y);

                if (kind == EntityKind.Structure)
                {
                    int need = _world.NeedOf(id);
                    // A structure reports a single need code, so one that is NoPower is not
                    // checked for ammunition.
                    if (need == (int)NeedCode.NoPower) staffed++;
                    else if (need == (int)NeedCode.AmmoShort)
                    {
                        _ammoScratch.Add(id);
                        // Plays, at the tower's position, only for a tower newly short since the
                        // previous scan. A tower that stays short plays once; one that refills and
                        // runs out again plays again. On the first scan _scanned is false, so
                        // towers already empty stay quiet.
                        if (_scanned && !_ammoEmpty.Contains(id))
                            _sink.Play(Cues.TowerAmmoEmpty, x, y);
                    }

                    if (type == (int)Perimeter.Sim.StructureType.HQ && _world.TryGetHp(id, out float hp))
                    {
                        // Alerts on a drop of more than 0.5 between scans that leaves the HQ
                        // alive. 100 to 99.4 plays; 100 to 99.6 does not, and 99.6 becomes the new
                        // baseline, so damage under 0.5 per scan never alerts. A drop to zero is
                        // silent, and the first reading of an HQ only records its hp.
                        if (_hqHp.TryGetValue(id, out float was) && hp < was - 0.5f && hp > 0f)
                            _sink.PlayFlat(Cues.AlertHq);
                        _hqHp[id] = hp;
                    }
                }
            }

            // The set that held the towers already empty now holds the ones
            // that are empty. Swapping the two avoids an allocation on each scan.
            HashSet<int> spare = _ammoEmpty;
            _ammoEmpty = _ammoScratch;
            _ammoScratch = spare;

            // The first scan takes the power state as it finds it. Later
            // changes must hold before they are announced.
            bool down = staffed >= AudioPolicy.BrownoutStructures;
            // Without this, the first scan would compare against the reset value false and could
            // announce a power loss that was already in place.
            if (!_scanned)
                _brownout = down;
            _scanned = true;

            if (down == _brownout)
            {
                // Any scan that agrees with the announced state clears the hold, so a change must
                // persist across consecutive scans.
                _powerHeld = 0f;
                return;
            }

            // With the two-second hold, if scans were 0.5 s apart, the fourth disagreeing scan in
            // a row announces the change.
            _powerHeld += elapsed;
            if (_powerHeld < AudioPolicy.BrownoutHoldSeconds) return;
            _powerHeld = 0f;

            _brownout = down;
            _sink.PlayFlat(down ? Cues.PowerDown : Cues.PowerUp);
        }
    }

    /// <summary>
    /// Cue ids by name, resolved once against the generated catalogue.
    /// </summary>
    public static class Cues
    {
        /// <summary>
        /// Builds a new array on each call, listing every field below in declaration order, so a
        /// caller may change it freely. A cue added below must also be added here to be listed.
        /// </summary>
        public static int[] All()
        {
            return new int[]
            {
            TurretLightFire,
            TurretMissileFire,
            TurretAutocannonFire,
            TurretMortarFire,
            MortarImpact,
            UnitFire,
            UnitDragoonFire,
            UnitWardenCharge,
            UnitWardenFire,
            UnitDeath,
            EnemyRunnerPulse,
            EnemyBruteGatling,
            EnemySpiderHardpoint,
            EnemySpitterFire,
            EnemySpitterImpact,
            EnemyStingerLaunch,
            EnemyLancerLaunch,
            MissileImpact,
            SpiderCharge,
            SpiderBeam,
            EnemyDeathSmall,
            EnemyDeathLarge,
            StructureDeath,
            NukeCommander,
            NukeHq,
            BuildPlace,
            ReclaimStart,
            WaveAnnounce,
            UiClick,
            UiReject,
            TurretRailgunFire,
            TurretOverchargeFire,
            ShieldHit,
            ShieldCollapse,
            EnemyPulseImpact,
            MeteorAnnounce,
            MeteorImpact,
            TurretHeavyLaserFire,
            TurretHeavyLaserBody,
            TurretLightBody,
            ExplosionSmallBody,
            ExplosionLargeBody,
            TowerAmmoEmpty,
            PowerDown,
            PowerUp,
            WaveCountdown,
            WaveSubwave,
            AlertHq
            };
        }

        /// <summary>
        /// Each id is looked up once, when the class is first used; the sink takes these ints, not
        /// the names.
        /// </summary>
        public readonly static int TurretLightFire = AudioCatalog.IndexOf("turret.light.fire");
        public readonly static int TurretMissileFire = AudioCatalog.IndexOf("turret.missile.fire");
        public readonly static int TurretAutocannonFire = AudioCatalog.IndexOf("turret.autocannon.fire");
        public readonly static int TurretMortarFire = AudioCatalog.IndexOf("turret.mortar.fire");
        public readonly static int MortarImpact = AudioCatalog.IndexOf("mortar.impact");
        public readonly static int UnitFire = AudioCatalog.IndexOf("unit.fire");
        public readonly static int UnitDragoonFire = AudioCatalog.IndexOf("unit.dragoon.fire");
        public readonly static int UnitWardenCharge = AudioCatalog.IndexOf("unit.warden.charge");
        public readonly static int UnitWardenFire = AudioCatalog.IndexOf("unit.warden.fire");
        public readonly static int UnitDeath = AudioCatalog.IndexOf("unit.death");
        public readonly static int EnemyRunnerPulse = AudioCatalog.IndexOf("enemy.runner.pulse");
        public readonly static int EnemyBruteGatling = AudioCatalog.IndexOf("enemy.brute.gatling");
        public readonly static int EnemySpiderHardpoint = AudioCatalog.IndexOf("enemy.spider.hardpoint");
        public readonly static int EnemySpitterFire = AudioCatalog.IndexOf("enemy.spitter.fire");
        public readonly static int EnemySpitterImpact = AudioCatalog.IndexOf("enemy.spitter.impact");
        public readonly static int EnemyStingerLaunch = AudioCatalog.IndexOf("enemy.stinger.launch");
        public readonly static int EnemyLancerLaunch = AudioCatalog.IndexOf("enemy.lancer.launch");
        public readonly static int MissileImpact = AudioCatalog.IndexOf("missile.impact");
        public readonly static int SpiderCharge = AudioCatalog.IndexOf("spider.charge");
        public readonly static int SpiderBeam = AudioCatalog.IndexOf("spider.beam");
        public readonly static int EnemyDeathSmall = AudioCatalog.IndexOf("enemy.death.small");
        public readonly static int EnemyDeathLarge = AudioCatalog.IndexOf("enemy.death.large");
        public readonly static int StructureDeath = AudioCatalog.IndexOf("structure.death");
        public readonly static int NukeCommander = AudioCatalog.IndexOf("nuke.commander");
        public readonly static int NukeHq = AudioCatalog.IndexOf("nuke.hq");
        public readonly static int BuildPlace = AudioCatalog.IndexOf("build.place");
        public readonly static int ReclaimStart = AudioCatalog.IndexOf("reclaim.start");
        public readonly static int WaveAnnounce = AudioCatalog.IndexOf("wave.announce");
        public readonly static int UiClick = AudioCatalog.IndexOf("ui.click");
        public readonly static int UiReject = AudioCatalog.IndexOf("ui.reject");
        public readonly static int TurretRailgunFire = AudioCatalog.IndexOf("turret.railgun.fire");
        public readonly static int TurretOverchargeFire = AudioCatalog.IndexOf("turret.overcharge.fire");
        public readonly static int ShieldHit = AudioCatalog.IndexOf("shield.hit");
        public readonly static int ShieldCollapse = AudioCatalog.IndexOf("shield.collapse");
        public readonly static int EnemyPulseImpact = AudioCatalog.IndexOf("enemy.pulse.impact");
        public readonly static int MeteorAnnounce = AudioCatalog.IndexOf("meteor.announce");
        public readonly static int MeteorImpact = AudioCatalog.IndexOf("meteor.impact");
        public readonly static int TurretHeavyLaserFire = AudioCatalog.IndexOf("turret.heavylaser.fire");
        public readonly static int TurretHeavyLaserBody = AudioCatalog.IndexOf("turret.heavylaser.body");
        public readonly static int TurretLightBody = AudioCatalog.IndexOf("turret.light.body");
        public readonly static int ExplosionSmallBody = AudioCatalog.IndexOf("explosion.small.body");
        public readonly static int ExplosionLargeBody = AudioCatalog.IndexOf("explosion.large.body");
        public readonly static int TowerAmmoEmpty = AudioCatalog.IndexOf("tower.ammo.empty");
        public readonly static int PowerDown = AudioCatalog.IndexOf("power.down");
        public readonly static int PowerUp = AudioCatalog.IndexOf("power.up");
        public readonly static int WaveCountdown = AudioCatalog.IndexOf("wave.countdown");
        public readonly static int WaveSubwave = AudioCatalog.IndexOf("wave.subwave");
        public readonly static int AlertHq = AudioCatalog.IndexOf("alert.hq");
    }
}
