using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Perimeter.Client.Input;
using Perimeter.Sim;

namespace Perimeter.Client.Hud
{
    // Every on-screen word the HUD shows, in one place.
    public static partial class Copy
    {
        public static string OwnerColorName(int index)
        {
            switch (index)
            {
                case 0: return "Red"; case 1: return "Orange"; case 2: return "Lime"; case 3: return "Green"; case 4: return "Jade";
                case 5: return "Teal"; case 6: return "Blue"; case 7: return "Violet"; case 8: return "Magenta"; case 9: return "Pink";
                // Any index outside 0 to 9, negative ones included, reads as Red, the same as
                // index 0.
                default: return "Red";
            }
        }

        public static string ShellUnitLabel(int unitType)
        {
            switch (unitType)
            {
                case 150: return Copy.RoleCommander;
                case 151: return "Engineer T1"; case 152: return "Engineer T2"; case 154: return "Engineer T3";
                case 153: return "Picket"; case 155: return "Dragoon"; case 156: return "Ranger"; case 157: return "Warden";
                // Types outside this list return null rather than "".
                default: return null;
            }
        }

        public static string UnitModelName(int unitType, int index)
        {
            // Only type 150 has a model choice; every other type gets the one "Standard" name.
            if (unitType != (int)UnitType.Commander) return "Standard";
            switch (index)
            {
                case 1: return "Gunship";
                case 2: return "Command platform";
                // Index 0, negatives and any index past 2 all read as the Disc.
                default: return "Disc";
            }
        }

        public static string UnitModelBlurb(int unitType, int index)
        {
            // The indexes must stay in step with UnitModelName so the name and the blurb describe
            // the same hull.
            if (unitType != (int)UnitType.Commander) return "The only hull this unit has.";
            switch (index)
            {
                case 1: return "Narrow, twin pontoons, chin gun.";
                case 2: return "Wide pad, tall core, both tools on one collar.";
                default: return "Round hull, one arm each side.";
            }
        }

        public static string LobbyLoadoutPart(string unit, string model) { return unit + ": " + model; }
        /// <summary>
        /// Invariant culture keeps the digits the same whatever the player's locale.
        /// </summary>
        public static string LobbyUnitsChanged(int count) { return count.ToString(CultureInfo.InvariantCulture) + " units changed"; }
        public static string Percent(int value) { return value.ToString(CultureInfo.InvariantCulture) + "%"; }

        public static string SupplyFinalAssault(int enemiesAlive, bool revealed)
        {
            return "Final assault · " + enemiesAlive.ToString(Inv) + " enemies remaining" + (revealed ? " · revealed" : "");
        }
        public static string SupplyAlerts(int alerts)
        {
            // Counts above 99 collapse to the badge maximum so the badge never grows past two
            // digits.
            return alerts <= 99 ? alerts.ToString(Inv) : SupplyBadgeMax;
        }
        public static string SupplySector(int sector)
        {
            // Out-of-range sectors give "", which SupplySectorLetter relies on to avoid Substring
            // failing on an empty name.
            return sector >= 0 && sector < SupplySectors.Length ? SupplySectors[sector] : "";
        }
        public static string SupplySectorLetter(int sector)
        {
            string name = SupplySector(sector);
            return name.Length > 0 ? name.Substring(0, 1) : "";
        }
        public static string SupplyTime(double tick)
        {
            // The tick is divided by 15, so there are 15 ticks per game second, rounded down. Tick
            // 1830 is 122 s, which prints "02:02". Minutes do not wrap, so an hour reads "60:00".
            int totalSeconds = (int)Math.Floor(tick / Balance.TICK_RATE_HZ);
            return (totalSeconds / 60).ToString("00", Inv) + ":" + (totalSeconds % 60).ToString("00", Inv);
        }
        // The stats panel's window length, shared with the sums and averages
        // it brackets.
        public static string SupplyWindow()
        {
            return "Last " + 15.ToString(Inv) + " seconds";
        }
        public static string SupplyMatchTime(double tick) { return "Match time " + SupplyTime(tick); }
        // Whole stock and whole numbers, rounded down — a fractional last item reads as spare, and a float full of digits as noise.
        public static string SupplyMassStored(double stock) { return "Mass · " + System.Math.Floor(stock).ToString(Inv) + " stored"; }
        public static string SupplyEnergyStored(double stock) { return "Energy · " + System.Math.Floor(stock).ToString(Inv) + " stored"; }
        /// <summary>
        /// Always two decimals, so 2.5 prints "2.50" and readouts keep a steady width.
        /// </summary>
        public static string SupplyRate(double value) { return value.ToString("0.00", Inv); }
        public static string SupplyDefenses(int defenses, int issues)
        {
            return defenses.ToString(Inv) + " defenses · " + issues.ToString(Inv) + " need attention";
        }
        public static string SupplyInOut(double incoming, double outgoing)
        {
            return "IN " + incoming.ToString("0.00", Inv) + " / OUT " + outgoing.ToString("0.00", Inv);
        }

        public static string TutorialCoachChapter(string chapter) { return TutorialChapterName(chapter) + " tutorial"; }
        /// <summary>
        /// The index is zero-based, so step 0 of 12 shows as "1 / 12".
        /// </summary>
        public static string TutorialStepCounter(int stepIndex, int stepCount) { return (stepIndex + 1) + " / " + stepCount; }
        /// <summary>
        /// A target of 0 means there is no goal, so only the value shows. Otherwise it prints "3 /
        /// 10".
        /// </summary>
        public static string TutorialCounterValue(double value, double target) { return target != 0 ? Num(value) + " / " + Num(target) : Num(value); }
        public static string TutorialPlayNext(string nextChapter) { return "Play " + TutorialChapterName(nextChapter); }
        /// <summary>
        /// The zero is always prepended, so index 0 shows as "01".
        /// </summary>
        public static string TutorialCardIndex(int index) { return "0" + (index + 1); }

        public static string TutorialChapterName(string chapter)
        {
            switch (chapter)
            {
                case TutorialChapterBuilder: return Copy.RoleBuilder;
                case TutorialChapterCommander: return Copy.RoleCommander;
                // An unknown chapter is shown as given and null becomes "". This differs from
                // TutorialChapterRole and TutorialChapterSummary, which return "".
                default: return chapter ?? "";
            }
        }

        public static string TutorialChapterRole(string chapter)
        {
            switch (chapter)
            {
                case TutorialChapterBuilder: return "Economy, production and logistics";
                case TutorialChapterCommander: return "Power, towers and units";
                default: return "";
            }
        }

