using System;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// Monotonic clock for HUD logic. Playback, cooldowns, and animation code
    /// must not depend on wall-clock changes or UI framework timers.
    /// </summary>
    public interface IHudClock
    {
        /// <summary>
        /// Time as a double in milliseconds.
        /// </summary>
        double NowMs { get; }
    }

    /// <summary>Cancelable one-shot timer seam, kept separate from UI Toolkit.</summary>
    public interface IHudTimer
    {
        /// <summary>
        /// The returned handle is the only way to Cancel this callback.
        /// </summary>
        int Schedule(double delayMs, Action callback);
        void Cancel(int handle);
    }
}
