using System;
using System.Runtime.CompilerServices;

namespace Perimeter.Audio.Dsp;

public unsafe struct MusicSynth
{
    public const float Bpm = 126.0f;

    public const float MenuBpm = 104.0f;

    public const int StepsPerBar = 16;
    public const int BarsPerLoop = 8;

    public const int LowE = 40;

    private const int ControlRate = 16;
    private const float HallScale = 1.0f;

    private const float RoomScale = 0.31f;
    public const float DuckGain = 0.75f;
    public const float DuckMidCut = 0.35f;
    private const float DuckK = 1.4f;
    private const int BreakSteps = 16;                      // one bar

    public float TargetIntensity;
    public float TargetDuck;
    public bool Boss;
    public bool Menu;
    public uint Seed;
    public int PendingStinger;

    private float _rate;
    private bool _started;
    private uint _rng;
    private int _control;
    private float _intensity, _barIntensity;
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
    private bool _pluckFlip;
    private float _pluckLowA, _pluckLowB;
    private float _pluckCoef;

    // Bass.
    private float _bassHz, _bassTarget;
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
    private bool _ended;
    private bool _break;

    private int _breakSteps;
    private PluckString _st0, _st1, _st2;
    private float _stGain;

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
    /// Must stay in step with the carving order in Init. 11 strings = six guitar, three stinger,
    /// two pluck.
    /// </summary>
    public static int MemoryFloats(float rate) =>
        11 * PluckString.Size(rate)
        + Reverb.Floats(rate, HallScale)
        + Reverb.Floats(rate, RoomScale)
        + 2 * Echo.Size(rate);

    /// <summary>
    /// memory must hold at least MemoryFloats(rate) floats. The whole block is zeroed, then carved
    /// in the order MemoryFloats counts it: nine guitar and stinger strings, two pluck strings,
    /// hall, room, then echo.
    /// </summary>
    public void Init(float* memory, float rate)
    {
        int total = MemoryFloats(rate);
        for (int i = 0; i < total; i++)
            memory[i] = 0f;

        _rate = rate;
        _rng = 625341585u;
        _started = false;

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

        // Menu is read only here, so tempo and echo time are fixed until Init runs again.
        float bpm = Menu ? MenuBpm : Bpm;
        // Three sixteenths: at 126 BPM, 180 / 126 / 4 ≈ 0.357 s.
        _echo.Init(cursor, rate, 180f / bpm / 4f);
        // Step phase advance per sample. At 48 kHz and 126 BPM a sixteenth lasts 48000 * 60 / 126
        // / 4 ≈ 5714 samples.
        _stepInc = 1f / (rate * 60f / bpm / 4f);

        // Rates divided by ControlRate because these slews update once every 16 samples, not per
        // sample.
        _gainSlew = 1f - Dsp.Decay(0.25f, rate / ControlRate);
        _intensitySlew = 1f - Dsp.Decay(0.5f, rate / ControlRate);
        _pluckCoef = Dsp.OnePole(5200f, rate);

        // Linear per-sample ramp that reaches full level in 4 ms (192 samples at 48 kHz).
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
        // Starts on the closed decay until the first hat chooses one.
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
        _compAttack = 1f - Dsp.Decay(0.02f, rate);
        _compRelease = 1f - Dsp.Decay(0.4f, rate);
        _duckAttack = 1f - Dsp.Decay(0.06f, rate / ControlRate);
        _duckRelease = 1f - Dsp.Decay(0.8f, rate / ControlRate);
        _duckG = Dsp.FilterG(2200f, rate);
    }

    /// <summary>
    /// Per-hit velocity scale of 0.92 plus 0.08 times a noise sample.
    /// </summary>
    private float Human() => 0.92f + 0.08f * Dsp.Noise(ref _rng);

    private void Kick(float level)
    {
        // A zero or negative level skips the hit, so a sound already ringing is not cut off.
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

    private void Chord(ref PluckString root, ref PluckString fifth, ref PluckString octave,
                       int note, float tune, float level, float open)
    {
        // open runs from 0 (gain 0.13, damping 0.5, brightness 0.3) to 1 (gain 2.43, damping 0.22,
        // brightness 0.8).
        float gain = 0.13f + 2.3f * open;
        float damping = 0.5f - 0.28f * open;
        float brightness = 0.3f + 0.5f * open;
        float hz = Dsp.Hz(LowE + note) * tune;
        root.Pluck(hz, _rate, level * Human(), gain, damping, brightness);
        // 1.4983 is the equal-tempered fifth, 2^(7/12).
        fifth.Pluck(hz * 1.4983f, _rate, level * 0.85f * Human(), gain, damping, brightness);
        // The octave string's level rises from 0.35 to 0.75 of level as open goes from 0 to 1.
        octave.Pluck(hz * 2f, _rate, level * (0.35f + 0.4f * open) * Human(), gain, damping, brightness);
    }

    /// <summary>
    /// Soft limiter. Magnitudes up to 0.7 pass unchanged. Above that, output bends smoothly toward
    /// 1.0 without reaching it: 1.0 gives 0.85 and 1.3 gives 0.9. The slope is 1 at the knee, so
    /// there is no kink.
    /// </summary>
    private static float Ceiling(float x)
    {
        float magnitude = Math.Abs(x);
        if (magnitude <= 0.7f)
            return x;
        float over = (magnitude - 0.7f) / 0.3f;
        float limited = 0.7f + 0.3f * over / (1f + over);
        // Reapplies the sign, keeping the curve symmetric for negative input.
        return x < 0f ? -limited : limited;
    }
}
