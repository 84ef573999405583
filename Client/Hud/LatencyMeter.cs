using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A smoothed readout of the round trip over the multiplayer channel.
    ///
    /// The raw value jitters, so the meter reports an exponential blend
    /// rather than the latest sample alone. Samples that are not finite or
    /// are negative are ignored; until the first valid sample the reading
    /// stays negative.
    /// </summary>
    public sealed class LatencyMeter
    {
        public const double BlendWeight = 0.35;
        public const double ProbeIntervalMs = 1000;

        public double Ms { get { return smoothed; } }

        double smoothed = -1;

        public void Sample(double roundTripMs)
        {
            // NaN fails every comparison, so it needs its own check here.
            if (double.IsNaN(roundTripMs) || double.IsInfinity(roundTripMs)
                || roundTripMs < 0) return;
            // The first valid sample seeds the reading directly; after that each sample moves it
            // 35% of the way. For example, 100 then 200 reads 135.
            smoothed = smoothed < 0 ? roundTripMs
                : smoothed + (roundTripMs - smoothed) * BlendWeight;
        }

        public void Reset() { smoothed = -1; }
    }
}
