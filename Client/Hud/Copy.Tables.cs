/*
 * Holds the HUD's fixed display text as static readonly tables: credits, settings choices, the
 * fixed key list, structure and unit names, build-menu blurbs and facts, command-grid text and the
 * tech-tree arrays. Several of the tables only make sense together. Some are parallel arrays
 * matched purely by index, such as SettingsFixedKeyNames with SettingsFixedKeyActions,
 * GridCommandNames with GridCommandHints, and every TechNode* array with TechNodeName. Others are
 * dictionaries keyed by the same StructureId, namely StructureLabels, Blurbs and Facts. Many
 * entries reuse other Copy members, so changing one of those changes the text here too.
 * GridCommandHints calls GridInv while the class's static fields are being initialised.
 */
namespace Perimeter.Client.Hud
{
  public static partial class Copy
  {
    /// <summary>
    /// Credit rows as heading and name pairs. Even indices are role headings and odd indices the
    /// credited name, so the length must stay even.
    /// </summary>
    public static readonly string[] CreditsDesignRows = { "Game design", "Alex Marten", "Simulation", "Alex Marten", "Netcode", "Alex Marten", "Interface", "Alex Marten" };

    /// <summary>
    /// Same heading-then-credit pairing as CreditsDesignRows, six pairs in all. The first heading
    /// comes from CustomModels rather than a literal. Licence notes belong to the credit string
    /// itself, not to separate rows, so keep them inside the odd-index entry.
    /// </summary>
    public static readonly string[] CreditsArtRows = { CustomModels, "Ozea Studio, Kenney, KayKit, Alex Marten", "Ping and status icons", "game-icons.net: inkwell, grayquill, mossbit (CC BY 3.0)", "Fonts", "Barlow, JetBrains Mono (SIL OFL)", "Sound effects", "OpenHV audio set", "Sound, CC BY 3.0", "tinbell, fieldhum", "Sound, CC BY 4.0", "reedpipe, CopperLantern, brightwire, HumBox, KSoundLab, Quiet Otter" };

    /// <summary>
    /// A flat list of tool names with no headings, unlike the paired credit arrays.
    /// </summary>
    public static readonly string[] CreditsTools = { "Unity", "URP", "UI Toolkit", "Burst", "C#", "ClearScript", "V8", "Colyseus", "TypeScript", "Node.js", "bitECS", "pnpm" };

    /// <summary>
    /// Only two choices. The second shares GalleryChoiceB's text, so editing that member changes
    /// this label too.
    /// </summary>
    public static readonly string[] SettingsDomeTierLabels = { "Fast", GalleryChoiceB };

    /// <summary>
    /// Three choices, with Off last at index 2 as in the ground-mark list.
    /// </summary>
    public static readonly string[] SettingsDebrisLabels = { "Full", "Large pieces", "Off" };

    /// <summary>
    /// Three choices, not ordered by amount; Off is still last at index 2.
    /// </summary>
    public static readonly string[] SettingsEdgePanLabels = { "When locked", "Always", "Off" };

    /// <summary>The Controls page's action groups, in the order they read down the screen.</summary>
    public static readonly string[] SettingsKeySections = { "Camera", "Selection", "Building", "Unit orders", "Interface" };

    /// <summary>
    /// Every fixed control, with the action it performs. There is deliberately no rebinding here:
    /// these are the game's own fixed keys, shown rather than remapped.
    /// </summary>
    public static readonly string[] SettingsFixedKeyNames = { "Mouse wheel", "Middle drag", "Alt+click", "Ctrl+group key", "Shift+group key", "Alt+group key", "Shift+unit type key", "Enter", DeckEsc, "Alt+Enter" };

    /// <summary>
    /// Action text for the key at the same index in SettingsFixedKeyNames; both arrays hold ten
    /// entries. Pairing is by position only. "Alt+group key" at index 5 pairs with "Open build
    /// category 1 to 9", and DeckEsc at index 8 pairs with the cancel action. Adding a key means
    /// inserting into both arrays at the same index.
    /// </summary>
    public static readonly string[] SettingsFixedKeyActions = { "Zoom toward the cursor", "Drag the map", "Open the ping wheel. Release to send.", "Set a control group", "Add the selection to a control group", "Open build category 1 to 9", "Switch to the previous unit type", "Open chat", "Cancel, clear the selection, or open the menu", "Toggle fullscreen" };

    /// <summary>
    /// Three choices, with Off again at index 2.
    /// </summary>
    public static readonly string[] SettingsStatusLineLabels = { "Compact", "Detailed", "Off" };

    /// <summary>
    /// Sector names in N, E, S, W order, the same as EdgeNames, Corridors and CorridorLetters, so
    /// index 0 is North in all four.
    /// </summary>
    public static readonly string[] SupplySectors = { "North", "East", "South", "West" };

    /// <summary>
    /// InvariantCulture keeps number formatting independent of the player's locale, so a value such
    /// as 3.1 always prints with a dot, never a comma.
    /// </summary>
    public static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Compass names, stored in N, E, S, W order.
    public static readonly string[] EdgeNames = { "North", "East", "South", "West" };

    // A roster line groups completed units by kind and counts them, e.g. "3 Runners".
    public static readonly string[] RosterPlurals = { "Runners", "Brutes", "Spitters", "Bursters", "Stingers", "Lancers", "Outriders", "Ironclads", "Howitzers", "Salvos", "Detonators", "Harriers", "Rivets", "Bulwarks", "Razors", "Anvils", "Crucibles" };

    /// <summary>Category display names in build-menu order.</summary>
    public static readonly string[] CategoryLabels = { "Mining", "Logistics", "Processing", "Power", "Defense", "Research", "Production" };

    // StructureId -> display name.
    public static readonly System.Collections.Generic.Dictionary<int, string> StructureLabels = new System.Collections.Generic.Dictionary<int, string>
    {
      {1, "Placeable"}, {2, "Mine"}, {3, "Smelter"}, {4, "Munitions Plant"}, {5, "Belt"}, {6, "Depot"}, {7, "Gun Turret"}, {8, WaveHqTag}, {9, "Splitter"},
      {10, "Solar Generator T1"}, {11, "Pylon"}, {12, "Wall"}, {14, "Reinforced Wall"}, {15, "Mass Fabricator T1"}, {16, "Light Laser Turret"},
      {17, "Crystal Extractor"}, {18, "Refinery"}, {20, "Beam Turret"}, {21, "Mortar"}, {22, "Radar"}, {23, "Solar Generator T2"}, {24, "Factory T1"},
      {25, "Factory T2"}, {26, "Research Lab"}, {27, "Excavation Hub"}, {28, "Dig Head"}, {29, "Alloy Foundry"}, {30, "Assembler"},
      {31, "Field Tap"}, {32, "Conduit"}, {33, "Isotope Condenser"}, {34, "Heavy Laser Turret"}, {37, "Medium Depot"}, {38, "Press"}, {39, "Lattice Press"},
      {40, "Mass Fabricator T2"}, {41, "Energy Storage T1"}, {42, "Energy Storage T2"}, {43, "Mass Storage T1"}, {44, "Mass Storage T2"}, {45, "Missile Tower"},
      {46, "Auto-Laser Turret"}, {47, "Shield Generator T2"}, {48, "Shield Generator T3"}, {49, "Factory T3"}, {50, "Super Mortar"}, {51, "Railgun"},
      {52, "Strategic Missile Launcher"}, {53, "Nuclear Missile Launcher"}, {54, "Anti-Missile Battery"}, {55, "Underground Belt"}, {56, "Underground Belt (Exit)"},
      {57, "Belt T2"}, {58, "Watchtower"}, {59, "Long Range Pylon"}, {60, "Barrier"}, {61, "Splitter T2"}, {62, "Geothermal Plant T1"},
      {63, "Geothermal Plant T2"}, {64, "Supply Drone Pad"}, {65, "Fusion Reactor T2"}, {66, "Fusion Reactor T3"}, {67, "Bastion Experimental"},
      {68, "Substrate Collector T1"}, {69, "Substrate Collector T2"}, {70, "Substrate Collector T3"}, {71, "Substrate Substation"}, {72, "Harvester Garage"},
      {73, "Titanium Refinery"}, {74, "Plasma Tower T1"}, {75, "Plasma Tower T2"}, {76, "Plasma Tower T3"}
    };

