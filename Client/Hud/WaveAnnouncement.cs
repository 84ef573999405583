/*
 * One wave's scout reading: number, seconds to spawn, radar flag, theme, faction, mark, and the
 * count and arc-edge arrays.
 */
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>A wave's scout reading.</summary>
    public struct WaveAnnouncement
    {
        public int WaveNumber;
        public double SecondsUntilSpawn;
        public bool RadarAnnounce;
        public string Theme;
        public int Faction;
        public int Mark;
        public int[] Counts;
        public int[] ArcEdges;
    }
}
