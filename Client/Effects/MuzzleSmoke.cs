using System;
using UnityEngine;
using Perimeter.Client.Structures;

/*
 * Powder smoke where a gun (or a launcher's rail) fired, for six seconds.
 *
 * Only while the gun still exists: when its muzzle is gone the plume ends,
 * since a cloud out there would be smoke hanging in space with nothing
 * beneath it.
 */
namespace Perimeter.Client.Effects
{
    public sealed class MuzzleSmoke
    {
        // Bounds how many guns can be throwing smoke at once.
        const int MaxBarrels = 8;

        const float LifeS = 6f;             // seconds a plume lasts

        // Puffs come more slowly and fewer at a time as the plume ages: the
        // interval grows from IntervalStartS to IntervalEndS and the count
        // falls from CountStart to CountEnd over the plume's life.
        const float IntervalStartS = 0.08f;
        const float IntervalEndS = 0.50f;
        const int CountStart = 3;
        const int CountEnd = 1;

        // The smoke leaves the barrel tilted this far above the horizontal.
        const float BoreElevationDeg = 39f;

        /// <summary>
        /// Age -1 marks a free slot. A default Plume has Age 0 and would read as live, so the
        /// constructor and Clear mark every slot free.
        /// </summary>
        readonly Plume[] plumes = new Plume[MaxBarrels];

        public int Live;

        public MuzzleSmoke()
        {
            for (int i = 0; i < MaxBarrels; i++) plumes[i].Age = -1f;
        }

        public void Clear()
        {
            for (int i = 0; i < MaxBarrels; i++) plumes[i].Age = -1f;
            Live = 0;
        }

        /// <summary>
        /// A gun fired: start a plume at the muzzle and let it ride. `toX`
        /// and `toY` are the target the bore points toward.
        /// </summary>
        public void Fire(EffectsContext fx, int id, float toX, float toY)
        {
            // A gun that fires again restarts its own plume. Live grows only when a free slot is
            // taken, not when a live one is reused or stolen.
            int slot = TakeSlot(id);
            ref Plume p = ref plumes[slot];
            if (p.Age < 0f) Live++;

            p.Id = id;
            p.Age = 0f;
            p.SincePuff = 0f;

            Vector3 muzzle;
            int type;
            // Without a muzzle the slot stays taken until the first puff in Update finds the gun
            // gone and frees it.
            if (!Muzzles.Of(id, out muzzle, out type)) return;

            // The bore is levelled toward the target, then tilted up by the
            // fixed elevation.
            Vector3 aim = CoreBridge.AboveGround(toX, toY,
                0f) - muzzle;
            // Flattening the aim keeps the elevation at exactly 39° whatever the height
            // difference. A target straight above or below the muzzle falls back to forward.
            aim.y = 0f;
            if (aim.sqrMagnitude < 1e-6f) aim = Vector3.forward;
            float elevation = BoreElevationDeg * Mathf.Deg2Rad;
            // This is a unit vector: about 0.78 along the ground and 0.63 up.
            p.Bore = aim.normalized * Mathf.Cos(elevation)
                   + Vector3.up * Mathf.Sin(elevation);
            Puff(fx, ref p, WebPresets.MuzzleBlast,
                WebPresets.MuzzleBlast.Count);
        }

        /// <summary>Reuse this gun's plume if it has one, else a free slot, else
        /// the one closest to expiring (the least smoke to lose).</summary>
        int TakeSlot(int id)
        {
            // This gun's own live plume comes first, then any free slot, then the plume with the
            // greatest Age.
            for (int i = 0; i < MaxBarrels; i++)
                if (plumes[i].Age >= 0f && plumes[i].Id == id) return i;

            int oldest = 0;
            for (int i = 0; i < MaxBarrels; i++)
            {
                if (plumes[i].Age < 0f) return i;
                if (plumes[i].Age > plumes[oldest].Age) oldest = i;
            }
            return oldest;
        }

        /// <returns>Whether the gun still exists (false: drop the plume).</returns>
        bool Puff(EffectsContext fx, ref Plume p,
            in WebPreset preset, int count)
        {
            // Returns false when the gun is gone, even out of sight; visibility only decides
            // whether smoke is emitted.
            if (!Muzzles.Of(p.Id, out Vector3 at, out int type))
                return false;
            if (CoreBridge.VisibleAt(at))
                WebPresets.Emit(fx, in preset, at, p.Bore, count);
            return true;
        }

        public void Update(EffectsContext fx, float dt)
        {
            if (Live == 0) return;

            for (int i = 0; i < MaxBarrels; i++)
            {
                ref Plume p = ref plumes[i];
                if (p.Age < 0f) continue;

                p.Age += dt;
                if (p.Age >= LifeS) { p.Age = -1f; Live--; continue; }

                float f = p.Age / LifeS;

                // The puff interval grows and the count falls with a
                // plume's age.
                float interval = IntervalStartS
                    + (IntervalEndS - IntervalStartS) * f;
                p.SincePuff += dt;
                if (p.SincePuff < interval) continue;
                p.SincePuff = 0f;

                // The count is 3 early in the plume's life, 2 through the middle and 1 near the
                // end; the Max keeps at least one puff.
                int count = Mathf.Max(1, Mathf.RoundToInt(
                    CountStart + (CountEnd - CountStart) * f));

                if (!Puff(fx, ref p, WebPresets.MuzzlePlume, count))
                {
                    p.Age = -1f;
                    Live--;
                }
            }
        }

        private struct Plume
        {
            public int Id;
            public float Age;           // < 0: free
            public float SincePuff;
            public Vector3 Bore;        // toward the target, tilted up
        }
    }
}
