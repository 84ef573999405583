namespace Perimeter.Client
{
    /// <summary>
    /// The engine knows nothing about what a map means.
    ///
    /// The host's map service says how a map plays: a skirmish runs its scripted
    /// opening, a tutorial runs a chapter. Everything here is a decision over that
    /// one string, and there is exactly one test for it.
    /// </summary>
    public static class MapTypes
    {
        /// <summary>A tutorial chapter.</summary>
        public const string Tutorial = "tutorial";

        /// <summary>
        /// Whether this map plays as a chapter rather than a match.
        ///
        /// The one test behind every "is this a tutorial?" decision: the map's
        /// type, never a piece of its content. A map with no type is a skirmish.
        /// </summary>
        public static bool IsTutorial(string mapType) => mapType == Tutorial;
    }
}
