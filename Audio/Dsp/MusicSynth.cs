/*
 * Produces a stereo music stream one sample at a time from a procedural arrangement. Next runs a
 * sixteenth-note step clock and a control tick every ControlRate samples. Step asks the Conductor
 * for notes and drum masks and triggers the voices, while Control slews gains, pitches and filters
 * toward their targets. Next then sums the voices, sends them through two reverbs and an echo,
 * ducks the mix, makes it mono below 200 Hz and compresses it. Init must run first on a memory
 * block of MemoryFloats(rate) floats, and Start runs lazily on the first sample to read Seed,
 * Menu, Boss and TargetIntensity.
 */
using System;
using System.Runtime.CompilerServices;

namespace Perimeter.Audio.Dsp;

public unsafe struct MusicSynth
{
    /// <summary>
    /// One step is 60 / 126 / 4 ≈ 0.119 s, which is about 5714 samples at 48 kHz.
    /// </summary>
    public const float Bpm = 126.0f;

    /// <summary>
    /// Used instead of Bpm only when Menu is already set at Init, because tempo and echo time are
    /// fixed there.
    /// </summary>
    public const float MenuBpm = 104.0f;

    /// <summary>
    /// Step treats (_step &amp; 3) == 0 as a beat and builds 1 &lt;&lt; _step as a mask bit, so
    /// both depend on this being 16.
    /// </summary>
    public const int StepsPerBar = 16;
    public const int BarsPerLoop = 8;

    /// <summary>
    /// Every pitch is an offset from this note: bass 12 below, pad 12 above, plucks and lead 24
    /// above.
    /// </summary>
    public const int LowE = 40;

    /// <summary>
    /// Control runs once per this many samples, so its slews are computed at rate / ControlRate.
    /// </summary>
    private const int ControlRate = 16;
    /// <summary>
    /// Init and MemoryFloats must pass the same scales so the carved memory matches the size
    /// requested.
    /// </summary>
    private const float HallScale = 1.0f;

    private const float RoomScale = 0.31f;
    /// <summary>
    /// At full duck the mix is multiplied by 0.75 and 0.35 × DuckK of the 2.2 kHz band is
    /// subtracted.
    /// </summary>
    public const float DuckGain = 0.75f;
    public const float DuckMidCut = 0.35f;
    private const float DuckK = 1.4f;
    private const int BreakSteps = 16;                      // one bar

    /// <summary>
    /// Clamped to 0..1 wherever it is read, so out-of-range values saturate.
    /// </summary>
    public float TargetIntensity;
    public float TargetDuck;
    public bool Boss;
    public bool Menu;
    /// <summary>
    /// Read only in Start, so it must be set before the first Next.
    /// </summary>
    public uint Seed;
    /// <summary>
    /// The caller writes a stinger kind here. It is taken on the next beat and then cleared, even
    /// when the kind is out of range and gets ignored.
    /// </summary>
    public int PendingStinger;

    private float _rate;
    private bool _started;
    /// <summary>
    /// The one generator behind noise, Human and string excitation, so every call shifts the
    /// sequence for all later users.
    /// </summary>
    private uint _rng;
    private int _control;
    /// <summary>
    /// _intensity follows the target every control tick, and _barIntensity is latched from it at
    /// each bar line for the layers to use.
    /// </summary>
    private float _intensity, _barIntensity;
    /// <summary>
    /// _stepPos is the fraction of the current sixteenth, and _stepInc is what each sample adds to
    /// it.
    /// </summary>
    private float _stepPos, _stepInc;
    private int _step;
    private int _bar;
    private Conductor _conductor;

    private float _bassGain, _gtrGain, _gtrOpen, _leadGain, _pluckGain;
    private float _gainSlew, _intensitySlew;

    // Pad.
    private fixed float _padPhase[6];
    private fixed float _padHz[3];
    private fixed float _padTarget[3];
    private Svf _padLeft, _padRight;
    private float _padG;
    private float _padLfo;
    private float _padBreath;

    private PluckString _pluckA, _pluckB;
    /// <summary>
    /// Plucks alternate between strings A and B so a new note does not cut the last one's ring. A
    /// leans left and B leans right.
    /// </summary>
    private bool _pluckFlip;
    private float _pluckLowA, _pluckLowB;
    /// <summary>
    /// 5.2 kHz one-pole coefficient shared by the pluck low-passes and the kick click.
    /// </summary>
    private float _pluckCoef;

