/*
 * Turns a snapshot of match state into a music intensity between 0 and 1 and picks the stinger for
 * a change between two snapshots. Target chooses the goal level, Wave scales it by wave number,
 * sub-wave progress, lull and enemy count, and Step eases the current level toward that goal each
 * frame.
 */
namespace Perimeter.Client.Audio {
    public static class MusicIntensity {
        public const string BetweenWaves = "betweenWaves";
        public const string Lull = "lull";
        public const float Calm = 0.08f;
        public const float Defeat = 0.03f;
        public const float CountdownSeconds = 20f;
        public const float CountdownRise = 0.22f;
        public const float WaveBase = 0.45f;
        public const float WaveSpan = 0.4f;
        public const float SubWaveSpan = 0.1f;
        public const float LullDrop = 0.08f;
        public const float CrowdSpan = 0.1f;
        public const int CrowdFull = 200;
        public const float RiseSeconds = 2f;
        public const float FallSeconds = 8f;
        public const float BossFloor = 0.92f;
        public const string VictoryOutcome = "victory";
        public const string DefeatOutcome = "defeat";

        /// <summary>
        /// The order of checks sets priority: an outcome change wins, then a new defeat, then any
        /// defeat or set outcome silences everything else, then a boss starting, then entering or
        /// leaving the between-waves phase. The defeat stinger plays for whichever of the flag or
        /// the defeat outcome arrives first, and not again for the other.
        /// </summary>
        public static MusicStinger Stinger(in MusicInput previous, in MusicInput next) {
            if (string.IsNullOrEmpty(previous.Phase) || string.IsNullOrEmpty(next.Phase))
                return MusicStinger.None;
            if (next.Outcome != previous.Outcome) {
                if (next.Outcome == VictoryOutcome)
                    return MusicStinger.Victory;
                if (next.Outcome == DefeatOutcome)
                    return previous.Defeated ? MusicStinger.None : MusicStinger.Defeat;
            }
            if (next.Defeated && !previous.Defeated)
                return next.Outcome == DefeatOutcome ? MusicStinger.None : MusicStinger.Defeat;
            if (next.Defeated || !string.IsNullOrEmpty(next.Outcome))
                return MusicStinger.None;
            if (next.BossActive && !previous.BossActive)
                return MusicStinger.Boss;
            var wasBetween = previous.Phase == BetweenWaves;
            var isBetween = next.Phase == BetweenWaves;
            if (wasBetween && !isBetween)
                return MusicStinger.WaveStart;
            if (!wasBetween && isBetween)
                return MusicStinger.WaveCleared;
            return MusicStinger.None;
        }

        public static float Target(in MusicInput input) {
            if (input.Defeated || input.Outcome == DefeatOutcome)
                return Defeat;
            if (input.Outcome == VictoryOutcome)
                return Calm;
            if (input.BossActive && !string.IsNullOrEmpty(input.Phase))
                return System.Math.Max(BossFloor, Wave(in input));
            // Between waves the level climbs linearly over the last 20 seconds: 5 seconds left
            // gives 0.08 + 0.22 × 0.75 = 0.245, while 0 seconds, or 20 and more, stays at Calm.
            if (string.IsNullOrEmpty(input.Phase) || input.Phase == BetweenWaves)
                return input.SecondsUntilWave is > 0f and < CountdownSeconds
                    ? Calm + CountdownRise * (1f - input.SecondsUntilWave / CountdownSeconds)
                    : Calm;
            return Wave(in input);
        }

        private static float Wave(in MusicInput input) {
            // Example: wave 8, sub-wave index 1 of 4, lull phase and 100 enemies give 0.45 + 0.2 +
            // 0.05 − 0.08 + 0.05 = 0.67, and the sum is clamped to 0..1.
            var progress = System.Math.Min(1f, System.Math.Max(0, input.WaveNumber) / 16f);
            var value = WaveBase + WaveSpan * progress;
            if (input.SubWaveCount > 0)
                value += SubWaveSpan * System.Math.Min(1f, (input.SubWaveIndex + 1f) / input.SubWaveCount);
            if (input.Phase == Lull)
                value -= LullDrop;
            value += CrowdSpan * System.Math.Min(1f, System.Math.Max(0, input.EnemiesAlive) / (float)CrowdFull);
            return System.Math.Min(1f, System.Math.Max(0f, value));
        }

        public static float Step(float current, float target, float dt) {
            if (dt <= 0 || float.IsNaN(dt))
                return current;
            // Exponential easing that does not depend on frame rate: rising uses a 2-second time
            // constant and falling 8, so 2 seconds of rising closes about 63% of the gap.
            var rate = target > current ? RiseSeconds : FallSeconds;
            return current + (target - current) * (1 - (float)System.Math.Exp(-dt / rate));
        }
    }
}
