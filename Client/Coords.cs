using UnityEngine;

namespace Perimeter.Client
{
    /// <summary>
    /// Simulation and world coordinates to the engine's. World coordinates are the simulation's
    /// moved half a cell, so cell centres fall on halves; the engine's x is the mirror of world x,
    /// and world y (the ground plane's second axis) is the engine's z.
    /// </summary>
    public static class Coords
    {
        /// <summary>A world point (x, height, z) in engine space.</summary>
        public static Vector3 WorldToUnity(float x, float height, float z) => new Vector3(-x, height, z);

        /// <summary>A simulation point (x, y) at <paramref name="height"/> in engine space.</summary>
        public static Vector3 ToUnity(float x, float y, float height) => WorldToUnity(x + 0.5f, height, y + 0.5f);

        /// <summary>A simulation yaw in radians (0 faces +y, turning toward +x) as an engine rotation.
        /// The mirror turns it the other way.</summary>
        public static Quaternion YawToUnity(float yaw) => Quaternion.AngleAxis(-yaw * Mathf.Rad2Deg, Vector3.up);

        /// <summary>A footprint rotation in quarter turns as an engine rotation. The simulation turns
        /// footprints by a negative angle, which the mirror makes positive.</summary>
        public static Quaternion RotToUnity(int rot) => Quaternion.Euler(0f, rot * 90f, 0f);
    }
}