    // Bass.
    private float _bassHz, _bassTarget;
    /// <summary>
    /// _bassFilter jumps to 1 on each note and decays per sample, and Control turns it into the
    /// cutoff _bassG.
    /// </summary>
    private float _bassSaw, _bassSquare, _bassSub, _bassG, _bassFilter;
    private float _bassLevel;
    private Env _bassEnv;
    private Svf _bassSvf;
    private float _bassAttack, _bassDecay, _bassRelease, _bassFilterDecay;

    // Drums.
    private float _kickPhase, _kickEnv, _kickPitch, _kickClick, _kickLevel;
    private float _kickLow;
    private float _kickDecay, _kickPitchDecay, _kickClickDecay;
    private float _snareBody, _snareNoise, _snarePhaseA, _snarePhaseB, _snareLevel;
    private float _snareBodyDecay, _snareNoiseDecay, _snareG;
    private Svf _snareSvf;
    private float _hatEnv, _hatDecay, _hatLevel;
    private float _hatClosed, _hatOpen, _hatG;
    private Svf _hatSvf;
    private float _crashEnv, _crashDecay, _crashG;
    private Svf _crashSvf;
    private fixed float _metal[6];

    // Guitar.
    private PluckString _gtrL0, _gtrL1, _gtrL2, _gtrR0, _gtrR1, _gtrR2;
    private AmpState _ampLeft, _ampRight, _ampStinger;
    private float _ampPre;                                  // one-pole cutoffs, 170 and 95 Hz
    private float _ampLow;
    private float _ampCabG, _ampTop;
    private float _leadHz, _leadTarget;
    private float _leadSaw, _leadSquare, _leadVibrato, _leadG, _leadDt;
    private Env _leadEnv;
    private Svf _leadSvf;
    private float _leadAttack, _leadDecay, _leadRelease;

    // The boss stinger.
    private int _stingKind;
    private int _stingStep;
    /// <summary>
    /// Set by victory or defeat and cleared only by a wave-start or boss stinger, so the band stays
    /// out until then.
    /// </summary>
    private bool _ended;
    private bool _break;

    /// <summary>
    /// Steps left in the current break. Each Step counts it down while _break is set.
    /// </summary>
    private int _breakSteps;
    private PluckString _st0, _st1, _st2;
    private float _stGain;

    /// <summary>
    /// Gates drums, bass, lead and guitars only. The pad and plucks keep playing.
    /// </summary>
    public bool BandSilenced => _ended || _break;
    public int BarInSection => _conductor.BarInSection;

    // Spaces.
    private Reverb _hall, _room;

    // Echo.
    private Echo _echo;

    private float _hallLow, _hallCoef;
    private float _sideLow, _sideCoef;
    private float _duck, _duckAttack, _duckRelease, _duckG;
    private Svf _duckLeft, _duckRight;

    private Peak _dipLeft, _dipRight;
    private float _compEnv, _compAttack, _compRelease;

    /// <summary>
    /// Eleven strings (six guitar, three stinger, two pluck), then hall, room and echo, in the
    /// order Init carves them.
    /// </summary>
    public static int MemoryFloats(float rate) =>
        11 * PluckString.Size(rate)
        + Reverb.Floats(rate, HallScale)
        + Reverb.Floats(rate, RoomScale)
        + 2 * Echo.Size(rate);

