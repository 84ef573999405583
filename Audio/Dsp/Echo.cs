/*
 * Delays a mono input on two cross-fed lines in caller-owned memory. Each line is read through a
 * one-pole lowpass at 2600 Hz, so the repeats alternate between left and right and grow darker as
 * they recirculate.
 */
namespace Perimeter.Audio.Dsp;

/// <summary>
/// Two-line feedback delay with a one-pole lowpass in each feedback path. Stereo
/// cross-feeds so the tap ping-pongs.
/// </summary>
public struct Echo
{
	unsafe float* _left;
	unsafe float* _right;
	int _mask;
	int _write;
	int _delay;
	float _lowLeft;
	float _lowRight;
	float _damp;

	/// <summary>
	/// A power of two that holds 0.4 s plus four samples. At 44.1 kHz, 17644 rounds up to 32768,
	/// and Init needs twice this.
	/// </summary>
	public static int Size(float rate) => Dsp.NextPow2((int)(0.4f * rate) + 4);

	public unsafe void Init(float* memory, float rate, float seconds)
	{
		var size = Size(rate);
		_left = memory;
		_right = memory + size;
		_mask = size - 1;
		_write = 0;
		_delay = (int)(seconds * rate);
		if (_delay > size - 2) _delay = size - 2;
		_damp = Dsp.OnePole(2600, rate);
	}

	public unsafe void Process(float input, float feedback, out float left, out float right)
	{
		var read = (_write - _delay) & _mask;
		_lowLeft += (_left[read] - _lowLeft) * _damp;
		_lowRight += (_right[read] - _lowRight) * _damp;
		left = _lowLeft;
		right = _lowRight;
		_left[_write] = input + _lowRight * feedback + 1e-15f;
		_right[_write] = _lowLeft * feedback + 1e-15f;
		_write = (_write + 1) & _mask;
	}
}
