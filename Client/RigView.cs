using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UI = UnityEngine.UIElements;

namespace Perimeter.Client
{
    public enum IconGroup
    {
        Structure = 0,
        Unit = 1,
        Enemy = 2,
        Item = 3,
        Need = 4,
        Ping = 5,
        Hud = 6,
    }

    public enum NeedIcon
    {
        Item = 0,
        Power = 1,
        Depot = 2,
        Builder = 3,
        Mass = 4,
        Output = 5,
        Node = 6,
        Off = 7,
    }

    public enum PartRole
    {
        Fixed = 0,
        Spin = 1,    // continuous axis rotation
        Stroke = 2,  // axis slide by a cosine offset
        Yaw = 3,
        Pitch = 4,
        Aim = 5,
        Slide = 6,
        Joint = 7,
        Rotor = 8,
        Leg = 9,
        WalkerPiece = 10,
        PowerNode = 11, // a power node's own part: structures made only of these keep their lamps lit unpowered
    }

    /// <summary>One packed model mesh with its matrix.</summary>
    public struct PosedMesh
    {
        public Mesh Mesh;
        public int Submesh;
        public Matrix4x4 Matrix;
    }

    public static class RigPoses
    {
        public delegate bool MeshSource(int id, List<PosedMesh> into);
        public delegate bool MuzzleSource(int id, int mount, int barrel, out Vector3 tip, out Vector3 axis);
        public delegate bool PointSource(int id, int index, out Vector3 unity);

        /// <summary>Packed meshes for a unit instance.</summary>
        public static MeshSource UnitMeshes;
        /// <summary>The same, for a structure instance.</summary>
        public static MeshSource StructureMeshes;
        /// <summary>Emitter count for a unit id.</summary>
        public static Func<int, int> EmitterCount;
        /// <summary>An emitter's point in Unity space.</summary>
        public static PointSource Emitter;
        /// <summary>Aims a builder at a world point.</summary>
        public static Action<int, Vector3> AimBuilder;
        /// <summary>Drop a builder's aim pose.</summary>
        public static Action<int> ClearBuilder;
        public const int MainGun = -1, Rack = -2;

        /// <summary>A mount's barrel muzzle: its tip and axis.</summary>
        public static MuzzleSource UnitMuzzle;

        /// <summary>glResource's node ids are FNV-1a-32 hashes of the node name.</summary>
        public static int NameHash(string ascii)
        {
            // FNV-1a 32-bit offset basis; 16777619 is the FNV prime.
            var hash = 0x811C9DC5u;
            for (var i = 0; i < ascii.Length; i++)
            {
                // Only the low byte of each char is hashed, so non-ASCII names hash differently
                // from their UTF-8 bytes.
                hash ^= (byte)ascii[i];
                hash *= 16777619u;
            }
            // The cast keeps the 32 bits, so hashes above int.MaxValue come out negative.
            return unchecked((int)hash);
        }

        /// <summary>The packed meshes for a catalog instance, unit then structure sources.</summary>
        public static bool Collect(int id, List<PosedMesh> into) =>
            (UnitMeshes != null && UnitMeshes(id, into)) || (StructureMeshes != null && StructureMeshes(id, into));
    }
}
