using System.Collections.Generic;

namespace Perimeter.Client.Audio
{
    /// <summary>
    /// One timestamp per cue rather than one per trigger: five units catching fire at once is
    /// one roar, not five, and a cue that needs its own floor carries it in the catalogue.
    ///
    /// Stealing and stacking adjust *how loud* a voice is, not whether the next one is allowed to
    /// start, so either would leave the cooldown doing nothing whenever it was actually needed.
    /// </summary>
    public sealed class CooldownGate
    {
        public bool TryFire(int cue, double nowMs, double cooldownMs)
        {
            // Elapsed time equal to the cooldown fires, a zero cooldown never blocks, and a
            // refused call keeps the old stamp: at 100 ms, fires at 0 and 100 pass, 60 does not.
            if (_lastFiredMs.TryGetValue(cue, out double last) && nowMs - last < cooldownMs)
                return false;
            _lastFiredMs[cue] = nowMs;
            return true;
        }

        /// <summary>A new match must not inherit the last one's rate limits.</summary>
        public void Reset() => _lastFiredMs.Clear();

        private readonly Dictionary<int, double> _lastFiredMs = new Dictionary<int, double>();
    }
}
