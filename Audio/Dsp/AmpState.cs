namespace Perimeter.Audio.Dsp;

/// <summary>
/// Overdrive gain stage: a DC blocker, an asymmetric clipping curve applied at the
/// sample and at the midpoint to the previous one, a speaker low-pass, and a
/// band-pass tone stage made of two one-pole low-passes.
/// </summary>
public struct AmpState
{
	float _pre;
	float _last;
	float _top;
	float _low;
	Svf _cab;

	/// <summary>
	/// Asymmetric clipping curve: a biased soft clip, limited to -1..1, then a cubic knee.
	/// </summary>
	static float Shape(float x)
	{
		// SoftClip(0.25) = 0.2, so zero input still maps to zero after the bias.
		var clipped = (Dsp.SoftClip(x + 0.25f) - 0.2f) * 2.2f;
		if (clipped > 1) clipped = 1;
		if (clipped < -1) clipped = -1;
		// At ±1 the cubic reaches ±1 with zero slope, so the knee meets the limit smoothly.
		return 1.5f * clipped - 0.5f * clipped * clipped * clipped;
	}

	/// <summary>
	/// <paramref name="preCoef"/> sets the DC blocker, <paramref name="cabG"/> is the
	/// speaker low-pass's filter coefficient, and the tone's two coefficients are
	/// one-pole low-passes whose difference is the output band.
	/// </summary>
	public float Process(float x, float gain, float preCoef, float cabG, float topCoef, float lowCoef)
	{
		_pre += (x - _pre) * preCoef;
		// Subtracting a slow low-pass of the input removes DC before the curve.
		var input = x - _pre;
		var half = 0.5f * (input + _last);
		_last = input;
		// Averaging the curve at the sample and at the midpoint with the previous input smooths
		// the clipped output.
		var distorted = 0.5f * (Shape(half * gain) + Shape(input * gain));
		// Fixed damping of 0.9 for the speaker low-pass.
		_cab.Process(distorted, cabG, 0.9f);
		_top += (_cab.Low - _top) * topCoef;
		_low += (_top - _low) * lowCoef;
		// The difference of the two low-passes is the band between their cutoffs.
		return _top - _low;
	}
}
