/*
 * Emits steam from every commander-zone lava vent that no geothermal plant stands on, at a steady
 * rate per vent. Update rebuilds the vent list when the world's map object changes, reads the
 * plants again every call, and carries fractional emission between frames in each vent's debt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    // A lava vent steams while no plant stands on it.
    public sealed class VentSteam
    {
        /// <summary>
        /// With dt = 0.016, debt grows 0.16 per frame; after 7 frames it reaches 1.12, one puff is
        /// emitted and 0.12 carries over.
        /// </summary>
        const float Rate = 10f; // per second
        /// <summary>
        /// A plant counts as covering a vent when its centre is closer than this, compared squared
        /// in Covered.
        /// </summary>
        const float CoverDistance = 0.6f;
        const float Lift = 0.08f;

        /// <summary>
        /// A struct held in a list, so Update copies it out, edits it and writes it back.
        /// </summary>
        struct Vent { public float X, Y; public Vector3 Pos; public float Debt; }

        readonly List<Vent> vents = new List<Vent>(4);
        readonly List<Vector2> plants = new List<Vector2>(8);
        MapInfo map;

        public int Count => vents.Count;

        public void Clear()
        {
            vents.Clear();
            // Clearing map makes the next Update rebuild from the current map.
            map = null;
        }

        public void Update(EffectsContext fx, float dt)
        {
            if (!ReferenceEquals(World.Map, map)) Rebuild();
            if (vents.Count == 0) return;
            ReadPlants();

            for (int i = 0; i < vents.Count; i++)
            {
                var vent = vents[i];
                // A covered vent's debt neither grows nor resets, so it resumes from the same
                // fraction when uncovered.
                if (Covered(vent.X, vent.Y)) continue; // the plant catches it first
                vent.Debt += dt * Rate;
                int spawn = (int)vent.Debt;
                if (spawn > 0)
                {
                    // Debt is paid even when shroud suppresses the emission, so steam doesn't
                    // burst out once the area is revealed.
                    vent.Debt -= spawn;
                    // Steam over shrouded ground is not emitted.
                    if (CoreBridge.VisibleAt(vent.Pos))
                        WebPresets.Emit(fx, in WebPresets.VentSteam, vent.Pos, Vector3.up, spawn);
                }
                vents[i] = vent;
            }
        }

        void Rebuild()
        {
            map = World.Map;
            vents.Clear();
            if (map == null) return;

            foreach (var zone in CommanderZones.All)
            {
                if (!zone.HasVent) continue;
                // Vent positions are offset one cell in each axis from the zone's recorded vent
                // cell.
                float x = zone.VentX + 1f;
                float y = zone.VentY + 1f;
                vents.Add(new Vent { X = x, Y = y, Pos = CoreBridge.AboveGround(x, y, Lift) });
            }
        }

        void ReadPlants()
        {
            plants.Clear();
            var table = World.Entities;
            for (int i = 0; i < table.Count; i++)
            {
                ref var rec = ref table[i];
                if (rec.Kind != EntityKind.Structure) continue;
                if (rec.Type != (int)Perimeter.Sim.StructureType.GeothermalPlantT1 && rec.Type != (int)Perimeter.Sim.StructureType.GeothermalPlantT2) continue; // plants
                // A plant still at its site state doesn't cover the vent, so the vent keeps
                // steaming during construction.
                if (Structures.StructureTypes.IsSite(rec.State)) continue;

                int rot = TypeInfo.FootprintRot(rec.Type, rec.Rot, rec.BaseRot);
                var off = TypeInfo.CentreOffset(rec.Type, rot);
                // Plant centre: record position plus footprint centre offset, plus half a cell.
                plants.Add(new Vector2(rec.X + off.x + 0.5f, rec.Y + off.y + 0.5f));
            }
        }

        bool Covered(float x, float y)
        {
            float limit = CoverDistance * CoverDistance;
            for (int i = 0; i < plants.Count; i++)
                if ((plants[i] - new Vector2(x, y)).sqrMagnitude < limit) return true;
            return false;
        }
    }
}
