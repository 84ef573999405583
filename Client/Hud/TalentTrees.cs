/*
 * Turns the generated personal research table into a cached tree model and decides how each node
 * should appear for the local player. ResearchMath holds the helpers that work on ids: the two
 * tier projects, base costs and parsing of packed id:value lists. TalentTrees builds the columns
 * by track and tiers 1 to 3 once. NodeState then reads a TreeContext to classify each node.
 */
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Packed;
using PersonalResearch = Perimeter.Sim.SimTables.PersonalResearch;

namespace Perimeter.Client.Hud
{
    // The tech tree, built from the generated research table.

    public static class ResearchMath
    {
        public const string Tier2 = "tier-2";
        public const string Tier3 = "tier-3";

        public static bool IsTierProject(string id) { return id == Tier2 || id == Tier3; }

        public static int CoreTier(string id)
        {
            // Tier projects map to one below the tier in their id, table entries to their rank,
            // and unknown ids to 1.
            if (id == Tier2) return 1;
            if (id == Tier3) return 2;
            PersonalResearch.PersonalResearchValue value;
            return Perimeter.Sim.SimTables.PERSONAL_RESEARCH.TryGet(id, out value) ? (int)value.rank : 1;
        }

        public static int BaseCost(string id)
        {
            // Unknown ids that are not tier projects cost 0.
            if (id == Tier2) return 60;
            if (id == Tier3) return 60;
            PersonalResearch.PersonalResearchValue value;
            return Perimeter.Sim.SimTables.PERSONAL_RESEARCH.TryGet(id, out value) ? (int)value.cost : 0;
        }

        /// <summary>
        /// Example: tier 1 or below gives 19, tier 2 gives 20, and tier 3 and above give 21.
        /// </summary>
        public static int CoreItem(int tier) { return tier >= 3 ? 19 + 2 : tier == 2 ? 19 + 1 : 19; }

        public static string Name(string id)
        {
            return id == Tier2 ? Copy.TierProject(2)
                 : id == Tier3 ? Copy.TierProject(3)
                 : Copy.SimName(id);
        }

        /// <summary>
        /// Clears the dictionary, then reads comma-separated key:value tokens, splitting at the
        /// last colon so keys may contain colons. For example, "a:3,b:x,c:d:5" gives a=3 and
        /// "c:d"=5, and b is skipped because x is not an integer. Tokens with no key are skipped,
        /// and a repeated key keeps its last value.
        /// </summary>
        public static void ParsePairs(string packed, Dictionary<string, int> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(packed)) return;
            string[] tokens = packed.Split(',');
            for (int i = 0; i < tokens.Length; i++)
            {
                int split = tokens[i].LastIndexOf(':');
                int value;
                if (split > 0 && int.TryParse(tokens[i].Substring(split + 1),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                    into[tokens[i].Substring(0, split)] = value;
            }
        }
    }

    public static class TalentTrees
    {
        static TalentTreeModel builder;
        /// <summary>
        /// Built on first access and cached until Reset, after which the next access rebuilds it
        /// from the table.
        /// </summary>
        public static TalentTreeModel Builder => builder ?? (builder = BuildBuilder());

        public static void Reset() { builder = null; }

