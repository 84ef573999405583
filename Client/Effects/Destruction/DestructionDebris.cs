using UnityEngine;

namespace Perimeter.Client.Effects.Destruction
{
    /// <summary>
    /// One falling shard.
    /// </summary>
    public struct DebrisBody
    {
        /// <summary>
        /// A default body starts unsettled, with no bounces and no rest pose.
        /// </summary>
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public Vector3 Velocity, Spin;
        public Vector3 Half;
        public int Bounces;
        public bool Settled;
        /// <summary>
        /// Resting pose, valid once <see cref="HasRest"/> is set.
        /// </summary>
        public bool HasRest;
        public Quaternion RestRotation;
    }

    /// <summary>
    /// Ground query for motion: the ground height under a local point.
    /// </summary>
    public delegate float HeightAt(float x, float z);

    /// <summary>
    /// The debris detail setting.
    /// </summary>
    public enum DestructionQuality : byte
    {
        /// <summary>
        /// Full is zero, so a default or unset setting means full detail.
        /// </summary>
        Full = 0,
        Large = 1,
        Off = 2,
    }
}
