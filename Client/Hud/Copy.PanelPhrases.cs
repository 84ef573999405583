/*
 * Turns simulation numbers, ids and states into the text the HUD shows: stat rows for tower and
 * unit cards, threat-tier rules and tips, and lines for the construction, depot, queue, launcher,
 * shield, logistics, drone, harvester, substrate and research panels. Nearly every method is pure
 * string assembly. It formats its numbers with an explicit format provider, so the digits never
 * depend on the current culture, and joins them to fixed words, often with " · " between parts.
 * The two card builders append CardStat rows to a list the caller owns, and the order they add
 * them in is the order the card reads. The alert builders keep shared caches, so a repeated call
 * returns the stored string instead of building a new one.
 */
namespace Perimeter.Client.Hud
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using Perimeter.Client.Hud.Panels;
    using Perimeter.Sim;

    // Strings the HUD shows: stat cards, threat tiers, panel lines, logistics and research labels.
    public static partial class Copy
    {
        // The stats a tower's card shows: range and sustained damage with their glyphs, then HP and Cost.
        private static void TowerStats(int type, List<CardStat> list)
        {
            // The facts are read once and serve two uses: as a fallback source for the range, and
            // as filler rows when the tower has neither range nor damage.
            BuildFact[] facts = BuildFacts(type, 0);
            // The rules table is checked first. A value of zero or less means it gives no range,
            // so range stays null and the Range fact below is tried instead.
            double fortification = BodiesBRules.TowerRangeTiles(type);
            string range = fortification > 0.0 ? StatTiles(fortification) : null;
            if (range == null)
            {
                // The loop does not stop at a match, so if several facts are labelled "Range", the
                // last one wins.
                foreach (BuildFact f in facts)
                {
                    if (f.Label == "Range")
                    {
                        range = f.Value;
                    }
                }
            }

            // A dps of zero or less adds no damage row. Together with a missing range, it also
            // makes the fact filler below run.
            double dps = BodiesBRules.TowerDps(type);

            // Range and damage always carry glyphs.
            if (range != null)
            {
                // The label here is the literal "Range", while the damage row takes its label from
                // Copy.StatDamage.
                list.Add(new CardStat("Range", range, Copy.GlyphRange));
            }

            if (dps > 0)
            {
                list.Add(new CardStat(Copy.StatDamage, StatPerS(dps), Copy.GlyphDamage));
            }

            // With neither range nor damage, show up to two facts that name no purse and no item.
            if (range == null && dps <= 0)
            {
                // shown counts only the rows this filler adds, capping it at two. Skipped facts do
                // not count toward the cap.
                int shown = 0;
                foreach (BuildFact f in facts)
                {
                    if (shown >= 2)
                    {
                        break;
                    }

                    // Only facts with no purse and no item qualify. A fact that has either is
                    // passed over without using up one of the two slots.
                    if (f.Purse == FactPurse.None)
                    {
                        if (f.Item == 0)
                        {
                            {
                                list.Add(new CardStat(f.Label, f.Value, null));
                                shown++;
                            }
                        }
                    }
                }
            }

            // HP and Cost are added on every path, so every tower card ends with these two rows in
            // this order, whatever came before.
            list.Add(new CardStat("HP", StatNum(TypeTables.StructureHp(type)), null));
            list.Add(new CardStat("Cost", StructureCostLine(type), null));
        }

        // The stats a unit's card shows: its weapons with glyphs, HP, speed when unarmed, and Cost.
        private static void UnitStats(CardInfo card, int type, List<CardStat> list)
        {
            // Unlike TowerStats, there is no fallback here: a unit with a card range of zero or
            // less shows no Range row at all.
            if (card.RangeTiles > 0)
            {
                list.Add(new CardStat("Range", StatTiles(card.RangeTiles), Copy.GlyphRange));
            }

            if (card.Dps > 0)
            {
                list.Add(new CardStat(Copy.StatDamage, StatPerS(card.Dps), Copy.GlyphDamage));
            }

            if (card.AirDps > 0)
            {
                // Air damage has its own label but reuses the damage glyph. The rate gets " air"
                // appended, so an AirDps of 12 reads as StatPerS(12) followed by " air".
                list.Add(new CardStat(Copy.StatAirDamage, StatPerS(card.AirDps) + " air", Copy.GlyphDamage));
            }

            list.Add(new CardStat("HP", StatNum(TypeTables.UnitMaxHp(type)), null));
            // Speed appears only when both ground and air damage are zero or less. An armed unit
            // never shows it.
            if (card.Dps <= 0 && card.AirDps <= 0)
            {
                // An unarmed unit shows its speed instead.
                list.Add(new CardStat("Speed", StatNum(TypeTables.UnitSpeedTilesPerS(type)) + " tiles / s", null));
            }

            // Unit cost comes from the produce Mass and Energy costs, not from the structure cost
            // line that towers use.
            list.Add(new CardStat("Cost", ProduceCost(TypeTables.UnitProduceMassCost(type), TypeTables.UnitProduceEnergyCost(type)), null));
        }

        /// <summary>
        /// Builds a structure's cost as its item parts followed by its Mass, joined by " · ". It
        /// returns CostFree when neither kind of cost is present.
        /// </summary>
        private static string StructureCostLine(int type)
        {
            StringBuilder sb = new StringBuilder();
            int[] items = BuildCatalog.ItemCost(type);
            // ItemCost is read as a flat list of pairs: an item at the even index, its count right
            // after. The i + 1 guard drops an unpaired trailing entry. For example, {3, 2, 7, 5}
            // becomes the count 2 with item 3's label, then " · ", then the count 5 with item 7's
            // label.
            for (int i = 0; i + 1 < items.Length; i += 2)
            {
                // The separator is written only once something is already in the builder, so the
                // line never starts with " · ".
                if (sb.Length > 0)
                {
                    sb.Append(" · ");
                }

                sb.Append(CdN(items[i + 1])).Append(' ').Append(ItemLabel(items[i]));
            }

            // Mass always comes after the item parts and is skipped when it is zero or less.
            double mass = TypeTables.StructureMassCost(type);
            if (mass > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" · ");
                }

                sb.Append(StatNum(mass)).Append(" ").Append("Mass");
            }

            // An empty builder means no item pairs and no positive Mass, and that case reads as
            // CostFree.
            return sb.Length > 0 ? sb.ToString() : CostFree;
        }

        /// <summary>
        /// Finds the first commander bay whose id equals bayId and returns its name. An id with no
        /// match, null included, is returned unchanged.
        /// </summary>
        private static string BayLabel(string bayId)
        {
            foreach (Perimeter.Sim.SimTables.CommanderBays.CommanderBaysItem bay in Perimeter.Sim.SimTables.COMMANDER_BAYS.items)
            {
                if (bay.id == bayId)
                {
                    return bay.name;
                }
            }

            return bayId;
        }

        /// <summary>
        /// Used and slot counts read as "used / slots", e.g. 3 and 8 give "3 / 8".
        /// </summary>
        public static string DeckCount(int used, int slots) { return CdN(used) + " / " + CdN(slots); }
        /// <summary>
        /// The kind's plural name is separated from the count by three spaces.
        /// </summary>
        public static string DeckGroupCount(string kind, int used, int slots) { return CardKindPlural(kind) + "   " + DeckCount(used, slots); }
        public static string DeckOwned(int owned, int total) { return CdN(owned) + " of " + CdN(total) + " owned"; }
        public static string PickKeptCard(string name) { return name + " added to your collection"; }
        public static string PickCount(int index, int total) { return "Pick " + CdN(index) + " of " + CdN(total); }
        public static string PickRole(string role) { return CardRole(role) + " cards"; }
        /// <summary>
        /// Only a count of exactly 1 gets the singular line. Zero and every other count use the
        /// plural form.
        /// </summary>
        public static string PicksWaiting(int count) { return count == 1 ? "1 card pick waiting" : CdN(count) + " card picks waiting"; }
        /// <summary>
        /// A negative tier means no win. Tier 0 is a real win and reads "Best win: Threat Tier 0".
        /// </summary>
        public static string ProfileTierWon(int tier) { return tier >= 0 ? "Best win: Threat Tier " + CdN(tier) : "No tier won"; }
        public static string ProfileCardCount(int owned, int total) { return CdN(owned) + " / " + CdN(total) + " cards"; }
        public static string ThreatTierName(int tier) { return "Threat Tier " + CdN(tier); }
        /// <summary>
        /// The short form is "T" plus the number, e.g. tier 4 gives "T4".
        /// </summary>
        public static string ThreatTierShort(int tier) { return "T" + CdN(tier); }

        /// <summary>
        /// Each tier from 0 to 5 has its own rule sentence. Any other tier gives an empty string.
        /// </summary>
        public static string ThreatTierRule(int tier)
        {
            switch (tier)
            {
                case 0:
                    return "The base game.";
                case 1:
                    return "Wave budget +" + CdN(10) + "%.";
                case 2:
                    return "Radar notice " + CdN(30) + " s shorter.";
                case 3:
                    return "A second attack direction from wave " + CdN(3) + ".";
                case 4:
                    return "A Surge every " + CdN(3) + " waves, at " + CdN(150) + "% budget.";
                case 5:
                    return "Research costs +" + CdN(50) + "%.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Appends up to two sentences to the tier's rule. Tier 3 with max 3 reads as the rule,
        /// then " Adds to every rule below it.", then " Win on this tier to open the next." Tier 0
        /// never gets the first addition. When max is 5 or more, the second is never added, so the
        /// top tier has no "open the next" line.
        /// </summary>
        public static string ThreatTierTip(int tier, int max)
        {
            string tip = ThreatTierRule(tier);
            if (tier > 0)
            {
                tip += " Adds to every rule below it.";
            }

            if (tier >= max && max < 5)
            {
                tip += " Win on this tier to open the next.";
            }

            return tip;
        }

        /// <summary>
        /// Names the reward cards from whichever are present. When both are, the commander comes
        /// first, then ", " and the builder. When both are null, it reads "No card".
        /// </summary>
        public static string ThreatTierRewards(CardInfo commander, CardInfo builder)
        {
            if (commander == null && builder == null)
            {
                return "No card";
            }

            if (builder == null)
            {
                return commander.Name;
            }

            if (commander == null)
            {
                return builder.Name;
            }

            return commander.Name + ", " + builder.Name;
        }

        /// <summary>
        /// Follows the same rule as ProfileTierWon: a negative tier means no win yet, and 0 or more
        /// names the tier.
        /// </summary>
        public static string LobbyTierWonTip(int tier)
        {
            return tier >= 0 ? "Best win on Threat Tier " + CdN(tier) + "." : "Has not won a game yet.";
        }

        // The construction panel: a site's progress, recipe ratios, extractor and field modes, and reserve tips.
        public static string SiteProgress(double percent, string ratePerS)
        {
            // Math.Round with no mode rounds halves to even, so 12.5 shows as "12%" and 13.5 as
            // "14%". The rate arrives already formatted and only gets the per-second suffix.
            return Math.Round(percent).ToString(Copy.BodAInv) + "% · " + ratePerS + Copy.SupplyPerSecond;
        }

        // The two digits a ratio reads as, in the same invariant form the rates beside it use.
        public static string RecipeRatio(int inputCount, int outputCount)
        {
            // An input count of 2 and an output count of 1 read as "2:1".
            return inputCount.ToString(Copy.BodAInv) + ":" + outputCount.ToString(Copy.BodAInv);
        }

        /// <summary>
        /// The rate is already a formatted string, so this only adds the per-second suffix.
        /// </summary>
        public static string PerSecond(string rate) { return rate + Copy.SupplyPerSecond; }

        /// <summary>
        /// The item label is uppercased before the node word, which is RichNode when rich is true
        /// and StandardNode otherwise.
        /// </summary>
        public static string ExtractorMode(int item, bool rich)
        {
            return ItemLabel(item).ToUpperInvariant() + " · " + (rich ? Copy.RichNode : Copy.StandardNode);
        }

        public static string NodeReserveTip(int item) { return ItemLabel(item) + " node reserve"; }

        // The crystal factory mode line and its reserve tip.
        public static string FieldMode(int item) { return ItemLabel(item).ToUpperInvariant(); }
        /// <summary>
        /// Unlike FieldMode, the label keeps its normal casing here.
        /// </summary>
        public static string FieldReserveTip(int item) { return ItemLabel(item) + " left in crystals in range"; }

        /// <summary>
        /// Level 2 of 5 reads "L2 / 5".
        /// </summary>
        public static string RetrofitLevel(int level, int max) { return "L" + level.ToString(Copy.BodAInv) + " / " + max.ToString(Copy.BodAInv); }
        public static string RetrofitRungLevel(int level) { return "L" + level.ToString(Copy.BodAInv); }
        /// <summary>
        /// The "0.0" format always shows one decimal, so 1.5 reads "1.5x" and 2 reads "2.0x".
        /// </summary>
        public static string RetrofitSpeedStat(double multiplier) { return multiplier.ToString("0.0", Copy.BodAInv) + "x"; }
        /// <summary>
        /// The shield flag chooses the downtime sentence: a shielded structure loses its dome, and
        /// any other loses its mining, for the trimmed number of seconds.
        /// </summary>
        public static string RetrofitNextTip(int level, double seconds, bool shield)
        {
            string time = HudFormat.Trim(seconds);
            return "Retrofit to L" + level.ToString(Copy.BodAInv) + ". "
                + (shield ? "The dome is down for " + time + " s." : "Mining stops for " + time + " s.");
        }

        /// <summary>
        /// Level 3 reads "Not enough in the Depots for L3", with no full stop.
        /// </summary>
        public static string RetrofitShortTip(int level) { return "Not enough in the Depots for L" + level.ToString(Copy.BodAInv); }

        // One part of a rung's bill: the count and the item.
        public static string RetrofitPartTip(int item, int count) { return count.ToString(Copy.BodAInv) + " " + ItemLabel(item); }

        // The depot's slot-grid lines. The unslotted remainder reads beside the slots.
        public static string DepotCapacityLine(double amount, int capacity, int slots, int slotSize, int unslotted)
        {
            // A capacity of 400 in 4 slots of 100 reads as the amount, then "/400 · 4 SLOTS OF
            // 100". The amount goes through HudFormat.IntFn, and the other numbers are printed as
            // given.
            string line = HudFormat.IntFn(amount) + "/" + capacity.ToString(Copy.BodAInv) + " · "
                + slots.ToString(Copy.BodAInv) + " SLOTS OF " + slotSize.ToString(Copy.BodAInv);
            // The unslotted part is added only when it is positive. With 20 unslotted, the line
            // ends with " · 20 UNSLOTTED".
            return unslotted > 0 ? line + " · " + unslotted.ToString(Copy.BodAInv) + " UNSLOTTED" : line;
        }

        /// <summary>
        /// The reserved and draining notes can both appear, always in that order, after the item
        /// and its "count/slotSize" figure.
        /// </summary>
        public static string DepotSlotTip(int item, int count, int slotSize, bool reserved, bool draining)
        {
            string line = ItemLabel(item) + " " + count.ToString(Copy.BodAInv) + "/" + slotSize.ToString(Copy.BodAInv);
            if (reserved)
            {
                line += " · reserved";
            }

            if (draining)
            {
                line += " · leaving by belt";
            }

            return line;
        }

        /// <summary>
        /// Every cell says a click cancels one unit.
        /// </summary>
        public static string QueueCellTip(int unitType, int count, bool head)
        {
            string line = UnitLabel(unitType) + " x" + count.ToString(Copy.BodAInv) + " · click to cancel one";
            // Only the head of the queue adds the refund note.
            return head ? line + " · spent Mass and Energy are refunded up to storage caps" : line;
        }

        public static string QueueMore(int count) { return "+" + count.ToString(Copy.BodAInv); }

        // Under a minute reads as seconds; a minute or more reads as m:ss.
        public static string QueueEta(double seconds)
        {
            // Seconds are rounded up, then negatives are clamped to 0. So 0.4 reads "1s", 59.2
            // rounds to 60 and reads "1:00", 125 reads "2:05", and -3 reads "0s". The "00" format
            // keeps the seconds two digits wide.
            int total = (int)Math.Max(0, Math.Ceiling(seconds));
            return total < 60
                ? total.ToString(Copy.BodAInv) + "s"
                : (total / 60).ToString(Copy.BodAInv) + ":" + (total % 60).ToString("00", Copy.BodAInv);
        }

        // The Lab panel's lines.
        public static string ResearchTier(int tier) { return "TIER " + tier.ToString(Copy.BodAInv); }

        /// <summary>
        /// Counts how many projects are waiting in the research queue.
        /// </summary>
        public static string LabQueueFact(int queued)
        {
            // Only exactly 1 uses the literal. Every other count, 0 included, is formatted, with
            // the same wording after it.
            return queued == 1 ? "1 research queued" : queued.ToString(Copy.BodAInv) + " research queued";
        }

        public static string LabQueueTip(string key)
        {
            // The key is inserted verbatim between the parentheses.
            return "Every Lab feeds the team's active research. Change the queue in Research (" + key + ").";
        }

        // A count read as a whole number: round-half-up, plain digits.
        private static string BodBInt(double value) { return Math.Round(value, MidpointRounding.AwayFromZero).ToString(Copy.BodBInv); }

        /// <summary>
        /// The rate arrives already formatted, and the item is named by its label.
        /// </summary>
        public static string BurnTip(string rate, int item) { return "Burns " + rate + " " + ItemLabel(item) + " per second"; }

        // The Launcher panel's lines: launch range, blast, and ready rounds over the store.
        public static string LaunchRangeTip(string tiles) { return "Launch range " + tiles + " tiles"; }
        /// <summary>
        /// Damage and radius are joined with " / ", e.g. 120 and 3 read "120 / 3".
        /// </summary>
        public static string BlastText(int damage, int radius) { return damage.ToString(Copy.BodBInv) + " / " + radius.ToString(Copy.BodBInv); }
        /// <summary>
        /// The same two numbers as BlastText, written out as a sentence.
        /// </summary>
        public static string BlastTip(int damage, int radius) { return "Blast " + damage.ToString(Copy.BodBInv) + " damage over " + radius.ToString(Copy.BodBInv) + " tiles"; }
        /// <summary>
        /// Ready is a double and goes through BodBInt, which rounds halves away from zero: 2.5
        /// ready of a store of 4 reads "3/4 READY".
        /// </summary>
        public static string ReadyText(double ready, int store) { return BodBInt(ready) + "/" + store.ToString(Copy.BodBInv) + " READY"; }
        /// <summary>
        /// Uses the same rounding as ReadyText, worded for rounds.
        /// </summary>
        public static string RoundsReadyTip(double ready, int store) { return BodBInt(ready) + " of " + store.ToString(Copy.BodBInv) + " rounds ready to fire"; }
        /// <summary>
        /// Uses the same rounding as ReadyText, worded for interceptors.
        /// </summary>
        public static string InterceptorsReadyTip(double ready, int store) { return BodBInt(ready) + " of " + store.ToString(Copy.BodBInv) + " interceptors ready"; }
        /// <summary>
        /// The percent is already whole and is printed as given.
        /// </summary>
        public static string RoundPercent(int percent) { return percent.ToString(Copy.BodBInv) + "%"; }

        // The Shield panel's lines: the pool as whole numbers and the dome radius.
        public static string ShieldPoolLine(double pool, double max) { return BodBInt(pool) + "/" + BodBInt(max); }
        /// <summary>
        /// Formats the pool the same way as ShieldPoolLine, with " SHIELD" added at the end.
        /// </summary>
        public static string AegisPoolLine(double pool, double max) { return BodBInt(pool) + "/" + BodBInt(max) + " SHIELD"; }
        /// <summary>
        /// The tile count arrives as a preformatted string.
        /// </summary>
        public static string ShieldRadiusTip(string tiles) { return "Dome radius " + tiles + " tiles"; }

        // The fitting line: the percent and the module's name, or a fallback word without one.
        public static string FittingLine(double percent, string module)
        {
            // Only a null module falls back to FittingFallback. An empty name is kept, leaving
            // nothing after the separator. The percent rounds halves away from zero, so 49.5 reads
            // "50%".
            return BodBInt(percent) + "% · " + (module ?? FittingFallback);
        }

        // The tunnel's reach and the wreck's salvage left.
        public static string TunnelMaxText(int tiles) { return tiles.ToString(Copy.BodBInv) + " MAX"; }
        /// <summary>
        /// The reach is printed as an invariant whole number of tiles.
        /// </summary>
        public static string TunnelMaxTip(int tiles) { return "The exit may stand up to " + tiles.ToString(Copy.BodBInv) + " tiles away"; }
        /// <summary>
        /// The Mass is rounded halves away from zero, so 12.5 reads "13 LEFT".
        /// </summary>
        public static string WreckLeftText(double mass) { return BodBInt(mass) + " LEFT"; }
        /// <summary>
        /// Uses the same rounding as WreckLeftText.
        /// </summary>
        public static string WreckLeftTip(double mass) { return BodBInt(mass) + " Mass left to reclaim"; }

        // The node and deposit fact rows.
        public static string NodeYieldTip(string rate) { return "Yields " + rate + " per second once mined"; }
        /// <summary>
        /// The resource is named through NodeOreName, so an unknown one reads "deposit &lt;name&gt;
        /// left in this node".
        /// </summary>
        public static string NodeLeftTip(string resource) { return NodeOreName(resource) + " left in this node"; }
        /// <summary>
        /// A deposit is square, so its one size is written twice: 3 reads "3 x 3".
        /// </summary>
        public static string CoalSizeText(int size) { return size.ToString(Copy.BodBInv) + " x " + size.ToString(Copy.BodBInv); }
        /// <summary>
        /// Adds " tiles" after the CoalSizeText form.
        /// </summary>
        public static string CoalSizeTip(int size) { return CoalSizeText(size) + " tiles"; }

        // The grid cards and their detail tips.
        private static string GridInv(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The seconds are printed as an invariant whole number.
        /// </summary>
        public static string GridOverchargeReadyIn(int seconds) { return "Ready in " + GridInv(seconds) + " s."; }

        public static string GridTip(string name, string key, string hint)
        {
            // A null or empty key drops the parentheses. Name "A", key "Q" and hint "h" give "A
            // (Q) · h", and without the key, "A · h".
            return string.IsNullOrEmpty(key) ? name + " · " + hint : name + " (" + key + ") · " + hint;
        }

        // The refit row's tip names how many unlocked modules are not built yet.
        public static string GridRefitWaiting(int waiting)
        {
            // Only exactly 1 takes the singular sentence. Zero takes the plural branch and reads
            // "0 unlocked modules are not built yet."
            return waiting == 1
                ? "Opens the ACU refit. 1 unlocked module is not built yet."
                : "Opens the ACU refit. " + GridInv(waiting) + " unlocked modules are not built yet.";
        }

        // An enemy's name: the table's name, else the enum's, else its number; a mark above 1 is appended.
        public static string EnemyName(int type, int mark)
        {
            // Starts with no value. The TryGetValue on the next line assigns it through its out
            // argument before the conditional picks the result.
            string name;
            // Each fallback applies only when the one before fails. A type missing from the names
            // table but defined in EnemyType shows the enum member's name. A type that is neither
            // shows "enemy" and the number.
            name = InspEnemyNames.TryGetValue(type, out name) ? name
                : Enum.IsDefined(typeof(EnemyType), type) ? ((EnemyType)type).ToString()
                : "enemy " + type.ToString(InspInv);
            // A mark of 1, 0 or less adds nothing. Mark 2 adds " Mk2".
            return mark <= 1 ? name : name + " Mk" + mark.ToString(InspInv);
        }

        /// <summary>
        /// The wreck reuses the enemy's full name, mark included.
        /// </summary>
        public static string WreckName(int enemyType, int mark) { return "Wreck (" + EnemyName(enemyType, mark) + ")"; }

        // An ore by what it is; an unknown resource reads "deposit <name>".
        public static string NodeOreName(string resource)
        {
            // The match is exact and case-sensitive, so only "ore" and "crystal" get ore names.
            // "Ore", for example, reads "deposit Ore".
            switch (resource)
            {
                case "ore":
                    return "Iron Ore";
                case "crystal":
                    return "Crystalite Ore";
                default:
                    return "deposit " + resource;
            }
        }

        /// <summary>
        /// " Deposit" is added even to the fallback, so an unknown resource reads "deposit
        /// &lt;name&gt; Deposit".
        /// </summary>
        public static string NodeName(string resource) { return NodeOreName(resource) + " Deposit"; }

        // The plural of an item's name.
        public static string ItemPlural(int item)
        {
            // Only the listed item types have plural forms. Every other item falls back to
            // SimCopy.ItemName, with nothing added to make it plural.
            switch ((ItemType)item)
            {
                case ItemType.IronBar:
                    return "Iron Bars";
                case ItemType.Shell:
                    return "Shells";
                case ItemType.AlloyBar:
                    return "Alloy Bars";
                case ItemType.ControlModule:
                    return "Control Modules";
                case ItemType.FluxCell:
                    return "Flux Cells";
                case ItemType.ShieldCore:
                    return "Shield Cores";
                case ItemType.IronPlate:
                    return "Iron Plates";
                case ItemType.TitaniumBar:
                    return "Titanium Bars";
                case ItemType.TitaniumPlate:
                    return "Titanium Plates";
                case ItemType.AlloyPlate:
                    return "Alloy Plates";
                case ItemType.TitaniumLattice:
                    return "Titanium Lattices";
                case ItemType.CrystaliteBar:
                    return "Crystalite Bars";
                default:
                    return SimCopy.ItemName(item);
            }
        }

        // Alert lines, each built once and cached.
        public static string AlertBrownout(int percent)
        {
            // The clamp keeps the cache index between 0 and 100: -5 becomes 0, and 140 becomes
            // 100.
            int clamped = percent < 0 ? 0 : percent > 100 ? 100 : percent;
            // ??= builds and stores the line only while that slot is null. Later calls with the
            // same clamped percent return the stored string.
            return InspBrownout[clamped] ??= "Brownout " + clamped.ToString(InspInv) + "%";
        }

        public static string AlertNoItem(int item)
        {
            string text;
            // On a cache miss, the line is built once and stored under the item number. Later
            // calls return the stored string.
            if (!InspNoItem.TryGetValue(item, out text))
            {
                // Uses the singular item name, unlike AlertNoItems.
                text = "No " + SimCopy.ItemName(item);
                InspNoItem[item] = text;
            }

            return text;
        }

        public static string AlertNoItems(int item)
        {
            string text;
            if (!InspNoItems.TryGetValue(item, out text))
            {
                // Uses the plural from ItemPlural and has its own cache, separate from
                // AlertNoItem, so the two forms never collide.
                text = "No " + ItemPlural(item);
                InspNoItems[item] = text;
            }

            return text;
        }

        // The construction stall words, keyed by the stall code.
        public static string ConstructionStallLine(int code)
        {
            // Codes 1 to 6 have words. Every other code, 0 included, returns null, not an empty
            // string.
            switch (code)
            {
                case 1:
                    return "No builder in range";
                case 2:
                    return StallPower;
                case 3:
                    return StallDepot;
                case 4:
                    return "Depot empty";
                case 5:
                    return "Mass short";
                case 6:
                    return "Grid brownout";
                default:
                    return null;
            }
        }

        // The Integrity bar's reading and its tooltip.
        public static string IntegrityFigure(int now, int top) { return now.ToString(InspInv) + " / " + top.ToString(InspInv); }
        /// <summary>
        /// Reads "HP 80 of 120." for 80 and 120.
        /// </summary>
        public static string IntegrityTip(int now, int top) { return "HP " + now.ToString(InspInv) + " of " + top.ToString(InspInv) + "."; }

        // The glyph set's titles.
        public static string EarnsMassTip(string rate) { return "Earns " + rate + " Mass per second"; }
        /// <summary>
        /// The rate arrives preformatted.
        /// </summary>
        public static string SpendsMassTip(string rate) { return "Spends " + rate + " Mass per second on the unit being built"; }
        /// <summary>
        /// The rate arrives preformatted.
        /// </summary>
        public static string SuppliesPowerTip(string rate) { return "Supplies " + rate + " power to the team grid"; }
        /// <summary>
        /// The plain form, used when the draw is not split into parts.
        /// </summary>
        public static string DrawsPowerTip(string rate) { return "Draws " + rate + " power"; }

        // A draw split into its standing part and its bench part.
        public static string DrawsPowerSplitTip(string rate, string standing, string bench)
        {
            // All three parts arrive preformatted and are written in the order total, standing,
            // bench.
            return "Draws " + rate + " power: " + standing + " standing + " + bench + " on the bench";
        }

        /// <summary>
        /// The rate arrives preformatted.
        /// </summary>
        public static string ShieldUsesTip(string rate) { return "Shield uses " + rate + " Energy per second from the team pool"; }

        /// <summary>
        /// The tile count arrives preformatted.
        /// </summary>
        public static string RangeTip(string tiles) { return "Range " + tiles + " tiles"; }
        /// <summary>
        /// The damage rate arrives preformatted.
        /// </summary>
        public static string DamageTip(string dps) { return "Damage " + dps + " per second"; }
        /// <summary>
        /// The speed arrives preformatted.
        /// </summary>
        public static string SpeedTip(string tiles) { return "Speed " + tiles + " tiles per second"; }
        /// <summary>
        /// The coverage radius arrives preformatted.
        /// </summary>
        public static string CoverageTip(string tiles) { return "Powers machines within " + tiles + " tiles"; }

        // Storage tips.
        public static string EnergyBankTip(string amount) { return "Adds " + amount + " Energy storage to the team grid"; }
        /// <summary>
        /// Unlike EnergyBankTip, this does not mention the team grid.
        /// </summary>
        public static string MassBankTip(string amount) { return "Adds " + amount + " Mass storage"; }

        // A fraction as a whole percent.
        public static string Percent(double fraction) { return Math.Round(fraction * 100d).ToString(InspInv) + "%"; }

        // A switch's hover names the action it takes.
        public static string SwitchTip(string title, bool on) { return title + ": switch " + (on ? Copy.MenuSandboxOffHint : "on"); }

        // The build menu's prerequisite line and order tooltips.
        public static string FitToBayFirst(string bay) { return "Fit it to the " + bay + " first"; }
        /// <summary>
        /// Joins the name and hint with the usual separator.
        /// </summary>
        public static string OrderTip(string name, string hint) { return name + " · " + hint; }

        // The unit-group button: "{name} x{count} · Click to give these the orders. Ctrl+click to select only these."
        public static string UnitGroupTip(string name, int count)
        {
            // The count is written straight after "x", e.g. "x4".
            return name + " x" + count.ToString(InspInv) + " · Click to give these the orders. Ctrl+click to select only these.";
        }

        // Logistics figures floor, up and down alike.
        private static string LogiInt(double value) { return ((long)Math.Floor(value)).ToString(LogiInv); }

        // A picker cell: the item, and how many are held here when any are.
        public static string PickerCellTip(int item, int held)
        {
            // A held count of zero or less shows only the item's label.
            return held > 0 ? ItemLabel(item) + " · " + held.ToString(LogiInv) + " here" : ItemLabel(item);
        }

        // The export dock's tip by its state.
        public static string DockTip(int item, ExportState state)
        {
            // Each known state picks its own middle phrase. Any state not listed falls to the
            // default, which invites a click. Every result ends with the right-click hint.
            string leg;
            switch (state)
            {
                case ExportState.Running:
                    leg = "leaving on the belt at this dock";
                    break;
                case ExportState.Held:
                    leg = "none to spare: what is left is reserved";
                    break;
                case ExportState.Blocked:
                    leg = "nothing at this dock to put it on";
                    break;
                default:
                    leg = "click to choose what leaves here";
                    break;
            }

            return ItemLabel(item) + " · " + leg + " · right-click to clear";
        }

        // A drone's route in one line: the item, then "keep" or "leave" and the limit once one is set.
        public static string DroneSummary(int item, int limit, int limitMode)
        {
            // Item 0 means no item is chosen and reads as DroneNoItem.
            string name = item == 0 ? Copy.DroneNoItem : ItemLabel(item);
            // A limit of zero or less leaves only the name. Otherwise, limitMode 1 reads "leave",
            // and any other mode reads "keep": limit 20 in mode 0 gives "name · keep 20".
            return limit <= 0 ? name : name + " · " + (limitMode == 1 ? "leave " : "keep ") + limit.ToString(LogiInv);
        }

        // What a route is doing: its status, or its phase while it runs.
        public static string DroneStatus(int status, int phase)
        {
            // Statuses 0 and 2 to 6 have their own words. Status 1 and any unlisted status fall
            // through to the phase. Phase 0 or an unlisted phase then reads "Ready".
            switch (status)
            {
                case 0:
                    return "No route";
                case 2:
                    return "Target full";
                case 3:
                    return "Source empty";
                case 4:
                    return "Depot lost";
                case 5:
                    return "No power";
                case 6:
                    return "At stock limit";
                default:
                    switch (phase)
                    {
                        case 1:
                            return "Flying to source";
                        case 2:
                            return "Loading";
                        case 3:
                            return "Delivering";
                        case 4:
                            return "Unloading";
                        case 5:
                            return "Returning";
                        default:
                            return "Ready";
                    }
            }
        }

        // The source card's detail tip.
        public static string DroneSourceTip { get { return "Source Depot: the drone loads " + (5).ToString(LogiInv) + " at a time here"; } }

        // A route stop's label: the structure's name, with its distance and direction when not zero.
        public static string DroneStopLabel(int type, int distance, string compass)
        {
            // Distance 0 shows only the name. Distance 1 uses "tile", and any other distance uses
            // "tiles". For example, 3 and "NE" give "name · 3 tiles NE".
            string name = StructureLabel(type);
            return distance == 0 ? name : name + " · " + distance.ToString(LogiInv) + (distance == 1 ? " tile " : " tiles ") + compass;
        }

        // The stock limit's sublabel, in capitals.
        public static string DroneLimitValue(int limit, int limitMode)
        {
            // A limit of zero or less shows DroneLimitLead. Otherwise, mode 1 names the SOURCE and
            // any other mode the TARGET, as in "SOURCE 20+".
            return limit <= 0 ? DroneLimitLead : (limitMode == 1 ? "SOURCE " : "TARGET ") + limit.ToString(LogiInv) + "+";
        }

        // A fleet row's tip: the drone's number, its route and its status.
        public static string DroneRowTip(int berth, string summary, string status) { return "Drone " + (berth + 1).ToString(LogiInv) + ": " + summary + " · " + status + " · right-click to clear the route"; }

        // The splitter face letters: 0 East, 1 North, 2 West, 3 South.
        public static string SplitterFace(int face)
        {
            // The double modulo keeps negative faces inside 0 to 3. -1 becomes 3 and reads "S",
            // and 5 becomes 1 and reads "N".
            switch ((((face) % (4) + (4)) % (4)))
            {
                case 0:
                    return "E";
                case 1:
                    return "N";
                case 2:
                    return "W";
                default:
                    return "S";
            }
        }

        /// <summary>
        /// The letter comes from SplitterFace.
        /// </summary>
        public static string SplitterIntakeTip(string letter) { return "The lane comes in on the " + letter + " side"; }
        public static string SplitterOffTip(string letter) { return letter + " output is off · click to switch it back on"; }
        /// <summary>
        /// Says what a click does to an unfiltered output.
        /// </summary>
        public static string SplitterAnyTip(string letter) { return letter + " output takes anything · click to reserve it for one item"; }
        /// <summary>
        /// Says the output is reserved for a single item.
        /// </summary>
        public static string SplitterItemTip(string letter, int item) { return letter + " output takes " + ItemLabel(item) + " only"; }

        // A harvester's phase in a few words.
        public static string HarvesterPhase(string phase)
        {
            // The phase keys are matched exactly. Both align phases share "Aligning", and any
            // unlisted phase gives an empty string.
            switch (phase)
            {
                case "unassigned":
                    return "Unassigned";
                case "toGarage":
                    return "Returning";
                case "garageAlign":
                case "refineryAlign":
                    return "Aligning";
                case "parking":
                    return "Parking";
                case "parked":
                    return "Parked";
                case "leavingGarage":
                    return "Departing";
                case "toMine":
                    return "Travelling to Titanium";
                case "mining":
                    return "Mining";
                case "toRefinery":
                    return "Delivering";
                case "queued":
                    return "Waiting for Refinery";
                case "docking":
                    return "Reversing";
                case "unloading":
                    return "Unloading";
                case "leavingRefinery":
                    return "Leaving Refinery";
                default:
                    return "";
            }
        }

        // The Garage bay's number and the meters' whole-number legs.
        public static string HarvesterBay(int bay) { return "Bay " + (bay + 1).ToString(LogiInv); }
        /// <summary>
        /// Both values are floored, so 9.9 of 20.0 reads "9 / 20", and a negative value such as
        /// -0.5 reads "-1".
        /// </summary>
        public static string MeterValue(double value, double max) { return LogiInt(value) + " / " + LogiInt(max); }

        // The harvester's two linked locations and the Garage's bay count.
        public static string HarvesterPrimary(int x, int y) { return "Primary (" + x.ToString(LogiInv) + ", " + y.ToString(LogiInv) + ")"; }
        /// <summary>
        /// Coordinates are written as given, in x, y order.
        /// </summary>
        public static string HarvesterRefinery(int x, int y) { return "Refinery (" + x.ToString(LogiInv) + ", " + y.ToString(LogiInv) + ")"; }
        /// <summary>
        /// Assigned bays come before the total.
        /// </summary>
        public static string GarageBays(int assigned, int slots) { return assigned.ToString(LogiInv) + " / " + slots.ToString(LogiInv) + " bays assigned"; }

        // The Refinery's output row label and its conversion rate.
        public static string RefineryOutputLabel { get { return ItemLabel((int)ItemType.TitaniteOre) + " output"; } }
        /// <summary>
        /// The rate goes through HudFormat.IntFn before " ore / s".
        /// </summary>
        public static string RefinerySpeed(double perSecond) { return HudFormat.IntFn(perSecond) + " ore / s"; }

        // The Substrate panel's lines.
        public static string SubstrateTitle(int level) { return "SUBSTRATE · T" + level.ToString(LogiInv); }
        /// <summary>
        /// Names the level being upgraded to, not the current one.
        /// </summary>
        public static string SubstrateUpgrading(int toLevel) { return "Upgrading to T" + toLevel.ToString(LogiInv); }
        /// <summary>
        /// The fraction is clamped to 0–1, then scaled and rounded half to even. 1.3 reads "100%",
        /// -0.2 reads "0%", and 0.125 becomes 12.5, which reads "12%".
        /// </summary>
        public static string SubstratePercent(double fraction) { return (System.Math.Round(System.Math.Max(0d, System.Math.Min(1d, fraction)) * 100d)).ToString(LogiInv) + "%"; }
        /// <summary>
        /// Found deposits come before the total.
        /// </summary>
        public static string SubstrateDeposits(int found, int total) { return "Deposits discovered: " + found.ToString(LogiInv) + " / " + total.ToString(LogiInv); }
        /// <summary>
        /// The branch index is zero-based and shown plus one. Seconds round up, so branch 0 with
        /// 4.1 seconds left reads "Excavating branch 1 · 5s remaining".
        /// </summary>
        public static string SubstrateExcavating(int branch, double seconds) { return "Excavating branch " + (branch + 1).ToString(LogiInv) + " · " + (System.Math.Ceiling(seconds)).ToString(LogiInv) + "s remaining"; }
        /// <summary>
        /// Connected substations come before the capacity.
        /// </summary>
        public static string SubstrateSubstations(int connected, int capacity) { return "Substations connected: " + connected.ToString(LogiInv) + " / " + capacity.ToString(LogiInv); }
        // Mass per second, one decimal.
        public static string SubstrateMass(double perSecond) { return perSecond.ToString("0.0", LogiInv) + " Mass/s"; }
        /// <summary>
        /// The building flag picks the lead words, and the waiting count follows with " pending".
        /// </summary>
        public static string SubstratePending(bool building, int waiting) { return (building ? "Building cable" : "Connections paused") + " · " + waiting.ToString(LogiInv) + " pending"; }
        // The connected substations' income against what they would earn when active, and the site's power.
        public static string SubstrateSubstationIncome(double income, double whenActive) { return SubstrateMass(income) + " · " + (HudFormat.IntFn(whenActive)).ToString(LogiInv) + " Mass/s when active"; }
        /// <summary>
        /// The power goes through HudFormat.IntFn before its label.
        /// </summary>
        public static string SubstratePower(double power) { return (HudFormat.IntFn(power)).ToString(LogiInv) + " Energy/s · site power"; }
        // The upgrade button's line: the next level, its Mass and Energy cost and its seconds.
        public static string SubstrateUpgrade(int toLevel, double mass, double energy, double seconds) { return "Upgrade to T" + toLevel.ToString(LogiInv) + " · " + (HudFormat.IntFn(mass)).ToString(LogiInv) + " Mass · " + (HudFormat.IntFn(energy)).ToString(LogiInv) + " Energy · " + (HudFormat.IntFn(seconds)).ToString(LogiInv) + "s"; }

        // The research panel's labels, project cards, tooltips, and refit lines.
        private static string PgN(int value) { return value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The double overload shows at most two decimals and drops trailing zeros: 2.5 reads
        /// "2.5", 3.456 reads "3.46", and 4.0 reads "4".
        /// </summary>
        private static string PgN(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Shows the current tier and the next: 2 reads "T2 → T3".
        /// </summary>
        public static string TierStep(int tier) { return "T" + PgN(tier) + " → T" + PgN(tier + 1); }
        public static string ResearchPercent(int percent) { return PgN(percent) + "%"; }
        /// <summary>
        /// Both values take the double overload of PgN, so 12.5 of 40 reads "12.5/40".
        /// </summary>
        public static string QuotaValue(double delivered, double required) { return PgN(delivered) + "/" + PgN(required); }
        public static string TeamTierLine(int tier) { return "Team tier " + PgN(tier) + "."; }
        public static string ResearchTipActive(string name, double delivered, double required, string core) { return "Researching " + name + ": " + QuotaValue(delivered, required) + " " + core + "."; }
        public static string TierProject(int tier) { return "Tier " + PgN(tier); }
        public static string TierReached(int tier) { return "TIER " + PgN(tier) + " REACHED"; }
        /// <summary>
        /// Whole counts pass through QuotaValue's double overload, which still prints them without
        /// decimals.
        /// </summary>
        public static string QueueRowValue(int done, int cost, string core, bool active) { return QuotaValue(done, cost) + " " + core + (active ? " · ACTIVE" : ""); }
        /// <summary>
        /// The three gate figures are printed in a fixed order.
        /// </summary>
        public static string ResearchGates(int tier2, int tier3, int spare) { return "TIER 2: " + PgN(tier2) + " RESEARCH CORE I · TIER 3: " + PgN(tier3) + " RESEARCH CORE II · LABS STORE " + PgN(spare) + " SPARE CORES PER TIER"; }
        /// <summary>
        /// Rank 3 and above read "III", rank 2 reads "II", and anything lower, including 0 and
        /// negatives, reads "I".
        /// </summary>
        private static string Roman(int tier) { return tier >= 3 ? "III" : tier == 2 ? "II" : "I"; }
        public static string RankCaps(int rank) { return "RANK " + PgN(rank); }
        public static string BandPaidIn(string core) { return "PAID IN " + core.ToUpperInvariant(); }
        public static string BandCoreLocked(string core, int tier) { return core.ToUpperInvariant() + " · MADE FROM TEAM TIER " + PgN(tier); }
        /// <summary>
        /// A cost of 40 at rank 2 reads "40 CORE II".
        /// </summary>
        public static string NodeCost(int cost, int rank) { return PgN(cost) + " CORE " + Roman(rank); }
        public static string NodeTipMeta(int rank, int cost) { return "RANK " + PgN(rank) + " · " + NodeCost(cost, rank); }
        /// <summary>
        /// The dead text is appended directly, with no space added before it.
        /// </summary>
        public static string NodeResearched(string dead) { return "Researched. Works for the whole team." + dead; }
        public static string NodeActive(int done, int cost, string core) { return "Researching now: " + QuotaValue(done, cost) + " " + core + " delivered."; }
        /// <summary>
        /// The hint to move the item first appears only past the first position. A null waits
        /// string adds nothing.
        /// </summary>
        public static string NodeQueued(int position, int done, int cost, string core, string waits) { return "In the queue at position " + PgN(position) + ". " + QuotaValue(done, cost) + " " + core + " delivered." + Waits(waits) + (position > 1 ? " Click to move it first." : ""); }
        /// <summary>
        /// The click hint always comes last.
        /// </summary>
        public static string NodeQueueIt(int cost, string core, string waits) { return "Costs " + PgN(cost) + " " + core + "." + Waits(waits) + " Click to add it to the queue."; }
        /// <summary>
        /// Null means nothing to wait for and adds no sentence.
        /// </summary>
        private static string Waits(string waits) { return waits == null ? "" : " Waits for " + waits + "."; }
        public static string RefitCount(int built, int loadout) { return PgN(built) + " BUILT · " + PgN(loadout) + " IN LOADOUT"; }
        public static string RefitBusyTip(string name) { return "Fitting the " + name + ". One at a time."; }
        public static string RefitNeeds(string name) { return "NEEDS " + name.ToUpperInvariant(); }
        public static string RefitNeedsTip(string name) { return "Build the " + name + " first."; }
        // The tier gate's state token and its tooltip.
        public static string RefitNeedsTier(int tier) { return "NEEDS TIER " + PgN(tier); }
        public static string RefitNeedsTierTip(int tier) { return "Needs team tier " + PgN(tier) + ". Research it at a Research Lab."; }
        /// <summary>
        /// The percent is rounded half to even before the cast, so 48.5 reads "48% PAID" and 49.5
        /// reads "50% PAID".
        /// </summary>
        public static string RefitPaid(double percent) { return PgN((int)Math.Round(percent)) + "% PAID"; }

        // Any id to its display name; an id the catalog lacks echoes the raw id.
        public static string SimName(string id)
        {
            // Receives the catalog entry through TryGet's out argument.
            SimCopy.Line line;
            // A null id skips the lookup and returns null. An id the catalog lacks comes back
            // unchanged.
            return id != null && SimCopy.TryGet(id, out line) ? line.Name : id;
        }

        // The tech tree's tier filter, HP and footprint labels.
        public static string TechTreeTier(int tier) { return "T" + tier.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Uses the same invariant digits as the tier label beside it.
        /// </summary>
        public static string TechTreeTierTip(int tier) { return "Show tier " + tier.ToString(CultureInfo.InvariantCulture) + " only."; }
        /// <summary>
        /// Reads "120 HP" for 120.
        /// </summary>
        public static string TechTreeHp(int hp) { return hp.ToString(CultureInfo.InvariantCulture) + " HP"; }
        /// <summary>
        /// Width comes before height, so 2 by 3 reads "2x3".
        /// </summary>
        public static string TechTreeFootprintValue(int w, int h) { return w.ToString(CultureInfo.InvariantCulture) + "x" + h.ToString(CultureInfo.InvariantCulture); }
    }
}