        static TalentTreeModel BuildBuilder()
        {
            var nodes = new List<TreeNode>();
            Perimeter.Sim.SimCopy.Line line = default;
            foreach (PersonalResearch.Entry entry in Perimeter.Sim.SimTables.PERSONAL_RESEARCH.entries)
            {
                PersonalResearch.PersonalResearchValue value = entry.value;
                // Display text from SimCopy wins over the table's own effect string.
                nodes.Add(new TreeNode
                {
                    Id = entry.key,
                    Name = Copy.SimName(entry.key),
                    Effect = Perimeter.Sim.SimCopy.TryGet(entry.key, out line) ? line.Text : value.effect,
                    Tier = (int)value.rank,
                    Cost = (int)value.cost,
                    Column = value.track,
                    Requires = value.hasRequires ? value.requires : null,
                    Implemented = value.implemented
                });
            }

            // Total counts every table entry, including any whose rank falls outside 1 to 3 and so
            // lands in no column.
            var tree = new TalentTreeModel { Total = nodes.Count };
            for (int i = 0; i < nodes.Count; i++)
            {
                bool known = false;
                // Columns appear in the order their track first occurs in the table, labelled with
                // the raw track key.
                for (int c = 0; c < tree.Columns.Count; c++) known |= tree.Columns[c].Key == nodes[i].Column;
                if (!known) tree.Columns.Add(new TreeColumn { Key = nodes[i].Column, Label = nodes[i].Column });
            }
            // Nodes are added tier by tier, so each column lists tier 1 before 2 before 3, keeping
            // table order within a tier. Tiers keeps only tiers with at least one node.
            for (int tier = 1; tier <= 3; tier++)
            {
                bool any = false;
                for (int i = 0; i < nodes.Count; i++)
                    if (nodes[i].Tier == tier)
                    {
                        any = true;
                        for (int c = 0; c < tree.Columns.Count; c++)
                            if (tree.Columns[c].Key == nodes[i].Column) tree.Columns[c].Nodes.Add(nodes[i]);
                    }
                if (any) tree.Tiers.Add(tier);
            }
            return tree;
        }

        /// <summary>
        /// Checks in order: unlocked, role allowed, active project, queued, offered, and otherwise
        /// available. The first match wins, so an unlocked node shows as owned even when the local
        /// role cannot steer research.
        /// </summary>
        public static TreeNodeState NodeState(TalentTreeModel tree, TreeNode node, TreeContext ctx)
        {
            // Appended to the queued and available text; the researched text receives it through
            // NodeResearched.
            string effectNote = node.Implemented ? "" : " No effect yet.";

            if (ctx.Unlocks.Contains(node.Id))
                return State(TreeNodeKind.Owned, false, Copy.NodeResearched(effectNote));

            // Only the two role players steer research. Everyone else watches it finish.
            if (ctx.Role != (int)Perimeter.Sim.Role.Builder && ctx.Role != (int)Perimeter.Sim.Role.Commander)
                return State(TreeNodeKind.RoleLocked, false, "Pick a role to steer research.");

            int cost = ctx.CostOf(node.Id), progress = ctx.ProgressOf(node.Id);
            string core = Copy.ItemLabel(ResearchMath.CoreItem(node.Tier));

            if (node.Id == ctx.Active)
                return State(TreeNodeKind.Active, false, Copy.NodeActive(progress, cost, core));

            int position = ctx.PositionOf(node.Id);
            // A queued node can be bought only when it sits behind the head of the queue.
            if (position > 0)
                return State(TreeNodeKind.Queued, position > 1,
                    Copy.NodeQueued(position, progress, cost, core, WaitsFor(tree, node, ctx)) + effectNote);

            // Not offered this session; the wording depends on whether the node has any effect.
            if (!ctx.Available.ContainsKey(node.Id))
                return State(TreeNodeKind.Locked, false,
                    node.Implemented
                        ? "No Builder in the session has this card in their loadout."
                        : "Does nothing yet, so it cannot be researched.");

            return State(TreeNodeKind.Available, true,
                Copy.NodeQueueIt(cost, core, WaitsFor(tree, node, ctx)) + effectNote);
        }

        static string WaitsFor(TalentTreeModel tree, TreeNode node, TreeContext ctx)
        {
            // Gives null when nothing is outstanding, otherwise the prerequisite's display name,
            // or its raw id when it is not in the tree.
            if (node.Requires == null || ctx.Unlocks.Contains(node.Requires)) return null;
            TreeNode parent = tree.NodeById(node.Requires);
            return parent != null ? parent.Name : node.Requires;
        }

        private static TreeNodeState State(TreeNodeKind kind, bool canBuy, string status)
        {
            return new TreeNodeState { Kind = kind, CanBuy = canBuy, Status = status };
        }

        public static string KindClass(TreeNodeKind kind)
        {
            switch (kind)
            {
                case TreeNodeKind.Owned: return "owned";
                case TreeNodeKind.Active: return "active";
                case TreeNodeKind.Queued: return "queued";
                case TreeNodeKind.Available: return "available";
                case TreeNodeKind.Locked: return "locked";
                // Covers RoleLocked and any other value.
                default: return "role-locked";
            }
        }
    }
}
