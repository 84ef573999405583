using System.Collections.Generic;
using UnityEngine;

namespace Perimeter.Client.Structures
{
    /// <summary>
    /// Fallen structures, in one shared holder.
    /// </summary>
    public static class StructureDeaths
    {
        /// <summary>Latched kills, for the harness's log line.</summary>
        public static int Total;

        /// <summary>Kill order.</summary>
        public static readonly List<BrokenStructure> Broken = new List<BrokenStructure>(16);
    }
}
