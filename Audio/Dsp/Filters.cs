/*
 * Per-sample building blocks that keep their own state between calls: a state-variable filter that
 * gives low, band and high outputs from one update, a four-stage envelope, and a peaking biquad.
 * The biquad's coefficients start at zero, so Set must run before Process.
 */
using System;

namespace Perimeter.Audio.Dsp;

/// <summary>TPT (Zavalishin) state-variable filter, stable up to Nyquist.</summary>
public struct Svf
{
	float _bandState;
	float _lowState;

	public float Low, Band, High;

	public void Process(float x, float g, float k)
	{
		// k is 1/Q, the damping. Solving the loop implicitly through a keeps each update stable
		// however large g is.
		var a = 1 / (1 + g * (g + k));
		var b = g * a;
		var c = g * b;
		var v3 = x - _lowState;
		var v1 = a * _bandState + b * v3;
		var v2 = _lowState + b * _bandState + c * v3;
		_bandState = 2 * v1 - _bandState;
		_lowState = 2 * v2 - _lowState;
		Low = v2;
		Band = v1;
		High = x - k * v1 - v2;
	}
}

/// <summary>Per-sample attack/decay/sustain/release ramp for one voice.</summary>
public struct Env
{
	public float Value;
	/// <summary>
	/// Stage 0 is idle, 1 is the attack, 2 decays toward sustain, and 3 is the release.
	/// </summary>
	int _stage;

	public bool Active => _stage != 0;

	public void On() => _stage = 1;
	/// <summary>
	/// Only a sounding envelope moves to release; an idle one stays idle.
	/// </summary>
	public void Off() { if (_stage != 0) _stage = 3; }

	/// <param name="attackStep">Linear rise per sample.</param>
	/// <param name="decay">Exponential coefficient toward sustain.</param>
	public float Next(float attackStep, float decay, float sustain, float release)
	{
		switch (_stage)
		{
			case 1:
				Value += attackStep;
				if (Value >= 1) { Value = 1; _stage = 2; }
				break;
			case 2:
				Value = sustain + (Value - sustain) * decay;
				break;
			case 3:
				Value *= release;
				// Release ends below 0.0002, about -74 dB, and snaps to zero so Active turns
				// false.
				if (Value < 0.0002f) { Value = 0; _stage = 0; }
				break;
		}
		return Value;
	}
}

/// <summary>RBJ cookbook peaking biquad.</summary>
public struct Peak
{
	float _x1, _x2, _y1, _y2;
	float _b0, _b1, _b2, _a1, _a2;

	public void Set(float hz, float q, float gainDb, float rate)
	{
		var a = (float)Math.Pow(10, gainDb / 40d);
		var w0 = Dsp.TwoPi * hz / rate;
		var alpha = (float)Math.Sin(w0) / (2 * q);
		var cos = (float)Math.Cos(w0);
		var a0 = 1 + alpha / a;
		_b0 = (1 + alpha * a) / a0;
		_b1 = -2 * cos / a0;
		_b2 = (1 - alpha * a) / a0;
		_a1 = -2 * cos / a0;
		_a2 = (1 - alpha / a) / a0;
	}

	public float Process(float x)
	{
		var y = _b0 * x + _b1 * _x1 + _b2 * _x2 - _a1 * _y1 - _a2 * _y2;
		_x2 = _x1;
		_x1 = x;
		_y2 = _y1;
		_y1 = y;
		return y;
	}
}