        public static string TutorialChapterSummary(string chapter)
        {
            switch (chapter)
            {
                case TutorialChapterBuilder: return "Mine ore, belt it through machines, fill Depots, and supply the towers your Commander builds.";
                case TutorialChapterCommander: return "Build power with your ACU, raise towers and factories, and give your Builder drones and Harvesters.";
                default: return "";
            }
        }

        public static string TutorialSectionLabel(string section)
        {
            switch (section)
            {
                case "wave": return LobbyFirstWave;
                case "charge": return "Crystalite";
                case "research": return "Research";
                case "final": return "Final wave";
                case "acu": return "The ACU";
                case "factory": return "Factories";
                // Unlisted sections are shown with their first letter capitalised invariantly, so
                // "power" becomes "Power". Null or empty gives "".
                default: return string.IsNullOrEmpty(section) ? "" : char.ToUpperInvariant(section[0]) + section.Substring(1);
            }
        }

        public static string TutorialAckLabel(string ackEvent)
        {
            switch (ackEvent)
            {
                case "pan": return "Pan"; case "zoom": return "Zoom"; case "rotate": return "Rotate";
                case "powerOverlay": return "Power grid shown"; case "ping": return "Ping placed";
                // Unknown events echo their own code, and null gives "".
                default: return ackEvent ?? "";
            }
        }

        public static string TutorialCounterLabel(string id)
        {
            switch (id)
            {
                case "mineBuffer": return "Iron Ore in the Mine";
                case "depotBars": return "Iron Bars in the Depot";
                case "forwardBars": return "Iron Bars near the turret";
                case "forwardAmmo": return "Ammo near the turret";
                case "enemiesLeft": return "Enemies left";
                case "walls": return "Walls built";
                case "beamCharge": return "Charge near the Beam Turret";
                case "titaniumBars": return "Titanium Bars";
                case "researchCores": return "Research Core I delivered";
                case "lasers": return "Light Laser Turrets";
                case "barriers": return "Barriers";
                // Unknown counters echo their id, and null gives "".
                default: return id ?? "";
            }
        }

        public static string TutorialMarkerLabel(string key)
        {
            switch (key)
            {
                case "hq": return Copy.WaveHqTag; case "ironNode": return "Iron node"; case "crystalNode": return "Crystal field";
                case "mineOutput": return "Output port"; case "wrongWay": return "Exit faces the wrong way";
                case "noPower": return "No power"; case "noDepot": return Copy.StallDepot; case "depotEmpty": return "Depots in range are empty";
                case "noAmmo": return "Needs Ammo"; case "exportDock": return "Export dock"; case "ammoStock": return "Ammo stock";
                case "beamWaits": return "Needs Charge"; case "pad": return "Drone pad"; case "routeSource": return "Route from";
                case "routeTarget": return "Route to"; case "harvester": return Copy.HarvesterAlone; case "titaniumField": return "Titanium field";
                case "tiRefinery": return "Titanium Refinery"; case "recipe": return "Switch recipe"; case "corePress": return "Makes Research Core I";
                case "coreOutput": return "Core output"; case "eastGate": return "East gate"; case "acu": return "Your ACU"; case "moveHere": return "Move here";
                case "brownout": return "Brownout"; case "powered": return "Builder's Smelter"; case "produce": return "Build here"; case "engineer": return "Engineer";
                case "factoryDepot": return "Builder's Depot"; case "pingDepot": return "Ping this Depot"; case "foundry": return "Alloy Foundry"; case "substrate": return "Substrate site";
                case "assist": return "Assist"; case "forwardDepot": return "Builder's Depot"; case "garage": return "Harvester Garage"; case "refit": return "Fit the module";
                case "repair": return "Repair";
                // Unlike the other tutorial lookups, an unknown marker key gives "", not the key
                // itself.
                default: return "";
            }
        }

        public static TutorialDebriefRow[] TutorialDebriefGiveRows(string chapter)
        {
            // Any chapter other than Commander, null included, gets the Builder rows. What one
            // role gives is listed as what the other needs in TutorialDebriefNeedRows; keep the
            // two lists matching.
            if (chapter == TutorialChapterCommander)
            {
                return new[]
                {
                    new TutorialDebriefRow("Power generation", "Every Builder machine that draws power"),
                    new TutorialDebriefRow("Cargo Drones", "Fly items between Depots for your Builder"),
                    new TutorialDebriefRow("Harvesters", "Bring Titanite Ore to the Titanium Refinery"),
                    new TutorialDebriefRow("Towers and units", "Keep the HQ and the production lines alive"),
                };
            }
            return new[]
            {
                new TutorialDebriefRow("Iron Bars in a Depot", string.Format("Pylons, storages, T2 towers and repairs, paid from within {0} tiles",
                    15)),
                new TutorialDebriefRow("Ammo, Crystalite Charge, Shells", "Gun Turret, Beam Turret and Mortar fire"),
                new TutorialDebriefRow("Ferrolite", "Factory T2 (" + Cost(StructureType.FactoryT2, ItemType.Ferrolite) + " each)"),
                new TutorialDebriefRow("Walls", "Armour in front of the towers"),
                new TutorialDebriefRow("Supply Drone Pad, Harvester Garage", "Places for drones and Harvesters to work"),
            };
        }

        public static TutorialDebriefRow[] TutorialDebriefNeedRows(string chapter)
        {
            // The mirror of TutorialDebriefGiveRows. The Commander's needs are the Builder's
            // gives, and the reverse.
            if (chapter == TutorialChapterCommander)
            {
                return new[]
                {
                    new TutorialDebriefRow("Iron Bars in a Depot", string.Format("Pylons, storages, T2 towers and repairs, within {0} tiles",
                        15)),
                    new TutorialDebriefRow("Ammo, Crystalite Charge, Shells", "Fire for the T2 towers"),
                    new TutorialDebriefRow("Ferrolite", "Your Factory T2 and with it tier 2"),
                    new TutorialDebriefRow("Depots", "Only the Builder can place them"),
                };
            }
            return new[]
            {
                new TutorialDebriefRow("Power generation", "Smelter, Refinery, Press, Research Lab, Garage, Pad"),
                new TutorialDebriefRow("Cargo Drones", "Move items between Depots without belts"),
                new TutorialDebriefRow("Harvesters", "The only source of Titanite Ore"),
                new TutorialDebriefRow("Towers and units", "Keep the HQ and the lines alive"),
            };
        }

