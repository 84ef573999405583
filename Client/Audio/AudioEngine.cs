/*
 * Plays the game's sound: one persistent object owns a fixed pool of one-shot voices, one
 * generator-driven source per continuous beam loop, and a generated music source, all built once
 * in Awake. Cues enter through Play or PlayFlat, pass distance, cooldown, variant and voice-limit
 * checks, and take a pooled source; Update retires them on their computed end time. Loops follow a
 * per-tick LoopClear, LoopAdd, LoopCommit cycle. Every heard volume is cue gain times bus gain
 * times master times an SFX scale that combines zoom damping with a loudness limiter, and the same
 * SFX total also ducks the music. Per-cue counters can be written to a log file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Perimeter.Client.Audio
{
    public sealed class AudioEngine : MonoBehaviour, ICueSink, ILoopSink
    {
        /// <summary>
        /// Set by Awake and cleared in OnDestroy only if it still points at this instance.
        /// </summary>
        public static AudioEngine Instance { get; private set; }
        public int ClipsLoaded { get; private set; }
        public int ClipsFailed { get; private set; }
        /// <summary>
        /// Gain of the most recent started voice before bus, master and SFX scaling.
        /// </summary>
        public float LastVoiceGain { get; private set; }
        public int VoicesActive => _live.Count;
        public int VoicesStolen => _limiter.Stolen;

        /// <summary>
        /// Out-of-range cue indices return an all-zero record instead of throwing.
        /// </summary>
        public CueStats Stats(int cue) =>
            cue >= 0 && cue < _stats.Length ? _stats[cue] : default;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one engine is created, and none at all in batch mode or when "-bench" is on the
            // command line.
            if (Instance != null || Application.isBatchMode) return;
            var args = System.Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-bench") >= 0) return;

            var go = new GameObject("PerimeterAudio");
            DontDestroyOnLoad(go);
            var engine = go.AddComponent<AudioEngine>();
            // "-audioLog" takes the next argument as a path; when it is the last argument it is
            // ignored.
            int at = Array.IndexOf(args, "-audioLog");
            if (at >= 0 && at + 1 < args.Length)
                engine._logPath = System.IO.Path.GetFullPath(args[at + 1]);
        }

        private void Awake()
        {
            Instance = this;

            if (FindAnyObjectByType<AudioListener>() == null)
                gameObject.AddComponent<AudioListener>();

            // The pool holds the sum of all bus caps, 16 + 4 = 20 sources with the current table,
            // so the limiter's caps and the pool size agree.
            int vcount = 0;
            for (int b = 0; b < AudioPolicy.BusVoiceCap.Length; b++)
                vcount += AudioPolicy.BusVoiceCap[b];
            for (int i = 0; i < vcount; i++)
            {
                var child = new GameObject("voice");
                child.transform.SetParent(transform, false);
                var source = child.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.loop = false;
                // Each pooled source is paired with its own low-pass filter, found later through
                // this map, so zoom muffling can be set per voice.
                _filters[source] = child.AddComponent<AudioLowPassFilter>();
                _free.Push(source);
            }

            for (int loop = 0; loop < AudioLoops.Count; loop++)
            {
                var def = AudioLoops.Defs[loop];
                var go = new GameObject(def.Id);
                go.transform.SetParent(transform, false);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 0f;
                var gen = go.AddComponent<BeamLoopGenerator>();
                gen.BaseHz = def.BaseHz;
                gen.Hiss = def.Hiss;
                // Loop sound is synthesised by the generator rather than played from a clip; the
                // source only carries its output and volume.
                src.generator = gen;
                _loops[loop] = new LoopVoice { Source = src, Filter = go.AddComponent<AudioLowPassFilter>() };
            }

            var musicGo = new GameObject("music");
            musicGo.transform.SetParent(transform, false);
            _music = musicGo.AddComponent<AudioSource>();
            _music.playOnAwake = false;
            _music.spatialBlend = 0f;
            _musicGenerator = musicGo.AddComponent<MusicGenerator>();
            _music.generator = _musicGenerator;

            // Clips load before preferences apply, and the preference subscription is removed
            // again in OnDestroy.
            LoadClips();
            ApplyPreferences(Preferences.Active);
            Preferences.ActiveChanged += ApplyPreferences;
            UiClickHook.Install(this);
            if (_logPath != null)
                Debug.Log("[audio] listening pass log: " + _logPath);
        }

        private void OnDestroy()
        {
            Preferences.ActiveChanged -= ApplyPreferences;
            UiClickHook.Uninstall();
            WriteLog();
            if (Instance == this) Instance = null;
        }

        private void OnApplicationQuit() => WriteLog();

        private void OnApplicationFocus(bool focus)
        {
            _focused = focus;
            ApplyLevels();
        }

        private void LoadClips()
        {
            var loaded = new Dictionary<string, AudioClip>();
            foreach (string file in AudioCatalog.Files)
            {
                // The resource path drops the extension, so "shot.wav" becomes
                // "PerimeterAudio/shot"; a name without an extension is used whole.
                string res = "PerimeterAudio/" + file.Substring(0, file.Length - System.IO.Path.GetExtension(file).Length);
                var clip = Resources.Load<AudioClip>(res);
                if (clip == null)
                {
                    ClipsFailed++;
                    Debug.LogWarning("[audio] clip did not load: " + res);
                    continue;
                }
                loaded[file] = clip;
                ClipsLoaded++;
            }
            for (int c = 0; c < AudioCatalog.Count; c++)
            {
                string parent = AudioCatalog.Sounds[c].Layer;
                // A cue's layer is the catalogue index of a second cue fired with it, or -1 for
                // none.
                _layer[c] = parent == null ? -1 : AudioCatalog.IndexOf(parent);
            }
            _clips = new AudioClip[AudioCatalog.Count][];
            for (int c = 0; c < AudioCatalog.Count; c++)
            {
                string[] files = AudioCatalog.Sounds[c].Files;
                _clips[c] = new AudioClip[files.Length];
                for (int v = 0; v < files.Length; v++)
                    loaded.TryGetValue(files[v], out _clips[c][v]);
            }
        }

        public void ApplyPreferences(Preferences prefs)
        {
            if (prefs == null) return;
            _master = AudioPolicy.LevelToGain(prefs.MasterVolume);
            // Fader levels are clamped to 0..1 and then scaled by bus headroom, so effects at 80
            // give 0.8 × 0.45 = 0.36.
            _bus[(int)AudioBus.Sfx] = AudioPolicy.LevelToGain(prefs.EffectsVolume) * AudioPolicy.BusHeadroom[(int)AudioBus.Sfx];
            _bus[(int)AudioBus.Ui] = AudioPolicy.LevelToGain(prefs.InterfaceVolume) * AudioPolicy.BusHeadroom[(int)AudioBus.Ui];
            _musicBus = AudioPolicy.LevelToGain(prefs.MusicVolume) * AudioPolicy.MusicHeadroom;
            _muteUnfocused = prefs.MuteWhenUnfocused;
            ApplyLevels();
        }

        /// <summary>
        /// Muting on lost focus works by forcing master to zero, so every volume formula goes
        /// silent without losing the stored levels.
        /// </summary>
        private float Master => _muteUnfocused && !_focused ? 0f : _master;

        private void ApplyLevels()
        {
            float master = Master;
            // Stepping is what keeps a crowd of heard guns under a real threshold: once the SFX
            // total is over budget every new voice takes the same cut as the ones already sounding,
            // and the stored baseline has to stay the unscaled cue gain or the cut compounds.
            float scale = SfxScale;
            _appliedSfxScale = scale;
            if (_music != null) _music.volume = _musicBus * master * _musicFade;
            for (int i = 0; i < _live.Count; i++)
            {
                var voice = _live[i];
                bool sfx = voice.Bus == AudioBus.Sfx;
                // UI voices skip the SFX scale and keep the open filter they were given in Fire.
                voice.Source.volume = voice.BaseGain * _bus[(int)voice.Bus] * master * (sfx ? scale : 1f);
                if (sfx) _filters[voice.Source].cutoffFrequency = _zoomCutoff;
            }
            for (int loop = 0; loop < _loops.Length; loop++)
                if (_loops[loop] != null)
                {
                    // Loop volume carries only bus, master and SFX scale; each loop's own level
                    // reaches the generator through LoopCommit instead.
                    _loops[loop].Source.volume = _bus[(int)AudioBus.Sfx] * master * scale;
                    _loops[loop].Filter.cutoffFrequency = _zoomCutoff;
                }
        }

        /// <summary>
        /// Zoom damping and the loudness limiter multiply, so both can cut the SFX bus at once.
        /// </summary>
        private float SfxScale => _zoomGain * _loudness;

        public bool MusicPlaying => _musicPlaying;
        public bool MenuMusicPlaying => _musicMode == MusicMenu;
        public void StartMusic() => _musicWanted = MusicGame;
        /// <summary>
        /// Stopping match music returns to the menu music, not to silence.
        /// </summary>
        public void StopMusic() => _musicWanted = MusicMenu;

        private void StepMusic(float dt)
        {
            if (_music == null) return;
            // A switch first fades the current music down; the mode changes only when the fade
            // reaches zero, and the fade then climbs back while the new mode plays.
            bool switching = _musicWanted != _musicMode;
            float next = AudioPolicy.MusicFadeStep(_musicFade, switching, dt);
            if (switching && next <= 0f)
            {
                // The engine starts in MusicOff with the menu wanted and the fade at zero, so the
                // first frame swaps straight to menu music.
                if (_musicMode != MusicOff) _music.Stop();
                _musicMode = _musicWanted;
                _musicPlaying = _musicMode == MusicGame;
                if (_musicMode != MusicOff)
                {
                    // The seed changes on every start, and OR with 1 keeps it nonzero.
                    _musicGenerator.Seed = (uint)(System.Environment.TickCount | 1);
                    _musicGenerator.Menu = _musicMode == MusicMenu;
                    _musicGenerator.StartIntensity = _musicMode == MusicMenu ? AudioPolicy.MenuMusicIntensity : 0.08f;
                    _music.volume = 0f;
                    _music.Play();
                    // Resetting the sent values makes the next SendMusicLevel push intensity, duck
                    // and boss state to the new generator.
                    _musicSent = -1f;
                    _musicDuckSent = 0f;
                    _musicBossSent = false;
                }
            }
            if (next == _musicFade) return;
            _musicFade = next;
            // At a 16 ms frame the fade moves 0.032 per frame, so a full fade in or out takes the
            // 0.5 s switch time.
            _music.volume = _musicBus * Master * _musicFade;
        }

        public void PlayStinger(MusicStinger stinger)
        {
            // Stingers play only over match music, never over the menu bed or silence.
            if (!_musicPlaying || stinger == MusicStinger.None) return;
            MusicGenerator.PlayStinger(_music, stinger);
        }

        public void SetMusicIntensity(float intensity)
        {
            _musicIntensity = intensity;
            SendMusicLevel();
        }
        /// <summary>
        /// A loop must stay silent this long before its source is stopped, so brief gaps between
        /// spans do not restart it.
        /// </summary>
        private const double LoopStopAfterMs = 300.0;
        private const float LoopResendStep = 0.01f;
        /// <summary>
        /// Per tick and loop, the order is LoopClear, then LoopAdd for each span, then LoopCommit.
        /// </summary>
        public void LoopClear(int loop) => _loops[loop].Bed.Clear();

        public void LoopAdd(int loop, float x, float y, float strength)
        {
            float dx = x - _listenerX, dy = y - _listenerY;
            float d = MathF.Sqrt(dx * dx + dy * dy);
            // Spans at or beyond the far distance add nothing, same as the attenuation curve
            // returning zero there.
            if (d >= AudioPolicy.AttenuationFarTiles) return;
            float a = AudioPolicy.AttenuationAt(d, AudioPolicy.AttenuationNearTiles,
                AudioPolicy.AttenuationFarTiles, AudioPolicy.AttenuationCurve);
            _loops[loop].Bed.Add(a, strength);
        }

        /// <summary>Apply the accumulated bed to the loop voice. Call once per tick per loop.</summary>
        public void LoopCommit(int loop)
        {
            var voice = _loops[loop];
            var def = AudioLoops.Defs[loop];
            var level = voice.Bed.Resolve(def.Gain);
            double now = Clock.NowMs;
            if (level.Gain > 0f)
            {
                // Any audible level cancels a pending silence timer and starts the source if it is
                // stopped.
                voice.SilentSinceMs = -1;
                if (!voice.Playing)
                {
                    voice.Source.Play();
                    voice.Playing = true;
                }
            }
            else if (voice.Playing)
            {
                // The first silent commit only records the time, and a later one stops the loop
                // once 300 ms have passed.
                if (voice.SilentSinceMs < 0) voice.SilentSinceMs = now;
                else if (now - voice.SilentSinceMs > LoopStopAfterMs) { StopLoop(voice); return; }
            }
            if (!voice.Playing) return;
            // A new level is sent only when the gain moves at least 1% of the loop's row gain, for
            // example 0.0014 for the turret beam at 0.14, the intensity moves 0.01, or the gain
            // crosses zero.
            bool movedEnough = MathF.Abs(level.Gain - voice.SentGain) >= LoopResendStep * def.Gain
                || MathF.Abs(level.Intensity - voice.SentIntensity) >= LoopResendStep
                || (level.Gain > 0f) != (voice.SentGain > 0f);
            if (!movedEnough) return;
            // When the generator refuses the write, the sent values stay as they were, so the same
            // change is tried again on the next commit.
            if (!BeamLoopGenerator.SetLevel(voice.Source, level.Gain, level.Intensity)) return;
            voice.SentGain = level.Gain;
            voice.SentIntensity = level.Intensity;
        }

        private static void StopLoop(LoopVoice voice)
        {
            voice.Source.Stop();
            voice.Playing = false;
            // Setting the sent gain to -1 makes the zero-crossing check true on the next start, so
            // the first level is always sent.
            voice.SentGain = -1;
            voice.SentIntensity = -1;
            voice.SilentSinceMs = -1;
        }

        private readonly LoopVoice[] _loops = new LoopVoice[AudioLoops.Count];

        /// <summary>
        /// Per-loop state: its source and filter, the bed of spans for the current tick, the last
        /// values sent to the generator, and when silence began, where -1 means unset.
        /// </summary>
        private sealed class LoopVoice
        {
            public AudioSource Source;
            public AudioLowPassFilter Filter;
            public bool Playing;
            public readonly LoopBed Bed = new();
            public float SentGain = -1;
            public float SentIntensity = -1;
            public double SilentSinceMs = -1;
        }
        private readonly CooldownGate _cooldowns = new();
        private readonly VoiceLimiter _limiter = new VoiceLimiter(null);
        /// <summary>
        /// Sounding one-shot voices; each source sits either here or in _free, and moves back to
        /// _free when stopped, expired or reset.
        /// </summary>
        private readonly List<Voice> _live = new(24);
        private readonly Stack<AudioSource> _free = new(24);
        private readonly Dictionary<AudioSource, AudioLowPassFilter> _filters = new(24);
        private AudioClip[][] _clips;
        private float _zoomDamping;
        private float _zoomGain = 1f, _zoomCutoff = AudioPolicy.ZoomOpenCutoffHz;
        private float _loudness = 1f, _appliedSfxScale = 1f;
        private float _musicBus = 0.3f;
        private AudioSource _music;
        private MusicGenerator _musicGenerator;
        /// <summary>
        /// A sent intensity of -1 forces the first send after music starts.
        /// </summary>
        private float _musicIntensity, _musicDuck, _musicDuckSent, _musicSent = -1f;
        private bool _musicBoss, _musicBossSent;
        private bool _musicPlaying;
        private int _musicWanted = MusicMenu;
        private int _musicMode;
        private float _musicFade;
        private const int MusicOff = 0, MusicMenu = 1, MusicGame = 2;

        public float ZoomDamping => _zoomDamping;
        public float Loudness => _loudness;
        public float MusicDuck => _musicDuck;
        public void SetMusicBoss(bool boss) => _musicBoss = boss;

        private void SendMusicLevel()
        {
            if (!_musicPlaying) return;
            bool intensityMoved = MathF.Abs(_musicIntensity - _musicSent) >= LoopResendStep;
            bool duckMoved = MathF.Abs(_musicDuck - _musicDuckSent) >= AudioPolicy.MusicDuckResendStep;
            // A duck returning exactly to zero is always sent, even when the last step is smaller
            // than the duck resend step.
            bool fullSend = _musicDuck == 0f && _musicDuckSent != 0f;
            if (!intensityMoved && !duckMoved && !fullSend && _musicBoss == _musicBossSent) return;
            if (!MusicGenerator.SetLevel(_music, _musicIntensity, _musicDuck, _musicBoss))
                return;
            _musicBossSent = _musicBoss;
            _musicSent = _musicIntensity;
            _musicDuckSent = _musicDuck;
        }

        public void SetViewHeight(float viewHeight)
        {
            float damping = AudioPolicy.ZoomDamping(viewHeight);
            // View-height changes that move damping by less than 0.005 are ignored so small camera
            // motion does not rewrite every voice.
            if (MathF.Abs(damping - _zoomDamping) < 0.005f) return;
            _zoomDamping = damping;
            // At view height 80 damping is ln 2 / ln 3.75 ≈ 0.52, giving gain ≈ 0.63 and a cutoff
            // near 7 kHz.
            _zoomGain = AudioPolicy.ZoomGain(damping);
            _zoomCutoff = AudioPolicy.ZoomCutoffHz(damping);
            ApplyLevels();
        }

        private void StepLoudness(float dt)
        {
            float gain = 0f;
            for (int i = 0; i < _live.Count; i++)
                if (_live[i].Bus == AudioBus.Sfx) gain += _live[i].BaseGain;
            for (int loop = 0; loop < _loops.Length; loop++)
                if (_loops[loop] != null && _loops[loop].Playing && _loops[loop].SentGain > 0f)
                    gain += _loops[loop].SentGain;
            // A total of 1.8 against the 0.9 budget targets (0.5)^0.7 ≈ 0.62, reached quickly on
            // attack and released slowly.
            _loudness = AudioPolicy.LoudnessStep(_loudness, AudioPolicy.LoudnessGain(gain), dt);
            // The duck uses the total after the SFX scale, so zoom and the limiter lower how hard
            // music is pushed down.
            _musicDuck = AudioPolicy.MusicDuck(gain * SfxScale);
            SendMusicLevel();
            // Voices are rewritten only when the scale has drifted more than 0.01 from the last
            // value applied.
            if (MathF.Abs(SfxScale - _appliedSfxScale) > LoopResendStep) ApplyLevels();
        }

        private float _listenerX, _listenerY;
        public void SetListener(float x, float y)
        {
            _listenerX = x;
            _listenerY = y;
        }

        public bool InRange(float x, float y)
        {
            float dx = x - _listenerX, dy = y - _listenerY;
            // Comparing squared distances avoids a square root; the far distance is the same
            // cutoff Fire uses to cull.
            return dx * dx + dy * dy < AudioPolicy.AttenuationFarTiles * AudioPolicy.AttenuationFarTiles;
        }

        public void Play(int cue, float x, float y) => Fire(cue, true, x, y);
        public void PlayFlat(int cue) => Fire(cue, false, 0f, 0f);

        private void Fire(int cue, bool hasPosition, float x, float y)
        {
            if (cue < 0 || cue >= AudioCatalog.Count || _clips == null) return;
            var def = AudioCatalog.Sounds[cue];
            _stats[cue].Requested++;
            _dirty = true;

            float gain = 1f;
            // Non-positional cues, and any cue fired through PlayFlat, play at full distance gain.
            if (def.Positional && hasPosition)
            {
                float dx = x - _listenerX, dy = y - _listenerY;
                float d = MathF.Sqrt(dx * dx + dy * dy);
                if (d >= AudioPolicy.AttenuationFarTiles) { _stats[cue].Culled++; return; }
                gain = AudioPolicy.AttenuationAt(d);
            }

            double now = Clock.NowMs;
            // The cooldown is per cue, so a cue fired inside its window is counted as Collapsed
            // and makes no sound.
            if (!_cooldowns.TryFire(cue, now, def.CooldownMs))
            {
                _stats[cue].Collapsed++;
                return;
            }

            var variants = _clips[cue];
            // Variants rotate round-robin; the cursor advances even when the chosen variant is
            // missing.
            int v = _variantCursor[cue]++;
            var clip = variants.Length == 0 ? null : variants[v % variants.Length];
            if (clip == null) { _stats[cue].Silent++; return; }

            var admit = _limiter.Admit(def.Bus, cue, now, def.MaxVoices);
            // The limiter may refuse the cue or admit it by stealing up to two voices plus any
            // extra ones, and all of them are stopped before a source is taken.
            if (admit.Id < 0) { _stats[cue].Culled++; return; }
            Stop(admit.StolenA);
            Stop(admit.StolenB);
            for (int e = 0; e < _limiter.ExtraStolen.Count; e++) Stop(_limiter.ExtraStolen[e]);
            _limiter.ExtraStolen.Clear();

            if (_free.Count == 0)
            {
                // With the pool empty, the admission just granted is released so the limiter does
                // not count a voice that never started.
                _limiter.Release(admit.Id);
                _stats[cue].Culled++;
                return;
            }
            var source = _free.Pop();
            // Pitch jitter is ±5% around the cue's own pitch, taken from this engine's random
            // source.
            float pitch = AudioPolicy.PitchFor(_random.NextDouble()) * def.Pitch;
            // Stack gain from the limiter quiets repeats of a cue already sounding.
            float full = def.Gain * gain * admit.StackGain;
            LastVoiceGain = full;
            source.clip = clip;
            source.pitch = pitch;
            bool sfx = def.Bus == AudioBus.Sfx;
            source.volume = full * _bus[(int)def.Bus] * Master * (sfx ? SfxScale : 1f);
            _filters[source].cutoffFrequency = sfx ? _zoomCutoff : AudioPolicy.ZoomOpenCutoffHz;
            source.Play();
            _live.Add(new Voice
            {
                Id = admit.Id,
                Cue = cue,
                Source = source,
                BaseGain = full,
                Bus = def.Bus,
                EndsAtMs = now + clip.length * 1000.0 / pitch,
            });
            _stats[cue].Started++;
            // A layered cue fires only after this one has started, at the same position, and
            // passes its own checks and counters.
            if (_layer[cue] >= 0) Fire(_layer[cue], hasPosition, x, y);
        }

        private struct Voice
        {
            public int Id;
            public int Cue;
            public AudioSource Source;
            public float BaseGain;
            public AudioBus Bus;
            public double EndsAtMs;
        }

        public struct CueStats
        {
            /// <summary>
            /// Requested counts every valid call; Collapsed means a cooldown hit; Culled means out
            /// of range, refused by the limiter or no free source; Silent means no clip; Started
            /// means a voice played.
            /// </summary>
            public int Requested, Culled, Collapsed, Started, Silent;
        }

        private void Stop(int voiceId)
        {
            // Negative ids mark an empty steal slot and are ignored.
            if (voiceId < 0) return;
            for (int i = 0; i < _live.Count; i++)
            {
                if (_live[i].Id != voiceId) continue;
                var source = _live[i].Source;
                source.Stop();
                source.clip = null;
                _free.Push(source);
                _live.RemoveAt(i);
                return;
            }
        }

        public void ResetVoices()
        {
            // Every voice is returned to the pool and the limiter and cooldowns are cleared, so a
            // new match starts with no held slots or rate limits; cue statistics are kept.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                _live[i].Source.Stop();
                _live[i].Source.clip = null;
                _free.Push(_live[i].Source);
            }
            _live.Clear();
            _limiter.Reset();
            _cooldowns.Reset();
            for (int loop = 0; loop < _loops.Length; loop++)
                if (_loops[loop] != null)
                {
                    _loops[loop].Bed.Clear();
                    StopLoop(_loops[loop]);
                }
        }

        private void Update()
        {
            // Music and loudness step on unscaled time, so they keep moving when game time is
            // paused or slowed.
            UiClickHook.Tick();
            StepMusic(Time.unscaledDeltaTime);
            StepLoudness(Time.unscaledDeltaTime);
            double now = Clock.NowMs;
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var voice = _live[i];
                // Voices expire on their computed end time, which also frees their limiter slot;
                // pooled sources return here without an explicit Stop.
                if (now >= voice.EndsAtMs)
                {
                    voice.Source.clip = null;
                    _free.Push(voice.Source);
                    _limiter.Release(voice.Id);
                    _live.RemoveAt(i);
                }
            }
            // With logging on, the report is rewritten at most every 10 s, and only after new
            // requests.
            if (_logPath != null && _dirty && now >= _nextLogMs)
            {
                _nextLogMs = now + LogEveryMs;
                WriteLog();
            }
        }

        public string Report()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("cue requested started collapsed culled silent\n");
            int requested = 0, started = 0, cues = 0;
            for (int i = 0; i < AudioCatalog.Count; i++)
            {
                var s = _stats[i];
                // Only cues that were requested get a row, for example "cue.id 12 9 2 1 0"; the
                // others are listed together on the "never requested" line.
                if (s.Requested == 0) continue;
                cues++;
                requested += s.Requested;
                started += s.Started;
                sb.Append(AudioCatalog.Sounds[i].Id).Append(' ').Append(s.Requested.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(s.Started.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(s.Collapsed.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(s.Culled.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(s.Silent.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            sb.Append("never requested:");
            for (int i = 0; i < AudioCatalog.Count; i++)
                if (_stats[i].Requested == 0) sb.Append(' ').Append(AudioCatalog.Sounds[i].Id);
            sb.Append('\n');
            sb.Append(string.Format(CultureInfo.InvariantCulture,
                "cues fired {0} of {1}, requests {2}, voices started {3}, stolen {4}, clips {5} loaded {6} failed\n",
                cues, AudioCatalog.Count, requested, started, _limiter.Stolen, ClipsLoaded, ClipsFailed));
            return sb.ToString();
        }

        private void WriteLog()
        {
            // Only IO errors are caught; the dirty flag clears only after a successful write, so a
            // failed write is retried on the next interval.
            if (_logPath == null) return;
            try
            {
                System.IO.File.WriteAllText(_logPath, Report());
                _dirty = false;
            }
            catch (System.IO.IOException e)
            {
                Debug.LogWarning("[audio] could not write " + _logPath + ": " + e.Message);
            }
        }

        private const double LogEveryMs = 10000.0;
        private string _logPath;
        private double _nextLogMs;
        private bool _dirty;

        private readonly int[] _variantCursor = new int[AudioCatalog.Count];
        private readonly int[] _layer = new int[AudioCatalog.Count];
        private readonly CueStats[] _stats = new CueStats[AudioCatalog.Count];
        private readonly System.Random _random = new();
        private bool _focused = true;
        private float _master = 0.8f;
        /// <summary>
        /// Defaults match the bus headroom times fader levels of 80 and 70, and hold until
        /// preferences are applied.
        /// </summary>
        private readonly float[] _bus = new float[] { 0.45f * 0.8f, 0.6f * 0.7f };
        private bool _muteUnfocused = true;
    }
}
