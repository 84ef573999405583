using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A wave clock readout that rewrites its label only when its printed second changes. It
    /// counts to the next wave or to an intel slot, read off the shared <see cref="WaveClock"/>.
    /// </summary>
    public sealed class WaveCountdown
    {
        public enum Variant
        {
            /// <summary>The short form, for the radar intel line; rounded up to whole seconds.</summary>
            Short,

            /// <summary>The timer form (<c>MM:SS</c>), for the wave panels; rounded to the
            /// nearest second.</summary>
            Timer,
        }

        /// <summary>The <see cref="Source"/> that counts to the next wave rather than an intel
        /// slot.</summary>
        public const int WaveSource = int.MinValue;

        readonly UnityEngine.UIElements.Label label;
        readonly Variant variant;

        int source = WaveSource;
        /// <summary>
        /// A printed value is always at least 0 or long.MaxValue, so long.MinValue means nothing
        /// printed yet and the next Tick always writes.
        /// </summary>
        long lastShown = long.MinValue;

        public WaveCountdown(Label label, Variant variant)
        {
            this.label = label;
            this.variant = variant;
        }

        public Label Label => label;

        /// <summary>The clock being counted: <see cref="WaveSource"/> for the next wave, otherwise
        /// an intel slot (<see cref="WaveClock.Slot"/>). Changing it reprints at once rather than
        /// waiting out the old second.</summary>
        public int Source
        {
            get => source;
            set
            {
                if (source == value) return;
                source = value;
                lastShown = long.MinValue;
            }
        }

        /// <summary>Count down to the source and print it, once per change.</summary>
        public void Tick(WaveClock clock, double nowMs)
        {
            double remaining = source == WaveSource
                ? clock.RemainingWaveMs(nowMs)
                : clock.RemainingIntelMs(source, nowMs);
            // An infinite or NaN remainder maps to long.MaxValue, which Format prints as dashes.
            // Otherwise, for example, 1499.9 ms gives Timer floor(1.9999) = 1 and Short
            // ceil(1.4999) = 2. At -300 ms both clamp to 0.
            long next = double.IsInfinity(remaining) || double.IsNaN(remaining)
                ? long.MaxValue
                : variant == Variant.Timer
                    // The timer rounds to the nearest second, the short form rounds up; both
                    // clamp at zero.
                    ? System.Math.Max(0L, (long)System.Math.Floor(remaining / 1000.0 + 0.5))
                    : System.Math.Max(0L, (long)System.Math.Ceiling(remaining / 1000.0));

            // The label is written only when the printed second moves, not every frame.
            if (next == lastShown) return;

            lastShown = next;
            label.text = Format(next, variant);
        }

        /// <summary>Forget the printed second, so the next Tick prints even when it has not
        /// changed. The source is untouched: the next tick re-reads it and counts from there.</summary>
        public void Reset() => lastShown = long.MinValue;

        /// <summary>The printed form.</summary>
        public static string Format(long seconds, Variant variant)
        {
            // long.MaxValue means the clock has no finite remainder.
            if (seconds == long.MaxValue)
                return variant == Variant.Timer
                    ? "--:--"
                    : "-:--";
            return variant == Variant.Timer ? HudFormat.Timer(seconds) : HudFormat.Clock(seconds);
        }
    }
}