    /// <summary>
    /// The caller owns the memory. It must hold MemoryFloats(rate) floats and stay valid while Next
    /// runs, because the strings, reverbs and echo keep pointers into it.
    /// </summary>
    public void Init(float* memory, float rate)
    {
        int total = MemoryFloats(rate);
        for (int i = 0; i < total; i++)
            memory[i] = 0f;

        _rate = rate;
        // Nonzero start value. Start falls back to it if mixing in Seed gives zero.
        _rng = 625341585u;
        _started = false;

        // The carving order and sizes must match MemoryFloats exactly, or the echo would run past
        // the block.
        int stringSize = PluckString.Size(rate);
        float* cursor = memory;
        _gtrL0.Init(cursor, stringSize);
        cursor += stringSize;
        _gtrL1.Init(cursor, stringSize);
        cursor += stringSize;
        _gtrL2.Init(cursor, stringSize);
        cursor += stringSize;
        _gtrR0.Init(cursor, stringSize);
        cursor += stringSize;
        _gtrR1.Init(cursor, stringSize);
        cursor += stringSize;
        _gtrR2.Init(cursor, stringSize);
        cursor += stringSize;
        _st0.Init(cursor, stringSize);
        cursor += stringSize;
        _st1.Init(cursor, stringSize);
        cursor += stringSize;
        _st2.Init(cursor, stringSize);
        cursor += stringSize;
        _pluckA.Init(cursor, stringSize);
        cursor += stringSize;
        _pluckB.Init(cursor, stringSize);
        cursor += stringSize;

        _hall.Init(cursor, rate, HallScale, 2.6f, 3200f);
        cursor += Reverb.Floats(rate, HallScale);
        _room.Init(cursor, rate, RoomScale, 0.55f, 7000f);
        cursor += Reverb.Floats(rate, RoomScale);

        float bpm = Menu ? MenuBpm : Bpm;
        // 180 / bpm / 4 seconds is three sixteenths, about 0.357 s at 126 bpm.
        _echo.Init(cursor, rate, 180f / bpm / 4f);
        // The reciprocal of the samples per sixteenth: at 48 kHz and 126 bpm, 1 / 5714.3 ≈
        // 0.000175.
        _stepInc = 1f / (rate * 60f / bpm / 4f);

        // Computed at the control tick rate, because these coefficients are applied once per tick
        // rather than per sample.
        _gainSlew = 1f - Dsp.Decay(0.25f, rate / ControlRate);
        _intensitySlew = 1f - Dsp.Decay(0.5f, rate / ControlRate);
        _pluckCoef = Dsp.OnePole(5200f, rate);

        // The reciprocal of the number of samples in 4 ms.
        _bassAttack = 1f / (0.004f * rate);
        _bassDecay = Dsp.Decay(0.25f, rate);
        _bassRelease = Dsp.Decay(0.04f, rate);
        _bassFilterDecay = Dsp.Decay(0.18f, rate);

        _kickDecay = Dsp.Decay(0.15f, rate);
        _kickPitchDecay = Dsp.Decay(0.03f, rate);
        _kickClickDecay = Dsp.Decay(0.003f, rate);
        _snareBodyDecay = Dsp.Decay(0.06f, rate);
        _snareNoiseDecay = Dsp.Decay(0.13f, rate);
        _snareG = Dsp.FilterG(3200f, rate);
        _hatClosed = Dsp.Decay(0.03f, rate);
        _hatOpen = Dsp.Decay(0.2f, rate);
        _hatDecay = _hatClosed;
        _hatG = Dsp.FilterG(7500f, rate);
        _crashDecay = Dsp.Decay(1.1f, rate);
        _crashG = Dsp.FilterG(4500f, rate);

        _ampPre = Dsp.OnePole(170f, rate);
        _ampCabG = Dsp.FilterG(2900f, rate);
        _ampTop = Dsp.OnePole(5500f, rate);
        _ampLow = Dsp.OnePole(95f, rate);

        _leadAttack = 1f / (0.015f * rate);
        _leadDecay = Dsp.Decay(0.4f, rate);
        _leadRelease = Dsp.Decay(0.2f, rate);

        _hallCoef = Dsp.OnePole(180f, rate);
        _sideCoef = Dsp.OnePole(200f, rate);
        _dipLeft.Set(2200f, 0.7f, -4f, rate);
        _dipRight.Set(2200f, 0.7f, -4f, rate);
        // Per-sample coefficients, unlike the duck's, which run at the control tick rate.
        _compAttack = 1f - Dsp.Decay(0.02f, rate);
        _compRelease = 1f - Dsp.Decay(0.4f, rate);
        _duckAttack = 1f - Dsp.Decay(0.06f, rate / ControlRate);
        _duckRelease = 1f - Dsp.Decay(0.8f, rate / ControlRate);
        _duckG = Dsp.FilterG(2200f, rate);
    }

    /// <summary>
    /// Scales each hit by a small random amount so repeats differ. It advances _rng as well.
    /// </summary>
    private float Human() => 0.92f + 0.08f * Dsp.Noise(ref _rng);

    /// <summary>
    /// A level of zero or less is ignored, so callers can pass expressions that go negative below a
    /// threshold.
    /// </summary>
    private void Kick(float level)
    {
        if (level <= 0f)
            return;
        _kickEnv = 1f;
        _kickPitch = 1f;
        _kickClick = 1f;
        _kickPhase = 0f;
        _kickLevel = level;
    }

    private void Snare(float level)
    {
        if (level <= 0f)
            return;
        _snareBody = 1f;
        _snareNoise = 1f;
        _snarePhaseA = 0f;
        _snarePhaseB = 0f;
        _snareLevel = level;
    }

    private void Hat(float level, bool open)
    {
        if (level <= 0f)
            return;
        _hatEnv = 1f;
        _hatLevel = level;
        _hatDecay = open ? _hatOpen : _hatClosed;
    }

