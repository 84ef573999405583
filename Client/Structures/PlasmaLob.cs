using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The Plasma Cannon's mortar arc. Pure math.
    /// </summary>
    public static class PlasmaLob
    {
        /// <summary>
        /// Muzzle elevation for a shell to carry <paramref name="groundRange"/>
        /// elmos: lerp(0.21, 0.66, clamp01(range / 38)).
        /// </summary>
        public static float ElevationRad(float groundRange)
        {
            // Range 0 or less gives 0.21 rad, 38 or more gives 0.66. Range 19 gives a = 0.5, so
            // 0.435.
            float a = Mathf.Clamp01(groundRange / 38f);
            return Mathf.Lerp(0.21f, 0.66f, a);
        }
    }
}
