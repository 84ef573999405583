using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// A unit drawn as an ordered piece list: one model pool and one offset per piece.
    /// </summary>
    public sealed class DrawPiece
    {
        /// <summary>
        /// Pools and Offsets run in parallel: entry i of each describes piece i.
        /// </summary>
        public ModelPool[] Pools;
        public Matrix4x4[] Offsets;
        public bool[] Identity;
    }
}
