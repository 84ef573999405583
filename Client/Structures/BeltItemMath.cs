/*
 * Computes where a belt item appears: its shift and sink in tunnel mouths, splitter mouth and
 * output positions, and its position along a crossing path.
 */
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>Where an item sits on the belt.</summary>
    public static class BeltItemMath
    {
        public const float ItemSize = 0.4f;
        public const float TunnelHoodEdge = 0.685f;
        public const float TunnelHoodEdgeBent = 0.8295f;
        /// <summary>
        /// Depth into a mouth at which an item stops moving forward: the hood edge less half an
        /// item, which is 0.485 straight or 0.6295 bent.
        /// </summary>
        public static float LiftShaft(bool bent) => (bent ? TunnelHoodEdgeBent : TunnelHoodEdge) - ItemSize / 2;
        public const float TunnelLiftHiddenBy = 0.85f;

        public const float TunnelSinkDepth = 0.546f;

        /// <summary>
        /// o is frac for a diving mouth and 1 - frac otherwise. The item sinks from 0 at o = shaft
        /// to -0.546 at o = 0.85 and beyond. Example: diving, straight, frac 0.7 gives (0.7 -
        /// 0.485) / 0.365 ≈ 0.59 of the depth.
        /// </summary>
        public static float TunnelItemDrop(bool diving, bool bent, float frac)
        {
            var o = diving ? frac : 1 - frac;
            var shaft = LiftShaft(bent);
            var lift = (o - shaft) / (TunnelLiftHiddenBy - shaft);
            return -TunnelSinkDepth * Mathf.Clamp01(lift);
        }

        /// <summary>
        /// Clamps o to [0, shaft] and maps it back, so the forward position stops at the shaft
        /// while TunnelItemDrop sinks the item.
        /// </summary>
        public static float TunnelItemFrac(bool diving, bool bent, float frac)
        {
            var o = diving ? frac : 1 - frac;
            var shaft = LiftShaft(bent);
            var p = Mathf.Clamp(o, 0, shaft);
            return diving ? p : 1 - p;
        }

        public static void SplitterMouth(int x, int y, int rot, out float mx, out float my)
        {
            // Normalizes rot to 0..3, negatives included (-1 becomes 3); the mouth is the cell
            // edge opposite the direction, so rot 0 at (2, 5) gives (2, 5.5).
            var d = ((rot % 4) + 4) % 4;
            mx = x + 0.5f - DirX[d] * 0.5f;
            my = y + 0.5f - DirY[d] * 0.5f;
        }

        public static void SplitterOutputCell(int x, int y, int side, out int cx, out int cy)
        {
            var d = ((side % 4) + 4) % 4;
            cx = x + DirX[d]; cy = y + DirY[d];
        }

        /// <summary>A walk over the polyline entry -> via -> exit; past the exit it extends along
        /// the lane.</summary>
        public static void CrossingPoint(
            float fromX, float fromY, float viaX, float viaY, float toX, float toY,
            float laneX, float laneY, float travelled, out float x, out float y)
        {
            // A zero-length leg counts as finished (f = 1), which avoids a division by zero.
            var first = Mathf.Sqrt((viaX - fromX) * (viaX - fromX) + (viaY - fromY) * (viaY - fromY));
            var second = Mathf.Sqrt((toX - viaX) * (toX - viaX) + (toY - viaY) * (toY - viaY));
            if (travelled <= first)
            {
                var f = first == 0 ? 1 : travelled / first;
                x = fromX + (viaX - fromX) * f; y = fromY + (viaY - fromY) * f; return;
            }
            if (travelled <= first + second)
            {
                var f = second == 0 ? 1 : (travelled - first) / second;
                x = viaX + (toX - viaX) * f; y = viaY + (toY - viaY) * f; return;
            }
            var s = travelled - first - second;
            x = toX + laneX * s; y = toY + laneY * s;
        }

        /// <summary>
        /// Direction offsets for indices 0..3: +x, +y, -x, -y.
        /// </summary>
        private static readonly int[] DirX = { 1, 0, -1, 0 };
        private static readonly int[] DirY = { 0, 1, 0, -1 };
    }
}
