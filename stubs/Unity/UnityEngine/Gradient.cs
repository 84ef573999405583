// Stand-in for the engine's Gradient and its keys: keeps the keys and evaluates them.
using System;

namespace UnityEngine
{
	public enum GradientMode { Blend, Fixed, PerceptualBlend }

	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;
		public GradientColorKey(Color col, float time) { color = col; this.time = time; }
	}

	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;
		public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
	}

	[Serializable]
	public class Gradient
	{
		public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
		public GradientMode mode { get; set; }

		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
		{
			this.colorKeys = (GradientColorKey[])colorKeys.Clone();
			this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
		}

		public Color Evaluate(float time)
		{
			Color c = Pick(colorKeys.Length, i => colorKeys[i].time, i => (Vector4)colorKeys[i].color, time);
			c.a = Pick(alphaKeys.Length, i => alphaKeys[i].time, i => new Vector4(alphaKeys[i].alpha, 0f, 0f, 0f), time).x;
			return c;
		}

		Vector4 Pick(int n, Func<int, float> at, Func<int, Vector4> value, float t)
		{
			if (n == 0) return Vector4.one;
			if (t <= at(0)) return value(0);
			for (int i = 1; i < n; i++)
			{
				if (t > at(i)) continue;
				// PerceptualBlend falls through to plain linear blending, while Unity blends that
				// mode in a perceptual colour space.
				if (mode == GradientMode.Fixed) return value(i);
				float span = at(i) - at(i - 1);
				return Vector4.Lerp(value(i - 1), value(i), span > 0f ? (t - at(i - 1)) / span : 1f);
			}
			return value(n - 1);
		}
	}
}
