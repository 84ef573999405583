using Perimeter.Client;
using Perimeter.Sim;

namespace Perimeter.Client.Packed
{
    /// <summary>
    /// Every shipped module and every bay, in the tables' own order.
    ///
    /// A module's stable wire index is its position here, and so is a bay's.
    /// Nothing on the wire names a module or a bay by its string.
    /// </summary>
    public static class CommanderModuleTable
    {
        static string[] _ids;
        static int[] _bayOf;
        static bool[] _implemented;
        static bool[] _hasLathe;
        static RepairLathe[] _lathe;
        static string[] _bayIds;
        static bool[] _bayExclusive;

        public static int Count
        {
            get { Load(); return _ids.Length; }
        }

        public static int BayCount
        {
            get { Load(); return _bayIds.Length; }
        }

        public static string Id(int module)
        {
            // The index is not checked; an out-of-range module throws IndexOutOfRangeException.
            Load(); return _ids[module];
        }

        public static int BayOf(int module)
        {
            Load(); return _bayOf[module];
        }

        public static string BayId(int bay)
        {
            Load(); return _bayIds[bay];
        }

        /// <summary>Whether a bay admits one module at a time; true for an unknown bay.</summary>
        public static bool BayIsExclusive(int bay)
        {
            // A module whose bay id matched no bay carries bay -1, which reads as exclusive here.
            Load(); return bay < 0 || bay >= _bayExclusive.Length || _bayExclusive[bay];
        }

        /// <summary>Whether a module works.</summary>
        public static bool Implemented(int module)
        {
            Load(); return _implemented[module];
        }

        /// <summary>Whether a module carries a repair lathe at all.</summary>
        public static bool HasRepairLathe(int module)
        {
            Load(); return _hasLathe[module];
        }

        /// <summary>A module's lathe. Read only after <see cref="HasRepairLathe"/>.</summary>
        public static RepairLathe RepairLatheOf(int module)
        {
            Load(); return _lathe[module];
        }

        /// <summary>-1 when the id names no module.</summary>
        public static int IndexOf(string id) => id == null ? -1 : IndexOf(id, 0, id.Length);

        /// <summary>
        /// <c>-1</c> when the slice names no module. No string of the id is made.
        /// </summary>
        public static int IndexOf(string s, int start, int end)
        {
            Load();
            // The first match wins if two modules ever shared an id.
            for (int i = 0; i < _ids.Length; i++)
                if (PackedText.SliceEquals(s, start, end, _ids[i])) return i;
            return -1;
        }

        public static int BayIndexOf(string id)
        {
            Load();
            // A plain string comparison, so a null id matches only a null bay id.
            for (int i = 0; i < _bayIds.Length; i++)
                if (_bayIds[i] == id) return i;
            return -1;
        }

        static void Load()
        {
            // _ids is assigned last, so a non-null _ids means every other table is already filled.
            if (_ids != null) return;

            // The bays first: a module names its bay by id, and the bay's
            // index is its position in this table.
            var bays = SimTables.COMMANDER_BAYS.items;
            var bayIds = new string[bays.Length];
            var bayExclusive = new bool[bays.Length];
            for (int i = 0; i < bays.Length; i++)
            {
                bayIds[i] = bays[i].id;
                bayExclusive[i] = bays[i].exclusive;
            }

            var items = SimTables.COMMANDER_MODULES.items;
            var ids = new string[items.Length];
            var bayOf = new int[items.Length];
            var impl = new bool[items.Length];
            var hasLathe = new bool[items.Length];
            var lathe = new RepairLathe[items.Length];

            for (int i = 0; i < items.Length; i++)
            {
                var m = items[i];
                ids[i] = m.id;
                // A bay id found in no bay gives -1.
                bayOf[i] = System.Array.IndexOf(bayIds, m.bay);
                impl[i] = m.implemented;
                // A module flagged as having a lathe but carrying no lathe data is treated as
                // having none.
                hasLathe[i] = m.hasRepairLathe && m.repairLathe != null;
                if (hasLathe[i])
                    lathe[i] = new RepairLathe
                    {
                        Drones = m.repairLathe.drones,
                        RangeTiles = m.repairLathe.rangeTiles,
                        HpPerS = m.repairLathe.hpPerS,
                        MassPerS = m.repairLathe.massPerS,
                        EnergyPerS = m.repairLathe.energyPerS,
                    };
            }

            _bayIds = bayIds;
            _bayExclusive = bayExclusive;
            _bayOf = bayOf;
            _implemented = impl;
            _hasLathe = hasLathe;
            _lathe = lathe;
            _ids = ids;
        }
    }
}
