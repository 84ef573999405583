/*
 * Turns a UnitRigSpec's string-coded parts into parallel per-part arrays (drive kind, lamp gate,
 * axis index, rest matrix), all indexed like spec.parts. This happens once, in the constructor, so
 * per-frame code reads enums, ints and matrices instead of strings. It also records the first yaw
 * and pitch parts, whether any part has a state key, a joint or an aim drive, and whether
 * `gun.muzzle` rides the pitch part. Turret rate and suspension come from UnitRigData by type.
 */
using System.Linq;
using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>A unit rig model's per-part drive kinds, lamp gates, axes and rest matrices, built once from its spec.</summary>
    public sealed class UnitRigModel
    {
        public readonly UnitRigSpec Spec;
        public readonly int Type;
        public readonly int PartCount;
        public readonly DriveKind[] Kind;
        public readonly LampGate[] Lamp;
        public readonly int[] Axis;                  // 0=x 1=y 2=z
        public readonly Matrix4x4[] Rest;
        public readonly int YawPart, PitchPart;      // first yaw and first pitch part, -1 if none
        public readonly bool PitchRestAxisX;
        public readonly bool GunGimbal;              // a `gun.muzzle` anchor hangs off the pitch part
        public readonly float TurretRate;
        public readonly float Suspension;
        public readonly bool HasStates, HasJoint, HasAim;

        /// <summary>
        /// Default slew passed to UnitRigData.TurretRate: π rad/s, a half turn per second.
        /// </summary>
        private const float GunSlewRadPerS = 3.1415927f;

        public UnitRigModel(UnitRigSpec spec, int type)
        {
            Spec = spec; Type = type;
            TurretRate = UnitRigData.TurretRate(type, GunSlewRadPerS);
            Suspension = UnitRigData.Suspension(type);
            PartCount = spec.parts.Length;
            Kind = new DriveKind[PartCount];
            Lamp = new LampGate[PartCount];
            Axis = new int[PartCount];
            Rest = new Matrix4x4[PartCount];
            YawPart = -1; PitchPart = -1;
            for (int i = 0; i < PartCount; i++)
            {
                var p = spec.parts[i];
                // Any unrecognised kind, including the empty default, becomes Fixed.
                Kind[i] = p.kind switch
                {
                    "yaw" => DriveKind.Yaw,
                    "pitch" => DriveKind.Pitch,
                    "joint" => DriveKind.Joint,
                    "spin" => DriveKind.Spin,
                    "slide" => DriveKind.Slide,
                    "aim" => DriveKind.Aim,
                    _ => DriveKind.Fixed,
                };
                // Anything but "building" or "firing", including an empty string, gates on
                // engines.
                Lamp[i] = p.lit == "building" ? LampGate.Building : p.lit == "firing" ? LampGate.Firing : LampGate.Engines;
                // Only the listed overrides change an axis: a pitch part with axis "y" still gets
                // 0 (x), and a joint with "z" gets 1 (y).
                Axis[i] = Kind[i] switch
                {
                    DriveKind.Yaw => 1,
                    DriveKind.Pitch => p.axis == "z" ? 2 : 0,
                    DriveKind.Joint => p.axis == "x" ? 0 : 1,
                    DriveKind.Spin => p.axis == "z" ? 2 : p.axis == "x" ? 0 : 1,
                    _ => 1,
                };
                Rest[i] = RigMath.Compose(p.position, p.rotation.normalized, p.scale);
                if (Kind[i] == DriveKind.Yaw && YawPart < 0) YawPart = i;
                // Only the first pitch part's restAxis is read; later pitch parts' values are
                // ignored.
                if (Kind[i] == DriveKind.Pitch && PitchPart < 0) { PitchPart = i; PitchRestAxisX = p.restAxis == "x"; }
                if (!string.IsNullOrEmpty(p.stateKey)) HasStates = true;
                if (Kind[i] == DriveKind.Joint) HasJoint = true;
                if (Kind[i] == DriveKind.Aim) HasAim = true;
            }
            // Runs after the loop because it needs PitchPart resolved.
            foreach (var anchor in spec.anchors)
                if (anchor.name == "gun.muzzle" && PitchPart >= 0 && anchor.part == PitchPart) GunGimbal = true;
        }
    }
}
