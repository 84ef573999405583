/*
 * Deserializes walker specs from a JSON text asset into plain serializable classes and caches them
 * by type id. The first read of All loads Resources/PerimeterUnits/walker-specs with JsonUtility,
 * replaces null arrays and null hardpoint vectors with empty ones, and fills the dictionary; every
 * later read returns that same dictionary. Get looks a type up and returns null when it is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>3-vector as plain {x,y,z} objects deserialize.</summary>
    [Serializable]
    public class SpecVector
    {
        public float x, y, z;
        /// <summary>
        /// Builds a new Vector3 on each read; nothing is cached.
        /// </summary>
        public Vector3 V => new(x, y, z);
    }

    [Serializable]
    public class WalkerLegSpec
    {
        public float hipX, hipY, hipZ;
        public float azimuth, reach, phase, strideBase, femurLength, tibiaLength;
    }

    /// <summary>Data contract for walker-specs.json.</summary>
    [Serializable]
    public class WalkerSpec
    {
        public int type;
        public string name;
        public float bodyRestY, bobAmp;
        public int legCount;
        public float height;
        public SpecVector muzzle, bodyMin, bodyMax;
        public WalkerLegSpec[] legs;
        public bool hasWeapon;
        public SpecVector weaponMount, weaponMuzzle;
        public bool hasLaunchPitch;
        public float launchPitchRad;
        public bool hasSpinner;
        public SpecVector spinnerPivot;
        public bool hasAir;
        public float altitude, airBobAmp, bobPeriodS;
        public float tiltPerSpeed, maxTiltRad;
        public float rotorSpinRadPerS;
        public SpecVector[] rotorHubs;
        public SpecVector[] rackSeats;
        public bool rackOnWeapon;
        public float rackRise;
        public int hardpoints;
        public SpecVector[] bodyMuzzles;
        public WalkerHardpointSpec[] hardpointMounts;
    }

    [Serializable]
    public class WalkerHardpointSpec
    {
        public SpecVector mount;
        public SpecVector[] muzzles;
        public float maxDepressionRad, maxElevationRad, restPitchRad;
        public bool hasSpinner;
        public SpecVector spinnerPivot;
    }

    [Serializable]
    internal class WalkerSpecFile
    {
        public WalkerSpec[] walkers;
    }

    /// <summary>Loads walker-specs.json once, lazily, keyed by walker type id.</summary>
    public static class WalkerSpecs
    {
        /// <summary>
        /// Null until the first read of All; after that it is returned unchanged, even when it
        /// stayed empty.
        /// </summary>
        private static Dictionary<int, WalkerSpec> byType;

        public static Dictionary<int, WalkerSpec> All
        {
            get
            {
                if (byType != null) return byType;
                // Assigned before loading, so a missing asset leaves an empty dictionary cached
                // and the load is not retried.
                byType = new Dictionary<int, WalkerSpec>();
                var asset = Resources.Load<TextAsset>("PerimeterUnits/walker-specs");
                if (asset == null) { Debug.LogError("[Units] walker-specs.json is missing from Resources/PerimeterUnits"); return byType; }
                var file = JsonUtility.FromJson<WalkerSpecFile>(asset.text);
                // Null arrays and vectors are replaced so later readers can use Length and fields
                // without null checks.
                foreach (var w in file.walkers)
                {
                    w.rotorHubs ??= Array.Empty<SpecVector>();
                    w.rackSeats ??= Array.Empty<SpecVector>();
                    w.legs ??= Array.Empty<WalkerLegSpec>();
                    w.bodyMuzzles ??= Array.Empty<SpecVector>();
                    w.hardpointMounts ??= Array.Empty<WalkerHardpointSpec>();
                    foreach (var hp in w.hardpointMounts)
                    {
                        hp.muzzles ??= Array.Empty<SpecVector>();
                        hp.mount ??= new SpecVector();
                        hp.spinnerPivot ??= new SpecVector();
                    }
                    // Duplicate type ids keep the last entry in the file.
                    byType[w.type] = w;
                }
                return byType;
            }
        }

        /// <summary>
        /// Triggers the lazy load on first use; returns null both for unknown ids and when the
        /// asset was missing.
        /// </summary>
        public static WalkerSpec Get(int type) => All.TryGetValue(type, out var w) ? w : null;
    }
}
