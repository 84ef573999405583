/*
 * Holds fixed English display text for commander modules, commander bays and personal research,
 * each row pairing an id with a name and a text, plus names for numbered item codes. TryGet looks
 * up any id across all three tables through one dictionary built on its first call. ItemName turns
 * an item number into its label, with a generic fallback. The tables are not modified here, so
 * each lookup returns the same rows.
 */
namespace Perimeter.Sim
{
    public static class SimCopy
    {
        /// <summary>
        /// Immutable row: Id is the lookup key, Name the display title and Text the body that goes
        /// with it.
        /// </summary>
        public readonly struct Line
        {
            public readonly string Id;
            public readonly string Name;
            public readonly string Text;

            public Line(string id, string name, string text)
            {
                Id = id;
                Name = name;
                Text = text;
            }
        }

        public static readonly Line[] CommanderModules =
        {
            new Line("engineering-suite", "Engineering Suite", "Raises build power from 10 to 16. Adds 50 Mass and 100 Energy storage."),
            new Line("field-engineering-suite", "Field Engineering Suite", "Raises build power to 25. Adds 150 Mass and 400 Energy storage, plus 0.5 Mass/s and 5 Energy/s."),
            new Line("tier-2-blueprints", "Tier 2 Blueprints", "Unlocks every T2 structure in the build menu."),
            new Line("tier-3-blueprints", "Tier 3 Blueprints", "Unlocks every T3 structure in the build menu."),
            new Line("heavy-cannon", "Heavy Cannon", "Upgrades the main gun to a 25-damage shot at range 8."),
            new Line("overcharge-projector", "Overcharge Projector", "Adds a manual heavy shot: 1000 damage to every enemy in a 12-tile line. Costs 500 Energy, 20 s cooldown."),
            new Line("rapid-cannon", "Rapid Cannon", "Upgrades the main gun to a 45-damage shot at range 10."),
            new Line("repair-lathe", "Repair Lathe", "Four drones each repair one structure within 8 tiles at 20 HP/s. Costs Mass and Energy per working drone. Switch on and off."),
            new Line("omni-sensor", "Omni Sensor", "Raises sight to 35 tiles."),
            new Line("shield-bubble", "Shield Bubble", "Projects a radius-6 dome with 800 points that moves with you and shields you, your units and your buildings under it. Draws 25 Energy/s while on."),
        };

        /// <summary>
        /// In this table, Text holds the bay's role label rather than a description.
        /// </summary>
        public static readonly Line[] CommanderBays =
        {
            new Line("left-arm", "Left Arm", "Support"),
            new Line("chassis", "Chassis", "Engineering / Economy"),
            new Line("right-arm", "Right Arm", "Weapon"),
        };

        /// <summary>
        /// Rows keep array order, so code iterating this array sees research in the written order;
        /// TryGet's dictionary does not preserve that order.
        /// </summary>
        public static readonly Line[] PersonalResearch =
        {
            new Line("efficient-extraction", "Efficient Extraction", "Every Mine and Crystal Extractor runs 50% faster, for the whole team."),
            new Line("deep-extraction", "Deep Extraction", "Spent nodes and meteor fields yield 75% instead of 25%, for the whole team. Titanite fields are unaffected."),
            new Line("excavation-robotics", "Excavation Robotics", "Harvesters mine 25% faster."),
            new Line("belt-mk2", "Belt Mk2", "Every belt runs 25% faster, for the whole team."),
            new Line("expanded-depots", "Expanded Depots", "Every Depot slot holds 30 items instead of 20, for the whole team. The HQ is unchanged."),
            new Line("supply-drones", "Supply Drones", "Unlocks the Supply Drone Pad: drones ferry items between nearby Depots."),
            new Line("drone-capacity", "Drone Cargo Pods", "Every Cargo Drone carries 10 items per trip instead of 5, for the whole team."),
            new Line("machine-overclocking", "Machine Overclocking", "Unlocks the 125% and 150% machine settings."),
            new Line("smelter-batch-mode", "Smelter Batch Mode", "Every Smelter smelts double batches: double the input, double the output, same time. Team-wide."),
            new Line("generator-optimization", "Generator Optimization", "Every generator supplies 25% more power, for the whole team."),
            new Line("titanium-surveying", "Titanium Surveying", "Read each corridor field's exact reserve."),
            new Line("outpost-engineering", "Outpost Engineering", "Structures built 60 tiles or more from the HQ cost 25% fewer items. Team-wide."),
            new Line("hq-auto-repair", "HQ Auto-Repair", "A damaged HQ repairs itself at 2 HP/s, paying 1 Iron Bar per point from its own stock."),
        };

        /// <summary>
        /// Stays null until the first TryGet, which fills it from the three arrays.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, Line> _byId;
        public static bool TryGet(string id, out Line line)
        {
            if (_byId == null)
            {
                var dict = new System.Collections.Generic.Dictionary<string, Line>();
                // Indexer assignment means a repeated id keeps the row from the table loaded last:
                // research over bays over modules.
                foreach (var l in CommanderModules) dict[l.Id] = l;
                foreach (var l in CommanderBays) dict[l.Id] = l;
                foreach (var l in PersonalResearch) dict[l.Id] = l;
                _byId = dict;
            }
            // An unknown id returns false with line set to the default struct, and a null id makes
            // Dictionary throw ArgumentNullException.
            return _byId.TryGetValue(id, out line);
        }

        /// <summary>
        /// Indexed by item code. Slot 0 is null, so code 0 has no name, and named codes run from 1
        /// to 21.
        /// </summary>
        static readonly string[] _itemNames = {
            null,
            "Iron Ore",
            "Iron Bar",
            "Ammo",
            "Crystalite Charge",
            "Crystalite Ore",
            "Shell",
            "Titanite Ore",
            "Alloy Bar",
            "Control Module",
            "Flux Cell",
            "Shield Core",
            "Iron Plate",
            "Titanium Bar",
            "Titanium Plate",
            "Alloy Plate",
            "Titanium Lattice",
            "Crystalite Bar",
            "Ferrolite",
            "Research Core I",
            "Research Core II",
            "Research Core III",
        };

        /// <summary>
        /// Negative, out-of-range or unnamed codes fall back to "item " plus the number:
        /// ItemName(2) is "Iron Bar", ItemName(0) is "item 0", and ItemName(99) is "item 99".
        /// </summary>
        public static string ItemName(int item)
        {
            return item >= 0 && item < _itemNames.Length && _itemNames[item] != null
                ? _itemNames[item]
                : ("item " + item);
        }
    }
}