    /// <summary>
    /// tune detunes one whole chord, and Step uses 1.003 on the right side for a double-tracked
    /// spread.
    /// </summary>
    private void Chord(ref PluckString root, ref PluckString fifth, ref PluckString octave,
                       int note, float tune, float level, float open)
    {
        // open runs from 0 (ringSeconds 0.13, damping 0.5, brightness 0.3) to 1 (ringSeconds 2.43,
        // damping 0.22, brightness 0.8).
        float ringSeconds = 0.13f + 2.3f * open;
        float damping = 0.5f - 0.28f * open;
        float brightness = 0.3f + 0.5f * open;
        float hz = Dsp.Hz(LowE + note) * tune;
        root.Pluck(hz, _rate, level * Human(), ringSeconds, damping, brightness);
        // 1.4983 ≈ 2^(7/12), the equal-tempered fifth. The octave's level runs from 0.35 closed to
        // 0.75 open.
        fifth.Pluck(hz * 1.4983f, _rate, level * 0.85f * Human(), ringSeconds, damping, brightness);
        octave.Pluck(hz * 2f, _rate, level * (0.35f + 0.4f * open) * Human(), ringSeconds, damping, brightness);
    }

    /// <summary>
    /// Soft limit: linear up to 0.7, then the excess is squeezed toward 1 without reaching it. For
    /// example, 1.0 gives over = 1 and returns 0.85, and 1.3 gives over = 2 and returns 0.9.
    /// </summary>
    private static float Ceiling(float x)
    {
        float magnitude = Math.Abs(x);
        if (magnitude <= 0.7f)
            return x;
        float over = (magnitude - 0.7f) / 0.3f;
        float limited = 0.7f + 0.3f * over / (1f + over);
        return x < 0f ? -limited : limited;
    }

