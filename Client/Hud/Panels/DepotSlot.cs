using System;
using static Perimeter.Sim.SimTables;
using Perimeter.Client.Hud;
using Perimeter.Client.Hud.Panels;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using Perimeter.Client;


namespace Perimeter.Client.Hud.Panels
{
    /// <summary>One depot stock line: the item, its amount, and the index
    /// Reserve/Release are sent by.</summary>
    public struct DepotSlot
    {
        public int Item;
        public int Count;
        public bool Reserved;
        /// <summary>
        /// Reserve/Release use this value, not the slot's position in a list.
        /// </summary>
        public int Index;
    }
}
