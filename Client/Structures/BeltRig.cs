/*
 * Defines the belt mesh shapes and a part record that pairs a mesh and submesh index with a
 * transform matrix.
 */
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    public enum BeltMeshShape
    {
        Straight,
        Corner,
        CornerReverse,
        Merger,
        Tee,
        TeeReverse,
        Cross,
        Outlet,
        Inlet,

        /// <summary>
        /// Count follows Inlet, so it equals nine, the number of shapes.
        /// </summary>
        Count,
    }

    public struct ShapePart
    {
        public Mesh Mesh;
        public int Submesh;
        public Matrix4x4 Matrix;
    }
}