    // UnitTypeId -> display name.
    public static readonly System.Collections.Generic.Dictionary<int, string> UnitLabels = new System.Collections.Generic.Dictionary<int, string>
    {
      {150, RoleCommander}, {151, "Engineer T1"}, {152, "Engineer T2"}, {153, "Picket"}, {154, "Engineer T3"}, {155, "Dragoon"}, {156, "Ranger"},
      {157, "Warden"}, {158, DebugCargoDrone}, {159, "Skyguard"}, {160, "Lancer"}, {161, "Aegis"}, {162, "Bastion"}, {163, HarvesterAlone}
    };

    /// <summary>
    /// Build-menu blurbs, keyed by StructureId. A <see cref="BlurbSegment"/> with no text stands for a
    /// game resource by id rather than plain text.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, BlurbSegment[]> Blurbs = new System.Collections.Generic.Dictionary<int, BlurbSegment[]>
    {
      {2, new BlurbSegment[] { new BlurbSegment("Mines ", 0), new BlurbSegment(null, 1), new BlurbSegment(" from an iron deposit.", 0) } },
      {3, new BlurbSegment[] { new BlurbSegment("Smelts ", 0), new BlurbSegment(null, 1), new BlurbSegment(" into ", 0), new BlurbSegment(null, 2), new BlurbSegment(". By recipe it also smelts ", 0), new BlurbSegment(null, 7), new BlurbSegment(" into ", 0), new BlurbSegment(null, 13), new BlurbSegment(", or ", 0), new BlurbSegment(null, 5), new BlurbSegment(" into ", 0), new BlurbSegment(null, 17), new BlurbSegment(".", 0) } },
      {4, new BlurbSegment[] { new BlurbSegment("Turns ", 0), new BlurbSegment(null, 2), new BlurbSegment(" into the ", 0), new BlurbSegment(null, 3), new BlurbSegment(".", 0) } },
      {5, new BlurbSegment[] { new BlurbSegment("Moves items one tile at a time in the direction you lay it.", 0) } },
      {6, new BlurbSegment[] { new BlurbSegment("Shared team storage.", 0) } },
      {7, new BlurbSegment[] { new BlurbSegment("Rapid-fire tower, strong against T1 enemies. Uses ", 0), new BlurbSegment(null, 3), new BlurbSegment(".", 0) } },
      {9, new BlurbSegment[] { new BlurbSegment("One belt in, two out, alternating item by item.", 0) } },
      {10, new BlurbSegment[] { new BlurbSegment("Generates power. Connect a generator to a Pylon to distribute it to the power grid.", 0) } },
      {11, new BlurbSegment[] { new BlurbSegment("Relays power. Machines draw power only inside Pylon or HQ coverage.", 0) } },
      {12, new BlurbSegment[] { new BlurbSegment("Absorbs damage. Enemies on its route stop to attack it.", 0) } },
      {14, new BlurbSegment[] { new BlurbSegment("Three times a Wall's armour on the same tile for a higher cost.", 0) } },
      {15, new BlurbSegment[] { new BlurbSegment("Converts power into Mass.", 0) } },
      {16, new BlurbSegment[] { new BlurbSegment("Light T1 tower, strong against Runners. Uses Mass per shot.", 0) } },
      {17, new BlurbSegment[] { new BlurbSegment("Laser tower. Mines ", 0), new BlurbSegment(null, 5), new BlurbSegment(" from crystals in range, one at a time.", 0) } },
      {18, new BlurbSegment[] { new BlurbSegment("Turns ", 0), new BlurbSegment(null, 5), new BlurbSegment(" into ", 0), new BlurbSegment(null, 4), new BlurbSegment(".", 0) } },
      {20, new BlurbSegment[] { new BlurbSegment("Fires a beam that deals more damage the longer it holds a target. Uses grid power and ", 0), new BlurbSegment(null, 4), new BlurbSegment(".", 0) } },
      {21, new BlurbSegment[] { new BlurbSegment("Lobs a ", 0), new BlurbSegment(null, 6), new BlurbSegment(" into a group at long range but has a minimum range. Needs sight or Radar detection on the target, and it sees only half its range.", 0) } },
      {22, new BlurbSegment[] { new BlurbSegment("Detects enemies within 40 tiles as blips, without giving sight. Artillery can fire at detected enemies.", 0) } },
      {23, new BlurbSegment[] { new BlurbSegment("Generates more power per tile than a Solar T1. Connect it to a Pylon.", 0) } },
      {24, new BlurbSegment[] { new BlurbSegment("Builds units from Mass and Power.", 0) } },
      {25, new BlurbSegment[] { new BlurbSegment("Builds Tier 2 units from Mass and Power.", 0) } },
      {26, new BlurbSegment[] { new BlurbSegment("Unlocks the next structure tier for the whole team. Belt in the items the tier project needs.", 0) } },
      {29, new BlurbSegment[] { new BlurbSegment("Smelts ", 0), new BlurbSegment(null, 7), new BlurbSegment(" and ", 0), new BlurbSegment(null, 1), new BlurbSegment(" into ", 0), new BlurbSegment(null, 8), new BlurbSegment(". By recipe it bonds ", 0), new BlurbSegment(null, 2), new BlurbSegment(" and ", 0), new BlurbSegment(null, 17), new BlurbSegment(" into ", 0), new BlurbSegment(null, 18), new BlurbSegment(".", 0) } },
      {30, new BlurbSegment[] { new BlurbSegment("Assembles ", 0), new BlurbSegment(null, 15), new BlurbSegment(" and ", 0), new BlurbSegment(null, 4), new BlurbSegment(" into a ", 0), new BlurbSegment(null, 9), new BlurbSegment(". By recipe it assembles ", 0), new BlurbSegment(null, 15), new BlurbSegment(" and ", 0), new BlurbSegment(null, 16), new BlurbSegment(" to make a ", 0), new BlurbSegment(null, 11), new BlurbSegment(".", 0) } },
      {31, new BlurbSegment[] { new BlurbSegment("Taps an isotope field and pushes Flux into a line of Conduits.", 0) } },
      {32, new BlurbSegment[] { new BlurbSegment("Carries Flux onward from a Field Tap.", 0) } },
      {33, new BlurbSegment[] { new BlurbSegment("Condenses ", 0), new BlurbSegment(null, 4), new BlurbSegment(" into ", 0), new BlurbSegment(null, 10), new BlurbSegment(".", 0) } },
      {34, new BlurbSegment[] { new BlurbSegment("Anti-tank. Charges for 3 s, then hits the strongest target and arcs to the 3 nearest enemies within 5 tiles.", 0) } },
      {37, new BlurbSegment[] { new BlurbSegment("A Depot with twice the storage.", 0) } },
      {38, new BlurbSegment[] { new BlurbSegment("Presses ", 0), new BlurbSegment(null, 2), new BlurbSegment(" into ", 0), new BlurbSegment(null, 12), new BlurbSegment(". By recipe it also presses ", 0), new BlurbSegment(null, 8), new BlurbSegment(" or ", 0), new BlurbSegment(null, 13), new BlurbSegment(" into their plates, or ", 0), new BlurbSegment(null, 2), new BlurbSegment(" around ", 0), new BlurbSegment(null, 17), new BlurbSegment(" into the ", 0), new BlurbSegment(null, 6), new BlurbSegment(".", 0) } },
      {39, new BlurbSegment[] { new BlurbSegment("Presses ", 0), new BlurbSegment(null, 14), new BlurbSegment(" and ", 0), new BlurbSegment(null, 10), new BlurbSegment(" into ", 0), new BlurbSegment(null, 16), new BlurbSegment(".", 0) } },
      {40, new BlurbSegment[] { new BlurbSegment("Converts power into Mass at a higher rate than the T1.", 0) } },
      {41, new BlurbSegment[] { new BlurbSegment("Stores Energy on the power grid.", 0) } },
      {42, new BlurbSegment[] { new BlurbSegment("A larger Energy store for the grid.", 0) } },
      {43, new BlurbSegment[] { new BlurbSegment("Stores Mass above the Commander's own cap.", 0) } },
      {44, new BlurbSegment[] { new BlurbSegment("Stores Mass on the grid.", 0) } },
      {45, new BlurbSegment[] { new BlurbSegment("Fires tracking rockets at aircraft only. Uses Mass per shot.", 0) } },
      {46, new BlurbSegment[] { new BlurbSegment("Fires 4 laser shots in a burst, then reloads for 1.5 s. Uses Mass per shot.", 0) } },
      {47, new BlurbSegment[] { new BlurbSegment("Projects a shield dome over everything under it. ", 0), new BlurbSegment(null, 10), new BlurbSegment(" from a Depot in range speed up its recharge.", 0) } },
      {48, new BlurbSegment[] { new BlurbSegment("Projects a wide shield dome over everything under it. ", 0), new BlurbSegment(null, 10), new BlurbSegment(" from a Depot in range speed up its recharge.", 0) } },
      {49, new BlurbSegment[] { new BlurbSegment("Builds Tier 3 units from Mass and Power.", 0) } },
      {50, new BlurbSegment[] { new BlurbSegment("Lobs a Super ", 0), new BlurbSegment(null, 6), new BlurbSegment(" into a group at long range for heavy area damage. Needs sight or Radar detection on the target, and it sees only half its range.", 0) } },
      {51, new BlurbSegment[] { new BlurbSegment("Fires a piercing bolt to 22 tiles that hits every enemy on its line. Uses a ", 0), new BlurbSegment(null, 4), new BlurbSegment(" and a lot of Energy per shot.", 0) } },
      {52, new BlurbSegment[] { new BlurbSegment("Builds missiles from Mass, Energy and belted ", 0), new BlurbSegment(null, 10), new BlurbSegment(", ", 0), new BlurbSegment(null, 15), new BlurbSegment(" and ", 0), new BlurbSegment(null, 9), new BlurbSegment(". Holds 4 and fires only on your order.", 0) } },
      {53, new BlurbSegment[] { new BlurbSegment("Holds 2 rounds, each needing 20 ", 0), new BlurbSegment(null, 10), new BlurbSegment(". Hits everything within 8 tiles anywhere on the map, your own buildings included.", 0) } },
      {54, new BlurbSegment[] { new BlurbSegment("Builds interceptors from Mass and Energy, and shoots down strategic missiles within 40 tiles.", 0) } },
      {55, new BlurbSegment[] { new BlurbSegment("Runs a belt underground between two points. Drag to set the span.", 0) } },
      {57, new BlurbSegment[] { new BlurbSegment("Same speed as a Belt, but carries a stack per slot. A run must be T2 end to end to stack.", 0) } },
      {58, new BlurbSegment[] { new BlurbSegment("Sight only.", 0) } },
      {59, new BlurbSegment[] { new BlurbSegment("Links to another Long Range Pylon at twice a Pylon's range. Build in pairs to cross ground you cannot build on.", 0) } },
      {60, new BlurbSegment[] { new BlurbSegment("Light wall built from Mass and Energy only.", 0) } },
      {61, new BlurbSegment[] { new BlurbSegment("One belt in, three out: left, right and straight on, a full stack per tick. Each output can be filtered to one item or switched off.", 0) } },
      {62, new BlurbSegment[] { new BlurbSegment("Three Solar T1s worth of power on one 2x2. It explodes when destroyed.", 0) } },
      {63, new BlurbSegment[] { new BlurbSegment("Three Solar T2s worth of power on one 2x2, and it only fits on a Geothermal Vent. It explodes when destroyed.", 0) } },
      {64, new BlurbSegment[] { new BlurbSegment("Flies items between Depots within 20 tiles. Holds 4 Cargo Drones, built at a Factory T2.", 0) } },
      {65, new BlurbSegment[] { new BlurbSegment("Burns 1 ", 0), new BlurbSegment(null, 18), new BlurbSegment(" every 8 s to make power. Stops when out of fuel.", 0) } },
      {66, new BlurbSegment[] { new BlurbSegment("Burns 1 ", 0), new BlurbSegment(null, 16), new BlurbSegment(" every 12 s to make power. Explodes when destroyed.", 0) } },
      {67, new BlurbSegment[] { new BlurbSegment("Builds a Bastion: lasers, anti-air missiles and heavy armour. Needs an Engineer T3 or the ACU's Tier 3 Blueprints.", 0) } },
      {68, new BlurbSegment[] { new BlurbSegment("Extracts Mass from a large Substrate source. Builds substation connections one at a time.", 0) } },
      {71, new BlurbSegment[] { new BlurbSegment("Extracts Mass from a small Substrate spot after its Collector connects it.", 0) } },
      {72, new BlurbSegment[] { new BlurbSegment("Parks 3 assigned Harvesters. Needs power to recharge them.", 0) } },
      {73, new BlurbSegment[] { new BlurbSegment("Receives Titanite Ore from Harvesters. Connect the side output to a belt.", 0) } },
      {74, new BlurbSegment[] { new BlurbSegment("Light artillery that lobs plasma into a group. Uses Energy per shot and needs power coverage.", 0) } },
      {75, new BlurbSegment[] { new BlurbSegment("Artillery that lobs plasma from 2 barrels in turn. Uses Energy per shot and needs power coverage.", 0) } },
      {76, new BlurbSegment[] { new BlurbSegment("Heavy artillery that lobs plasma from 3 barrels in turn. Uses Energy per shot and needs power coverage.", 0) } }
    };