    /// <summary>
    /// One stereo sample of the music. The arrangement moves a sixteenth at a time; levels, glides
    /// and the duck follow their targets every ControlRate samples.
    /// </summary>
    public void Next(ref float left, ref float right)
    {
        if (!_started)
            Start();
        // _control is 0 after Start, so Control also runs on the very first sample.
        if (--_control <= 0)
        {
            _control = ControlRate;
            Control();
        }
        _stepPos += _stepInc;
        if (_stepPos >= 1f)
        {
            // Subtracting instead of zeroing keeps the fractional remainder, so the tempo does not
            // drift.
            _stepPos -= 1f;
            Step();
        }

        // One noise value per sample, shared by the kick click, snare, hat and crash.
        float noise = Dsp.Noise(ref _rng);

        // Drums. The six square waves of the metal bank feed the hat and the crash.
        _kickPhase += (45f + 110f * _kickPitch) / _rate;
        if (_kickPhase >= 1f)
            _kickPhase -= 1f;
        // The click is softened by the plucks' 5.2 kHz low-pass.
        _kickLow += (noise - _kickLow) * _pluckCoef;
        float kick = (Dsp.Sin(_kickPhase) * _kickEnv + 0.4f * _kickLow * _kickClick) * _kickLevel;
        _kickEnv *= _kickDecay;
        _kickPitch *= _kickPitchDecay;
        _kickClick *= _kickClickDecay;

        _snarePhaseA += 180f / _rate;
        if (_snarePhaseA >= 1f)
            _snarePhaseA -= 1f;
        _snarePhaseB += 330f / _rate;
        if (_snarePhaseB >= 1f)
            _snarePhaseB -= 1f;
        _snareSvf.Process(noise, _snareG, 0.8f);
        float snare = ((Dsp.Sin(_snarePhaseA) + 0.6f * Dsp.Sin(_snarePhaseB)) * 0.5f * _snareBody
            + 0.8f * _snareSvf.Band * _snareNoise) * _snareLevel;
        _snareBody *= _snareBodyDecay;
        _snareNoise *= _snareNoiseDecay;

        // The sum of six ±1 squares lies in −6..6.
        float metal = 0f;
        for (int i = 0; i < 6; i++)
        {
            _metal[i] += MetalHz(i) / _rate;
            if (_metal[i] >= 1f)
                _metal[i] -= 1f;
            metal += _metal[i] < 0.5f ? 1f : -1f;
        }
        _hatSvf.Process(0.15f * metal + 0.5f * noise, _hatG, 0.7f);
        float hat = 0.5f * _hatSvf.High * _hatEnv * _hatLevel;
        _hatEnv *= _hatDecay;
        _crashSvf.Process(0.1f * metal + 0.7f * noise, _crashG, 0.5f);
        float crash = 0.35f * _crashSvf.High * _crashEnv;
        _crashEnv *= _crashDecay;

        // Bass: saw and square through a filter that closes after each note, over a sine an
        // octave down.
        float bassEnv = _bassEnv.Next(_bassAttack, _bassDecay, 0.6f, _bassRelease);
        float bassDt = _bassHz / _rate;
        float bassTone = 0.6f * Dsp.Saw(ref _bassSaw, bassDt) + 0.4f * Dsp.Square(ref _bassSquare, bassDt, 0.5f);
        // The sub phase advances at half the saw rate.
        _bassSub += 0.5f * bassDt;
        if (_bassSub >= 1f)
            _bassSub -= 1f;
        _bassSvf.Process(bassTone, _bassG, 0.9f);
        float bass = (_bassSvf.Low + 0.5f * Dsp.Sin(_bassSub)) * bassEnv * _bassLevel * _bassGain;
        // Decays per sample. Control reads it to close the cutoff after each note.
        _bassFilter *= _bassFilterDecay;

        // Lead.
        float leadEnv = _leadEnv.Next(_leadAttack, _leadDecay, 0.7f, _leadRelease);
        // A pulse of width 0.3 averages -0.4; adding that back keeps the lead free of DC.
        float leadTone = 0.6f * Dsp.Saw(ref _leadSaw, _leadDt) + 0.4f * (Dsp.Square(ref _leadSquare, _leadDt, 0.3f) + 0.4f);
        _leadSvf.Process(leadTone, _leadG, 0.6f);
        float lead = _leadSvf.Low * leadEnv * _leadGain;

        // Pad: three chord tones, each a pair of saws detuned apart, one to each side.
        float padL = 0f, padR = 0f;
        for (int v = 0; v < 3; v++)
        {
            // 0.997 and 1.003 detune each side by 0.3% in opposite directions.
            padL += Dsp.Saw(ref _padPhase[2 * v], _padHz[v] * 0.997f / _rate);
            padR += Dsp.Saw(ref _padPhase[2 * v + 1], _padHz[v] * 1.003f / _rate);
        }
        _padLeft.Process(padL, _padG, 0.8f);
        _padRight.Process(padR, _padG, 0.8f);
        float padGain = 0.12f * _padBreath;
        padL = _padLeft.Low * padGain;
        padR = _padRight.Low * padGain;

        // A one-pole low-pass on each string. A goes 70/30 left and B goes 70/30 right.
        _pluckLowA += (_pluckA.Next(ref _rng) - _pluckLowA) * _pluckCoef;
        _pluckLowB += (_pluckB.Next(ref _rng) - _pluckLowB) * _pluckCoef;
        float pluckL = (0.7f * _pluckLowA + 0.3f * _pluckLowB) * _pluckGain;
        float pluckR = (0.3f * _pluckLowA + 0.7f * _pluckLowB) * _pluckGain;

        // Guitars: a chord on each side, double-tracked, through the amp; the stinger has its own.
        float drive = 2f + 10f * _gtrOpen;
        float gtrL = _ampLeft.Process(_gtrL0.Next(ref _rng) + _gtrL1.Next(ref _rng) + _gtrL2.Next(ref _rng),
            drive, _ampPre, _ampCabG, _ampTop, _ampLow) * _gtrGain;
        float gtrR = _ampRight.Process(_gtrR0.Next(ref _rng) + _gtrR1.Next(ref _rng) + _gtrR2.Next(ref _rng),
            drive, _ampPre, _ampCabG, _ampTop, _ampLow) * _gtrGain;
        float sting = _ampStinger.Process(_st0.Next(ref _rng) + _st1.Next(ref _rng) + _st2.Next(ref _rng),
            8f, _ampPre, _ampCabG, _ampTop, _ampLow) * _stGain;

        // Spaces: the hall takes the bed, the lead and the stinger above 180 Hz; the room the
        // snare, hat and guitars; the echo the lead and plucks.
        float pluck = 0.5f * (pluckL + pluckR);
        float hallIn = 0.25f * (padL + padR) + 0.4f * lead + 0.4f * pluck + 0.3f * sting;
        // Subtracting the one-pole low part leaves only the content above its cutoff for the hall.
        _hallLow += (hallIn - _hallLow) * _hallCoef;
        _hall.Process(hallIn - _hallLow, out float hallL, out float hallR);
        _room.Process(0.5f * snare + 0.1f * (gtrL + gtrR) + 0.2f * hat, out float roomL, out float roomR);
        _echo.Process(0.5f * lead + 0.3f * pluck, 0.35f, out float echoL, out float echoR);

        // These voices go to both sides at equal level. The hat and guitars are panned by the
        // weights below.
        float centre = kick + bass + 0.9f * snare + crash + lead + sting;
        float l = centre + 0.4f * hat + 0.8f * gtrL + 0.2f * gtrR + padL + pluckL
            + 0.35f * hallL + 0.25f * roomL + 0.3f * echoL;
        float r = centre + 0.6f * hat + 0.2f * gtrL + 0.8f * gtrR + padR + pluckR
            + 0.35f * hallR + 0.25f * roomR + 0.3f * echoR;

        // The duck lowers the music and cuts its mids around 2.2 kHz, where effects speak.
        _duckLeft.Process(l, _duckG, DuckK);
        _duckRight.Process(r, _duckG, DuckK);
        // With _duck at 1 the gain is 0.75, and at 0.5 it is 0.875.
        float duck = 1f - (1f - DuckGain) * _duck;
        // At full duck this subtracts 0.35 × 1.4 = 0.49 of the band output around 2.2 kHz.
        l = (l - DuckMidCut * _duck * DuckK * _duckLeft.Band) * duck;
        r = (r - DuckMidCut * _duck * DuckK * _duckRight.Band) * duck;

        l = _dipLeft.Process(l);
        r = _dipRight.Process(r);
        // Below 200 Hz the mix is mono.
        float mid = 0.5f * (l + r), side = 0.5f * (l - r);
        // Removing the side signal's low-passed part makes everything under 200 Hz mid only. The
        // 0.6 below trims the rebuilt channels.
        _sideLow += (side - _sideLow) * _sideCoef;
        side -= _sideLow;
        l = 0.6f * (mid + side);
        r = 0.6f * (mid - side);

        // Bus compressor: 4:1 above 0.5, then the ceiling.
        float peak = Math.Max(Math.Abs(l), Math.Abs(r));
        // Rises with the attack coefficient and falls with the release coefficient.
        _compEnv += (peak - _compEnv) * (peak > _compEnv ? _compAttack : _compRelease);
        // Above 0.5 the output level is 0.5 + 0.25 × (env − 0.5). For env 0.9 that is 0.6, so the
        // gain is 0.667.
        float gain = _compEnv > 0.5f ? (0.5f + 0.25f * (_compEnv - 0.5f)) / _compEnv : 1f;
        left = Ceiling(l * gain);
        right = Ceiling(r * gain);
    }

