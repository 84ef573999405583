/*
 * Plain value structs for foundry posing: per-instance core state, per-part rig data with a drive
 * kind, and per-type data with PartStart and PartCount fields beside scale and airborne settings.
 */
using Perimeter.Client.Packed;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Fixed is the zero value, so a default-initialized FoundryPartData has a Fixed drive.
    /// </summary>
    public enum FoundryDrive
    {
        Fixed,
        Yaw,
        Pitch,
        Spin,
        Door,
    }

    public struct FoundryCore
    {
        public int TypeIndex;
        public int Id;
        public float X, Y, Z, Yaw, Fade;
        public bool HasSample;
        public float SampleX, SampleZ, SampleSpeed;
        public float Pitch, Bank;
        public float LastShot, RecoilAge;
        public FlightState Flight;
    }

    public struct FoundryPartData
    {
        public int Parent;
        public FoundryDrive Drive;
        public int Axis;
        public Affine Bind;
        public float Rest, Min, Max, OpenAngle;
        public bool Rotor;
        public int Bomb;
        public int Missile;
    }

    public struct FoundryTypeData
    {
        public int PartStart, PartCount;
        public float Scale;
        public bool Airborne;
        public float TurretRate, Suspension, DefaultAltitude;
    }
}
