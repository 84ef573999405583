namespace Perimeter.Audio.Dsp;

/// <summary>
/// Eight-line feedback delay network with two diffusion stages. The caller owns its
/// memory; see Floats.
/// </summary>
public struct Reverb
{
	const float Tiny = 1e-15f;

	unsafe float* _lines;
	unsafe float* _diffuse;
	int _mask;
	int _diffuseMask;
	int _write;
	int _diffuseA;
	int _diffuseB;
	float _damp;
	unsafe fixed int _length[8];
	unsafe fixed float _gain[8];
	unsafe fixed float _low[8];
	unsafe fixed float _mix[8];

	/// <summary>Line length in samples at 44.1 kHz and scale 1.</summary>
	static float BaseLength(int line) => line switch
	{
		0 => 1933f,
		1 => 2143f,
		2 => 2473f,
		3 => 2767f,
		4 => 3217f,
		5 => 3557f,
		6 => 3907f,
		_ => 4127f,
	};

	/// <summary>
	/// Sized for the longest line (4127) at this rate and scale, plus a small margin. All eight
	/// lines share this size.
	/// </summary>
	public static int LineSize(float rate, float scale) => Dsp.NextPow2((int)(4127f * scale * rate / 44100) + 4);
	/// <summary>
	/// Room for diffusion delays up to 600 samples at 44.1 kHz.
	/// </summary>
	public static int DiffuseSize(float rate) => Dsp.NextPow2((int)(600f * rate / 44100) + 4);

	/// <summary>Floats of memory the reverb needs at this rate and scale.</summary>
	public static int Floats(float rate, float scale) => 8 * LineSize(rate, scale) + 2 * DiffuseSize(rate);

	/// <summary>
	/// memory must hold Floats(rate, scale) floats: eight lines of LineSize, then two diffusers of
	/// DiffuseSize. decay is the time in seconds for the tail to fall 60 dB; damp the corner in Hz
	/// of the lowpass inside each feedback path.
	/// </summary>
	public unsafe void Init(float* memory, float rate, float scale, float decay, float damp)
	{
		var lineSize = LineSize(rate, scale);
		var diffuseSize = DiffuseSize(rate);
		_lines = memory;
		_diffuse = memory + 8 * lineSize;
		_mask = lineSize - 1;
		_diffuseMask = diffuseSize - 1;
		_write = 0;
		_diffuseA = (int)(142f * rate / 44100);
		_diffuseB = (int)(379f * rate / 44100);
		_damp = Dsp.OnePole(damp, rate);
		for (int i = 0; i < 8; i++)
		{
			var length = (int)(BaseLength(i) * scale * rate / 44100);
			_length[i] = length;
			// A pass through a line of this length loses length / (decay * rate) of 60 dB.
			_gain[i] = (float)System.Math.Pow(10, -3d * length / (decay * rate));
			_low[i] = 0;
			// Signs in pairs (+ + - - + + - -): read one line apart they are orthogonal, which
			// decorrelates the two outputs.
			_mix[i] = (i & 2) == 0 ? 0.35f : -0.35f;
		}
	}

	/// <summary>One sample in, one stereo pair of the wet signal out.</summary>
	public unsafe void Process(float input, out float left, out float right)
	{
		// Two allpass diffusers smear the input before it reaches the lines.
		var a = _diffuse;
		var b = _diffuse + _diffuseMask + 1;
		var delayedA = a[(_write - _diffuseA) & _diffuseMask];
		var x = input - 0.6f * delayedA;
		a[_write & _diffuseMask] = x + Tiny;
		x = delayedA + 0.6f * x;
		var delayedB = b[(_write - _diffuseB) & _diffuseMask];
		var y = x - 0.6f * delayedB;
		b[_write & _diffuseMask] = y + Tiny;
		x = delayedB + 0.6f * y;

		var size = _mask + 1;
		float sum = 0;
		left = 0;
		right = 0;
		for (int i = 0; i < 8; i++)
		{
			var output = _lines[i * size + ((_write - _length[i]) & _mask)];
			_low[i] += (output - _low[i]) * _damp;
			sum += _low[i];
			left += _low[i] * _mix[i];
			right += _low[i] * _mix[(i + 1) & 7];
		}
		// Householder feedback: each line gets its own output less a quarter of the sum, which
		// keeps the energy of the loop and mixes every line into every other.
		var reflect = sum * 0.25f;
		for (int i = 0; i < 8; i++)
			_lines[i * size + _write] = x + (_low[i] - reflect) * _gain[i] + Tiny;
		_write = (_write + 1) & _mask;
	}
}
