using UnityEngine;

namespace Perimeter.Client.Hud
{
    /// <summary>Pure tree page geometry: arrows run card edge to card edge,
    /// with a short cubic so they read as a path rather than a chord.</summary>
    public static class TechTreeArrows
    {
        /// <summary>
        /// HeadSize is each barb's length in rect units. HeadSpread is its half-angle in radians,
        /// about 24 degrees.
        /// </summary>
        public const float HeadSize = 7f;
        public const float HeadSpread = 0.42f;

        /// <summary>Where the straight line toward <paramref name="toward"/>
        /// exits the rect's bounds (a little past the edge), so arrows start
        /// and end on the card faces.</summary>
        public static Vector2 EdgePoint(Rect box, Vector2 toward)
        {
            Vector2 c = box.center;
            float dx = toward.x - c.x;
            float dy = toward.y - c.y;
            // Coincident centers give no direction, so the center itself is returned.
            if (dx == 0f && dy == 0f) return c;
            float hw = box.width / 2f + 3f;
            float hh = box.height / 2f + 3f;
            // Zero offsets get an infinite scale so that side is never picked. Example: a 100 by
            // 40 box at the origin aimed at (200, 50) gives 53/200 = 0.265 against 23/50 = 0.46,
            // so the result is (53, 13.25).
            float sx = dx == 0f ? float.PositiveInfinity : hw / Mathf.Abs(dx);
            float sy = dy == 0f ? float.PositiveInfinity : hh / Mathf.Abs(dy);
            float s = Mathf.Min(sx, sy);
            return new Vector2(c.x + dx * s, c.y + dy * s);
        }

        /// <summary>A cubic hook between two card edges: departs/arrives
        /// perpendicular to the edges for the gap's dominant axis.</summary>
        public static void Geometry(Rect from, Rect to, out Vector2 start,
            out Vector2 c1, out Vector2 c2, out Vector2 end,
            out Vector2 head1, out Vector2 head2)
        {
            start = EdgePoint(from, to.center);
            end = EdgePoint(to, from.center);
            float dx = end.x - start.x;
            float dy = end.y - start.y;
            bool vertical = Mathf.Abs(dy) >= Mathf.Abs(dx);
            // Ties go vertical. The minimum pull of 24 keeps c2 off end, so the head angle below
            // is always defined.
            float pull = Mathf.Max(24f, (vertical ? Mathf.Abs(dy) : Mathf.Abs(dx)) * 0.4f);
            float sy = dy == 0f ? 1f : Mathf.Sign(dy);
            float sx = dx == 0f ? 1f : Mathf.Sign(dx);
            c1 = vertical
                ? new Vector2(start.x, start.y + sy * pull)
                : new Vector2(start.x + sx * pull, start.y);
            c2 = vertical
                ? new Vector2(end.x, end.y - sy * pull)
                : new Vector2(end.x - sx * pull, end.y);
            // The head follows the end tangent (c2 to end), not the straight chord.
            float ang = Mathf.Atan2(end.y - c2.y, end.x - c2.x);
            head1 = new Vector2(end.x - HeadSize * Mathf.Cos(ang - HeadSpread),
                end.y - HeadSize * Mathf.Sin(ang - HeadSpread));
            head2 = new Vector2(end.x - HeadSize * Mathf.Cos(ang + HeadSpread),
                end.y - HeadSize * Mathf.Sin(ang + HeadSpread));
        }

        /// <summary>A point on the cubic at <paramref name="t"/> — the flow dot rides it.</summary>
        public static Vector2 Cubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            // t is not clamped; 0 gives p0 and 1 gives p3.
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }
    }
}
