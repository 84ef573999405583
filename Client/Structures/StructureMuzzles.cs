using System;
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Where a structure's weapon axis leaves it, in world space.
    /// </summary>
    public static class StructureMuzzles
    {
        /// <summary>Answers true with the model's muzzle; false leaves the structure's nominal tip in place.</summary>
        public delegate bool TipSource(int id, int barrel, out Vector3 tip, out Vector3 axis);

        /// <summary>
        /// Null until wired; Tip then reports no muzzle.
        /// </summary>
        internal static TipSource Source;

        public static int YawFixes;
        public static int PitchFixes;

        // Set when the process was started with -plasmaAimLog.
        public static readonly bool AimLog = Array.IndexOf(System.Environment.GetCommandLineArgs(), "-plasmaAimLog") >= 0;

        /// <summary>The durable record of "it shot".</summary>
        public static int Shots;

        private static readonly Dictionary<ModelRig, int[]> Chains = new Dictionary<ModelRig, int[]>();

        /// <summary>
        /// The muzzle a structure's weapon axis leaves it from. False when no
        /// source is wired: the structure keeps its nominal tip.
        /// </summary>
        public static bool Tip(int id, int barrel, out Vector3 tip, out Vector3 axis)
        {
            if (Source != null)
            {
                // The source's answer and outputs pass through unchanged.
                return Source(id, barrel, out tip, out axis);
            }
            tip = default;
            axis = default;
            return false;
        }

        /// <summary>
        /// The muzzle's slot in the rig's list for <paramref name="barrel"/>;
        /// a barrel with no muzzle of its own resolves through the last one,
        /// and a rig without muzzles gives -1.
        /// </summary>
        public static int Index(ModelRig rig, int barrel)
        {
            var muzzles = rig != null ? rig.Muzzles : null;
            if (muzzles == null || muzzles.Length == 0)
            {
                return -1;
            }
            for (int i = 0; i < muzzles.Length; i++)
            {
                if (muzzles[i].Barrel == barrel)
                {
                    return i;
                }
            }
            // A barrel with no marker of its own falls back to the last slot. With barrels 0 and 1
            // listed, barrel 5 resolves to slot 1.
            return muzzles.Length - 1;
        }

        /// <summary>The barrel that fires this flash, or barrel 0 when the rig carries none.</summary>
        public static int Current(ModelRig rig, int type, AuthoredAnimator anim, int shots)
        {
            int count = rig?.Muzzles?.Length ?? 0;
            // Zero or one muzzle needs no rotation through barrels.
            if (count <= 1)
            {
                return count == 1 ? rig.Muzzles[0].Barrel : 0;
            }
            // For type 45, when an animator is given, the animator's barrel wins over the shot
            // count.
            if (type == (int)Perimeter.Sim.StructureType.MissileTower && anim != null)
            {
                return anim.Barrel;
            }
            // Shots count from 1, and the double modulo keeps the index in range for any count.
            // With 3 muzzles, shots 1 gives 0, 4 gives 0, and 0 gives 2.
            int i = ((shots - 1) % count + count) % count;
            return rig.Muzzles[i].Barrel;
        }

        /// <summary>The index, within an array, holding the greatest Y.</summary>
        public static int Top(Vector3[] tips)
        {
            if (tips == null || tips.Length == 0)
            {
                return -1;
            }
            int top = 0;
            for (int i = 1; i < tips.Length; i++)
            {
                // Strictly greater, so on a tie the earlier index stays on top.
                if (tips[i].y > tips[top].y)
                {
                    top = i;
                }
            }
            return top;
        }

        /// <summary>
        /// The parts an aim drives, in bake order: the ancestor closure of
        /// the muzzle list, with each index kept.
        /// </summary>
        public static int[] Chain(ModelRig rig)
        {
            // Cached per rig instance, so later edits to that rig's parts or muzzles are not
            // picked up.
            if (Chains.TryGetValue(rig, out int[] chain))
            {
                return chain;
            }
            var parts = rig.Parts;
            var keep = new bool[parts.Length];
            var muzzles = rig.Muzzles;
            for (int m = 0; m < muzzles.Length; m++)
            {
                int p = muzzles[m].Part;
                // The walk stops at a root (-1) or at a part already kept, so a shared ancestor is
                // walked once. A muzzle with part -1 adds nothing.
                while (p >= 0 && !keep[p])
                {
                    keep[p] = true;
                    p = parts[p].Parent;
                }
            }
            var list = new List<int>();
            // Ascending index is bake order, because every part's parent comes before it.
            for (int i = 0; i < parts.Length; i++)
            {
                if (keep[i])
                {
                    list.Add(i);
                }
            }
            chain = list.ToArray();
            Chains[rig] = chain;
            return chain;
        }

        /// <summary>
        /// Where one muzzle lands on a posed part. A zero axis falls back to
        /// world up.
        /// </summary>
        public static void Place(in RigMuzzle muzzle, in Matrix4x4 partWorld, out Vector3 tip, out Vector3 axis)
        {
            // The tip is a point and takes the translation; the axis is a direction and does not.
            tip = partWorld.MultiplyPoint3x4(muzzle.Tip);
            axis = partWorld.MultiplyVector(muzzle.Axis);
            float m = axis.magnitude;
            // A near-zero axis cannot be normalised, so world up stands in.
            axis = m > 1e-6f ? axis / m : Vector3.up;
        }
    }
}