        // One tutorial step's title, body and key chip.
        public static TutorialStepCopy TutorialStep(string stepId)
        {
            switch (stepId)
            {
                case "b.camera":
                // The camera step is shared, so both chapters show the same copy.
                case "c.camera":
                    return new TutorialStepCopy("Camera",
                        "Pan with " + PanKeysText() + ". Zoom with the mouse wheel. Rotate the view with " + RotateKeysText() + ".",
                        PanKeysChip() + " · Wheel · " + RotateKeysChip());
                case "b.hq":
                    return new TutorialStepCopy("The HQ",
                        string.Format("The HQ is the team's main Depot. It pays for buildings within {0} tiles. If the HQ falls, the game is lost.", 26), "");
                case "b.mine":
                    return new TutorialStepCopy("Place a Mine",
                        string.Format("Open Mining and place a Mine on the marked iron node. Press {0} until its exit points at the marked arrow. Your sites build themselves from Iron Bars in a Depot within {1} tiles, or the HQ within {2}. If it faces the wrong way, demolish it with {3} and place it again.",
                            Key("Hotkeys/Rotate"), 15, 26, Key("Hotkeys/Demolish")),
                        Key("Hotkeys/Rotate") + " rotates");
                case "b.output":
                    return new TutorialStepCopy(OutputsLabel,
                        string.Format("The Mine sends Iron Ore out of its red port. With nothing to take it, it stores {0} and stops.", 10), "");
                case "b.smelter":
                    return new TutorialStepCopy("Place a Smelter",
                        string.Format("A Smelter turns {0} Iron Ore into {1} Iron Bar. Press {2} to rotate it. Green ports take items in, red ports send items out.",
                            2, 1, Key("Hotkeys/Rotate")),
                        Key("Hotkeys/Rotate") + " rotates");
                case "b.belt":
                    return new TutorialStepCopy("Draw a belt",
                        "Drag a Belt from the Mine's red port to the Smelter's green port. Items move in the direction you drag.",
                        "Drag to draw · " + Key("Hotkeys/Rotate") + " turns the end");
                case "b.power":
                    return new TutorialStepCopy("Bring power",
                        "The Smelter needs " + Num(TypeTables.StructurePowerDraw(3)) + " power and shows No power. You cannot generate power. Place a Pylon to carry the HQ grid to it.", "");
                case "b.overlay":
                    return new TutorialStepCopy("Power grid",
                        "Press " + Key("Hotkeys/PowerOverlay") + " to show the power grid. Machines inside the blue area can run.",
                        Key("Hotkeys/PowerOverlay"));
                case "b.depot":
                    return new TutorialStepCopy("Store the bars",
                        "Belt the Smelter's red port into a Depot. Depots store items for buildings and towers.", "");
                case "b.supply":
                    return new TutorialStepCopy("Your Commander needs a Depot",
                        string.Format("Your Commander placed a Gun Turret at the north gate. It shows No Depot in range. Commander sites take items from a Depot within {0} tiles. Place a Depot at the marker.", 15), "");
                case "b.export":
                    return new TutorialStepCopy("Export Iron Bars",
                        string.Format("The Gun Turret needs {0} Iron Bars. Select your first Depot, set its red dock to export Iron Bars and belt them to the new Depot.",
                            Cost(StructureType.GunTurret, ItemType.IronBar)), "");
                case "b.ammo":
                    return new TutorialStepCopy("Make Ammo",
                        string.Format("The Gun Turret fires Ammo from a Depot within {0} tiles, never from a belt. Remove two belts with {1} and place a Munitions Plant in the gap. It turns {2} Iron Bar into {3} Ammo.",
                            15, Key("Hotkeys/Demolish"), 1, 4),
                        Key("Hotkeys/Demolish") + " demolishes");
                case "b.wave1":
                    return new TutorialStepCopy(LobbyFirstWave,
                        "Enemies are coming through the north gate. The Gun Turret uses your Ammo. Your Commander's Light Lasers fire on Mass and need nothing from you.", "");
                case "b.walls":
                    return new TutorialStepCopy("Walls",
                        string.Format("Place {0} Walls at the marked line. Each costs {1} Iron Bars and is refused unless the bars are in reach.",
                            6, Cost(StructureType.Barrier, ItemType.IronBar)), "");
                case "b.charge":
                    return new TutorialStepCopy("Crystalite Charge",
                        string.Format("Your Commander placed a Beam Turret. It needs {0} Iron Bars and {1} Crystalite Charge, and fires on Charge. Build a Crystal Extractor, a Refinery and a Depot at the markers. A Refinery turns {2} Crystalite Ore into {3} Charge.",
                            Cost(StructureType.BeamTurret, ItemType.IronBar), Cost(StructureType.BeamTurret, ItemType.CrystaliteCharge), 1, 1), "");
                case "b.queue":
                    return new TutorialStepCopy("Queue research",
                        "A Press on Research Core I makes cores for the team. Press " + Key("Hotkeys/Upgrades") + ", click Supply Drones and move it to the front of the queue.",
                        Key("Hotkeys/Upgrades"));
                case "b.lab":
                    return new TutorialStepCopy("Research Lab",
                        string.Format("Place a Research Lab and belt the Press's red port into it. The Lab feeds every core to the active research. Supply Drones needs {0} more.", 4), "");
                case "b.pad":
                    return new TutorialStepCopy("Supply Drone Pad",
                        string.Format("Place a Supply Drone Pad at the marker. It needs {0} Crystalite Charge in reach.",
                            Cost(StructureType.SupplyDronePad, ItemType.CrystaliteCharge)), "");
                case "b.drone":
                    return new TutorialStepCopy("Cargo Drones",
                        string.Format("Your Commander builds Cargo Drones and docks one on your pad. Select the pad and route Crystalite Charge from the Crystalite Depot to the HQ. Keep {0} at the HQ.", 30), "");
                case "b.garage":
                    return new TutorialStepCopy("Harvester Garage",
                        string.Format("Titanite Ore only comes from Harvesters. Place a Harvester Garage. It needs {0} Crystalite Charge, which your drone now brings to the HQ.",
                            Cost(StructureType.HarvesterGarage, ItemType.CrystaliteCharge)), "");
                case "b.harvester":
                    return new TutorialStepCopy("Route the Harvester",
                        "Your Commander built a Harvester and assigned it to your Garage. Select it and route it to the titanium field and the Titanium Refinery.", "");
                case "b.titanium":
                    return new TutorialStepCopy("Titanium Bars",
                        "Select the marked Smelter and switch its recipe to Titanium Bar. Titanium Bars make the Titanium Plates that Research Core II needs.", "");
                case "b.final":
                    return new TutorialStepCopy("Final wave",
                        "Enemies attack from the north, then from the east. Keep Ammo and Charge flowing to the towers.", "");
                case "b.debrief":
                    return new TutorialStepCopy("Builder chapter complete",
                        "You know the Builder's loop. Review what you give and what you need.", "");
                case "c.acu":
                    return new TutorialStepCopy("Your ACU",
                        "The ACU is your builder and your strongest unit. Left-click to select it. Right-click the marker to move it.",
                        "Left click selects · Right click orders");
                case "c.economy":
                    return new TutorialStepCopy("Mass and Energy",
                        "Mass comes from the HQ and your ACU. Energy is one shared bank that pays your build costs. A building only runs inside a powered grid.", "");
                case "c.solar":
                    return new TutorialStepCopy("Build power",
                        string.Format("Your Builder's machines show Brownout. Open Power and place a Solar Generator at the marker. Your sites only build while the ACU stands within {0} tiles.", 3), "");
                case "c.grid":
                    return new TutorialStepCopy("Power grid",
                        "Press " + Key("Hotkeys/PowerOverlay") + ". Your Solar feeds the HQ grid and runs your Builder's machines.",
                        Key("Hotkeys/PowerOverlay"));
                case "c.link":
                    return new TutorialStepCopy("Link a generator",
                        "A generator gives no coverage of its own. Place a Solar at the marker outside the grid and a Pylon to link it.", "");
                case "c.defence":
                    return new TutorialStepCopy("Defend the north gate",
                        "Place two Light Laser Turrets and a Barrier at the north gate. Light Lasers fire on Mass and need nothing from your Builder.", "");
                case "c.wave1":
                    return new TutorialStepCopy(LobbyFirstWave,
                        "Select the ACU, press Attack Move and click near the enemies. The ACU fights on the way.",
                        Key("Hotkeys/CmdAttackMove") + " attack moves");
                case "c.factory":
                    return new TutorialStepCopy("Factory",
                        "Place a Factory T1, then build an Engineer T1 in it. Right-click the ground with the Factory selected to set a rally point.", "");
                case "c.factoryT2":
                    return new TutorialStepCopy("Factory T2",
                        string.Format("Select the Engineer and place a Factory T2 at the marker. It starts on Mass and Energy, then stops and shows Depots in range are empty. It needs {0} Ferrolite from your Builder.",
                            Cost(StructureType.FactoryT2, ItemType.Ferrolite)), "");
                case "c.ping":
                    return new TutorialStepCopy("Ask your Builder",
                        "Hold Alt and click the marked Depot to ping it. Your Builder belts Ferrolite from the Alloy Foundry into it.",
                        "Alt+click pings");
                case "c.collector":
                    return new TutorialStepCopy("More Mass",
                        "While the Engineer builds, send the ACU to place a Substrate Collector on the marked site.", "");
                case "c.assist":
                    return new TutorialStepCopy("Assist",
                        "Select the ACU and right-click the Factory T2 site. Build power adds up across units.", "");
                case "c.gun":
                    return new TutorialStepCopy("Gun Turret",
                        string.Format("Build an Engineer T2 in the Factory T2 and place a Gun Turret at the marker. It shows No Depot in range, and only your Builder can place Depots. Ping the turret so your Builder places one. It needs {0} Iron Bars.",
                            Cost(StructureType.GunTurret, ItemType.IronBar)),
                        "Alt+click pings");
                case "c.ammo":
                    return new TutorialStepCopy("Ammo",
                        string.Format("The Gun Turret fires Ammo from a Depot within {0} tiles. Your Builder switches the export from Iron Bars to Ammo.", 15), "");
                case "c.units":
                    return new TutorialStepCopy("Units for your Builder",
                        "Build a Cargo Drone and a Harvester in the Factory T2. Right-click the Supply Drone Pad with the drone. Assign the Harvester to the Harvester Garage from its panel.", "");
                case "c.upgrade":
                    return new TutorialStepCopy("Refit the ACU",
                        "Select the ACU and press Refit. Build the Repair Lathe onto it.", "");
                case "c.repair":
                    return new TutorialStepCopy("Repair",
                        string.Format("Your Solar Generator is damaged. Select the ACU and right-click it to repair. Each {0} HP costs 1 Iron Bar from a Depot in range.", 10), "");
                case "c.east":
                    return new TutorialStepCopy("Second lane",
                        "Enemies will also come from the east. Place two Light Laser Turrets at the east gate.", "");
                case "c.final":
                    // Only the group key follows the bindings; "Ctrl+" here and "Alt" in the ping
                    // steps are fixed text.
                    return new TutorialStepCopy("Final wave",
                        "North first, then east. Press Ctrl+" + Key("Hotkeys/Group1") + " with the ACU selected to make a control group, and " + Key("Hotkeys/Group1") + " to select it again.",
                        "Ctrl+" + Key("Hotkeys/Group1") + " sets · " + Key("Hotkeys/Group1") + " selects");
                case "c.debrief":
                    return new TutorialStepCopy("Commander chapter complete",
                        "You know the Commander's loop. Review what you give and what you need.", "");
                default:
                    // An unknown step id becomes its own title with an empty body and chip, so a
                    // step without copy still shows something. A null id gives an empty title.
                    return new TutorialStepCopy(stepId ?? "", "", "");
            }
        }

