using System;

namespace Perimeter.Audio.Dsp;

/// <summary>Small stateless helpers shared by the instruments.</summary>
public static class Dsp
{
	public const float TwoPi = (float)(2 * Math.PI);

	/// <summary>
	/// MIDI 69 is 440 Hz, twelve notes an octave, so 81 gives 880 Hz.
	/// </summary>
	public static float Hz(float midi) => 440f * (float)Math.Pow(2, (midi - 69) / 12d);
	/// <summary>
	/// Per-sample multiplier that shrinks a value to 1/e over the given seconds.
	/// </summary>
	public static float Decay(float seconds, float rate) => (float)Math.Exp(-1d / (seconds * rate));
	public static float Sin(float phase) => (float)Math.Sin(phase * TwoPi);
	public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
	/// <summary>Smooth 0..1 ramp between two values.</summary>
	public static float Gate(float value, float from, float to)
	{
		// from must differ from to. The result is smoothstep, with zero slope at both ends.
		var t = Clamp01((value - from) / (to - from));
		return t * t * (3 - 2 * t);
	}

	/// <summary>Soft-knee clip, just shy of full scale.</summary>
	public static float SoftClip(float x) => x / (1 + Math.Abs(x));

	/// <summary>Deterministic white noise from a caller-owned seed.</summary>
	public static float Noise(ref uint rng)
	{
		rng ^= rng << 13;
		rng ^= rng >> 17;
		rng ^= rng << 5;
		// A zero state stays zero and returns -1 forever, so callers seed it nonzero.
		return rng / (float)uint.MaxValue * 2 - 1;
	}

	/// <summary>PolyBLEP residual for a phase that just crossed a discontinuity.</summary>
	public static float PolyBlep(float t, float dt)
	{
		// t is the phase in 0..1 and dt the phase step per sample. The correction is nonzero only
		// within one sample of the wrap.
		if (t < dt)
		{
			t /= dt;
			return t + t - t * t - 1;
		}
		if (t > 1 - dt)
		{
			t = (t - 1) / dt;
			return t * t + t + t + 1;
		}
		return 0;
	}

	/// <summary>Band-limited sawtooth in -1..1.</summary>
	public static float Saw(ref float phase, float dt)
	{
		phase += dt;
		if (phase >= 1) phase -= 1;
		return 2 * phase - 1 - PolyBlep(phase, dt);
	}

	/// <summary>Sawtooth in -1..1 without band limiting.</summary>
	public static float NaiveSaw(ref float phase, float dt)
	{
		phase += dt;
		if (phase >= 1) phase -= 1;
		return 2 * phase - 1;
	}

	/// <summary>Band-limited pulse; width is the high fraction of the cycle.</summary>
	public static float Square(ref float phase, float dt, float width)
	{
		phase += dt;
		if (phase >= 1) phase -= 1;
		var s = (phase < width ? 1f : -1f) + PolyBlep(phase, dt);
		// The pulse's falling edge sits at phase == width. Shifting it to 0 lets the same residual
		// correct it.
		var t = phase + 1 - width;
		if (t >= 1) t -= 1;
		return s - PolyBlep(t, dt);
	}

	/// <summary>TPT state-variable filter coefficient for a cutoff.</summary>
	/// <param name="hz">Cutoff, clamped below Nyquist.</param>
	public static float FilterG(float hz, float rate)
	{
		// 0.45 of the rate keeps tan away from its pole at Nyquist. The 5 Hz floor keeps g above
		// zero.
		if (hz > rate * 0.45f) hz = rate * 0.45f;
		if (hz < 5) hz = 5;
		return (float)Math.Tan(Math.PI * hz / rate);
	}

	public static float OnePole(float hz, float rate) => 1 - (float)Math.Exp(-TwoPi * hz / rate);

	public static int NextPow2(int value)
	{
		var result = 1;
		while (result < value) result <<= 1;
		return result;
	}
}
