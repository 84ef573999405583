/*
 * Renders short buffers at 48 kHz through a filtered sawtooth, a plucked string and a reverb. Each
 * buffer must hold only finite samples, must be audible yet bounded, and must come out
 * bit-identical when the same inputs are rendered again. Plucked and ReverbTail pin their managed
 * buffers with fixed, because Init takes a raw pointer that has to stay valid for the whole
 * render.
 */
using System;
using Perimeter.Audio.Dsp;
using Xunit;

namespace Perimeter.Tests
{
	public unsafe class DspTests
	{
		const float Rate = 48000f;

		/// <summary>
		/// Any NaN or infinity fails. The peak must lie between 0.001 and bound, so a silent buffer
		/// fails just as an overloaded one does.
		/// </summary>
		static void AssertBoundedAndAudible(float[] samples, float bound)
		{
			float peak = 0f;
			foreach (float s in samples)
			{
				Assert.False(float.IsNaN(s) || float.IsInfinity(s));
				peak = MathF.Max(peak, MathF.Abs(s));
			}
			Assert.InRange(peak, 1e-3f, bound);
		}

		static float[] FilteredSaw()
		{
			// 4800 samples at 48000 Hz is 0.1 s.
			var output = new float[4800];
			float phase = 0f;
			var filter = new Svf();
			float g = Dsp.FilterG(800f, Rate);
			for (int i = 0; i < output.Length; i++)
			{
				filter.Process(Dsp.Saw(ref phase, Dsp.Hz(45) / Rate), g, 0.7f);
				output[i] = filter.Low;
			}
			return output;
		}

		static float[] Plucked(uint seed)
		{
			// The delay memory is sized from the rate and stays pinned while Next runs; 9600
			// samples is 0.2 s.
			var memory = new float[PluckString.Size(Rate)];
			var output = new float[9600];
			fixed (float* m = memory)
			{
				var s = new PluckString();
				s.Init(m, memory.Length);
				s.Pluck(Dsp.Hz(57), Rate, 0.8f, 1.5f, 0.5f, Dsp.OnePole(4000f, Rate));
				for (int i = 0; i < output.Length; i++) output[i] = s.Next(ref seed);
			}
			return output;
		}

		static float[] ReverbTail(float decay)
		{
			var memory = new float[Reverb.Floats(Rate, 1f)];
			var output = new float[24000];
			fixed (float* m = memory)
			{
				var r = new Reverb();
				r.Init(m, Rate, 1f, decay, 5000f);
				for (int i = 0; i < output.Length; i++)
				{
					// A single unit impulse at sample 0 followed by silence makes the output the
					// impulse response; 24000 samples is 0.5 s.
					r.Process(i == 0 ? 1f : 0f, out float left, out float right);
					output[i] = left + right;
				}
			}
			return output;
		}

		[Fact]
		public void OscillatorThroughFilterIsBoundedAndRepeatable()
		{
			float[] a = FilteredSaw();
			AssertBoundedAndAudible(a, 2f);
			Assert.Equal(a, FilteredSaw());
		}

		[Fact]
		public void PluckedStringRingsAndDiesFromItsSeed()
		{
			float[] a = Plucked(12345u);
			AssertBoundedAndAudible(a, 2f);
			Assert.Equal(a, Plucked(12345u));
			Assert.NotEqual(a, Plucked(999u));
			float early = 0f, late = 0f;
			for (int i = 0; i < 2000; i++) { early += MathF.Abs(a[i]); late += MathF.Abs(a[a.Length - 1 - i]); }
			Assert.True(late < early);
		}

		[Fact]
		public void ReverbTailFollowsItsDecayTime()
		{
			float[] longTail = ReverbTail(2.6f);
			AssertBoundedAndAudible(longTail, 2f);
			Assert.Equal(longTail, ReverbTail(2.6f));
			// Energy sums only the second half, 0.25 s to 0.5 s. There the 0.3 s decay must keep
			// under 1% of the 2.6 s decay's energy.
			float Energy(float[] s) { float e = 0f; for (int i = s.Length / 2; i < s.Length; i++) e += s[i] * s[i]; return e; }
			Assert.True(Energy(ReverbTail(0.3f)) < Energy(longTail) * 0.01f);
		}
	}
}
