using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>Motion readout for one unit type.</summary>
    [Serializable] public class MotionRow
    {
        /// <summary>
        /// JsonUtility matches fields by name, so renaming a field here or in the other records
        /// stops its key from loading.
        /// </summary>
        public int type;
        public string profile;
        public float turretRate;
        public float suspension;
    }

    /// <summary>A flyer's formation altitude.</summary>
    [Serializable] public class AircraftRow
    {
        public int type;
        public float altitude;
    }

    /// <summary>
    /// One body of a foundry unit. `drive` names how the part moves; the
    /// geometry is looked up in the unit's own model by node name.
    /// </summary>
    [Serializable] public class FoundryPartSpec
    {
        public string node;
        public int parent;
        public string drive;
        public string axis;        // the axis the drive turns about
        public float rest;         // the yaw/pitch rest angle
        public float min;
        public float max;          // the gimbal arc
        public int mount;          // which muzzle a gimbal seeks
        public int missile;        // which missile a rack turns past
        public int bomb;           // which bomb a rack hangs
        public float openAngle;    // a bomb bay's open angle
        public float[] bind;       // the bind transform, m00..m33
        public bool hasGeometry;
    }

    /// <summary>
    /// A muzzle's rig-local point and the body part it rides.
    /// </summary>
    [Serializable] public class FoundryMuzzleSpec
    {
        public int part;
        public int mount;
        public SpecVector point;
    }

    [Serializable] public class FoundrySpec
    {
        public int type;
        public string name;
        public string model;       // the model folder (Resources/PerimeterModels/<model>)
        public float scale;
        public bool airborne;      // a flyer, which settles on a level rather than the ground
        public float height;
        public FoundryPartSpec[] parts;
        public FoundryMuzzleSpec[] muzzles;
    }

    /// <summary>A Warden's charge window.</summary>
    [Serializable] public class WardenChargeRange
    {
        public float lo;
        public float hi;
    }

    /// <summary>The whole json, mirroring JsonUtility's array-wrapper shape.</summary>
    [Serializable] internal class UnitRigFile
    {
        public MotionRow[] motion;
        public AircraftRow[] aircraft;
        public FoundrySpec[] foundry;
        public WardenChargeRange wardenCharge;
    }

    /// <summary>
    /// The archived motion, formation and foundry records
    /// (<c>unit-rigs.json</c>), loaded once from Resources.
    /// </summary>
    public static class UnitRigData
    {
        static Dictionary<int, MotionRow> motion;
        static Dictionary<int, float> aircraft;
        static Dictionary<int, FoundrySpec> foundry;
        static WardenChargeRange wardenCharge;

        static void Load()
        {
            // motion doubles as the loaded flag. If the asset is missing, the maps stay empty and
            // every lookup misses until Reset.
            if (motion != null) { return; }
            motion = new Dictionary<int, MotionRow>();
            aircraft = new Dictionary<int, float>();
            foundry = new Dictionary<int, FoundrySpec>();
            TextAsset asset = Resources.Load<TextAsset>("PerimeterUnits/unit-rigs");
            if (asset == null)
            {
                Debug.LogError("[Units] unit-rigs.json is missing from Resources/PerimeterUnits");
                return;
            }
            UnitRigFile file = JsonUtility.FromJson<UnitRigFile>(asset.text);
            // The window is kept only when hi > lo; an equal or inverted window reads as none.
            wardenCharge = file.wardenCharge != null && file.wardenCharge.hi > file.wardenCharge.lo ? file.wardenCharge : null;
            foreach (MotionRow row in file.motion ?? System.Array.Empty<MotionRow>())
            {
                // A type listed twice keeps its last row.
                motion[row.type] = row;
            }
            foreach (AircraftRow row in file.aircraft ?? System.Array.Empty<AircraftRow>())
            {
                aircraft[row.type] = row.altitude;
            }
            foreach (FoundrySpec spec in file.foundry ?? System.Array.Empty<FoundrySpec>())
            {
                // Null arrays become empty, so callers can loop over parts and muzzles without a
                // check.
                if (spec.parts == null) { spec.parts = System.Array.Empty<FoundryPartSpec>(); }
                if (spec.muzzles == null) { spec.muzzles = System.Array.Empty<FoundryMuzzleSpec>(); }
                foundry[spec.type] = spec;
            }
        }

        /// <summary>The motion row for a type, null when the archive has none.</summary>
        public static MotionRow Motion(int type)
        {
            Load();
            return motion.TryGetValue(type, out MotionRow row) ? row : null;
        }

        /// <summary>
        /// The archived turret slew rate, rad/s, or the fallback when the
        /// type has no motion row.
        /// </summary>
        public static float TurretRate(int type, float fallback)
        {
            // Only a missing row falls back; a row with turretRate 0 returns 0.
            return Motion(type)?.turretRate ?? fallback;
        }

        /// <summary>The suspension stiffness a unit's pitch-on-manoeuvre reads.</summary>
        public static float Suspension(int type)
        {
            // A type without a row reads as 0 stiffness.
            return Motion(type)?.suspension ?? 0f;
        }

        /// <summary>The formation altitude above its move ground, true for a flyer.</summary>
        public static bool TryAircraftAltitude(int type, out float altitude)
        {
            Load();
            // altitude is 0 when this returns false.
            return aircraft.TryGetValue(type, out altitude);
        }

        /// <summary>A foundry unit's rig record, null for a stock type.</summary>
        public static FoundrySpec Foundry(int type)
        {
            Load();
            return foundry.TryGetValue(type, out FoundrySpec spec) ? spec : null;
        }

        /// <summary>The Warden's charge window, null when the archive has none.</summary>
        public static WardenChargeRange WardenCharge { get { Load(); return wardenCharge; } }

        /// <summary>Every foundry type.</summary>
        public static IEnumerable<FoundrySpec> AllFoundry { get { Load(); return foundry.Values; } }

        /// <summary>Forget what was loaded.</summary>
        public static void Reset()
        {
            // The next lookup reloads from Resources; records handed out earlier stay as they
            // were.
            motion = null;
            aircraft = null;
            foundry = null;
            wardenCharge = null;
        }
    }
}
