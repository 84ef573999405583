namespace Perimeter.Client
{
    /// <summary>
    /// The loaded map: its size, its landscape, the authored type, and where
    /// things start.
    /// </summary>
    public sealed class MapInfo
    {
        /// <summary>
        /// An empty type is not the tutorial type, so the map plays as a skirmish.
        /// </summary>
        public string Type = "";
        public int Size;
        public float[] Elevation;
        public byte[] Water;
        public byte[] Classification;
        public int Seed;
        public int Players;
        public int HqX;
        public int HqY;

        /// <summary>Keys outside the schema's own, for a chapter's scripted openings.</summary>
        public string ExtraJson;
    }
}
