using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The trunk line's power width curve.
    /// </summary>
    public static class PowerTrunk
    {
        /// <summary>
        /// Equals PowerLineSystem.TrunkWidthMin, so live and dead minimum widths match.
        /// </summary>
        private const float WidthMin = 0.06f; // the width at or below FlowMin, in tiles
        private const float WidthMax = 0.34f; // the width at or above FlowMax, in tiles

        // The flow span the width curve sweeps; flows outside it clamp to the end widths.
        private const float FlowMin = 15f;
        private const float FlowMax = 200f;
        private const float Curve = 0.6f; // the curve exponent
        private const int Steps = 24; // quantisation steps

        /// <summary>
        /// The line width in tiles for a flow: the clamped, curved and quantised flow mapped between
        /// the minimum and maximum widths. A NaN or infinite flow reads as the minimum width.
        /// </summary>
        public static float Width(float flow)
        {
            if (float.IsNaN(flow) || float.IsInfinity(flow)) return WidthMin;
            float t = Mathf.Clamp01((flow - FlowMin) / (FlowMax - FlowMin));
            // A flow of 107.5 gives t = 0.5 and 0.5^0.6 ≈ 0.660. Times 24 that is 15.8, which
            // rounds to 16, so 16/24 and a width of about 0.247. There are at most 25 distinct
            // widths.
            float curved = Mathf.Round(Mathf.Pow(t, Curve) * Steps) / Steps;
            return WidthMin + (WidthMax - WidthMin) * curved;
        }
    }
}
