namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Per-structure shape parts, supplied by whoever wires <see cref="Source"/>.
    /// </summary>
    public static class StructureShapes
    {
        /// <summary>Fills the list with a structure's shape parts; the solid bake passes its list.</summary>
        internal static System.Func<int, System.Collections.Generic.List<ShapePart>, bool> Source;

        /// <summary>
        /// Collects <paramref name="id"/>'s shape parts into
        /// <paramref name="parts"/>. False when no source is wired or the
        /// source has nothing for it.
        /// </summary>
        public static bool Collect(int id, System.Collections.Generic.List<ShapePart> parts)
        {
            // With no source wired this returns false and leaves the list untouched; otherwise the
            // source's answer passes straight through.
            return Source != null && Source(id, parts);
        }
    }
}