    /// <summary>Inharmonic square-wave frequencies of the metal bank.</summary>
    private static float MetalHz(int i) => i switch
    {
        0 => 205.3f,
        1 => 304.4f,
        2 => 369.6f,
        3 => 522.7f,
        4 => 540f,
        _ => 800f,
    };

    /// <summary>First sample after Init: the arrangement starts from the seed at the given intensity.</summary>
    private void Start()
    {
        _started = true;
        _conductor.Init(Seed);
        _conductor.SetMenu(Menu);
        _conductor.SetBoss(Boss);
        // Mixes Seed in with the Knuth multiplicative hash constant, so nearby seeds start far
        // apart.
        _rng ^= Seed * 2654435761u;
        if (_rng == 0)
            _rng = 625341585u;
        // Both start at the target, so the first bar does not ramp up from zero.
        _intensity = _barIntensity = Dsp.Clamp01(TargetIntensity);
        // The first Step moves these to 0 and calls Bar, and _bar == 0 there snaps the pad to its
        // chord.
        _step = -1;
        _bar = -1;
        // The first sample starts step 0.
        _stepPos = 1f;
        _control = 0;
        _stingKind = 0;
        _ended = false;
        _break = false;
    }

    private void Slew(ref float value, float target) => value += (target - value) * _gainSlew;

