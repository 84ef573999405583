using Perimeter.Protocol;
using Perimeter.Sim;
using UnityEngine;

namespace Perimeter.Client.Overlays
{
    /// <summary>The placement-range ring's geometry as plain numbers: how
    /// many dashes a circumference gets, and how many vertices a ring
    /// costs.</summary>
    public static class BandRules
    {
        /// <summary>Dash width in world units.</summary>
        public const float Width = 0.18f;
        /// <summary>Dash period along the arc, in world units: gap = period −
        /// duty·period.</summary>
        public const float DashPeriod = 1.6f;
        /// <summary>Fraction of the period that is ink (the visible dash).</summary>
        public const float DashDuty = 0.55f;
        /// <summary>Longest arc a single quad covers — a terrain-hugging circle
        /// is a polyline of flat quads, and subdividing the arcs keeps it on
        /// rough ground.</summary>
        public const float SpanArc = 0.35f;

        /// <summary>
        /// Dashes around a circle of <paramref name="radius"/>: constant world
        /// length, with a floor of eight so a small ring stays legibly dashed.
        /// One when not dashed; 0 for a degenerate circle.
        /// </summary>
        public static int RingDashes(float radius, bool dashed)
        {
            float circumference = 2f * Mathf.PI * radius;
            // A zero or negative radius gives no dashes, and RingVertexCost returns 0 for the same
            // case.
            if (circumference <= 0f) return 0;
            if (!dashed) return 1;
            // Radius 4 gives a circumference of 25.13, and 25.13 / 1.6 ≈ 15.7 rounds to 16 dashes.
            // Radius 1 gives 3.9, which rounds to 4 and is raised to the floor of 8.
            return Mathf.Max(8, Mathf.RoundToInt(circumference / DashPeriod));
        }

        /// <summary>
        /// Vertex cost of a ring: dashes × arc quads per dash × 6 vertices.
        /// </summary>
        public static int RingVertexCost(float radius, bool dashed)
        {
            float circumference = 2f * Mathf.PI * radius;
            if (circumference <= 0f) return 0;
            int dashes = RingDashes(radius, dashed);
            // With radius 4 and 16 dashes, each dash is 25.13 / 16 · 0.55 ≈ 0.864 long, so
            // ceil(0.864 / 0.35) = 3 spans and the cost is 16 · 3 · 6 = 288.
            float arc = dashed ? circumference / dashes * DashDuty : circumference;
            int spans = Mathf.Max(1, Mathf.CeilToInt(arc / SpanArc));
            return dashes * spans * 6;
        }
    }
}
