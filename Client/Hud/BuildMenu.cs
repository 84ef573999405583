using System;
using System.Collections.Generic;
using Perimeter.Client.Game;
using Perimeter.Sim;
using static Perimeter.Sim.SimTables;
using CommanderModulesItem = Perimeter.Sim.SimTables.CommanderModules.CommanderModulesItem;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// A snapshot of the game state that drives the build menu. Equals compares every field, so a
    /// change in any of them shows up as a different input.
    /// </summary>
    public struct BuildInput : IEquatable<BuildInput>
    {
        public int Role;
        public bool Enabled;
        public int ArmedType;
        public bool Demolish;
        public int BuildUnitType;

        /// <summary>The selected factory's id and structure type, or -1/0.</summary>
        public int FactoryId;
        public int FactoryType;

        public static BuildInput None
        {
            // ArmedType -1 means nothing is armed and FactoryId -1 means no factory is selected.
            // Every other field is left at its default.
            get { return new BuildInput { ArmedType = -1, FactoryId = -1 }; }
        }

        public static BuildInput FromGame()
        {
            GameUiState s = GameCore.State;
            // Before any game state exists, the menu gets the empty input.
            if (s == null) return None;
            return new BuildInput
            {
                Role = s.Role,
                Enabled = !s.Defeated,
                ArmedType = s.BuildType,
                Demolish = s.PublishedMode == PublishedMode.Demolish,
                BuildUnitType = s.BuildUnitType,
                FactoryId = s.FactoryId,
                FactoryType = s.FactoryType
            };
        }

        public bool Equals(BuildInput o)
        {
            return Role == o.Role && Enabled == o.Enabled
                && ArmedType == o.ArmedType && Demolish == o.Demolish
                && BuildUnitType == o.BuildUnitType
                && FactoryId == o.FactoryId && FactoryType == o.FactoryType;
        }

        public override bool Equals(object obj) { return obj is BuildInput && Equals((BuildInput)obj); }
        public override int GetHashCode()
        {
            // Enabled, Demolish and FactoryType are left out of the hash. That only adds
            // collisions: inputs that are Equal still hash equal.
            return Role * 397 ^ ArmedType ^ (BuildUnitType << 8)
                ^ FactoryId;
        }
    }

    /// <summary>The build-menu loadout filter and pure state derivations:
    /// category sets from the build source, loadout filtering of build
    /// tiles, category resolution, tile locks, and the detail card's
    /// cost/queue state.</summary>
    public static class BuildMenu
    {
        public const int MaxTier = 3;
        public const int Columns = 3;

        /// <summary>Build source per role: role 1 gets the builder entries,
        /// role 2 the unit's tiered build set; empty otherwise.</summary>
        public static int[] Source(int role, int buildUnitType, int commanderBuildTier)
        {
            // Role 1 builds from the builder list and role 2 from the unit's tier set. Any other
            // role gets no tiles.
            switch (role)
            {
                case 1: return BuildCatalog.BuilderEntries;
                case 2: return BuildCatalog.UnitBuildSet(buildUnitType, commanderBuildTier);
                default: return Array.Empty<int>();
            }
        }

        /// <summary>Source types the carried loadout cards allow; an empty
        /// or "*" card list allows everything.</summary>
        public static int[] InLoadout(int[] source, string cards)
        {
            // With no card filter the caller's array is passed straight back.
            if (string.IsNullOrEmpty(cards) || cards == "*") return source;
            List<int> keep = new List<int>(source.Length);
            for (int i = 0; i < source.Length; i++)
                if (CardCatalog.Allows(cards, CardCatalog.StructureCard(source[i]))) keep.Add(source[i]);
            // When every entry passes, the source array itself is returned instead of a copy.
            // Otherwise a new, shorter array is returned.
            return keep.Count == source.Length ? source : keep.ToArray();
        }

        /// <summary>Filtered product set for the carried unit cards.</summary>
        public static int[] UnitsInLoadout(int[] products, string cards)
        {
            // With no card filter the caller's array is passed straight back.
            if (string.IsNullOrEmpty(cards) || cards == "*") return products;
            List<int> keep = new List<int>(products.Length);
            for (int i = 0; i < products.Length; i++)
                if (CardCatalog.Allows(cards, CardCatalog.UnitCard(products[i]))) keep.Add(products[i]);
            // When every product passes, the products array itself is returned instead of a copy.
            return keep.Count == products.Length ? products : keep.ToArray();
        }

        /// <summary>
        /// Category ids (indices into BuildCatalog.CategoryIds) that have
        /// at least one member present in <paramref name="source"/>, into
        /// <paramref name="into"/> (cleared).
        /// </summary>
        public static void Categories(int[] source, List<int> into)
        {
            // Categories come out in CategoryIds order, not source order. The break adds each one
            // at most once.
            into.Clear();
            for (int c = 0; c < BuildCatalog.CategoryMembers.Length; c++)
            {
                int[] members = BuildCatalog.CategoryMembers[c];
                for (int m = 0; m < members.Length; m++)
                {
                    // Array.IndexOf is a linear scan, so the cost is category members times source
                    // length.
                    if (Array.IndexOf(source, members[m]) >= 0)
                    {
                        into.Add(c);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The present members of one category in the category's listing
        /// order -> <paramref name="into"/> (cleared); empty for a category
        /// with no present members or an unknown id.
        /// </summary>
        public static void Entries(int category, int[] source, List<int> into)
        {
            into.Clear();
            // An out-of-range id, -1 from Resolve included, yields an empty list rather than
            // throwing.
            if (category < 0 || category >= BuildCatalog.CategoryMembers.Length) return;
            int[] members = BuildCatalog.CategoryMembers[category];
            for (int i = 0; i < members.Length; i++)
                if (Array.IndexOf(source, members[i]) >= 0) into.Add(members[i]);
        }

        /// <summary>
        /// The category to show now: the stored one when it is still in the
        /// list, else the first listed category; -1 when the list is empty.
        /// </summary>
        public static int Resolve(List<int> categories, int stored)
        {
            if (categories.Count == 0) return -1;
            // A stored category that is gone from the list, or -1, falls back to the first one
            // listed.
            return categories.Contains(stored) ? stored : categories[0];
        }

        /// <summary>The category for a 1-based slot keypress into the
        /// current category list, or -1 when the slot is empty.</summary>
        public static int CategoryForSlot(List<int> categories, int slot)
        {
            // Slots are 1-based: slot 1 is categories[0], and slot 0 or past the end gives -1.
            int idx = slot - 1;
            return idx < 0 || idx >= categories.Count ? -1 : categories[idx];
        }

        /// <summary>
        /// The commander's current build tier: the maximum build tier over
        /// the implemented active modules of the refit module string, at
        /// least 1.
        /// </summary>
        public static int CommanderBuildTier(string refitModules)
        {
            // The floor of 1 holds even when no module carries a build tier.
            int tier = 1;
            if (string.IsNullOrEmpty(refitModules)) return tier;
            // This parses into the shared static Loadout and ActiveScratch, so it must not run
            // concurrently or reentrantly.
            Loadout.Parse(refitModules);
            Loadout.ActiveModules(ActiveScratch);
            CommanderModulesItem[] items = COMMANDER_MODULES.items;
            for (int i = 0; i < ActiveScratch.Count; i++)
            {
                // ActiveScratch holds indices into COMMANDER_MODULES.items.
                CommanderModulesItem m = items[ActiveScratch[i]];
                // Modules that are unimplemented or have no build tier are skipped. The result is
                // not capped at MaxTier here; UnitBuildSet clamps it.
                if (m.implemented && m.hasBuildTier && m.buildTier > tier)
                    tier = (int)m.buildTier;
            }
            return tier;
        }

        /// <summary>True when the comma-separated unlock list holds
        /// <paramref name="id"/> as a whole entry.</summary>
        public static bool HasUnlock(string unlocks, string id)
        {
            if (string.IsNullOrEmpty(unlocks) || string.IsNullOrEmpty(id)) return false;
            int start = 0;
            // The <= bound makes the loop also check the entry after a trailing comma. For
            // example, with "belt-mk2,drone-capacity" the second entry spans 9..23, and its length
            // of 14 matches "drone-capacity".
            while (start <= unlocks.Length)
            {
                int end = unlocks.IndexOf(',', start);
                if (end < 0) end = unlocks.Length;
                // Matching is ordinal, case-sensitive and without trimming. "belt" does not match
                // "belt-mk2", and " b" does not match "b".
                if (end - start == id.Length
                    && string.CompareOrdinal(unlocks, start, id, 0, id.Length) == 0) return true;
                start = end + 1;
            }
            return false;
        }

        /// <summary>Bit i is set when BuildCatalog.UnlockIds[i] is among
        /// the team's unlocks.</summary>
        public static int UnlockMask(string teamUnlocks)
        {
            int mask = 0;
            for (int i = 0; i < BuildCatalog.UnlockIds.Length; i++)
                if (HasUnlock(teamUnlocks, BuildCatalog.UnlockIds[i])) mask |= 1 << i;
            return mask;
        }

        private static readonly Packed.CommanderLoadout Loadout =
            new Packed.CommanderLoadout();
        private static readonly List<int> ActiveScratch = new List<int>(4);

        /// <summary>
        /// The inputs LockOf needs to decide whether a build tile is locked.
        /// </summary>
        public struct LockInputs
        {
            /// <summary>The player's tech tier.</summary>
            public int TechTier;

            public string TeamUnlocks;
            public bool Sandbox;

            public int GeneratorsBuilt;
            public int FabricatorsBuilt;
            public int GeneratorCap;
            public int FabricatorCap;

            /// <summary>The tutorial gate (null outside a tutorial): while
            /// not complete, only the types it allows build.</summary>
            public Packed.TutorialView Tutorial;
        }

        /// <summary>
        /// The tile lock of a structure type: tutorial first, then the tech
        /// tier, then the research requirement (blank = not research-gated,
        /// ignored in sandbox), then the generator/fabricator cap.
        /// capActive states whether a cap applies at all so the caller can
        /// draw the cap line distinctly.
        /// </summary>
        public static TileLock LockOf(int type, in LockInputs inputs,
            out bool capActive, out int built, out int cap)
        {
            // "generator" selects the generator counts. Any other class, null included, selects
            // the fabricator counts; a null class still leaves capActive false.
            string econCap = TypeTables.EconomyCapClass(type);
            built = econCap == "generator" ? inputs.GeneratorsBuilt : inputs.FabricatorsBuilt;
            cap = econCap == "generator" ? inputs.GeneratorCap : inputs.FabricatorCap;
            // The out values are filled before any early return, so the caller gets them whatever
            // lock applies. A cap of 0 or less means no cap.
            capActive = !inputs.Sandbox && econCap != null && cap > 0;
            // The order of checks sets which reason is shown: the tutorial outranks tier, research
            // and cap.
            if (inputs.Tutorial != null && !inputs.Tutorial.Complete
                && !inputs.Tutorial.Allows(type))
            {
                return TileLock.Tutorial;
            }
            if (inputs.TechTier < (int)TypeTables.TechTierForStructure(type)) return TileLock.Tier;
            string req = TypeTables.StructureResearchRequirement(type);
            // Sandbox skips only the research and cap checks. The tutorial and tier locks still
            // apply.
            if (!inputs.Sandbox && !string.IsNullOrEmpty(req) && !HasUnlock(inputs.TeamUnlocks, req)) return TileLock.Research;
            // Reaching the cap locks the tile. For example, cap 3 with 3 built returns Cap.
            if (capActive && built >= cap) return TileLock.Cap;
            return TileLock.None;
        }

        /// <summary>
        /// The cost line of one structure into <paramref name="into"/>
        /// (cleared): item costs as listed pairs, then mass, then (only when
        /// <paramref name="includeEnergy"/>) energy.
        /// </summary>
        public static void CostParts(int type, bool includeEnergy, List<CostPart> into)
        {
            into.Clear();
            int[] items = BuildCatalog.ItemCost(type);
            // A trailing odd element is ignored and zero quantities are skipped. Type 20 yields
            // item 2 x15 and item 4 x5, then mass.
            for (int i = 0; i + 1 < items.Length; i += 2)
                if (items[i + 1] > 0)
                    into.Add(new CostPart { Item = items[i], Qty = items[i + 1] });
            // The cast to int truncates any fraction, and a zero or negative cost adds no part.
            int mass = (int)TypeTables.StructureMassCost(type);
            if (mass > 0) into.Add(new CostPart { Mass = true, Qty = mass });
            int energy = includeEnergy ? (int)TypeTables.StructureEnergyCost(type) : 0;
            if (energy > 0) into.Add(new CostPart { Energy = true, Qty = energy });
        }

        /// <summary>
        /// The production cost card of a unit type: mass then energy, from
        /// the unit's produce costs.
        /// </summary>
        public static void ProduceCostParts(int unitType, List<CostPart> into)
        {
            into.Clear();
            // Zero costs add no part, so a free unit shows an empty card.
            int mass = (int)TypeTables.UnitProduceMassCost(unitType);
            if (mass > 0) into.Add(new CostPart { Mass = true, Qty = mass });
            int energy = (int)TypeTables.UnitProduceEnergyCost(unitType);
            if (energy > 0) into.Add(new CostPart { Energy = true, Qty = energy });
        }

        /// <summary>
        /// Counts the comma-separated queue entries that are all digits and
        /// name <paramref name="unitType"/>; an entry holding any other
        /// character is not counted.
        /// </summary>
        public static int QueuedCount(string queue, int unitType)
        {
            if (string.IsNullOrEmpty(queue)) return 0;
            int count = 0, entryType = 0;
            bool sawDigit = false, blocked = false;
            // Reading one past the end as ',' ends the last entry without a second copy of the
            // check.
            for (int i = 0; i <= queue.Length; i++)
            {
                char c = i < queue.Length ? queue[i] : ',';
                if (c == ',')
                {
                    // An empty entry, as in ",,", has no digits and is not counted. So
                    // "151,152,151" counts 2 for 151, and "151x" counts nothing.
                    if (sawDigit && !blocked && entryType == unitType) count++;
                    entryType = 0;
                    sawDigit = blocked = false;
                }
                else if (c >= '0' && c <= '9')
                {
                    // Leading zeros are harmless: "0151" counts as 151.
                    entryType = entryType * 10 + (c - '0');
                    sawDigit = true;
                }
                else
                {
                    blocked = true;
                }
            }
            return count;
        }

        /// <summary>The category index a structure type belongs to, or -1
        /// when it is in none.</summary>
        public static int CategoryOf(int type)
        {
            // The first category holding the type wins, so a type listed in two categories maps to
            // the earlier one.
            for (int i = 0; i < BuildCatalog.CategoryMembers.Length; i++)
                if (Array.IndexOf(BuildCatalog.CategoryMembers[i], type) >= 0) return i;
            return -1;
        }
    }
}
