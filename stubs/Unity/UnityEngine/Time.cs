// Stand-in for the engine's Time: frame count and clocks stepped by the player loop.
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		static readonly Stopwatch Clock = Stopwatch.StartNew();

		public static int frameCount { get; internal set; }
		public static float deltaTime { get; internal set; } = 1f / 60f;
		public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
		/// <summary>
		/// Unity smooths this over recent frames, but this stub returns the current deltaTime
		/// unchanged.
		/// </summary>
		public static float smoothDeltaTime => deltaTime;
		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static double timeAsDouble => time;
		public static double unscaledTimeAsDouble => unscaledTime;
		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		public static float maximumDeltaTime { get; set; } = 0.3333333f;
		public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
		public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

		internal static void Advance(float unscaled)
		{
			frameCount++;
			unscaledDeltaTime = unscaled;
			deltaTime = System.Math.Min(unscaled, maximumDeltaTime) * timeScale;
			unscaledTime += unscaled;
			time += deltaTime;
		}
	}
}
