using System.Collections.Generic;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Which shots a unit or enemy has been struck by recently — the renderer
    /// keeps the history, since a hit is a readback like any other. A
    /// self-destructing body (Burster, Detonator) keeps no history: its own
    /// blast is the death.
    /// </summary>
    public static class KillLedger
    {
        struct Hits
        {
            public float Light;
            public float Heavy;
            public float Explosive;
        }

        /// <summary>
        /// Each body has one entry holding the latest time per hit class. Entries last until Forget
        /// or Clear.
        /// </summary>
        static readonly Dictionary<int, Hits> ById = new Dictionary<int, Hits>(1024);

        /// <summary>How many bodies the ledger holds a history for (a probe reads it).</summary>
        public static int Count => ById.Count;

        /// <summary>A death within this long after a shot is that shot's (ReportRecentWindow).</summary>
        const float LightWindow = 1.5f;
        const float HeavyWindow = 1.5f;
        /// <summary>A fired round travels within a window this long and no more.</summary>
        const float ExplosiveWindow = 4.0f;

        /// <summary>
        /// Forget every history. The world's reset (Terrain.ResetWorld)
        /// clears the ledger with the rest of the mirror.
        /// </summary>
        public static void Clear() => ById.Clear();

        /// <summary>
        /// Record one shot landing on an entity; the newest of each class wins.
        /// Non-positive ids are inert.
        /// </summary>
        public static void Note(int id, HitClass hit, float now)
        {
            // The guard keeps placeholder ids out of the map.
            if (id <= 0) return;
            if (!ById.TryGetValue(id, out var hits))
                //never collide before: float.MinValue - elapsed would wrap
                hits.Light = hits.Heavy = hits.Explosive = float.NegativeInfinity;
            switch (hit)
            {
                case HitClass.Light: hits.Light = now; break;
                case HitClass.Heavy: hits.Heavy = now; break;
                default: hits.Explosive = now; break;
            }
            // The struct is written back, since changes to the local copy would not reach the map
            // otherwise.
            ById[id] = hits;
        }

        /// <summary>
        /// A detonation landing on every unit and enemy in the radius (world
        /// units): Mortar, Artillery Structure and Bomber shot areas, and a
        /// mortar round's own impact. Costs an entity sweep.
        /// </summary>
        public static void NoteArea(float x, float y, float radius, HitClass hit, float now)
        {
            // A zero or negative radius records nothing.
            if (radius <= 0f) return;
            float r2 = radius * radius;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref var rec = ref entities[i];
                if (rec.Kind != EntityKind.Unit && rec.Kind != EntityKind.Enemy) continue;
                float dx = rec.X - x, dy = rec.Y - y;
                // The test is inclusive, so a body exactly at the radius counts as hit.
                if (dx * dx + dy * dy <= r2) Note(rec.Id, hit, now);
            }
        }

        /// <summary>
        /// A line attack reaching every unit and enemy within
        /// <paramref name="halfWidth"/> of the segment start→end (world
        /// units): the sapper train's fuse run along a cleared path.
        /// Costs an entity sweep.
        /// </summary>
        public static void NoteLane(
            float x1, float y1, float x2, float y2, float halfWidth,
            HitClass hit, float now)
        {
            float dx = x2 - x1, dy = y2 - y1;
            float len2 = dx * dx + dy * dy;
            var entities = World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                ref var rec = ref entities[i];
                if (rec.Kind != EntityKind.Unit && rec.Kind != EntityKind.Enemy) continue;

                // The projection is clamped to the segment, so the lane has round ends. A
                // zero-length segment becomes a circle round the start.
                float t = len2 > 0f
                    ? Mathf.Clamp01(((rec.X - x1) * dx + (rec.Y - y1) * dy) / len2)
                    : 0f;
                float px = rec.X - (x1 + dx * t), py = rec.Y - (y1 + dy * t);
                // For example, with start (0,0), end (10,0) and a body at (12,1), t clamps to 1
                // and the distance to (10,0) is about 2.24.
                if (px * px + py * py <= halfWidth * halfWidth)
                    Note(rec.Id, hit, now);
            }
        }

        /// <summary>
        /// Whether a config type dies in its own self-destruct rather than by a
        /// shot's mapping — Burster and Detonator.
        /// </summary>
        public static bool SelfDestructs(int type) =>
            TypeInfo.IsEnemy(type) && TypeInfo.CombatType(type) == (int)EnemyType.Burster
            || type == (int)EnemyType.Detonator;

        /// <summary>
        /// The class an entity's death should read as, judged by the hits
        /// recorded before <paramref name="now"/> and each class's window.
        /// </summary>
        public static KillCause Cause(int id, int type, float now)
        {
            // A self-destructing type reads as explosive even with no recorded hits.
            if (SelfDestructs(type)) return KillCause.Explosive;
            if (!ById.TryGetValue(id, out var hits)) return KillCause.Unknown;
            // Classes are checked by priority, not recency. An explosive hit 3 s ago outranks a
            // light hit 0.2 s ago. Slots never hit stay at -infinity and never match.
            if (now - hits.Explosive <= ExplosiveWindow) return KillCause.Explosive;
            if (now - hits.Heavy <= HeavyWindow) return KillCause.Heavy;
            if (now - hits.Light <= LightWindow) return KillCause.Light;
            return KillCause.Unknown;
        }

        /// <summary>
        /// Drop an ended body's history so the map does not grow without
        /// bound over a session's thousands of enemies.
        /// </summary>
        public static void Forget(int id) => ById.Remove(id);
    }
}
