/*
 * Fire shows a flash, a light and a particle cough at a barrel tip when it is visible, and starts
 * a wisp keyed by entity id and barrel. Update ages each wisp and puffs smoke from its barrel's
 * current tip at a slowing rate until the wisp's life ends or the entity vanishes. Wisps live in a
 * fixed pool of 48 where a negative Age marks a free slot and Live counts used ones, so Update can
 * return at once when nothing is live. Bore supplies the tip and axis to fire from and falls back
 * to an aim computed from the lob law. LogAim writes the gap between barrel aim and launch
 * direction.
 */
using System.Globalization;
using Perimeter.Client.Structures;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    public sealed class PlasmaMuzzles
    {
        const int MaxWisps = 48;
        const float WispLifeS = 1.8f;
        const float WispIntervalStartS = 0.12f;
        const float WispIntervalEndS = 0.4f;
        const float WispAlongBarrel = 0.4f;
        const string FlashEffect = "weapon-plasma-muzzle";

        struct Wisp
        {
            public int Id;
            public int Barrel;
            public float Age;
            public float SincePuff;
            public Vector3 Pos;
            public Vector3 Axis;
        }

        readonly Wisp[] wisps = new Wisp[MaxWisps];
        /// <summary>
        /// Equals the number of slots with Age at or above zero; Fire raises it only when it takes
        /// a free slot, and Update lowers it on expiry.
        /// </summary>
        public int Live;

        public PlasmaMuzzles()
        {
            for (int i = 0; i < MaxWisps; i++) wisps[i].Age = -1f;
        }

        public void Clear()
        {
            for (int i = 0; i < MaxWisps; i++) wisps[i].Age = -1f;
            Live = 0;
        }

        /// <summary>
        /// Types other than the T3 and T1 constants get the T2 value, here and in CoughCount and
        /// Light.
        /// </summary>
        public static float TierScale(int type)
        {
            switch (type)
            {
                case TypeInfo.PlasmaT3: return 1.25f; // T3
                case TypeInfo.PlasmaT1: return 0.8f;  // T1
                default: return 1f;    // T2
            }
        }

        static int CoughCount(int type)
        {
            switch (type)
            {
                case TypeInfo.PlasmaT3: return 8; // T3
                case TypeInfo.PlasmaT1: return 4; // T1
                default: return 6; // T2
            }
        }

        static FlashSpec Light(int type)
        {
            switch (type)
            {
                case TypeInfo.PlasmaT3: return Flashes.PlasmaMuzzleT3;
                case TypeInfo.PlasmaT1: return Flashes.PlasmaMuzzleT1;
                default: return Flashes.PlasmaMuzzleT2;
            }
        }

        /// The barrel's tip and axis. Without a barrel, the centre, with the axis
        /// elevated toward the target by the plasma lob's elevation law.
        public static bool Bore(int id, int barrel, Vector3 centre, float toX, float toY,
            out Vector3 tip, out Vector3 axis)
        {
            if (StructureMuzzles.Tip(id, barrel, out tip, out axis)) return true;

            tip = centre;
            // Only the horizontal offset to the target's ground point is kept; a near-zero offset
            // falls back to forward so normalising stays defined.
            Vector3 g = CoreBridge.AboveGround(toX, toY, 0f) - centre;
            g.y = 0f;
            if (g.sqrMagnitude < 1e-6f) g = Vector3.forward;
            float e = PlasmaLob.ElevationRad(g.magnitude);
            // With e as the elevation for the horizontal distance, cos e along the ground
            // direction plus sin e upward gives a unit axis.
            axis = g.normalized * Mathf.Cos(e) + Vector3.up * Mathf.Sin(e);
            // False tells the caller the tip is the centre and not a modelled barrel.
            return false;
        }

        public static void LogAim(int id, int type, int barrel, Vector3 tip, Vector3 axis,
            Vector3 launch, float toX, float toY)
        {
            // Nothing is logged for structures without a modelled barrel.
            if (!StructureMuzzles.Tip(id, barrel, out _, out _)) return;
            Vector3 a = new Vector3(axis.x, 0f, axis.z);
            Vector3 l = new Vector3(launch.x, 0f, launch.z);
            // Yaw is the angle between the ground-plane projections of barrel axis and launch
            // direction.
            float yaw = Vector3.Angle(a, l);
            // Each pitch treats the y component as the sine of elevation, clamped so Asin stays in
            // range; the logged pitch is barrel minus launch.
            float barrelPitch = Mathf.Asin(Mathf.Clamp(axis.y, -1f, 1f)) * Mathf.Rad2Deg;
            float lob = Mathf.Asin(Mathf.Clamp(launch.y, -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 ground = CoreBridge.AboveGround(toX, toY, 0f);
            float range = new Vector2(ground.x - tip.x, ground.z - tip.z).magnitude;
            int tier = type == TypeInfo.PlasmaT3 ? 3 : type == TypeInfo.PlasmaT1 ? 1 : 2;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[plasma-aim] t{0} range {1:F1} yaw {2:F2} pitch {3:F2} barrel {4:F2} launch {5:F2} yawFixes {6} pitchFixes {7} shots {8}",
                tier, range, yaw, barrelPitch - lob, barrelPitch, lob,
                StructureMuzzles.YawFixes, StructureMuzzles.PitchFixes, StructureMuzzles.Shots));
        }

        public void Fire(EffectsContext fx, int id, int type, int barrel, Vector3 tip, Vector3 axis)
        {
            // Only the visible burst is skipped off screen; the wisp still starts, and Update
            // checks visibility again at each puff.
            if (CoreBridge.VisibleAt(tip))
            {
                fx.Bursts.Fire(FlashEffect, tip, new BurstFire { Scale = TierScale(type), Air = true, Aim = axis });
                fx.Lights.Flash(Light(type), tip);
                WebPresets.Emit(fx, WebPresets.PlasmaCough, tip, axis, CoughCount(type));
            }

            int slot = TakeSlot(id, barrel);
            ref Wisp w = ref wisps[slot];
            // Reusing a slot that is already live restarts its age without changing Live.
            if (w.Age < 0f) Live++;
            w.Id = id;
            w.Barrel = barrel;
            w.Age = 0f;
            w.SincePuff = 0f;
            w.Pos = tip;
            w.Axis = axis;
        }

        /// A free slot, else the barrel's own, else the eldest.
        int TakeSlot(int id, int barrel)
        {
            int free = -1, eldest = 0;
            for (int i = 0; i < MaxWisps; i++)
            {
                ref Wisp w = ref wisps[i];
                if (w.Age < 0f) { if (free < 0) free = i; continue; }
                if (w.Id == id && w.Barrel == barrel) return i;
                // eldest starts at 0 but is returned only when all slots are live, so by then it
                // holds the slot with the greatest Age.
                if (w.Age > wisps[eldest].Age) eldest = i;
            }
            return free >= 0 ? free : eldest;
        }

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;
            for (int i = 0; i < MaxWisps; i++)
            {
                ref Wisp w = ref wisps[i];
                if (w.Age < 0f) continue;
                w.Age += dt;
                // A wisp also ends when its entity can no longer be found.
                if (w.Age >= WispLifeS || !CoreBridge.TryEntity(w.Id, out _, out _, out _))
                {
                    w.Age = -1f;
                    Live--;
                    continue;
                }

                float f = w.Age / WispLifeS;
                w.SincePuff += dt;
                // The gap between puffs grows linearly from 0.12 s to 0.4 s over the wisp's life;
                // at age 0.9 s, f is 0.5 and the gap is 0.26 s.
                if (w.SincePuff < WispIntervalStartS + (WispIntervalEndS - WispIntervalStartS) * f)
                    continue;

                // Reset even when this puff is then skipped as invisible, so a hidden wisp does
                // not release a backlog later.
                w.SincePuff = 0f;

                /* pitch / turret heading — re-read at emit, same barrel tip as firing */
                if (StructureMuzzles.Tip(w.Id, w.Barrel, out var tip, out var axis))
                {
                    w.Pos = tip;
                    w.Axis = axis;
                }

                if (!CoreBridge.VisibleAt(w.Pos)) continue;

                // Each puff moves 0.4 along the barrel axis plus 0.6 upward.
                Vector3 vel = w.Axis * WispAlongBarrel + Vector3.up * 0.6f;
                WebPresets.Emit(fx, WebPresets.PlasmaWisp, w.Pos, vel, 1);
            }
        }
    }
}