        /// <summary>
        /// The label is read from the bindings on every call and never cached. Rebuilding the step
        /// copy after a rebind is enough to show the new key.
        /// </summary>
        private static string Key(string action) { return KeyBindings.Label(action); }

        // The arrow keys are the whole of the default pan, so a hint naming
        // "Up Arrow" for each of them reads as (and is) four keys to press.
        private static bool PanOnArrows(out string up, out string left, out string down, out string right)
        {
            up = KeyBindings.Label("Camera/Pan", "up");
            left = KeyBindings.Label("Camera/Pan", "left");
            down = KeyBindings.Label("Camera/Pan", "down");
            right = KeyBindings.Label("Camera/Pan", "right");
            // All four directions must end in " Arrow". If even one is rebound, the hint lists
            // every label, in up, left, down, right order.
            return up.EndsWith(" Arrow") && left.EndsWith(" Arrow") && down.EndsWith(" Arrow") && right.EndsWith(" Arrow");
        }

        private static string PanKeysText()
        {
            if (PanOnArrows(out string up, out string left, out string down, out string right))
            {
                return "the arrow keys";
            }
            return up + " " + left + " " + down + " " + right;
        }

        private static string PanKeysChip()
        {
            if (PanOnArrows(out string up, out string left, out string down, out string right))
            {
                return "Arrows";
            }
            return up + " " + left + " " + down + " " + right;
        }

        private static string RotateKeysText() { return Key("Camera/RotateLeft") + " and " + Key("Camera/RotateRight"); }
        private static string RotateKeysChip() { return Key("Camera/RotateLeft") + " " + Key("Camera/RotateRight"); }

