using Perimeter.Client;
using Perimeter.Client.Packed;

namespace Perimeter.Client
{
    /// <summary>
    /// The frame's entity events: what was added and what was removed.
    /// </summary>
    public static class WorldEvents
    {
        /// <summary>Drained each frame by whatever service reads them.</summary>
        public static readonly EventQueue EntityAdded = new EventQueue();
        public static readonly EventQueue EntityRemoved = new EventQueue();

        /// <summary>
        /// Both queues empty together, so a reader never sees one frame's additions beside another
        /// frame's removals.
        /// </summary>
        internal static void ClearFrame()
        {
            EntityAdded.Clear();
            EntityRemoved.Clear();
        }
    }
}