    private void Control()
    {
        _intensity += (Dsp.Clamp01(TargetIntensity) - _intensity) * _intensitySlew;
        float duck = Dsp.Clamp01(TargetDuck);
        // Duck attack (0.06 s) is faster than release (0.8 s), so the music dips quickly and
        // recovers slowly.
        _duck += (duck - _duck) * (duck > _duck ? _duckAttack : _duckRelease);
        _conductor.SetBoss(Boss);

        // The layers follow the bar's intensity, so they come and go on the bar line. The pad and
        // plucks are the bed and play on when the band is silenced.
        float level = _barIntensity;
        bool band = !BandSilenced;
        // The Gate bounds stagger the layers: bass 0.12–0.3, guitars 0.35–0.55, lead 0.5–0.7.
        Slew(ref _bassGain, band ? Dsp.Gate(level, 0.12f, 0.3f) : 0f);
        Slew(ref _gtrGain, band ? 0.5f * Dsp.Gate(level, 0.35f, 0.55f) : 0f);
        Slew(ref _gtrOpen, Dsp.Gate(level, 0.55f, 0.9f));
        Slew(ref _leadGain, band && _conductor.Lead ? (Menu ? 0.35f : 0.4f * Dsp.Gate(level, 0.5f, 0.7f)) : 0f);
        Slew(ref _pluckGain, 0.5f - 0.25f * Dsp.Gate(level, 0.5f, 0.9f));

        // The pad glides 5% of the remaining distance per tick.
        for (int v = 0; v < 3; v++)
            _padHz[v] += (_padTarget[v] - _padHz[v]) * 0.05f;
        // A 0.07 Hz phase, advanced by one tick's worth of samples.
        _padLfo += 0.07f * ControlRate / _rate;
        if (_padLfo >= 1f)
            _padLfo -= 1f;
        _padBreath = 0.8f + 0.2f * Dsp.Sin(_padLfo);
        // Cutoff 350 Hz plus up to 1500 Hz with intensity, swept ±300 Hz by the LFO.
        _padG = Dsp.FilterG(350f + 1500f * _intensity + 300f * Dsp.Sin(_padLfo), _rate);

        _bassHz += (_bassTarget - _bassHz) * 0.5f;
        // Right after a note the cutoff peaks at 800 Hz with the guitars closed and 2340 Hz fully
        // open, then falls toward 140 Hz.
        _bassG = Dsp.FilterG(140f + 2200f * _bassFilter * (0.3f + 0.7f * _gtrOpen), _rate);
        // The lead glides 25% per tick, with 5.5 Hz vibrato of ±0.6%.
        _leadHz += (_leadTarget - _leadHz) * 0.25f;
        _leadVibrato += 5.5f * ControlRate / _rate;
        if (_leadVibrato >= 1f)
            _leadVibrato -= 1f;
        _leadDt = _leadHz * (1f + 0.006f * Dsp.Sin(_leadVibrato)) / _rate;
        // The lead filter opens from 800 Hz toward 4300 Hz as the envelope rises.
        _leadG = Dsp.FilterG(800f + 3500f * _leadEnv.Value, _rate);
    }

    private void Bar()
    {
        _bar++;
        // The layers read this latched value, so intensity changes take effect only on the bar
        // line.
        _barIntensity = _intensity;
        _conductor.NextBar(_barIntensity);
        // The pad holds the bar's chord an octave over the low string: root, third and fifth.
        int root = _conductor.Root;
        _padTarget[0] = Dsp.Hz(LowE + 12 + root);
        _padTarget[1] = Dsp.Hz(LowE + 12 + root + MusicScore.Third(root));
        _padTarget[2] = Dsp.Hz(LowE + 12 + root + 7);
        // The first bar snaps the pad so it does not glide up from 0 Hz.
        if (_bar == 0)
            for (int v = 0; v < 3; v++)
                _padHz[v] = _padTarget[v];
    }

