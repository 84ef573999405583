/*
 * Each Update walks the world's entities and keeps a cached placement for every smelter or field
 * tap. It emits particles from a placement's anchors only while the rules report that machine as
 * working. Place builds a placement from the type's anchors, which AnchorsFor fetches and caches,
 * from the rotated footprint and from the highest ground under it. A placement is rebuilt when the
 * record's Type, X, Y or Rot differ from the stored copy. Each pass stamps the placements it
 * touches with a counter, and placements left unstamped at the end of Update are dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// Smoke from the stacks of type 3 structures and vapour from the head of
    /// type 31 structures, emitted while the machine is working. A placement is
    /// recomputed whenever the machine's type, cell or rotation changes. Rates are
    /// per second, with a fractional debt carrying the remainder between frames.
    public sealed class MachineSmoke
    {
        const float SmokeRate = 6.5f;
        const float VapourRate = 5f;

        /// <summary>
        /// Snapshot of the record fields the placement was built from, its world-space emitters,
        /// and the pass number it was last stamped with.
        /// </summary>
        sealed class Placement
        {
            public int Type;
            public float X, Y, Rot, BaseRot;
            public Emitter[] Emitters;
            public int Seen;
        }

        struct Emitter
        {
            public Vector3 Pos;
            public Vector3 Axis;
            public bool Vapour;
            /// <summary>
            /// Fractional particles owed at this emitter's rate; only the whole part is emitted and
            /// the rest waits for later frames.
            /// </summary>
            public float Debt;
        }

        readonly Dictionary<int, Placement> placements = new Dictionary<int, Placement>(64);
        readonly Dictionary<int, Emitter[]> anchorsByType = new Dictionary<int, Emitter[]>();
        /// <summary>
        /// Scratch list of ids to drop, reused each pass because a dictionary can't lose entries
        /// while it is being enumerated.
        /// </summary>
        readonly List<int> gone = new List<int>(16);
        /// <summary>
        /// Bumped once per Update and compared with Placement.Seen to find machines that are no
        /// longer present.
        /// </summary>
        int pass;

        public int Count => placements.Count;
        public void Clear() => placements.Clear();

        public void Update(EffectsContext fx, float dt)
        {
            pass++;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref var rec = ref entities[i];
                if (rec.Type != (int)Perimeter.Sim.StructureType.Smelter && rec.Type != (int)Perimeter.Sim.StructureType.FieldTap) continue;

                if (!placements.TryGetValue(rec.Id, out var p)
                    || p.Type != rec.Type || p.X != rec.X || p.Y != rec.Y || p.Rot != rec.Rot)
                {
                    // A null result means the type has no anchors; nothing is stored, so the next
                    // pass tries again.
                    p = Place(ref rec);
                    if (p == null) continue;
                    placements[rec.Id] = p;
                }
                // Stamped before the status check so an idle machine keeps its placement and is
                // not rebuilt when it resumes.
                p.Seen = pass;
                if (RulesSession.StatusOf(rec.Id) != MachineStatus.Working) continue;

                for (int e = 0; e < p.Emitters.Length; e++)
                {
                    // Taken by ref so the Debt change is written back into the array element
                    // rather than into a copy.
                    ref var em = ref p.Emitters[e];
                    // Example: smoke at 6.5 per second with dt 0.1 adds 0.65; after two frames
                    // Debt is 1.3, so one particle is emitted and 0.3 carries over.
                    em.Debt += dt * (em.Vapour ? VapourRate : SmokeRate);
                    int n = (int)em.Debt;
                    if (n <= 0) continue;
                    em.Debt -= n;
                    // Debt is paid down before the visibility test, so an emitter off screen does
                    // not bank particles for later.
                    if (!CoreBridge.VisibleAt(em.Pos)) continue;
                    WebPresets.Emit(fx, em.Vapour ? WebPresets.MachineVapour : WebPresets.MachineSmoke, em.Pos, em.Axis, n);
                }
            }

            /* Forget placements whose machine was not seen this pass. */
            gone.Clear();
            foreach (var kv in placements) if (kv.Value.Seen != pass) gone.Add(kv.Key);
            foreach (int id in gone) placements.Remove(id);
        }

        /// Footprint centre, highest ground under the footprint, and every
        /// anchor turned with the structure's rotation.
        Placement Place(ref EntityRecord e)
        {
            Emitter[] src = AnchorsFor(e.Type);
            if (src.Length == 0) return null;

            int rot = TypeInfo.FootprintRot(e.Type, e.Rot, e.BaseRot);
            TypeInfo.Footprint(e.Type, rot, out int w, out int h);
            var off = TypeInfo.CentreOffset(e.Type, rot);
            // The half-cell terms move the point from the cell corner to the cell centre.
            float cx = e.X + off.x + 0.5f, cy = e.Y + off.y + 0.5f;

            float z = float.NegativeInfinity;
            // The 0.01 keeps a value that falls just under a whole number from flooring one cell
            // too low; e.g. cx 10.5 with w 3 gives floor(9.01) = 9, covering cells 9 to 11.
            int x0 = Mathf.FloorToInt(cx - w * 0.5f + 0.01f);
            int y0 = Mathf.FloorToInt(cy - h * 0.5f + 0.01f);
            for (int y = y0; y < y0 + h; y++)
            for (int x = x0; x < x0 + w; x++)
                z = Mathf.Max(z, GroundSurface.CellHeight(x, y));

            // Rotation counts quarter turns; for rot 1, c is about 0 and s is -1, so an anchor at
            // (x, z) lands at (cx - z, cy + x).
            float a = -rot * Mathf.PI / 2f;
            float c = Mathf.Cos(a), s = Mathf.Sin(a);
            var list = new Emitter[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var o = src[i].Pos;
                float ux = cx + o.x * c + o.z * s;
                float uz = cy - o.x * s + o.z * c;
                // The axis gets the same turn as the position, keeps its height component, and is
                // renormalised.
                Vector3 axis = new Vector3(
                    src[i].Axis.x * c + src[i].Axis.z * s,
                    src[i].Axis.y,
                    -src[i].Axis.x * s + src[i].Axis.z * c).normalized;
                list[i] = new Emitter
                {
                    Pos = Coords.WorldToUnity(ux, z + o.y, uz),
                    Axis = new Vector3(-axis.x, axis.y, axis.z),
                    Vapour = src[i].Vapour,
                };
            }
            return new Placement { Type = e.Type, X = e.X, Y = e.Y, Rot = e.Rot, BaseRot = e.BaseRot, Emitters = list };
        }

        /// <summary>
        /// Returns a type's emitters in model space with position and normal X negated; an empty
        /// array means the type has none.
        /// </summary>
        Emitter[] AnchorsFor(int type)
        {
            if (anchorsByType.TryGetValue(type, out var cached)) return cached;
            var defs = ModelLibrary.Loaded ? ModelLibrary.ForType(type) : null;
            var found = new List<Emitter>(2);
            if (defs?.anchors != null)
                foreach (var a in defs.anchors)
                {
                    // Smelters take every anchor whose name begins with the stack prefix, so a
                    // model can carry any number of stacks; field taps take only the one exactly
                    // named head anchor.
                    bool smoke = type == (int)Perimeter.Sim.StructureType.Smelter && a.name.StartsWith("smoke.stack.");
                    bool vapour = type == (int)Perimeter.Sim.StructureType.FieldTap && a.name == "vapour.head";
                    if (!smoke && !vapour) continue;
                    found.Add(new Emitter
                    {
                        Pos = new Vector3(-a.position.x, a.position.y, a.position.z),
                        Axis = new Vector3(-a.normal.x, a.normal.y, a.normal.z),
                        Vapour = vapour,
                    });
                }
            var emitters = found.ToArray();
            /* Cache only once the library is loaded, so an early miss is retried. */
            if (ModelLibrary.Loaded) anchorsByType[type] = emitters;
            return emitters;
        }
    }
}
