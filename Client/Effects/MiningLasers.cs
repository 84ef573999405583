using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// A metal extractor's laser. The beam runs from its emitter to the middle of the cell it is cutting.
    /// </summary>
    public sealed class MiningLasers
    {
        public const float EmitterHeight = 1.44f;
        /// <summary>
        /// This is the cosine of the cone's half-angle, compared in OnAim against the dot product.
        /// </summary>
        public const float OnAimCos = 0.9945f;
        public const float CrystalHeight = 0.45f;

        const float SlideRate = 9f;
        const float SparkInterval = 0.12f;

        /// <summary>
        /// One emitter: where its beam ends, its flicker phase, its shed bank and its next spark.
        /// </summary>
        sealed class Rig
        {
            public int Target = -1;
            public Vector3 To;
            public float Phase;
            public float ShedBank;
            public float NextSpark;
            public int Seen;
        }

        readonly Dictionary<int, Rig> rigs = new Dictionary<int, Rig>(32);
        readonly List<int> gone = new List<int>(8);
        int pass;

        public int Live;

        public void Clear() => rigs.Clear();

        /// <summary>
        /// On aim when the target lies inside the narrow cone around the emitter's axis, or on its tip.
        /// </summary>
        public static bool OnAim(Vector3 tip, Vector3 axis, Vector3 to)
        {
            Vector3 d = to - tip;
            float dist = d.magnitude;
            // A target within 1e-4 of the tip counts as on aim and never reaches the cone test.
            // The test is a cosine bound only when axis has unit length.
            return dist < 1e-4f || Vector3.Dot(axis, d) >= OnAimCos * dist;
        }

        /// <summary>
        /// <c>mineTarget</c> is the cell index the sim is cutting.
        /// </summary>
        public static bool Lasering(int state, bool working, double mineTarget, int mapSize,
            out int cellX, out int cellY)
        {
            cellX = 0;
            cellY = 0;
            if (!working || !TypeInfo.IsOperational(state) || mapSize <= 0) return false;
            int cell = (int)mineTarget;
            // The cell must lie inside the map. For example, with mapSize 64, cell 130 gives cellX
            // 2 and cellY 2.
            if (cell < 0 || cell >= mapSize * mapSize) return false;
            cellX = cell % mapSize;
            cellY = cell / mapSize;
            return true;
        }

        // A rig that was not drawn last pass snaps onto its cell rather than sliding in from a stale one.
        public void Update(EffectsContext fx, float dt)
        {
            Live = 0;
            pass++;
            int mapSize = World.Map != null ? World.Map.Size : 0;
            EntityTable entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref EntityRecord e = ref entities[i];
                if (e.Type != (int)StructureType.CrystalExtractor || e.Raw == null) continue;
                // A powered structure works only with power. One that draws no power needs only
                // the Working status.
                bool working = RulesSession.StatusOf(e.Id) == MachineStatus.Working
                    && (e.Powered || TypeTables.StructurePowerDraw(e.Type) <= 0.0);
                if (!Lasering(e.State, working, e.Raw.mineTarget, mapSize, out int cx, out int cy)) continue;

                int target = cy * mapSize + cx;
                Vector3 to = CoreBridge.AboveCell(cx, cy, CrystalHeight);
                // With no muzzle pose there is no axis to aim along, so the aim test is skipped
                // and the beam starts from the tower instead.
                bool unheld = !Muzzles.Posed(e.Id, e.Type, -1, 0, out Vector3 from, out Vector3 axis);
                // An emitter not yet turned onto its cell draws nothing. Its rig goes unseen this
                // pass and is dropped below.
                if (!unheld && !OnAim(from, axis, to)) continue;

                Rig rig;
                if (!rigs.TryGetValue(e.Id, out rig))
                {
                    // A random phase keeps neighbouring beams from flickering in step.
                    rig = new Rig { Phase = Fx.Rand() * 10f, To = to, Target = target };
                    rigs[e.Id] = rig;
                }
                // This snaps to the new end, so the Lerp below is a no-op on the first pass drawn.
                if (rig.Seen != pass - 1) rig.To = to;
                rig.Seen = pass;
                rig.Target = target;
                // Exponential easing is frame-rate independent. At dt = 1/60 the end covers about
                // 14% of the remaining gap each frame.
                rig.To = Vector3.Lerp(rig.To, to, 1f - Mathf.Exp(-SlideRate * dt));
                if (unheld)
                {
                    from = Muzzles.Tower(e.Id, e.Type, e.X, e.Y);
                    // This moves the start from the tower's muzzle height up to EmitterHeight.
                    from = new Vector3(from.x, from.y + EmitterHeight - TypeInfo.TowerMuzzleHeight(e.Type), from.z);
                }

                Draw(fx, rig, from, dt);
                Live++;
            }

            // Every rig was drawn this pass, so there is nothing to prune.
            if (rigs.Count == Live) return;
            gone.Clear();
            foreach (KeyValuePair<int, Rig> kv in rigs)
            {
                if (kv.Value.Seen != pass) gone.Add(kv.Key);
            }
            for (int i = 0; i < gone.Count; i++) rigs.Remove(gone[i]);
        }

        static readonly uint Color = Fx.Pack(0xFF4A2Cu, 1f);

        void Draw(EffectsContext fx, Rig rig, Vector3 from, float dt)
        {
            Vector3 to = rig.To;
            if (LaserLook.Enabled)
            {
                LaserLook.Beam(fx, LaserClass.Medium, from, to, Color, 1f, rig.Phase,
                    BeamLightKind.MediumLaser, widthScale: 1f, flareScale: 1f);
                LaserLook.ShedHeld(fx, LaserClass.Medium, from, to, Color, dt, ref rig.ShedBank);
            }
            else
            {
                // With the shared look off: a medium-width beam through the plain streaks and its light.
                fx.Streaks.Add(from, to, 0.10f, 0.40f, Color, intensity: 2f, alphaA: 1f, alphaB: 1f);
                fx.BeamLights.Add(from, to, Color, kind: BeamLightKind.MediumLaser, level: 1f);
            }

            // Sparks are thrown at most once every SparkInterval per emitter.
            if (fx.Time < rig.NextSpark) return;
            rig.NextSpark = fx.Time + SparkInterval;
            // Sparks at the beam's end, thrown back towards the emitter, only where the end can be seen.
            if (CoreBridge.VisibleAt(to)) Blasts.EmitAlong(fx, Blasts.BeamSpark, to, (from - to).normalized, 0.9f, 1f, Color);
        }
    }
}
