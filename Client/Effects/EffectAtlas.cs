/*
 * Names fixed cells of the 2048×2048 effect atlas as read-only Vector4 rectangles (x, y, width,
 * height) in 0..1 UV space. The cells sit on a grid of eight per row with a 0.125 stride. Each
 * cell is inset 0.001953 (4 px) from its grid corner and spans 0.121094 (about 248 px), which
 * leaves an 8 px gutter between neighbours.
 */
using UnityEngine;

namespace Perimeter.Client.Effects
{
    /// <summary>
    /// Cell UVs (x, y, w, h) into effect.png, ported from atlas.js.
    ///
    /// The PNG is 2048×2048.
    /// </summary>
    public static class EffectAtlas
    {
        /// <summary>
        /// Row 0 sits at y 0.001953, and x steps by 0.125 per column, so Fire3 in column 3 lands at
        /// 3 × 0.125 + 0.001953 = 0.376953.
        /// </summary>
        public static readonly Vector4 Fire0 = new Vector4(0.001953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Fire1 = new Vector4(0.126953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Fire2 = new Vector4(0.251953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Fire3 = new Vector4(0.376953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Smoke0 = new Vector4(0.501953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Smoke1 = new Vector4(0.626953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Smoke2 = new Vector4(0.751953f, 0.001953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Smoke3 = new Vector4(0.876953f, 0.001953f, 0.121094f, 0.121094f);
        /// <summary>
        /// Row 1 starts here at y 0.125 + 0.001953, back at column 0 after the eight cells of row
        /// 0.
        /// </summary>
        public static readonly Vector4 Dust0 = new Vector4(0.001953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Dust1 = new Vector4(0.126953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Spark = new Vector4(0.251953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Soft = new Vector4(0.376953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Flare = new Vector4(0.501953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Glint = new Vector4(0.626953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Ring = new Vector4(0.751953f, 0.126953f, 0.121094f, 0.121094f);
        public static readonly Vector4 ThinRing = new Vector4(0.876953f, 0.126953f, 0.121094f, 0.121094f);
        /// <summary>
        /// Row 2 keeps the same grid at y 0.251953.
        /// </summary>
        public static readonly Vector4 GroundGlow = new Vector4(0.001953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Scorch0 = new Vector4(0.126953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Scorch1 = new Vector4(0.251953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Chunk0 = new Vector4(0.376953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Chunk1 = new Vector4(0.501953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Chunk2 = new Vector4(0.626953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 FlameSide = new Vector4(0.751953f, 0.251953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Arc0 = new Vector4(0.876953f, 0.251953f, 0.121094f, 0.121094f);
        /// <summary>
        /// Arc1 wraps to row 3, column 0, so a cell added after Arc2 keeps the grid by taking x
        /// 0.251953 at this y.
        /// </summary>
        public static readonly Vector4 Arc1 = new Vector4(0.001953f, 0.376953f, 0.121094f, 0.121094f);
        public static readonly Vector4 Arc2 = new Vector4(0.126953f, 0.376953f, 0.121094f, 0.121094f);
    }
}
