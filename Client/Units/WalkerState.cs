using UnityEngine;

namespace Perimeter.Client.Units
{
    // One walker's presence on a ground entity: mutable per-structure state
    // for the rig, plus the few entity fields the emitters read.
    public sealed class WalkerState
    {
        public int Id;
        public WalkerLayout Layout;
        public WalkerSpec Spec;

        // Object-local pose.
        public float X;
        public float Z;
        public float Yaw;
        public float Fade;
        public float GroundY;

        public float PrevX;
        public float PrevZ;
        public float PrevYaw;

        // Air chassis: body altitude, ride height, clock and rotor phase.
        public float BodyWorldY;
        public float BodyRideY;
        public float AirClock;
        public float RotorSpin;

        // Body roll/pitch.
        public float RotX;
        public float RotZ;
        public float Gait;

        // Turret controller state.
        public float TurretYaw;
        public float TurretPitch;
        public float Spin;
        public float SpinRate;
        public float SpinHold;
        public bool HasAim;
        public float AimX;
        public float AimZ;
        public bool HasAimY;
        public float AimY;

        public bool[] TubesLoaded;
        public float[] TubeRise;

        // Visibility / cull state.
        public int Slot = -1;
        public bool Hidden;
        /// <summary>
        /// Set when the walker is out of view. A culled walker gets no rack or step until
        /// UncullWalker runs on its return.
        /// </summary>
        public bool Culled;

        // Recoil/refill timers owned by the firing presentation.
        public float RecoilAge = -1f;
        public float RefillTimer = -1f;
        /// <summary>
        /// Compared with the frame index each pass; a walker whose stamp lags the current frame is
        /// removed by the end-of-pass sweep.
        /// </summary>
        public int SeenFrame;

        public WalkerLegState[] Legs;
        public Vector3[] HardpointAim;
        public float[] HardpointYaw;
        public float[] HardpointPitch;

        // Compose matrices built this frame (structure-local space).
        public Matrix4x4[] Parts;
        public bool[] PartVisible;
    }
}