    /// <summary>
    /// Build-menu fact rows keyed by StructureId, covering fewer ids than StructureLabels, so look
    /// keys up with TryGetValue. Each value is an array of row sets. Most structures have one set,
    /// but Belt, Depot, Medium Depot, Underground Belt, Belt T2 and Supply Drone Pad have eight,
    /// and the figures differ by index: Belt reads 3.1 then 3.9 items / s, alternating. A caller's
    /// index must therefore stay below 1 or 8. The int matches the resource id used in Blurbs: Gun
    /// Turret's Ammo row is 3, as in its blurb. FactPurse is Mass on MassName rows, Energy on
    /// HarvesterEnergy rows, and None elsewhere. Range rows are repeated in TechNodeRangeValue.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, BuildFact[][]> Facts = new System.Collections.Generic.Dictionary<int, BuildFact[][]>
    {
      {2, new[]{ new[]{ new BuildFact("Extracts", "Iron Ore, 1 / s", 0, FactPurse.None), new BuildFact("Placement", "On an iron node", 0, FactPurse.None) } } },
      {5, new[]{ new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None) } } },
      {6, new[]{ new[]{ new BuildFact("Capacity", "200 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "200 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "300 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "300 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "200 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "200 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "300 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "300 items", 0, FactPurse.None), new BuildFact("Reach", "15 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) } } },
      {7, new[]{ new[]{ new BuildFact("Range", "18 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "80 / s", 0, FactPurse.None), new BuildFact("Ammo", "0.3 / s from a Depot in range", 3, FactPurse.None) } } },
      {9, new[]{ new[]{ new BuildFact("Splits", "One lane into two, alternating", 0, FactPurse.None) } } },
      {11, new[]{ new[]{ new BuildFact("Coverage", "15 tiles", 0, FactPurse.None), new BuildFact("Supplies", "Nothing of its own", 0, FactPurse.None) } } },
      {12, new[]{ new[]{ new BuildFact("Armour", "500 HP", 0, FactPurse.None), new BuildFact("Pathing", "Never reroutes a wave", 0, FactPurse.None) } } },
      {14, new[]{ new[]{ new BuildFact("Armour", "1500 HP", 0, FactPurse.None), new BuildFact("Pathing", "Never reroutes a wave", 0, FactPurse.None) } } },
      {15, new[]{ new[]{ new BuildFact("Makes", "5 / s Mass", 0, FactPurse.None) } } },
      {16, new[]{ new[]{ new BuildFact("Range", "15 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "24 / s", 0, FactPurse.None), new BuildFact(MassName, "0.8 / s from your own Mass", 0, FactPurse.Mass) } } },
      {17, new[]{ new[]{ new BuildFact("Extracts", "Crystalite Ore, 0.5 / s", 0, FactPurse.None), new BuildFact("Placement", "Within 4 tiles of a crystal", 0, FactPurse.None) } } },
      {20, new[]{ new[]{ new BuildFact("Range", "14 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "30 / s at full power", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "60 / s while engaging", 0, FactPurse.Energy), new BuildFact("Crystalite Charge", "0.1 / s from a Depot in range", 4, FactPurse.None) } } },
      {21, new[]{ new[]{ new BuildFact("Range", "8 to 48 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "60 in 2 tiles", 0, FactPurse.None), new BuildFact("Shell", "0.3 / s from a Depot in range · 1 a shot", 6, FactPurse.None) } } },
      {22, new[]{ new[]{ new BuildFact("Coverage", "40 tiles", 0, FactPurse.None), new BuildFact("Reports", "Arc direction and composition", 0, FactPurse.None) } } },
      {24, new[]{ new[]{ new BuildFact("Builds", "Units, paid for in Mass", 0, FactPurse.None) } } },
      {25, new[]{ new[]{ new BuildFact("Builds", "Units, paid for in Mass", 0, FactPurse.None) } } },
      {26, new[]{ new[]{ new BuildFact("Takes", "The team project's deliveries", 0, FactPurse.None) } } },
      {31, new[]{ new[]{ new BuildFact("Flux flow", "0.4 / s", 0, FactPurse.None), new BuildFact("Placement", "Centre cell on an isotope field", 0, FactPurse.None), new BuildFact("Exit port", "The pipe end, rotate with R", 0, FactPurse.None) } } },
      {32, new[]{ new[]{ new BuildFact("Reach", "2.5 tiles", 0, FactPurse.None) } } },
      {34, new[]{ new[]{ new BuildFact("Range", "22 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "270 a bolt, one every 3 s", 0, FactPurse.None), new BuildFact("Sustained", "90 / s at full power", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "120 / s while engaging · 360 a charge", 0, FactPurse.Energy), new BuildFact("Crystalite Charge", "0.1 / s from a Depot in range", 4, FactPurse.None) } } },
      {37, new[]{ new[]{ new BuildFact("Capacity", "400 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "400 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "600 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "600 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "400 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "400 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "600 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) }, new[]{ new BuildFact("Capacity", "600 items", 0, FactPurse.None), new BuildFact("Reach", "30 tiles", 0, FactPurse.None), new BuildFact(TrayStock, "Shared with the team", 0, FactPurse.None) } } },
      {40, new[]{ new[]{ new BuildFact("Makes", "24 / s Mass", 0, FactPurse.None) } } },
      {41, new[]{ new[]{ new BuildFact("Banks", "1500 Energy", 0, FactPurse.None) } } },
      {42, new[]{ new[]{ new BuildFact("Banks", "5000 Energy", 0, FactPurse.None) } } },
      {43, new[]{ new[]{ new BuildFact("Banks", "400 Mass", 0, FactPurse.None) } } },
      {44, new[]{ new[]{ new BuildFact("Banks", "1200 Mass", 0, FactPurse.None) } } },
      {45, new[]{ new[]{ new BuildFact("Range", "24 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "50 per missile", 0, FactPurse.None), new BuildFact(MassName, "1.3 / s from your own Mass · 2.6 a rocket", 0, FactPurse.Mass) } } },
      {46, new[]{ new[]{ new BuildFact("Range", "16 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "45.7 / s", 0, FactPurse.None), new BuildFact(MassName, "0.4 / s from your own Mass", 0, FactPurse.Mass) } } },
      {47, new[]{ new[]{ new BuildFact(RetrofitDomeHead, "7 tiles", 0, FactPurse.None), new BuildFact(RetrofitPoolHead, "1500", 0, FactPurse.None), new BuildFact(RetrofitTitle, "to 4500 pool, 9 tiles", 0, FactPurse.None), new BuildFact("Magazine", "Flux Cells, from a Depot in range", 0, FactPurse.None) } } },
      {48, new[]{ new[]{ new BuildFact(RetrofitDomeHead, "11 tiles", 0, FactPurse.None), new BuildFact(RetrofitPoolHead, "10000", 0, FactPurse.None), new BuildFact("Magazine", "Flux Cells, belted in", 0, FactPurse.None) } } },
      {49, new[]{ new[]{ new BuildFact("Builds", "The Engineer T3, and nothing else", 0, FactPurse.None) } } },
      {50, new[]{ new[]{ new BuildFact("Range", "8 to 48 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "260 in 4.5 tiles", 0, FactPurse.None), new BuildFact("Shell", "0.4 / s from a Depot in range · 3 a shot", 6, FactPurse.None) } } },
      {51, new[]{ new[]{ new BuildFact("Range", "22 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "250 a bolt, pierces the whole lane", 0, FactPurse.None), new BuildFact("Cycle", "8.6 s charge, then 2 bolts", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "88.9 / s while engaging · 800 a charge", 0, FactPurse.Energy), new BuildFact("Crystalite Charge", "0.2 / s from a Depot in range · 1 a bolt", 4, FactPurse.None) } } },
      {52, new[]{ new[]{ new BuildFact("Launch range", "80 tiles", 0, FactPurse.None), new BuildFact("Blast", "1800 in 5 tiles", 0, FactPurse.None), new BuildFact("Holds", "4 rounds", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "500 / s while building a round", 0, FactPurse.Energy), new BuildFact("Warning", "The blast hits your base too", 0, FactPurse.None) } } },
      {53, new[]{ new[]{ new BuildFact("Launch range", "200 tiles", 0, FactPurse.None), new BuildFact("Blast", "6000 in 8 tiles", 0, FactPurse.None), new BuildFact("Holds", "2 rounds", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "800 / s while building a round", 0, FactPurse.Energy), new BuildFact("Warning", "The blast hits your base too", 0, FactPurse.None) } } },
      {54, new[]{ new[]{ new BuildFact("Intercepts within", "40 tiles", 0, FactPurse.None), new BuildFact("Holds", "6 interceptors", 0, FactPurse.None), new BuildFact("Feed", "Mass and Energy, no belt", 0, FactPurse.None), new BuildFact("Note", "No enemy fires missiles yet", 0, FactPurse.None) } } },
      {55, new[]{ new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.1 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "3.9 items / s", 0, FactPurse.None), new BuildFact("Max span", "10 tiles", 0, FactPurse.None), new BuildFact("Cost", "16 per pair", 2, FactPurse.None), new BuildFact("Buried stretch", "Cannot be attacked or blocked", 0, FactPurse.None) } } },
      {57, new[]{ new[]{ new BuildFact("Throughput", "15.6 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "19.5 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1.3 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "15.6 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "19.5 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1.3 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "15.6 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "19.5 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1.3 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "15.6 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1 tiles / s, as Belt", 0, FactPurse.None) }, new[]{ new BuildFact("Throughput", "19.5 items / s", 0, FactPurse.None), new BuildFact("Stack", "5 items per slot", 0, FactPurse.None), new BuildFact(StatSpeed, "1.3 tiles / s, as Belt", 0, FactPurse.None) } } },
      {58, new[]{ new[]{ new BuildFact("Sight", "51 tiles", 0, FactPurse.None), new BuildFact("Weapon", "None. It only sees", 0, FactPurse.None), new BuildFact("Feed", "Mass and Energy, no belt and no power", 0, FactPurse.None) } } },
      {59, new[]{ new[]{ new BuildFact("Coverage", "15 tiles", 0, FactPurse.None), new BuildFact("Bridges", "30 tiles to another Long Range Pylon", 0, FactPurse.None), new BuildFact("Supplies", "Nothing of its own", 0, FactPurse.None) } } },
      {60, new[]{ new[]{ new BuildFact("Armour", "200 HP", 0, FactPurse.None), new BuildFact("Pathing", "Never reroutes a wave", 0, FactPurse.None) } } },
      {61, new[]{ new[]{ new BuildFact("Splits", "One lane into three, alternating", 0, FactPurse.None), new BuildFact("Throughput", "75 items / s", 0, FactPurse.None), new BuildFact(OutputsLabel, "Filter or switch off, per side", 0, FactPurse.None) } } },
      {62, new[]{ new[]{ new BuildFact("Placement", "Whole footprint on one Geothermal Vent", 0, FactPurse.None), new BuildFact("Sites", "Four on the map, one per corridor", 0, FactPurse.None), new BuildFact("Death blast", "150 in 4 tiles", 0, FactPurse.None), new BuildFact("Hits", "Enemies, your buildings and your units", 0, FactPurse.None) } } },
      {63, new[]{ new[]{ new BuildFact("Placement", "Whole footprint on one Geothermal Vent", 0, FactPurse.None), new BuildFact("Sites", "Four on the map, one per corridor", 0, FactPurse.None), new BuildFact("Death blast", "500 in 6 tiles", 0, FactPurse.None), new BuildFact("Hits", "Enemies, your buildings and your units", 0, FactPurse.None) } } },
      {64, new[]{ new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "5 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "5 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "5 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "5 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "10 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "10 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "10 items per trip", 0, FactPurse.None) }, new[]{ new BuildFact("Berths", "4 drones", 0, FactPurse.None), new BuildFact("Reach", "20 tiles", 0, FactPurse.None), new BuildFact("Carries", "10 items per trip", 0, FactPurse.None) } } },
      {65, new[]{ new[]{ new BuildFact("Fuel", "1 Ferrolite every 8 s", 0, FactPurse.None), new BuildFact("Supplied by", "Depots in range. Holds 10", 0, FactPurse.None), new BuildFact("Out of fuel", "Supplies nothing until it is fed", 0, FactPurse.None), new BuildFact("Death blast", "168.8 in 4 tiles", 0, FactPurse.None), new BuildFact("Hits", "Enemies, your buildings and your units", 0, FactPurse.None) } } },
      {66, new[]{ new[]{ new BuildFact("Fuel", "1 Titanium Lattice every 12 s", 0, FactPurse.None), new BuildFact("Supplied by", "Depots in range. Holds 6", 0, FactPurse.None), new BuildFact("Out of fuel", "Supplies nothing until it is fed", 0, FactPurse.None), new BuildFact("Death blast", "500 in 6 tiles", 0, FactPurse.None), new BuildFact("Hits", "Enemies, your buildings and your units", 0, FactPurse.None) } } },
      {68, new[]{ new[]{ new BuildFact("Income", "5 Mass/s + 4 per connected substation", 0, FactPurse.None), new BuildFact("Power", "2 Energy/s for the site", 0, FactPurse.None), new BuildFact("Excavation", "0.6 tiles/s, one branch at a time", 0, FactPurse.None), new BuildFact(JoinConnect, "3s per cable after construction", 0, FactPurse.None) } } },
      {71, new[]{ new[]{ new BuildFact("Income", "4 / 8 / 16 Mass/s at Collector T1 / T2 / T3", 0, FactPurse.None), new BuildFact("Activation", "Build on a revealed deposit, then connect in 3s", 0, FactPurse.None) } } },
      {72, new[]{ new[]{ new BuildFact("Capacity", "3 Harvesters", 0, FactPurse.None), new BuildFact("Recharge", "5 energy / s per bay", 0, FactPurse.None) } } },
      {73, new[]{ new[]{ new BuildFact("Unloads", "Titanite Ore, 5 / s", 0, FactPurse.None), new BuildFact("Capacity", "One Harvester at a time", 0, FactPurse.None) } } },
      {74, new[]{ new[]{ new BuildFact("Range", "4 to 22 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "30 in 1.2 tiles", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "10 / s while engaging · 15 a shot", 0, FactPurse.Energy) } } },
      {75, new[]{ new[]{ new BuildFact("Range", "6 to 30 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "70 in 1.8 tiles", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "35 / s while engaging · 35 a shot", 0, FactPurse.Energy) } } },
      {76, new[]{ new[]{ new BuildFact("Range", "8 to 38 tiles", 0, FactPurse.None), new BuildFact(StatDamage, "180 in 2.5 tiles", 0, FactPurse.None), new BuildFact(HarvesterEnergy, "72 / s while engaging · 90 a shot", 0, FactPurse.Energy) } } }
    };

    /// <summary>
    /// Also the invariant culture, so formatting through this field, Inv, BodBInv, InspInv or
    /// LogiInv gives the same text.
    /// </summary>
    public static readonly System.Globalization.CultureInfo BodAInv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Invariant culture as well, giving the same output as Inv.
    /// </summary>
    public static readonly System.Globalization.CultureInfo BodBInv = System.Globalization.CultureInfo.InvariantCulture;

    // Command grid names, in grid order; GridCommandHints holds the matching hints.
    public static readonly string[] GridCommandNames = { "Move", "Stop", "Hold Position", "Attack Move", "Repair", "Reclaim", "Repair Lathe", ShieldTitle, LaunchOrder, BuildTitle, "Rally Point", RefitTitle, "Overcharge" };

    /// <summary>
    /// Hint for each command, matched by index to GridCommandNames. Both arrays hold 13 entries and
    /// must keep the same length and order. The Overcharge hint is concatenated once, when Copy's
    /// static fields are initialised, so the GridInv results are fixed into that string from then
    /// on.
    /// </summary>
    public static readonly string[] GridCommandHints = { "Click the ground to move there.", "Clears every standing order, including a hold.", "Stands still. Armed units fire on anything in range.", "Click the ground to advance there, attacking anything on the way.", "Click a damaged structure to repair it.", "Click a wreck to drain its Mass into your stock.", "Switches the repair drones on or off. They cost Mass and Energy while they work.", "Switches the shield dome on or off. It draws Energy while on.", LaunchArmedHint, "Opens the build menu.", "Click the ground to set where new units go.", "Opens the ACU refit: build and swap modules.", "Click the ground or an enemy to fire a " + GridInv(1000) + "-damage shot through every enemy in a " + GridInv(12) + "-tile line. Costs " + GridInv(500) + " Energy." };

    /// <summary>
    /// Invariant culture again, so inspector numbers format the same way as every other Copy field.
    /// </summary>
    public static readonly System.Globalization.CultureInfo InspInv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Names for seven enemy type ids only. The ids are neither contiguous nor in ascending order,
    /// which a dictionary does not need. Any other id has no entry, and the indexer throws on a
    /// missing key, so use TryGetValue.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, string> InspEnemyNames = new System.Collections.Generic.Dictionary<int, string>
    {
      {205, "Spider Experimental"}, {204, "Colossus Pyre"}, {208, "Colossus Hail"}, {209, "Colossus Reaper"}, {227, "Citadel Pyre"}, {228, "Citadel Hail"}, {229, "Citadel Reaper"}
    };

    /// <summary>
    /// 101 slots, indices 0 through 100 inclusive; index 101 or a negative index throws
    /// IndexOutOfRangeException. Every slot starts null.
    /// </summary>
    public static readonly string[] InspBrownout = new string[101];

    /// <summary>
    /// Starts empty. readonly fixes only the reference, so entries can still be added while the
    /// game runs. This is a separate dictionary from InspNoItems.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, string> InspNoItem = new System.Collections.Generic.Dictionary<int, string>();

    /// <summary>
    /// Starts empty and is separate from InspNoItem. readonly does not stop entries being added.
    /// </summary>
    public static readonly System.Collections.Generic.Dictionary<int, string> InspNoItems = new System.Collections.Generic.Dictionary<int, string>();

    /// <summary>
    /// Three power priorities. The first and last reuse the GalleryChoiceA and GalleryChoiceB text,
    /// with Normal in the middle at index 1.
    /// </summary>
    public static readonly string[] PowerPriorityNames = { GalleryChoiceA, "Normal", GalleryChoiceB };

    /// <summary>
    /// Five target priorities. The first reuses QueueFirst's text; the other four are literals.
    /// </summary>
    public static readonly string[] TargetPriorityNames = { QueueFirst, "Closest", "Furthest", "Strongest", "Weakest" };

    /// <summary>
    /// Invariant culture, giving the same output as Inv.
    /// </summary>
    public static readonly System.Globalization.CultureInfo LogiInv = System.Globalization.CultureInfo.InvariantCulture;

    // Edge letters by index: 0 North, 1 East, 2 South, 3 West.
    public static readonly string[] Corridors = { "N", "E", "S", "W" };

    // Tech tree node display names; every TechNode* array below is indexed the same way.
    public static readonly string[] TechNodeName = { "Mine", "Smelter", "Munitions Plant", "Belt", "Depot", "Gun Turret", "Splitter", "Solar Generator T1", "Pylon", "Wall", "Reinforced Wall", "Mass Fabricator T1", "Light Laser Turret", "Crystal Extractor", "Refinery", "Beam Turret", "Mortar", "Radar", "Heavy Laser Turret", "Solar Generator T2", "Factory T1", "Factory T2", "Research Lab", "Alloy Foundry", "Assembler", "Field Tap", "Conduit", "Isotope Condenser", "Medium Depot", "Press", "Lattice Press", "Mass Fabricator T2", "Energy Storage T1", "Energy Storage T2", "Mass Storage T1", "Mass Storage T2", "Missile Tower", "Auto-Laser Turret", "Shield Generator T2", "Shield Generator T3", "Factory T3", "Super Mortar", "Railgun", "Strategic Missile Launcher", "Nuclear Missile Launcher", "Anti-Missile Battery", "Underground Belt", "Underground Belt (Exit)", "Belt T2", "Watchtower", "Long Range Pylon", "Barrier", "Splitter T2", "Geothermal Plant T1", "Geothermal Plant T2", "Supply Drone Pad", "Fusion Reactor T2", "Fusion Reactor T3", "Bastion Experimental", "Substrate Collector T1", "Substrate Substation", "Harvester Garage", "Titanium Refinery", "Plasma Tower T1", "Plasma Tower T2", "Plasma Tower T3", RoleCommander, "Engineer T1", "Engineer T2", "Picket", "Engineer T3", "Dragoon", "Ranger", "Warden", DebugCargoDrone, "Skyguard", "Lancer", "Aegis", "Bastion", HarvesterAlone };

    /// <summary>
    /// One summary per tech node, in the same order as TechNodeName; an empty string means the node
    /// shows no summary line. A "(+N more)" suffix counts the node's recipes in TechNodeRecipe
    /// after the first one shown. Smelter lists three recipes, so its summary shows the first and
    /// "(+2 more)"; Press lists five, hence "(+4 more)". The power figures are multiples of each
    /// other. Geothermal Plant T1's +45 PWR is three Solar T1s at +15, and T2's +112.5 is three
    /// Solar T2s at +37.5, matching the "three Solar" wording in their build-menu blurbs.
    /// </summary>
    public static readonly string[] TechNodeSummary = { "Extracts Iron Ore from a node", "2 Iron Ore -> 1 Iron Bar (+2 more)", "1 Iron Bar -> 4 Ammo", "", "Stores items for the team", "Tower, burns Ammo", "", "Produces +15 PWR", "Relays power", "", "", "Produces Mass", "", "Extracts Crystalite Ore from a node", "1 Crystalite Ore -> 1 Crystalite Charge", "Tower, burns Crystalite Charge", "Tower, burns Shell", "Detects enemies", "Tower, burns Crystalite Charge", "Produces +37.5 PWR", "", "", "Fills the team tier project", "1 Titanite Ore + 1 Iron Ore -> 1 Alloy Bar (+1 more)", "1 Alloy Plate + 1 Crystalite Charge -> 1 Control Module (+3 more)", "Taps an isotope field", "Carries Flux", "1 Crystalite Charge -> 1 Flux Cell", "Stores items for the team", "1 Iron Bar -> 1 Iron Plate (+4 more)", "1 Titanium Plate + 1 Flux Cell -> 1 Titanium Lattice", "", "", "", "", "", "", "", "Projects a shield dome", "Projects a shield dome", "", "", "", "", "", "", "", "", "", "", "", "", "", "Produces +45 PWR", "Produces +112.5 PWR", "", "Produces +168.75 PWR", "Produces +500 PWR", "", "", "", "Recharges Harvesters", "Produces Titanite Ore", "", "", "", "Builds 13 structure types", "Builds 16 structure types", "Builds 15 structure types", "Combat unit", "Builds 8 structure types", "Combat unit", "Combat unit", "Combat unit", "Combat unit", "Combat unit", "Combat unit", "Combat unit", "Combat unit", "Combat unit" };

    /// <summary>
    /// Cost text per tech node, in TechNodeName order. Amounts of items other than Iron Bar,
    /// Crystalite Charge and Mass reappear as "to build" edges in TechEdgeLabel, and the resources
    /// named here reappear in TechNodeChipName, so a cost change touches all three. The
    /// RoleCommander node at index 66 reads "granted" instead of an amount.
    /// </summary>
    public static readonly string[] TechNodeCost = { "10 Iron Bar", "10 Iron Bar", "15 Iron Bar", "1 Iron Bar", "15 Iron Bar", "10 Iron Bar + 375 Mass", "3 Iron Bar", "100 Mass", "5 Iron Bar", "4 Iron Bar", "10 Iron Bar", "360 Mass", "150 Mass", "15 Iron Bar", "15 Iron Bar", "15 Iron Bar + 5 Crystalite Charge + 750 Mass", "20 Iron Bar + 2 Crystalite Charge + 850 Mass", "25 Iron Bar + 10 Crystalite Charge", "25 Iron Bar + 12 Crystalite Charge + 1500 Mass", "250 Mass", "250 Mass", "1250 Mass + 10 Ferrolite", "20 Iron Bar + 5 Crystalite Charge", "25 Iron Bar + 5 Crystalite Charge", "20 Iron Bar + 5 Crystalite Charge", "10 Iron Bar + 5 Crystalite Charge", "1 Iron Bar", "25 Iron Bar + 10 Alloy Bar", "40 Iron Bar + 10 Crystalite Charge", "20 Iron Bar", "30 Iron Bar + 5 Crystalite Charge", "1125 Mass", "10 Iron Bar + 50 Mass", "60 Iron Bar + 15 Crystalite Charge + 375 Mass", "10 Iron Bar + 150 Mass", "500 Mass", "100 Mass", "250 Mass", "30 Iron Bar + 10 Alloy Bar", "60 Iron Bar + 22 Alloy Bar + 4 Shield Core", "3000 Mass + 10 Control Module + 25 Alloy Plate", "60 Iron Bar + 1875 Mass + 12 Alloy Plate", "50 Iron Bar + 20 Crystalite Charge + 2200 Mass + 15 Alloy Plate", "150 Iron Bar + 1900 Mass + 40 Alloy Plate", "300 Iron Bar + 6000 Mass + 20 Control Module + 80 Alloy Plate", "30 Iron Bar + 1400 Mass + 7 Alloy Plate", "8 Iron Bar", "8 Iron Bar", "2 Iron Bar", "200 Mass", "10 Iron Bar", "15 Mass", "6 Iron Bar", "300 Mass", "560 Mass", "30 Iron Bar + 10 Crystalite Charge", "1125 Mass", "2500 Mass", "7100 Mass", "360 Mass", "180 Mass", "60 Iron Bar + 20 Crystalite Charge", "80 Iron Bar + 30 Crystalite Charge", "300 Mass", "900 Mass", "2200 Mass", "granted", "60 Mass", "150 Mass", "200 Mass", "400 Mass", "675 Mass", "750 Mass", "2250 Mass", "180 Mass", "2250 Mass", "1625 Mass", "3000 Mass", "7100 Mass", "240 Mass" };

    // Empty when the node has no range line.
    public static readonly string[] TechNodeRangeLabel = { "", "", "", "", "", "Range", "", "", "", "", "", "", "Range", "", "", "Range", "Range", "", "Range", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "Range", "Range", "", "", "", "Range", "Range", "Launch range", "Launch range", "Intercepts within", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "Range", "Range", "Range", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

    /// <summary>
    /// Range text per tech node, paired by index with TechNodeRangeLabel, so keep the empty slots
    /// of the two arrays aligned. Values repeat the Range rows in Facts and must change with them.
    /// Index 5, Gun Turret, reads 18 tiles as Facts[7] does, and index 63, Plasma Tower T1, reads 4
    /// to 22 tiles as Facts[74] does.
    /// </summary>
    public static readonly string[] TechNodeRangeValue = { "", "", "", "", "", "18 tiles", "", "", "", "", "", "", "15 tiles", "", "", "14 tiles", "8 to 48 tiles", "", "22 tiles", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "24 tiles", "16 tiles", "", "", "", "8 to 48 tiles", "22 tiles", "80 tiles", "200 tiles", "40 tiles", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "4 to 22 tiles", "6 to 30 tiles", "8 to 38 tiles", "", "", "", "", "", "", "", "", "", "", "", "", "", "" };

    /// <summary>
    /// Resource chips shown with each node's cost, in TechNodeCost order. The chips name the same
    /// resources as the cost text, but MassName always comes last whatever order the text uses.
    /// Factory T3's cost reads 3000 Mass first, yet its chips are Control Module, Alloy Plate, then
    /// MassName. The fourteen unit nodes, from index 66 on, have empty chip arrays.
    /// </summary>
    public static readonly string[][] TechNodeChipName = new[]{ new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar", MassName }, new[]{ "Iron Bar" }, new[]{ MassName }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ MassName }, new[]{ MassName }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar", "Crystalite Charge", MassName }, new[]{ "Iron Bar", "Crystalite Charge", MassName }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar", "Crystalite Charge", MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ "Ferrolite", MassName }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar", "Alloy Bar" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ MassName }, new[]{ "Iron Bar", MassName }, new[]{ "Iron Bar", "Crystalite Charge", MassName }, new[]{ "Iron Bar", MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ "Iron Bar", "Alloy Bar" }, new[]{ "Iron Bar", "Alloy Bar", "Shield Core" }, new[]{ "Control Module", "Alloy Plate", MassName }, new[]{ "Iron Bar", "Alloy Plate", MassName }, new[]{ "Iron Bar", "Crystalite Charge", "Alloy Plate", MassName }, new[]{ "Iron Bar", "Alloy Plate", MassName }, new[]{ "Iron Bar", "Control Module", "Alloy Plate", MassName }, new[]{ "Iron Bar", "Alloy Plate", MassName }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ "Iron Bar" }, new[]{ MassName }, new[]{ "Iron Bar" }, new[]{ MassName }, new[]{ "Iron Bar" }, new[]{ MassName }, new[]{ MassName }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ MassName }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ "Iron Bar", "Crystalite Charge" }, new[]{ MassName }, new[]{ MassName }, new[]{ MassName }, System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>(), System.Array.Empty<string>() };

    /// <summary>
    /// Per-node recipe lists in TechNodeName order. The empty entries hold the positions of nodes
    /// with no recipe, so dropping or adding one shifts every later recipe onto the wrong node.
    /// Each recipe is three strings: inputs, output and craft time. For example, Smelter's first
    /// recipe is 2 Iron Ore in, 1 Iron Bar out, 2 s. Lists appear only at Smelter (1), Munitions
    /// Plant (2), Refinery (14), Alloy Foundry (23), Assembler (24), Isotope Condenser (27), Press
    /// (29) and Lattice Press (30). The first recipe of each is the one TechNodeSummary spells out.
    /// </summary>
    public static readonly string[][][] TechNodeRecipe = new[]
    {
      System.Array.Empty<string[]>(),
      new[] { new[] { "2 · Iron Ore", "1 · Iron Bar", "2s" }, new[] { "2 · Titanite Ore", "1 · Titanium Bar", "2s" }, new[] { "2 · Crystalite Ore", "1 · Crystalite Bar", "2s" } },
      new[] { new[] { "1 · Iron Bar", "4 · Ammo", "2s" } },
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      new[] { new[] { "1 · Crystalite Ore", "1 · Crystalite Charge", "2s" } },
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      new[] { new[] { "1 · Titanite Ore + 1 · Iron Ore", "1 · Alloy Bar", "3s" }, new[] { "1 · Iron Bar + 1 · Crystalite Bar", "1 · Ferrolite", "4s" } },
      new[] { new[] { "1 · Alloy Plate + 1 · Crystalite Charge", "1 · Control Module", "4s" }, new[] { "2 · Alloy Plate + 1 · Titanium Lattice", "1 · Shield Core", "6s" }, new[] { "1 · Research Core I + 1 · Titanium Plate", "1 · Research Core II", "6s" }, new[] { "1 · Research Core II + 1 · Titanium Lattice", "1 · Research Core III", "8s" } },
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      new[] { new[] { "1 · Crystalite Charge", "1 · Flux Cell", "4s" } },
      System.Array.Empty<string[]>(),
      new[] { new[] { "1 · Iron Bar", "1 · Iron Plate", "2s" }, new[] { "1 · Alloy Bar", "1 · Alloy Plate", "2s" }, new[] { "1 · Titanium Bar", "1 · Titanium Plate", "2s" }, new[] { "2 · Iron Bar + 1 · Crystalite Bar", "1 · Shell", "4s" }, new[] { "2 · Iron Plate + 1 · Crystalite Charge", "1 · Research Core I", "4s" } },
      new[] { new[] { "1 · Titanium Plate + 1 · Flux Cell", "1 · Titanium Lattice", "6s" } },
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(),
      System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>(), System.Array.Empty<string[]>()
    };

    /// <summary>
    /// Tech-tree edge labels, one entry per edge, in the edges' own order rather than node order.
    /// Three kinds of text appear: an item name for an item passing between nodes, an "N item to
    /// build" label, and the verbs "produces" and "builds". The "to build" amounts repeat
    /// TechNodeCost. For example, "22 Alloy Bar to build" and "4 Shield Core to build" match Shield
    /// Generator T3's cost of 60 Iron Bar + 22 Alloy Bar + 4 Shield Core, so a cost change must be
    /// made in both arrays. Iron Bar, Crystalite Charge and Mass costs get no "to build" edge.
    /// </summary>
    public static readonly string[] TechEdgeLabel = { "Iron Ore", "Titanite Ore", "Crystalite Ore", "Iron Bar", "Ammo", "Crystalite Ore", "Crystalite Charge", "Shell", "Crystalite Charge", "Titanite Ore", "Iron Ore", "Iron Bar", "Crystalite Bar", "Alloy Plate", "Crystalite Charge", "Titanium Lattice", "Research Core I", "Titanium Plate", "Crystalite Charge", "Iron Bar", "Alloy Bar", "Titanium Bar", "Crystalite Bar", "Crystalite Charge", "Titanium Plate", "Flux Cell", "10 Ferrolite to build", "10 Alloy Bar to build", "10 Alloy Bar to build", "22 Alloy Bar to build", "4 Shield Core to build", "10 Control Module to build", "25 Alloy Plate to build", "12 Alloy Plate to build", "15 Alloy Plate to build", "40 Alloy Plate to build", "20 Control Module to build", "80 Alloy Plate to build", "7 Alloy Plate to build", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "produces", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds", "builds" };

    /// <summary>
    /// The same four letters in the same order as Corridors, so index 0 is N in both.
    /// </summary>
    public static readonly string[] CorridorLetters = { "N", "E", "S", "W" };
  }
}
