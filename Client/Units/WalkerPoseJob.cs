/*
 * Plain data for walker posing: per-type layout and motion tuning, per-leg geometry, per-hardpoint
 * limits, and per-walker, per-mount and per-leg running state. WalkerLegData repeats
 * WalkerLegSpec's field names, and WalkerTypeData's slot fields repeat WalkerLayout's offset
 * names.
 */
using Unity.Mathematics;

namespace Perimeter.Client.Units
{
    public struct WalkerLegData
    {
        public float hipX, hipY, hipZ, azimuth;
        public float reach, phase, strideBase;
        public float femurLength, tibiaLength;
    }

    public struct WalkerHardpointData
    {
        public float3 Mount, SpinnerPivot;
        public float MaxDepressionRad, MaxElevationRad, RestPitchRad;
        public int SpinnerSlot;   // -1 when the hardpoint has no spinner
    }

    /// <summary>
    /// LegBase, WeaponSlot, SpinnerSlot, RotorBase, RackBase and HardpointBase carry WalkerLayout's
    /// offset names; in WalkerLayout, WeaponSlot and SpinnerSlot are -1 when that piece is absent.
    /// </summary>
    public struct WalkerTypeData
    {
        public int LegStart, LegCount;
        public int HubStart, HubCount;
        public int SeatStart, SeatCount;
        public int SlotCount;
        public int LegBase, WeaponSlot, SpinnerSlot, RotorBase, RackBase;
        public int HardpointStart, HardpointCount, HardpointBase;

        public bool HasAir;
        public bool HasWeapon;
        public bool RackOnWeapon;
        public bool HasLaunchPitch;
        /// <summary>
        /// Suffixes name the units: Rad for radians, RadPerS for radians per second, S for seconds.
        /// </summary>
        public float LaunchPitchRad;

        public float BodyRestY, BobAmp, RackRise;
        public float3 WeaponMount, SpinnerPivot;
        public float RotorSpinRadPerS;
        public float AirBobAmp, BobPeriodS, Altitude, TiltPerSpeed, MaxTiltRad;
    }

    public struct WalkerCore
    {
        public int TypeIndex;
        public float X, Z, Yaw, Fade, GroundY;
        public float PrevX, PrevZ, PrevYaw;
        public float BodyWorldY, BodyRideY;
        public float RecoilAge, AirClock, RotorSpin;
        public float RotX, RotZ, Gait;
        public float TurretYaw, TurretPitch;
        public float Spin, SpinRate, SpinHold;
        /// <summary>
        /// HasAim and HasAimY flag whether AimX/AimZ and AimY hold a value, since floats can't be
        /// null.
        /// </summary>
        public bool HasAim;
        public bool HasAimY;
        public float AimX, AimZ, AimY;
    }

    public struct WalkerMountState
    {
        public float Yaw, Pitch;
        public bool HasAim;
        public float AimX, AimZ;
    }

    public struct WalkerLegState
    {
        public float Phase;
        public float PlantWorldX, PlantWorldZ, PlantY;
        public float LiftWorldX, LiftWorldZ, LiftY;
        public float LandY;
        public bool WasSwinging;
    }
}
