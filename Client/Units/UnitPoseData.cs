/*
 * Enums and plain structs for unit posing: per-unit core state, per-part rig data with drive kind,
 * lamp gate and joint target, per-part visibility and lamp flags, and per-type data.
 */
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Fixed is the zero value, so a default UnitPartData is a Fixed part.
    /// </summary>
    public enum DriveKind
    {
        Fixed,
        Yaw,
        Pitch,
        Joint,
        Spin,
        Slide,
        Aim,
    }

    /// <summary>
    /// Engines is the zero value, so parts left unset default to the Engines gate rather than to no
    /// gate.
    /// </summary>
    public enum LampGate
    {
        Engines,
        Building,
        Firing,
    }

    /// <summary>
    /// Backed by a byte to keep the field small inside UnitPartData; Any is the default value.
    /// </summary>
    public enum JointTarget : byte
    {
        Any,
        Build,
        Gun,
        Mount,
    }

    public struct PartState
    {
        public bool Visible;
        public bool HasLit;
        public bool Lit;
    }

    public struct UnitCore
    {
        public int TypeIndex;
        public float X, Z, GroundY, Yaw;
        public float Phase, Deck, SuspensionPitch;
        public bool HasMotionSample;
        public float SampleX, SampleZ, SampleSpeed;
        public float BeamerYaw, BeamerPitch;
        public float SinceShot;
        /// <summary>
        /// A float3 can't be null, so these flags tell a real target at the origin apart from
        /// having no target.
        /// </summary>
        public bool HasBuildTarget;
        public bool HasGunTarget;
        public float3 BuildTarget, GunTarget;
    }

    public struct UnitPartData
    {
        public int Parent;
        public DriveKind Kind;
        public LampGate Lamp;
        public int Axis;
        public Affine Rest;
        public float RestAngle, Rate, Travel, Min, Max;
        public bool HasActivity;
        /// <summary>
        /// These flags stand in for absent limits, since a float field can't be null.
        /// </summary>
        public bool HasMin;
        public bool HasMax;
        public bool TargetIsGun;
        public bool HasRestDir;
        public JointTarget Target;
        public float3 SlideAxis, Seat, AxisDir, RestDir;
    }

    public struct UnitTypeData
    {
        public int PartStart, PartCount;
        public int YawPart, PitchPart;
        public bool PitchRestAxisX;
        public bool GunGimbal;
        public bool HasJoint;
        public bool HasAim;
        public float TurretRate, Suspension, YawOffset;
        public float HoverBob, HoverRoll, HoverPitch;
    }
}
