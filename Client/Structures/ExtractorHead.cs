using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// The Plasma Extractor's head alignment, shared between the publish
    /// (<c>ExtractorHeadYaw</c>) and the inspect/build preview.
    /// </summary>
    public static class ExtractorHead
    {
        /// <summary>How far the drill clears the beam while the arm comes down.</summary>
        public const float BurnHeight = 0.45f;

        /// <summary>Max head traverse, rad/s.</summary>
        public const float TraverseRate = 4f;

        /// <summary>The yaw that points the head's +z along the beam. The axis is folded to the upright direction by its sign.</summary>
        public static float Yaw(Vector3 local, Vector3 axis)
        {
            // A downward axis mirrors the local x, so a flipped axis gives the same yaw as an
            // upright one.
            var horizontal = axis.y < 0f ? -local.x : local.x;
            // Atan2(x, z) measures from +z toward +x: x = 1, z = 1 gives π/4.
            return Mathf.Atan2(horizontal, local.z);
        }
    }
}
