/*
 * Mutable client-side state for one unit: position and yaw, drive angles, targets, build and
 * charge progress, and its per-part pose arrays. UnitMuzzles reads Hidden, Unbuilt, SeenFrame,
 * Slot and Parts to place muzzle tips.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Units
{
    public sealed class UnitState
    {
        public int Id, Type;
        public UnitRigModel Model;
        public float X, Z, GroundY;
        public float Yaw;
        public float Phase;
        /// <summary>
        /// Infinite defaults make a new unit count as never having aimed or fired.
        /// </summary>
        public float LastAimTime = float.NegativeInfinity;
        public float SinceShot = float.PositiveInfinity;
        public readonly Dictionary<string, Vector3> MountTargets = new Dictionary<string, Vector3>();
        public bool Hidden;
        public readonly Dictionary<string, PartState> States = new Dictionary<string, PartState>();
        public bool StatesDirty = true;
        /// <summary>
        /// A muzzle lookup fails unless this equals UnitsState.FrameIndex.
        /// </summary>
        public int SeenFrame;                                  // last frame that carried this unit
        public string LastContents;

        public int Weapon; public string WeaponContents;
        public string LastHarvesters;
        public float Deck;

        public bool Unbuilt;
        public float BuildProgress;                            // 0..100
        public float Charge;                                   // 0..100

        public bool HasGunTarget;
        public Vector3 GunTarget;

        public bool HasBuildTarget;
        public Vector3 BuildTarget;

        public float[] JointAngles;                            // per joint, radians
        public float[] SpinAngles;                             // per spin part, radians
        public Quaternion[] AimQuats;                          // per aim part
        public float BeamerYaw;
        public float BeamerPitch;
        public float SuspensionPitch; public bool HasMotionSample; public float SampleX, SampleZ;
        public float SampleSpeed;
        public Matrix4x4[] Local;           // body-local pose per part
        /// <summary>
        /// Anchor part p reads index p + 1; an anchor with part -1 reads the root at index 0.
        /// </summary>
        public Matrix4x4[] Parts;           // world pose per part, root first — what muzzle tips read
        public bool[] PartVisible;
        public bool[] PartLit;
        /// <summary>
        /// -1 means no pool slot, so muzzle tips are read from Parts instead of the pooled job
        /// arrays.
        /// </summary>
        public int Slot = -1;
        public int OwnerSlot = -1;
    }
}
