/*
 * Declares rig records: role values, a draw pool entry with its part and model-space matrices,
 * muzzle data per part and barrel, and a broken-structure snapshot.
 */
using System;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Perimeter.Client.Structures
{
    public enum RigRole
    {
        Fixed,
        Spin,
        Stroke,

        /// <summary>
        /// Yaw jumps to 4, leaving 3 unused; Pitch becomes 5, so Rotor and Clip restate the
        /// sequence.
        /// </summary>
        Yaw = 4,
        Pitch,
        Rotor = 6,
        Clip = 7,
    }

    public struct RigPool
    {
        public DrawPool Pool;
        public Matrix4x4 LocalToModel;
        public int Part;
        public bool Band;

        public Matrix4x4 RestToModel;

        public bool Glow;

        public bool MachinePart;
    }

    public struct RigMuzzle
    {
        public int Part;
        public int Barrel;
        public Vector3 Tip, Axis;
    }

    public struct BrokenStructure
    {
        public int Id;
        public int Type;
        public ModelRig Rig;

        public Matrix4x4[] Matrices;

        public Vector4 Owner;
    }
}
