using Unity.Mathematics;
using UnityEngine;

namespace Perimeter.Client.Units
{
    /// <summary>
    /// Q is built from the raw fields without normalising.
    /// </summary>
    [System.Serializable]
    public class SpecQuaternion { public float x, y, z, w; public Quaternion Q => new Quaternion(x, y, z, w); }

    /// <summary>
    /// One node of a unit's part tree.
    /// </summary>
    public class UnitPartSpec
    {
        public string name;
        public string kind = "";            // yaw|pitch|joint|spin|slide|aim; anything else is fixed
        /// <summary>
        /// -1 is a root-level part.
        /// </summary>
        public int parent = -1;
        public string axis = "";            // axis override; "" is the kind's default
        public string target = "";
        /// <summary>
        /// Only hardpoint-style lookups use this. Muzzle matching goes through anchor names.
        /// </summary>
        public string mount = "";
        public string activity = "";
        public string restAxis = "";        // pitch only
        public string stateKey = "";
        public bool initiallyVisible = true;
        public string lit = "engines";      // engines|building|firing — which lamp gate colours it
        public Quaternion rotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;
        public string role = "";
        public float restScale = 1f;
        public bool hasMin, hasMax;
        public float min, max;
        public float rate;
        public Vector3 slideAxis;
        public float travel, rest;
        public Vector3 seat;
        public Vector3 axisDir;
        public bool hasRestDir;
        public Vector3 restDir;
        public Vector3 position;
        public float cargoBase;
    }

    /// <summary>A named mount point: a muzzle, a gun mount, a deck.</summary>
    public class UnitAnchorSpec
    {
        public string name;
        public Vector3 position;            // local to `part`
        /// <summary>
        /// Part values at or past the part count make the muzzle tables skip the anchor.
        /// </summary>
        public int part = -1;               // -1 = hangs off the chassis root
    }

    public class UnitRigSpec
    {
        public string key;
        public float height;
        public float spanX, spanZ;
        public float yawOffset;
        public float hoverBob, hoverRoll, hoverPitch;
        /// <summary>
        /// Both arrays default to empty, so a spec without parts or anchors still builds tables
        /// with no entries.
        /// </summary>
        public UnitPartSpec[] parts = System.Array.Empty<UnitPartSpec>();
        public UnitAnchorSpec[] anchors = System.Array.Empty<UnitAnchorSpec>();
    }
}
