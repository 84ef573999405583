using System;
using Perimeter.Protocol;

namespace Perimeter.Client.Hud
{
    /// The status line's FPS read: exponentially smoothed in TIME, so one outlier frame cannot move
    /// the read. SmoothingSeconds is the time constant of the blend.
    public sealed class FrameMeter
    {
        public const double SmoothingSeconds = 0.5;
        double smoothed;
        public double Fps => smoothed;

        /// The blend itself, testable without Unity. A non-positive dt leaves the read unchanged.
        public static double Blend(double previousFps, double dtSeconds)
        {
            // The negated test also catches NaN.
            if (!(dtSeconds > 0)) return previousFps;
            double instant = 1.0 / dtSeconds;
            // A reset read of 0 is replaced outright by the first instant value.
            if (previousFps <= 0) return instant;            // first sample seeds the read
            // Alpha follows elapsed time, so the frame rate does not change the smoothing window:
            // at 1/60 s alpha is about 0.033, and a single 100 ms frame gives 0.18, moving a 60
            // fps read to about 51.
            double alpha = 1.0 - Math.Exp(-dtSeconds / SmoothingSeconds);
            return previousFps + (instant - previousFps) * alpha;
        }

        public void Sample(double dtSeconds) => smoothed = Blend(smoothed, dtSeconds);
        public void Reset() => smoothed = 0;
    }
}