    private void Step()
    {
        _step = (_step + 1) % StepsPerBar;
        if (_step == 0)
            Bar();
        // Taken before the break counts down, so the step where the band returns still sees it was
        // silenced and can crash.
        bool wasSilenced = BandSilenced;
        if (_break && --_breakSteps <= 0)
            _break = false;
        // A stinger waits for the next beat.
        if (PendingStinger != 0 && (_step & 3) == 0)
        {
            StartStinger(PendingStinger);
            PendingStinger = 0;
        }
        // Runs during the break, since the stinger plays while the band is out.
        if (_stingKind != 0)
            StingerStep();

        float level = _barIntensity;
        // The plucks are handled before the silence check, so they keep playing through breaks and
        // endings.
        int pluck = _conductor.PluckNote(_step);
        if (pluck != MusicScore.Rest)
        {
            float hz = Dsp.Hz(LowE + 24 + pluck);
            if (_pluckFlip)
                _pluckB.Pluck(hz, _rate, 0.6f * Human(), 1.6f, 0.5f, _pluckCoef);
            else
                _pluckA.Pluck(hz, _rate, 0.6f * Human(), 1.6f, 0.5f, _pluckCoef);
            _pluckFlip = !_pluckFlip;
        }

        // Releases bass and lead and skips drums, riff and lead for this step.
        if (BandSilenced)
        {
            _bassEnv.Off();
            _leadEnv.Off();
            return;
        }
        int bit = 1 << _step;
        float drums = Dsp.Gate(level, 0.2f, 0.4f);
        if (drums > 0f)
        {
            if ((_conductor.KickMask & bit) != 0)
                Kick(drums * Human());
            // Kick ignores levels of zero or less, so busy kicks sound only when level is above
            // 0.6.
            if ((_conductor.KickBusyMask & bit) != 0)
                Kick(2f * (level - 0.6f) * Human());
            float snare = Dsp.Gate(level, 0.3f, 0.5f);
            // Only one snare per step, with main over fill over ghost. Ghosts need level above
            // 0.5.
            if ((_conductor.SnareMask & bit) != 0)
                Snare(snare * Human());
            else if ((_conductor.FillMask & bit) != 0)
                Snare(0.7f * snare * Human());
            else if ((_conductor.GhostMask & bit) != 0)
                Snare(0.5f * (level - 0.5f) * Human());
            // Eighths on the hat, sixteenths once the fight is hot.
            if ((_step & 1) == 0 || level > 0.7f)
                Hat(drums * ((_step & 3) == 0 ? 0.8f : 0.5f) * Human(), _step == _conductor.HatOpenStep);
            // A crash opens each section, and the band's return after a break.
            if (_step == 0 && (_conductor.BarInSection == 0 || wasSilenced) && level > 0.45f)
                _crashEnv = 0.8f * Human();
        }

        int riff = _conductor.Riff(_step);
        if (riff != MusicScore.Rest)
        {
            // Bass retriggers only while its layer is audible. If the envelope is still active it
            // glides instead of jumping.
            if (_bassGain > 0.001f)
            {
                _bassTarget = Dsp.Hz(LowE - 12 + riff);
                if (!_bassEnv.Active)
                    _bassHz = _bassTarget;
                _bassEnv.On();
                _bassFilter = 1f;
                _bassLevel = Human();
            }
            if (_gtrGain > 0.001f)
            {
                // Open steps ring; the others are muted.
                float open = _conductor.RiffOpen(_step) ? _gtrOpen : 0.15f * _gtrOpen;
                Chord(ref _gtrL0, ref _gtrL1, ref _gtrL2, riff, 1f, 0.5f, open);
                Chord(ref _gtrR0, ref _gtrR1, ref _gtrR2, riff, 1.003f, 0.5f, open);
            }
        }
        else
            _bassEnv.Off();

        int note = _conductor.LeadNote(_step);
        if (note != MusicScore.Rest)
        {
            _leadTarget = Dsp.Hz(LowE + 24 + Conductor.Scale(note));
            // As with the bass, a note played while the envelope is active glides (legato) instead
            // of jumping.
            if (!_leadEnv.Active)
                _leadHz = _leadTarget;
            _leadEnv.On();
        }
        else if (_conductor.LeadNote(_step + 15) == MusicScore.Rest)
            _leadEnv.Off();
    }

    /// <summary>
    /// Queues the stinger's steps from the next one. The band drops out for at least a bar and
    /// comes back on a bar line; victory and defeat end it. A new wave or a boss brings it back
    /// from the top of the arrangement.
    /// </summary>
    private void StartStinger(int kind)
    {
        // Kinds outside StingerWaveStart..StingerBoss are ignored.
        if (kind < MusicScore.StingerWaveStart || kind > MusicScore.StingerBoss)
            return;
        _conductor.BuildStinger(kind);
        _stingKind = kind;
        _stingStep = 0;
        // Defeat plays softer than the other stingers.
        _stGain = kind == MusicScore.StingerDefeat ? 0.35f : 0.5f;
        if (kind == MusicScore.StingerVictory || kind == MusicScore.StingerDefeat)
            _ended = true;
        else if (kind == MusicScore.StingerWaveStart || kind == MusicScore.StingerBoss)
        {
            _ended = false;
            _conductor.Restart();
        }
        _break = true;
        // One bar plus the steps left to the next bar line. At _step 4 this is 16 + 12 = 28, so
        // the break ends on step 0 two bars later. At _step 0 it is 16, which ends on the next
        // bar's step 0. A new stinger during a break restarts the count.
        _breakSteps = BreakSteps + ((StepsPerBar - _step) & (StepsPerBar - 1));
    }

    private void StingerStep()
    {
        // Post-increment: s indexes the current step and _stingStep already points at the next.
        int s = _stingStep++;
        int note = _conductor.StingerNote(s);
        if (note != MusicScore.Rest)
        {
            bool last = _conductor.StingerFinal(s);
            // The final note rings fully open with a crash. The earlier notes are half open.
            Chord(ref _st0, ref _st1, ref _st2, note, 1f, 0.8f, last ? 1f : 0.5f);
            Kick(0.8f * Human());
            if (last)
                _crashEnv = 0.9f;
        }
        if (_conductor.StingerSnare(s))
            Snare(0.6f * Human());
        if (_conductor.StingerCrash(s))
            _crashEnv = 0.9f * Human();
        // Clearing the kind stops Step from calling this again.
        if (_stingStep >= _conductor.StingerLength)
            _stingKind = 0;
    }
}
