namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The minimap readout: the current magnification as a stateless
    /// projection of the camera's view height.
    /// </summary>
    public static class ZoomMeter
    {
        /// <summary>
        /// The zoom ratio. When the view height is not a positive finite
        /// number there is nothing to divide by, and the caller's previous
        /// reading is kept.
        /// </summary>
        public static double Ratio(float viewHeight, double previous)
        {
            // The negated comparison also rejects NaN, because NaN > 0 is false.
            if (!(viewHeight > 0f) || float.IsInfinity(viewHeight)) return previous;
            // For example, a view height of 56 gives 1 and a height of 28 gives 2.
            return 56f / viewHeight;
        }
    }
}
