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
}