        private static int Cost(StructureType type, ItemType item)
        {
            int[] cost = Perimeter.Client.Hud.BuildCatalog.ItemCost((int)type);
            // The cost row is flat pairs of item then amount. The i + 1 bound skips a trailing
            // unpaired entry. The first matching item wins; with pairs [a, 20, b, 5], asking for b
            // returns 5.
            for (var i = 0; i + 1 < cost.Length; i += 2)
            {
                if (cost[i] == (int)item)
                {
                    return cost[i + 1];
                }
            }
            // An item the structure does not cost returns 0, and that 0 is printed into the
            // tutorial sentence.
            return 0;
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped: 3.0 prints "3", 2.5 prints "2.5" and
        /// 2.456 prints "2.46".
        /// </summary>
        private static string Num(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

        // Faction names as they print, capitalised.
        public static string FactionLabel(int faction)
        {
            switch (faction)
            {
                case 0: return "Weave";
                case 1: return "Foundry";
                // Factions other than 0 and 1 give "", which Composition treats as "no prefix".
                default: return "";
            }
        }

        // The roster picker's heading — the long form.
        public static string FactionTitle(int faction)
        {
            switch (faction)
            {
                case 0: return "The Weave";
                case 1: return "The Foundry";
                default: return "";
            }
        }

        // Wave numbers are zero-padded to two digits, so "wave 9" never reads
        // as going backwards next to "wave 12".
        public static string WaveNumber(int waveNumber) { return "Wave " + waveNumber.ToString("00", Inv); }
        public static string From(string edges) { return "From " + edges; }

        // Edges arrive in N, E, S, W order; anything else is a gate this
        // client's build does not know, which must not crash the readout.
        public static string Edges(IReadOnlyList<int> edges)
        {
            // A null or empty list reads as "unknown", the same word an unrecognised edge gets.
            if (edges == null || edges.Count == 0) return "unknown";
            var sb = new StringBuilder();
            int seen = 0;
            for (var i = 0; i < edges.Count; i++)
            {
                // Edges 0 to 3 each get their own bit, and every out-of-range edge, negative ones
                // included, shares bit 4. A repeated edge is printed once, and several unknown
                // gates print "unknown" only once. For example, [2, 2, 7, 9] gives the name for
                // edge 2, then " & unknown".
                int edge = edges[i], bit = edge >= 0 && edge < 4 ? 1 << edge : 1 << 4;
                if ((seen & bit) != 0) continue;
                seen |= bit;
                if (sb.Length > 0) sb.Append(" & ");
                sb.Append(edge >= 0 && edge < 4 ? EdgeNames[edge] : "unknown");
            }
            return sb.ToString();
        }

        // counts is laid out in roster order, so a roster name cannot drift
        // from what the sim actually spawns.
        public static string Composition(IReadOnlyList<int> counts, int faction, int mark)
        {
            var sb = new StringBuilder();
            if (counts != null)
            {
                // Iterate the row's own length.
                for (var i = 0; i < counts.Count && i < RosterPlurals.Length; i++)
                    if (counts[i] > 0)
                    {
                        if (sb.Length > 0) sb.Append(", ");
                        sb.Append(counts[i].ToString(Inv)).Append(' ').Append(RosterPlurals[i]);
                    }
            }
            // This returns before the mark and faction are added, so an empty wave never gets a
            // faction prefix or a mark.
            if (sb.Length == 0) return "no enemies";
            // Marks of 1 or less add nothing; mark 3 adds ", up to Mk3".
            if (mark > 1) sb.Append(", up to Mk").Append(mark.ToString(Inv));
            string label = FactionLabel(faction);
            // An unknown faction gives an empty label and no prefix. For faction 0 with counts [3,
            // 0, 2] and mark 2, the result is "Weave · 3 <plural 0>, 2 <plural 2>, up to Mk2".
            return label == "" ? sb.ToString() : label + " · " + sb;
        }

        // chatEvent strings as the sim emits them.
        public static string ChatEvent(string chatEvent)
        {
            switch (chatEvent)
            {
                // The joined code and its wording are the same constant. Any code not listed
                // returns null rather than "".
                case LobbyRowJoined: return LobbyRowJoined;
                case "left": return "left";
                case "dropped": return "lost connection";
                case "returned": return "reconnected";
                default: return null;
            }
        }

        // ---- build catalog labels -------------------------------------------

        public static string StructureLabel(int type)
        {
            // Structure labels are checked first and unit labels second, so a unit type can show
            // on a build card. A type in neither table gives "".
            return StructureLabels.TryGetValue(type, out string l) ? l : UnitLabels.TryGetValue(type, out string u) ? u : "";
        }
        public static string UnitLabel(int type) { return UnitLabels.TryGetValue(type, out string l) ? l : ""; }
        public static string ItemLabel(int item) { return SimCopy.ItemName(item); }

        // The picker's card copy.
        public static BlurbSegment[] BuildBlurb(int type)
        {
            // An unknown type gets an empty array, never null.
            return Blurbs.TryGetValue(type, out BlurbSegment[] blurb) ? blurb : System.Array.Empty<BlurbSegment>();
        }

        // Per-field facts, picked by the unlock mask.
        public static BuildFact[] BuildFacts(int type, int unlockMask)
        {
            // An unknown type gets an empty array, never null.
            if (!Facts.TryGetValue(type, out BuildFact[][] rule)) return System.Array.Empty<BuildFact>();
            // The mask is cut down with rule.Length - 1, so each rule array needs a power-of-two
            // length. With four entries, masks 2 and 6 both pick entry 2, and mask bits above the
            // array's size are ignored.
            return rule[unlockMask & (rule.Length - 1)];
        }

        // ---- interface cards -------------------------------------------------

        private static string CdN(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        public static string CardKind(string kind)
        {
            switch (kind)
            {
                case "tower": return "Tower";
                case "unit": return CustomUnit;
                case "arm": return "ACU arm";
                case "technique": return "Technique";
                default: return "";
            }
        }

        // Section headings stay as players see them in the catalogue.
        public static string CardKindPlural(string kind)
        {
            switch (kind)
            {
                case "tower": return "Towers";
                case "unit": return CustomUnits;
                case "arm": return "ACU arms";
                case "technique": return "Techniques";
                default: return "";
            }
        }

        /// <summary>
        /// Any role other than the Commander chapter, null included, reads as Builder.
        /// </summary>
        public static string CardRole(string role) { return role == TutorialChapterCommander ? RoleCommander : RoleBuilder; }

        // CardInfo's Source stays a code; the client phrases it.
        public static string CardSource(CardInfo card)
        {
            if (card == null) return "";
            if (card.Source == "start") return TutorialCardStart;
            // ChallengeTier is shown only for challenge cards. Any source other than start or
            // challenge reads "Pick".
            if (card.Source == "challenge") return "Tier " + CdN(card.ChallengeTier);
            return "Pick";
        }

        public static string CardUnlockHint(CardInfo card)
        {
            if (card == null) return "";
            if (card.Source == "challenge") return "Win on Threat Tier " + CdN(card.ChallengeTier) + " or higher.";
            return "Finish a game to draw it as a pick.";
        }

        public static string CardTip(CardInfo card, bool owned)
        {
            if (card == null) return "";
            // Detail leads when present; otherwise Effect leads.
            var text = new StringBuilder(card.Detail ?? card.Effect);
            if (card.Detail != null && card.Detail != card.Effect)
            {
                text.Append(' ').Append(card.Effect);
            }
            var stats = CardStats(card);
            for (var i = 0; i < stats.Count; i++)
            {
                // Stats start on a new line and are joined by " · ", each as label, space, value,
                // as in "\n<label> 6 tiles · <label> 2 / s".
                text.Append(i == 0 ? "\n" : " · ").Append(stats[i].Label).Append(' ').Append(stats[i].Value);
            }
            if (!owned)
            {
                // The unlock hint is added only for cards the player does not own, on its own last
                // line.
                text.Append('\n').Append(CardUnlockHint(card));
            }
            return text.ToString();
        }

        /// <summary>
        /// Tier 1 and below read as plain "Tier 1", while higher tiers say "Team tier", as in "Team
        /// tier 3".
        /// </summary>
        public static string TierNeeded(int tier) { return tier <= 1 ? "Tier 1" : "Team tier " + CdN(tier); }

        /// <summary>
        /// One decimal at most, trailing zeros dropped: 1.0 prints "1" and 7.34 prints "7.3".
        /// </summary>
        private static string StatNum(double value) { return value.ToString("0.#", CultureInfo.InvariantCulture); }
        private static string StatPerS(double value) { return StatNum(value) + " / s"; }
        private static string StatTiles(double value) { return StatNum(value) + " tiles"; }

        public static List<CardStat> CardStats(CardInfo card)
        {
            var stats = new List<CardStat>();
            if (card == null) return stats;
            switch (card.Kind)
            {
                case "tower":
                    // Only the first structure or unit is summarised. An empty array leaves the
                    // stat list empty.
                    if (card.Structures.Length == 0) break;
                    TowerStats(card.Structures[0], stats);
                    break;
                case "unit":
                    if (card.Units.Length == 0) break;
                    UnitStats(card, card.Units[0], stats);
                    break;
                case "arm":
                    var module = CardCatalog.Module(card.Id);
                    // A card id with no catalog module or research entry yields no stats rather
                    // than failing.
                    if (module == null) break;
                    stats.Add(new CardStat(StatBay, BayLabel(module.bay)));
                    stats.Add(new CardStat(StatTier, TierNeeded((int)module.techTier)));
                    stats.Add(new CardStat(StatFit, ProduceCost(module.massCost, module.energyCost)));
                    break;
                case "technique":
                    var research = CardCatalog.Research(card.Id);
                    if (research != null)
                    {
                        stats.Add(new CardStat(StatRank, StatNum(research.rank)));
                        // The core item depends on the research rank, so higher ranks can print a
                        // different item.
                        stats.Add(new CardStat("Research", StatNum(research.cost) + " " + ItemLabel(ResearchMath.CoreItem((int)research.rank))));
                        stats.Add(new CardStat(StatScope, ScopeTeam));
                    }
                    break;
            }
            return stats;
        }

        // ---- HUD panels: counts, tips and status lines -------------------------

        private static string Int(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        // The produce price of a unit or a module: "240 Mass · 60 Energy", free when both are zero.
        private static string ProduceCost(double mass, double energy)
        {
            string line = mass > 0 ? StatNum(mass) + " " + MassName : "";
            if (energy > 0) line += (line.Length > 0 ? " · " : "") + StatNum(energy) + " Energy";
            return line.Length > 0 ? line : CostFree;
        }

        // Build panel.
        public static string CategoryHotkey(string key) { return string.IsNullOrEmpty(key) ? "" : "Alt+" + key; }
        public static string Tier(int tier) { return "T" + Int(tier); }
        public static string NeedsResearch(string researchId) { return "Needs " + SimName(researchId); }
        public static string CapBuilt(int have, int max) { return CapCount(have, max) + " built"; }
        public static string CapCount(int have, int max) { return Int(have) + "/" + Int(max); }
        public static string ProduceTip(int type, double mass, double energy, int queued)
        {
            return UnitLabel(type) + " · " + ProduceCost(mass, energy) + (queued > 0 ? " · " + Int(queued) + " queued" : "");
        }

        // Build tooltip.
        public static string TipMeta(int tier, string category, int width, int height)
        {
            return Tier(tier) + (string.IsNullOrEmpty(category) ? "" : " · " + category) + " · " + Int(width) + "x" + Int(height);
        }
        public static string TipCraftTime(double seconds) { return HudFormat.Trim(seconds) + " s"; }
        public static string TipPerMinute(int outputCount, double craftSeconds)
        {
            return craftSeconds > 0 ? HudFormat.Trim(outputCount * 60d / craftSeconds) + " / min" : "";
        }
        public static string TipCount(int count) { return "x" + Int(count); }
        public static string TipSupply(double supply) { return "+" + HudFormat.Trim(supply) + " PWR"; }
        public static string TipDraw(double draw) { return HudFormat.Minus + HudFormat.Trim(draw) + " PWR"; }

        // Top bar and the team stock tray.
        public static string MeterCap(double capacity) { return "/" + HudFormat.Compact(capacity); }
        public static string TrayCap(double capacity) { return "/" + HudFormat.Compact(capacity); }
        public static string MeterTip(string name, double stored, double capacity, double income, double expense, bool stalled, double secondsOfCover)
        {
            string tip = name + ": " + HudFormat.Large(stored) + " / " + HudFormat.Large(capacity)
                + "\nIncome " + HudFormat.Trim(income) + "/s · Spending " + HudFormat.Trim(expense) + "/s";
            if (stalled) return tip + "\nStalled: spending more than comes in";
            return secondsOfCover >= 0 ? tip + "\nEmpty in " + HudFormat.Clock(secondsOfCover) : tip;
        }
        public static string ResourceTip(string name, double amount, double income, double expense)
        {
            return name + ": " + HudFormat.Large(amount) + "\nIncome " + HudFormat.Trim(income) + "/s · Spending " + HudFormat.Trim(expense) + "/s";
        }
        public static string EngineerRating(int rating, int cap) { return Int(rating) + "/" + Int(cap); }
        public static string EngineerRatingTip(int rating, int cap)
        {
            return "Engineer rating " + Int(rating) + " of " + Int(cap) + ". Each Engineer counts by its tier; the cap limits how many you field.";
        }
        public static string StockClosed(int kinds) { return "STOCK " + Int(kinds) + " +"; }
        public static string TrayKinds(int kinds) { return Int(kinds) + " kinds"; }
        public static string TrayResearch(int techTier, double delivered, double required)
        {
            return "Team tech " + Tier(techTier) + (required > 0 ? " · research " + QuotaValue(delivered, required) : "");
        }

        // Chat, control groups and the idle-engineer button.
        public static string ChatName(string name) { return name + ":"; }
        public static string GroupCount(int count, string name) { return Int(count) + " " + name; }
        public static string GroupMenuTitle(int slot) { return "Group " + Int(slot); }
        public static string GroupHint(int slot, string key, string composition)
        {
            return GroupMenuTitle(slot) + (key.Length > 0 ? " (" + key + ")" : "") + ": "
                + (composition.Length > 0 ? composition : GroupEmpty)
                + "\nClick selects · Ctrl+click sets · Shift+click adds · Right-click edits";
        }
        public static string IdleEngineersTip(int count, string key)
        {
            return (count == 1 ? "1 idle Engineer" : Int(count) + " idle Engineers")
                + (string.IsNullOrEmpty(key) ? "" : ". " + key + " selects the next one.");
        }

        // Session menu, pause overlay and match result.
        public static string MenuWave(int wave) { return wave > 0 ? "Wave " + Int(wave) : ""; }
        public static string PauseLoading(int percent) { return "Loading " + Int(percent) + "%"; }
        public static string PausedBy(string name) { return "Paused by " + name + "."; }
        public static string ResumingIn(int seconds) { return "Resuming in " + Int(seconds); }
        public static string DropBody(string name) { return "Drop " + name + " from the game? Their base goes to a teammate."; }
        public static string MinutesSeconds(int seconds) { return HudFormat.Clock(seconds); }
        public static string DefeatHp(double hp) { return HudFormat.Large(Math.Max(0, hp)) + " HP"; }
        public static string EnemySetting(string faction) { return EnemyFactionName(faction); }

        // Placement warnings and server refusals, by RejectReason.
        public static string MissingItem(int item) { return "Depot is missing " + ItemLabel(item); }
        public static string Refusal(int reason)
        {
            switch ((RejectReason)reason)
            {
                case RejectReason.OutOfBounds: return "Outside the map";
                case RejectReason.Occupied: return "Something is already there";
                case RejectReason.NotEnoughIronBars: return "Not enough Iron Bars";
                case RejectReason.NeedsOreNode: return "Needs an ore node";
                case RejectReason.NotDemolishable: return "Cannot be demolished";
                case RejectReason.NoSuchEntity: return "That is gone";
                case RejectReason.GameOver: return "The game is over";
                case RejectReason.NotBuildable: return "Cannot be built here";
                case RejectReason.NoWavePending: return "No wave to call";
                case RejectReason.RoleLocked: return "Roles are locked";
                case RejectReason.WrongRole: return "Your role cannot do that";
                case RejectReason.NeedsCrystalNode: return "Needs a crystal node";
                case RejectReason.NoCommanderUnit: return "No Commander on the field";
                case RejectReason.WrongBuildUnit: return "That unit cannot build this";
                case RejectReason.TechLocked: return "Needs a higher team tier";
                case RejectReason.NotEnoughResearchPoints: return "Not enough research";
                case RejectReason.MeteorUnavailable: return "No meteor ready";
                case RejectReason.NoHubInRange: return StallDepot;
                case RejectReason.MachineOutputNotEmpty: return "Clear the output first";
                case RejectReason.FactoryQueueFull: return "The queue is full";
                case RejectReason.SandboxSoloOnly: return MenuSandboxSoloTooltip;
                case RejectReason.DepotNotEmpty: return DepotNotEmpty;
                case RejectReason.NeedsMeteorField: return "Needs a meteor field";
                case RejectReason.NeedsCoalSpot: return PlantOffVent;
                case RejectReason.ResearchLocked: return "Needs research first";
                case RejectReason.EconomyCapReached: return "Build limit reached";
                case RejectReason.EngineerRatingReached: return "Engineer rating cap reached";
                case RejectReason.GamePaused: return "The game is paused";
                case RejectReason.OnWater: return "Cannot build on water";
                case RejectReason.NeedsSubstrateSpot: return SubstrateSource;
                case RejectReason.OverchargeNotFitted: return "Overcharge is not fitted";
                case RejectReason.OverchargeCoolingDown: return "Overcharge is cooling down";
                case RejectReason.NotEnoughEnergy: return "Not enough Energy";
                case RejectReason.TutorialLocked: return "Not yet in this tutorial";
                case RejectReason.NotInLoadout: return RefusalNotInLoadout;
                default: return RefusalUnknown;
            }
        }
        // The status line's last refusal: a local one first, else the server's reason.
        public static string Reject(Perimeter.Client.Game.RejectNote note)
        {
            switch (note.Local)
            {
                case Perimeter.Client.Game.LocalReject.SelectTitaniumField: return "Pick a titanium field";
                case Perimeter.Client.Game.LocalReject.SelectCompletedRefinery: return "Pick a finished Refinery";
                case Perimeter.Client.Game.LocalReject.SelectCompletedDepot: return "Pick a finished Depot";
                case Perimeter.Client.Game.LocalReject.DroneStopOutOfRange: return "That Depot is out of the drones' range";
                case Perimeter.Client.Game.LocalReject.DroneStopSameDepot: return "Pick a different Depot";
                case Perimeter.Client.Game.LocalReject.ExitOutOfReach: return ExitOutOfReach;
            }
            return note.Reason > 0 ? Refusal(note.Reason) : "";
        }

        // Status line.
        public static string StatusEntities(int count) { return Int(count) + " entities"; }
        public static string StatusLastReject(string line) { return "refused: " + line; }
        public static string StatusZoom(double ratio) { return "zoom " + Int((int)Math.Round(ratio * 100)) + "%"; }
        public static string StatusSelection(SelectionSlice sel, string typeName)
        {
            string at = " @" + Int(sel.X) + "," + Int(sel.Y);
            switch (sel.Kind)
            {
                case SelectionKind.Entity:
                    return typeName + " #" + Int(sel.Id) + at + (sel.Count > 1 ? " +" + Int(sel.Count - 1) : "");
                case SelectionKind.Node: return "node" + at;
                case SelectionKind.Field: return "field #" + Int(sel.Id);
                case SelectionKind.Coal: return "vent" + at;
                default: return "";
            }
        }
        public static string ServerStatsLines(in Perimeter.Protocol.ServerStatsMessage m, double ageMs, double staleAfterMs)
        {
            string text = "server: " + m.TickState + " " + Num(m.TickRateHz) + "/" + Num(m.TickTargetHz) + " Hz · tick "
                + Num(m.TickAvgMs) + " ms avg, " + Num(m.TickMaxMs) + " ms max · " + Num(m.LateTicks) + " late"
                + "\nserver: cpu " + Num(m.CpuPercent) + "% · " + Num(m.RssMib) + " MiB · "
                + Num(m.Rooms) + " rooms · " + Num(m.Clients) + " clients";
            return ageMs > staleAfterMs ? text + " · stale " + Int((int)Math.Round(ageMs / 1000)) + "s" : text;
        }

        // ---- shell screens ------------------------------------------------------

        public static string EnemyFactionName(string mode)
        {
            switch (mode)
            {
                case "weave": return FactionLabel(0);
                case "foundry": return FactionLabel(1);
                default: return "Random";
            }
        }
        public static string EnemyFactionHint(string mode)
        {
            switch (mode)
            {
                case "weave": return "Every wave comes from " + FactionTitle(0) + ".";
                case "foundry": return "Every wave comes from " + FactionTitle(1) + ".";
                default: return "The enemy army is picked at launch: " + FactionTitle(0) + " or " + FactionTitle(1) + ".";
            }
        }
        public static string CreditsMeta(int build, string commit)
        {
            return "Build " + Int(build) + (string.IsNullOrEmpty(commit) ? "" : " · " + commit) + " · " + CreditsOwner;
        }
        public static string CustomCount(int models) { return models == 1 ? "1 model" : Int(models) + " models"; }
        public static string CustomFraction(int part, int whole) { return Int(part) + " / " + Int(whole); }
        public static string CustomModelOf(int chosen, int count) { return "model " + Int(chosen + 1) + " of " + Int(count); }
        public static string DisconnectedCode(int code) { return "Disconnected from the room (code " + Int(code) + ")."; }
        public static string JoinRefusal(JoinRefusal refusal, string raw) { return JoinRefusals.Line(refusal, raw); }
        public static string JoinRefusal(int code, string raw) { return JoinRefusals.Line(JoinRefusals.Of(code), raw); }
        public static string JoinCodeNote(int length) { return "Type the " + Int(length) + "-character code from the host's lobby."; }
        public static string JoinCodeRemaining(int left)
        {
            return left <= 0 ? JoinCodeComplete : left == 1 ? "1 character left" : Int(left) + " characters left";
        }
        public static string JoinOperators(int players, int max) { return Int(players) + "/" + Int(max); }
        public static string JoinSeed(double seed) { return seed == 0d ? "--" : "seed " + seed.ToString("0", CultureInfo.InvariantCulture); }
        public static string JoinSessionCount(int count) { return count == 1 ? "1 session" : Int(count) + " sessions"; }
        public static string JoinStatusWave(int wave) { return "Wave " + Int(wave); }
        public static string LoadMemberPercent(int percent) { return Int(percent) + "%"; }
        public static string LoadSeedValue(double seed) { return seed.ToString("0", CultureInfo.InvariantCulture); }
        public static string LoadWaitingCount(int loaded, int total) { return Int(loaded) + "/" + Int(total) + " loaded"; }
        public static string LobbyCount(int players, int max) { return Int(players) + "/" + Int(max); }
        public static string LobbyOperatorCount(int players) { return players == 1 ? "1 player" : Int(players) + " players"; }
        public static string LobbyGridSize(int tiles) { return Int(tiles) + " x " + Int(tiles); }
        public static string LobbyMinutes(double seconds) { return HudFormat.Clock(seconds); }
        public static string LobbyEarlier(int seconds) { return Int(seconds) + " seconds earlier"; }
        public static string LobbyLater(int seconds) { return Int(seconds) + " seconds later"; }
        public static string LobbyCapLess(string label) { return "Lower the " + label + " cap"; }
        public static string LobbyCapMore(string label) { return "Raise the " + label + " cap"; }
        public static string LobbyCapHint(string label, int cap) { return label + ": at most " + Int(cap) + " per player."; }
        public static string LobbyOpenListed(string code) { return "Open · listed in the session browser as " + code; }
        public static string LobbyOpenWaiting(string code) { return "Open · joins with code " + code; }
        public static string LobbyUnassigned(int count) { return count == 1 ? "1 player has no role" : Int(count) + " players have no role"; }
        public static string LobbyNotReadyCount(int count) { return count == 1 ? "1 player not ready" : Int(count) + " players not ready"; }
        public static string FrameCap(int hz) { return hz <= 0 ? SettingsUncapped : Int(hz) + " fps"; }
        public static string Level(int value) { return Int(value); }
        public static string Resolution(int width, int height)
        {
            return width <= 0 || height <= 0 ? SettingsResolutionDesktop : Int(width) + " x " + Int(height);
        }
        public static string SettingsKeyTip(string defaultKey)
        {
            return "Click, then press the new key." + (defaultKey.Length > 0 ? " Default: " + defaultKey + "." : "");
        }
        public static string SettingsKeyResetTip(string defaultKey)
        {
            return defaultKey.Length > 0 ? "Back to the default key, " + defaultKey + "." : "Back to the default key.";
        }
        public static string SettingsKeyTaken(string key, string otherAction) { return key + " was on " + otherAction + ", which now has no key."; }
        public static string SettingsKeySwapped(string otherAction, string oldKey) { return otherAction + " moved to " + oldKey + "."; }
        public static string SettingsStatusLineNote(string key)
        {
            return "What the line at the bottom of the screen shows." + (string.IsNullOrEmpty(key) ? "" : " " + key + " cycles it in game.");
        }

        // A key row's action name, from its binding id ("Camera/Pan/up", "Hotkeys/Group3", "Hotkeys/CmdMove").
        public static string KeyActionName(string id)
        {
            if (id == null) return "";
            if (id.StartsWith("Camera/Pan/", StringComparison.Ordinal)) return "Pan " + id.Substring(11);
            if (id.StartsWith("Hotkeys/Group", StringComparison.Ordinal)) return "Control group " + id.Substring(13);
            int command = Array.IndexOf(PerimeterActions.CommandActionNames, id.Substring(id.IndexOf('/') + 1));
            if (command >= 0) return GridCommandNames[command];
            switch (id)
            {
                case "Camera/RotateLeft": return "Rotate camera left";
                case "Camera/RotateRight": return "Rotate camera right";
                case "Hotkeys/CycleGroup": return "Cycle control groups";
                case "Hotkeys/IdleEngineer": return "Select an idle Engineer";
                case "Hotkeys/SelectArmy": return "Select all combat units";
                case "Hotkeys/Rotate": return "Rotate structure";
                case "Hotkeys/Demolish": return Demolish;
                case "Hotkeys/PowerOverlay": return "Power overlay";
                case "Hotkeys/Upgrades": return "Research";
                case "Hotkeys/StatusLine": return "Cycle status line";
                case "Ui/Settings": return SettingsTitle;
                default: return id;
            }
        }
    }
}
