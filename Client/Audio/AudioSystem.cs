/*
 * Maps the frame's world snapshot and game events onto the audio layer: MirrorAudioWorld answers
 * entity queries from the static World and RulesSession state, and AudioSystem, registered as a
 * frame system, drives AudioEngine, AudioTriggers and AudioAlerts from it. Init must run before
 * Frame does anything; it wires one shared MirrorAudioWorld into both AudioTriggers and
 * AudioAlerts. Each Frame first updates the listener and music (intensity, stinger, boss flag)
 * from the session's wave HUD. It then forwards every queued event list to AudioTriggers between
 * BeginFrame and EndFrame. Shutdown nulls the fields, so later frames do nothing until Init runs
 * again.
 */
using Perimeter.Protocol;
using UnityEngine;
using UnityEngine.Profiling;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// `IAudioWorld` projection over `World.Entities` and `RulesSession`.
    /// </summary>
    public sealed class MirrorAudioWorld : IAudioWorld
    {
        /// <summary>
        /// Looks the id up to an index and reads the record through a ref local, which avoids
        /// copying the whole record struct out of the collection.
        /// </summary>
        public bool TryGet(int id, out EntityKind kind, out int type, out float x, out float y)
        {
            if (World.Entities.TryGetIndex(id, out var index))
            {
                ref var record = ref World.Entities[index];
                kind = record.Kind;
                type = record.Type;
                x = record.X;
                y = record.Y;
                return true;
            }

            kind = default;
            // On a miss the type is -1 and the position is the origin, so a caller that ignores
            // the return value still sees an invalid type.
            type = -1;
            x = 0f;
            y = 0f;
            return false;
        }

        /// <summary>
        /// A missing entity reports zero charge and weapon target 0, which is indistinguishable
        /// from a real entity with those values unless the return value is checked.
        /// </summary>
        public bool TryGetCharge(int id, out float charge, out int weaponTarget)
        {
            if (World.Entities.TryGetIndex(id, out var index))
            {
                ref var record = ref World.Entities[index];
                charge = record.Charge;
                weaponTarget = record.WeaponTarget;
                return true;
            }

            charge = 0f;
            weaponTarget = 0;
            return false;
        }

        // A machine's `Need`; 0 when it has no machine state.
        public int NeedOf(int id) =>
            RulesSession.TryMachineState(id, out var state) ? (int)state.Need : 0;

        /// <summary>
        /// Same lookup as TryGet but reads only Hp; a missing id yields 0 and false.
        /// </summary>
        public bool TryGetHp(int id, out float hp)
        {
            if (World.Entities.TryGetIndex(id, out var index))
            {
                hp = World.Entities[index].Hp;
                return true;
            }

            hp = 0f;
            return false;
        }

        /// <summary>
        /// Pure pass-through to World.VisibleAt; no caching, so it can change between calls within
        /// a frame.
        /// </summary>
        public bool Visible(float x, float y) => World.VisibleAt(x, y);

        public int Count => World.Entities.Count;

        /// <summary>
        /// Addresses records by position, not id, for iterating 0 to Count - 1; the index is passed
        /// straight to the indexer with no range check of its own.
        /// </summary>
        public void At(int index, out int id, out EntityKind kind, out int type, out float x, out float y)
        {
            ref var record = ref World.Entities[index];
            id = record.Id;
            kind = record.Kind;
            type = record.Type;
            x = record.X;
            y = record.Y;
        }
    }

    /// <summary>
    /// Feeds the frame's world and game events to `AudioTriggers` and drives the music
    /// intensity, boss state and stingers on `AudioEngine`.
    /// </summary>
    public sealed class AudioSystem : IFrameSystem
    {
        public int Order => 1100;
        public string Stage => "audio";

        /// <summary>
        /// Runs once before the first scene loads; when the process was started with a "-bench"
        /// argument the system is never registered, so no audio frame work happens at all.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register()
        {
            if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-bench") >= 0)
            {
                return;
            }

            FrameSystems.Register(new AudioSystem());
        }

        /// <summary>
        /// Null until Init succeeds and again after Shutdown; Frame uses it as the sign that the
        /// system is live.
        /// </summary>
        AudioTriggers _triggers;
        private AudioAlerts _alerts;
        AudioEngine _engine;
        /// <summary>
        /// Smoothed music intensity carried across frames; Frame moves it toward the target each
        /// frame instead of jumping, and Init restores this starting value.
        /// </summary>
        float _musicIntensity = 0.08f;
        /// <summary>
        /// The previous frame's music input, compared with the new one to decide whether a stinger
        /// plays.
        /// </summary>
        MusicInput _musicInput;
        readonly Perimeter.Client.Packed.MatchStatusView _match = new();
        /// <summary>
        /// The exact string instance last parsed into _match; null forces the next read to parse.
        /// </summary>
        string _matchStatus;

        /// <summary>
        /// If AudioEngine.Instance is null, Init leaves _triggers null, so every later Frame
        /// returns at once and audio stays silent.
        /// </summary>
        public void Init()
        {
            _engine = AudioEngine.Instance;
            if (_engine == null)
            {
                // No engine: audio stays off.
                return;
            }

            // Voices are cleared and music state reset before StartMusic so a re-initialised
            // session does not carry voices or a stale stinger baseline from a previous one.
            _engine.ResetVoices();
            _musicIntensity = 0.08f;
            _musicInput = default;
            _matchStatus = null;
            _engine.StartMusic();
            // One world view is shared by triggers and alerts; it is stateless, so sharing it has
            // no ordering concerns.
            var world = new MirrorAudioWorld();
            _triggers = new AudioTriggers(_engine, world, _engine);
            _alerts = new AudioAlerts(_engine, world);
        }

        /// <summary>
        /// Every engine and trigger call is null-conditional, so Shutdown also works after an Init
        /// that returned early or a repeated Shutdown.
        /// </summary>
        public void Shutdown()
        {
            _engine?.StopMusic();
            _engine?.ResetVoices();
            _triggers?.Reset();
            _triggers = null;
            _alerts = null;
            _engine = null;
        }

        MusicInput ReadMusicInput()
        {
            // A missing session, state or wave HUD gives a default MusicInput rather than an
            // error, so music falls back to whatever target the default input produces.
            var state = GameSession.Current?.State;
            var hud = state?.waveHud;
            if (hud == null)
            {
                return default;
            }
            // Parse the packed status only when the status string changes, never per frame.
            if (!ReferenceEquals(state.matchStatus, _matchStatus))
            {
                _matchStatus = state.matchStatus;
                _match.Read(_matchStatus);
            }
            // SecondsUntilWave turns a tick gap into seconds by dividing by 15 and clamps at zero;
            // with nextWaveAtTick 300 and tick 150 it gives 10, a past wave tick gives 0, and a
            // nextWaveAtTick of 0 also gives 0. BossActive reads BossSeen before this frame's
            // ScanBosses runs, and is false when triggers are absent.
            return new MusicInput
            {
                Phase = hud.wavePhase,
                WaveNumber = (int)hud.waveNumber,
                SubWaveIndex = (int)hud.subWaveIndex,
                SubWaveCount = (int)hud.subWaveCount,
                EnemiesAlive = (int)hud.enemiesAlive,
                SecondsUntilWave = hud.nextWaveAtTick > 0
                    ? Mathf.Max(0f, (float)((hud.nextWaveAtTick - state.tick) / 15.0))
                    : 0f,
                Defeated = state.defeated,
                Outcome = _match.HasResult ? _match.Result.Outcome : null,
                BossActive = _triggers != null && _triggers.BossSeen,
            };
        }

        /// <summary>
        /// Returns immediately unless Init succeeded; otherwise updates listener and music first,
        /// then dispatches the frame's events in a fixed order bracketed by BeginFrame and
        /// EndFrame.
        /// </summary>
        public void Frame(float dt)
        {
            if (_triggers == null || _engine == null)
            {
                return;
            }

            // The listener follows World.Focus each frame so positional cues are placed relative
            // to it.
            _engine.SetListener(World.Focus.x, World.Focus.y);
            var rig = CameraRig.Active;
            // With no active camera rig the view height is left at whatever was last set.
            if (rig != null)
            {
                _engine.SetViewHeight(rig.ViewHeight);
            }

            var music = ReadMusicInput();
            // The stinger decision needs both the previous and the new input, so _musicInput must
            // be overwritten only after this call; swapping the two lines would always compare a
            // value with itself.
            _engine.PlayStinger(MusicIntensity.Stinger(_musicInput, music));
            _musicInput = music;
            // Moves the smoothed intensity toward the target for this frame's input, scaled by dt,
            // before it is pushed to the engine below.
            _musicIntensity = MusicIntensity.Step(_musicIntensity, MusicIntensity.Target(music), dt);
            _alerts.Step(dt, music);
            _engine.SetMusicBoss(music.BossActive);
            _engine.SetMusicIntensity(_musicIntensity);

            // All per-event trigger calls must fall between BeginFrame and EndFrame; events reach
            // AudioTriggers in exactly the order of the passes below.
            _triggers.BeginFrame(dt);
            // Additions are fed before structure destructions and removals, so a cue can react to
            // an entity added and removed within the same frame in that order.
            var added = WorldEvents.EntityAdded;
            for (var i = 0; i < added.Count; i++)
            {
                _triggers.OnAdded(in added[i]);
            }

            // Each batch may carry a null Destroyed list; such batches are skipped rather than
            // treated as errors.
            var structuresDestroyed = GameEvents.StructuresDestroyed;
            for (var i = 0; i < structuresDestroyed.Count; i++)
            {
                var destroyedDelta = structuresDestroyed[i].Destroyed;
                if (destroyedDelta != null)
                {
                    for (var j = 0; j < destroyedDelta.Count; j++)
                    {
                        _triggers.OnStructureDestroyed(destroyedDelta[j]);
                    }
                }
            }

            var removed = WorldEvents.EntityRemoved;
            for (var i = 0; i < removed.Count; i++)
            {
                _triggers.OnRemoved(in removed[i]);
            }

            // The warden and boss scans run after additions and removals have been applied to the
            // triggers, so they see this frame's entity set.
            _triggers.ScanWardens();
            _triggers.ScanBosses();

            var results = GameEvents.CommandResults;
            for (var i = 0; i < results.Count; i++)
            {
                _triggers.OnCommandResult(in results[i]);
            }

            var pings = GameEvents.PingsPlaced;
            for (var i = 0; i < pings.Count; i++)
            {
                _triggers.OnPingPlaced(in pings[i]);
            }

            var waves = GameEvents.WaveAnnounces;
            for (var i = 0; i < waves.Count; i++)
            {
                _triggers.OnWaveAnnounce(in waves[i]);
            }

            var reclaims = GameEvents.ReclaimBeams;
            for (var i = 0; i < reclaims.Count; i++)
            {
                _triggers.OnReclaimBeams(in reclaims[i]);
            }

            // Every batched event below follows one shape: an outer queue of batches whose inner
            // list may be null, with null lists skipped and each element forwarded individually.
            var turretShots = GameEvents.TurretShots;
            for (var i = 0; i < turretShots.Count; i++)
            {
                var shots = turretShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnTurretShot(shots[j]);
                    }
                }
            }

            var autocannonShots = GameEvents.AutocannonShots;
            for (var i = 0; i < autocannonShots.Count; i++)
            {
                var shots = autocannonShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnAutocannonShot(shots[j]);
                    }
                }
            }

            var railgunShots = GameEvents.RailgunShots;
            for (var i = 0; i < railgunShots.Count; i++)
            {
                var shots = railgunShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnRailgunShot(shots[j]);
                    }
                }
            }

            var overchargeShots = GameEvents.OverchargeShots;
            for (var i = 0; i < overchargeShots.Count; i++)
            {
                var shots = overchargeShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnOverchargeShot(shots[j]);
                    }
                }
            }

            var missileShots = GameEvents.MissileTowerShots;
            for (var i = 0; i < missileShots.Count; i++)
            {
                var shots = missileShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnMissileTowerShot(shots[j]);
                    }
                }
            }

            var mortarShots = GameEvents.MortarShots;
            for (var i = 0; i < mortarShots.Count; i++)
            {
                var shots = mortarShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnMortarShot(shots[j]);
                    }
                }
            }

            var mortarImpacts = GameEvents.MortarImpacts;
            for (var i = 0; i < mortarImpacts.Count; i++)
            {
                var impacts = mortarImpacts[i].Impacts;
                if (impacts != null)
                {
                    for (var j = 0; j < impacts.Count; j++)
                    {
                        _triggers.OnMortarImpact(impacts[j]);
                    }
                }
            }

            var interceptorLaunches = GameEvents.InterceptorLaunches;
            for (var i = 0; i < interceptorLaunches.Count; i++)
            {
                var launches = interceptorLaunches[i].Launches;
                if (launches != null)
                {
                    for (var j = 0; j < launches.Count; j++)
                    {
                        _triggers.OnInterceptorLaunch(launches[j]);
                    }
                }
            }

            var strategicLaunches = GameEvents.StrategicLaunches;
            for (var i = 0; i < strategicLaunches.Count; i++)
            {
                var launches = strategicLaunches[i].Launches;
                if (launches != null)
                {
                    for (var j = 0; j < launches.Count; j++)
                    {
                        _triggers.OnStrategicLaunch(launches[j]);
                    }
                }
            }

            var strategicImpacts = GameEvents.StrategicImpacts;
            for (var i = 0; i < strategicImpacts.Count; i++)
            {
                var impacts = strategicImpacts[i].Impacts;
                if (impacts != null)
                {
                    for (var j = 0; j < impacts.Count; j++)
                    {
                        _triggers.OnStrategicImpact(impacts[j]);
                    }
                }
            }

            var structureDeathBlasts = GameEvents.StructureDeathBlasts;
            for (var i = 0; i < structureDeathBlasts.Count; i++)
            {
                var blasts = structureDeathBlasts[i].Blasts;
                if (blasts != null)
                {
                    for (var j = 0; j < blasts.Count; j++)
                    {
                        _triggers.OnStructureDeathBlast(blasts[j]);
                    }
                }
            }

            var unitShots = GameEvents.UnitShots;
            for (var i = 0; i < unitShots.Count; i++)
            {
                var shots = unitShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnUnitShot(shots[j]);
                    }
                }
            }

            var spitterShells = GameEvents.SpitterShells;
            for (var i = 0; i < spitterShells.Count; i++)
            {
                var shells = spitterShells[i].Shells;
                if (shells != null)
                {
                    for (var j = 0; j < shells.Count; j++)
                    {
                        _triggers.OnSpitterShell(shells[j]);
                    }
                }
            }

            var stingerMissiles = GameEvents.StingerMissiles;
            for (var i = 0; i < stingerMissiles.Count; i++)
            {
                var missiles = stingerMissiles[i].Missiles;
                if (missiles != null)
                {
                    for (var j = 0; j < missiles.Count; j++)
                    {
                        _triggers.OnStingerMissile(missiles[j]);
                    }
                }
            }

            var lancerMissiles = GameEvents.LancerMissiles;
            for (var i = 0; i < lancerMissiles.Count; i++)
            {
                var missiles = lancerMissiles[i].Missiles;
                if (missiles != null)
                {
                    for (var j = 0; j < missiles.Count; j++)
                    {
                        _triggers.OnLancerMissile(missiles[j]);
                    }
                }
            }

            var runnerPulses = GameEvents.RunnerPulses;
            for (var i = 0; i < runnerPulses.Count; i++)
            {
                var pulses = runnerPulses[i].Pulses;
                if (pulses != null)
                {
                    for (var j = 0; j < pulses.Count; j++)
                    {
                        _triggers.OnRunnerPulse(pulses[j]);
                    }
                }
            }

            var aircraftShots = GameEvents.AircraftShots;
            for (var i = 0; i < aircraftShots.Count; i++)
            {
                var shots = aircraftShots[i].Shots;
                if (shots != null)
                {
                    for (var j = 0; j < shots.Count; j++)
                    {
                        _triggers.OnAircraftShot(shots[j]);
                    }
                }
            }

            var colossusCharges = GameEvents.ColossusCharges;
            for (var i = 0; i < colossusCharges.Count; i++)
            {
                var charges = colossusCharges[i].Charges;
                if (charges != null)
                {
                    for (var j = 0; j < charges.Count; j++)
                    {
                        // Colossus charges and the spider charges below both go to OnCharge with
                        // just the enemy id cast to int, so they share one charge handling path.
                        _triggers.OnCharge((int)charges[j].EnemyId);
                    }
                }
            }

            var spiderCharges = GameEvents.SpiderExperimentalCharges;
            for (var i = 0; i < spiderCharges.Count; i++)
            {
                var charges = spiderCharges[i].Charges;
                if (charges != null)
                {
                    for (var j = 0; j < charges.Count; j++)
                    {
                        _triggers.OnCharge((int)charges[j].EnemyId);
                    }
                }
            }

            var spiderBeams = GameEvents.SpiderExperimentalBeams;
            for (var i = 0; i < spiderBeams.Count; i++)
            {
                var beams = spiderBeams[i].Beams;
                if (beams != null)
                {
                    for (var j = 0; j < beams.Count; j++)
                    {
                        _triggers.OnSpiderBeam(beams[j]);
                    }
                }
            }

            var runnerImpacts = GameEvents.RunnerPulseImpacts;
            for (var i = 0; i < runnerImpacts.Count; i++)
            {
                var impacts = runnerImpacts[i].Impacts;
                if (impacts != null)
                {
                    for (var j = 0; j < impacts.Count; j++)
                    {
                        _triggers.OnRunnerPulseImpact(impacts[j]);
                    }
                }
            }

            // A shield batch carries two independent lists; hits are forwarded before collapses,
            // and either may be null without affecting the other.
            var shieldHits = GameEvents.ShieldHits;
            for (var i = 0; i < shieldHits.Count; i++)
            {
                var hits = shieldHits[i].Hits;
                if (hits != null)
                {
                    for (var j = 0; j < hits.Count; j++)
                    {
                        _triggers.OnShieldHit(hits[j]);
                    }
                }

                var collapses = shieldHits[i].Collapses;
                if (collapses != null)
                {
                    for (var j = 0; j < collapses.Count; j++)
                    {
                        _triggers.OnShieldCollapse(collapses[j]);
                    }
                }
            }

            var meteorAnnounces = GameEvents.MeteorAnnounces;
            for (var i = 0; i < meteorAnnounces.Count; i++)
            {
                _triggers.OnMeteorAnnounce(meteorAnnounces[i]);
            }

            var meteorImpacts = GameEvents.MeteorImpacts;
            for (var i = 0; i < meteorImpacts.Count; i++)
            {
                _triggers.OnMeteorImpact(meteorImpacts[i]);
            }

            var projectileImpacts = GameEvents.ProjectileImpacts;
            for (var i = 0; i < projectileImpacts.Count; i++)
            {
                _triggers.OnProjectileImpact(projectileImpacts[i]);
            }

            var beamFire = GameEvents.BeamFire;
            for (var i = 0; i < beamFire.Count; i++)
            {
                _triggers.OnBeamFire(beamFire[i]);
            }

            // Work beams from four sources share OnWorkBeams and are told apart only by the feed
            // tag passed with each batch.
            var buildBeams = GameEvents.CommanderBuildBeams;
            for (var i = 0; i < buildBeams.Count; i++)
            {
                _triggers.OnWorkBeams(AudioTriggers.BuildFeed, buildBeams[i]);
            }

            // Reclaim work beams reuse the reclaim queue read above.
            for (var i = 0; i < reclaims.Count; i++)
            {
                _triggers.OnWorkBeams(AudioTriggers.ReclaimFeed, reclaims[i]);
            }

            var latheBeams = GameEvents.RepairLatheBeams;
            for (var i = 0; i < latheBeams.Count; i++)
            {
                _triggers.OnWorkBeams(AudioTriggers.RepairLatheFeed, latheBeams[i]);
            }

            var repairBeams = GameEvents.RepairBeams;
            for (var i = 0; i < repairBeams.Count; i++)
            {
                _triggers.OnWorkBeams(AudioTriggers.RepairFeed, repairBeams[i]);
            }

            // Closes the frame opened by BeginFrame after every event queue has been fed.
            _triggers.EndFrame();
        }
    }
}
