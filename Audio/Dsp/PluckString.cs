using System;

namespace Perimeter.Audio.Dsp;

/// <summary>
/// One Karplus-Strong string with a fractional delay line and an averaging loop filter.
/// Its buffer is memory owned by the caller.
/// </summary>
public struct PluckString
{
	const float Tiny = 1e-15f;

	unsafe float* _buffer;
	int _mask;
	int _write;
	float _delay;
	float _previous;
	float _feedback;
	float _blend;
	int _burst;
	float _level;
	float _pick;
	float _pickCoef;

	/// <summary>Buffer length in floats: a power of two long enough for 38 Hz.</summary>
	public static int Size(float rate) => Dsp.NextPow2((int)(rate / 38) + 8);

	public unsafe void Init(float* memory, int size)
	{
		_buffer = memory;
		// size must be a power of two, because indices wrap with the mask.
		_mask = size - 1;
		_write = 0;
		_delay = 100;
		_feedback = 0;
		_blend = 0.5f;
	}

	/// <summary>
	/// Re-tunes and excites the string. <paramref name="hz"/> is the intended pitch;
	/// the delay is shortened by the loop filter's own delay so the fundamental
	/// lands where intended.
	/// </summary>
	/// <param name="level">Burst amplitude.</param>
	/// <param name="seconds">Time for the string to fall by 60 dB.</param>
	/// <param name="blend">Weight of the previous sample in the loop filter, and its delay in samples.</param>
	/// <param name="pickCoef">One-pole coefficient of the burst's low-pass.</param>
	public void Pluck(float hz, float rate, float level, float seconds, float blend, float pickCoef)
	{
		_blend = blend;
		// The averaging filter adds blend samples of delay. Example: 44100 / 441 - 0.5 gives a
		// delay of 99.5.
		_delay = rate / hz - blend;
		if (_delay < 2) _delay = 2;
		// Keeps both the read index and its +1 neighbour inside the buffer.
		if (_delay > _mask - 2) _delay = _mask - 2;
		// hz * seconds passes through the loop must multiply to 0.001 (-60 dB). Example: 100 Hz
		// for 2 s is 200 passes.
		_feedback = (float)Math.Pow(0.001, 1d / (hz * seconds));
		// The noise burst lasts one period of the delay.
		_burst = (int)_delay;
		_level = level;
		_pickCoef = pickCoef;
	}

	public unsafe float Next(ref uint rng)
	{
		var position = _write - _delay;
		if (position < 0) position += _mask + 1;
		var a = (int)position;
		var frac = position - a;
		var s0 = _buffer[a & _mask];
		var s1 = _buffer[(a + 1) & _mask];
		var sample = s0 + (s1 - s0) * frac;
		var output = sample + (_previous - sample) * _blend;
		_previous = sample;
		var stimulus = 0f;
		var feedback = _feedback;
		if (_burst > 0)
		{
			_burst--;
			_pick += (Dsp.Noise(ref rng) - _pick) * _pickCoef;
			stimulus = _pick * _level;
			// While the burst runs, whatever was already in the line is damped hard, so the new
			// pluck replaces the old tone.
			feedback *= 0.2f;
		}
		// Tiny keeps the decaying loop out of denormals.
		_buffer[_write] = stimulus + output * feedback + Tiny;
		_write = (_write + 1) & _mask;
		return sample + 0.5f * stimulus;
	}
}
