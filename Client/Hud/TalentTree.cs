/*
 * Plain data for the research tree: nodes grouped into columns, the list of tiers that have nodes,
 * and a TreeContext. The TreeContext copies the team's research state out of a resource slice into
 * lookups the tree panel can query by id.
 */
using System.Collections.Generic;

namespace Perimeter.Client.Hud
{
    // Research is a budget: one project at a time, every click adds to the end of
    // the queue.

    public sealed class TreeNode
    {
        public string Id, Name, Effect, Column, Requires;
        public int Tier, Cost;
        public bool Implemented;
    }

    public sealed class TreeColumn
    {
        public string Key, Label;
        public readonly List<TreeNode> Nodes = new List<TreeNode>();
    }

    public sealed class TalentTreeModel
    {
        public readonly List<TreeColumn> Columns = new List<TreeColumn>();
        public readonly List<int> Tiers = new List<int>();
        public int Total;

        /// <summary>
        /// Searches every column in turn and returns the first node with the id, or null.
        /// </summary>
        public TreeNode NodeById(string id)
        {
            for (int c = 0; c < Columns.Count; c++)
            {
                var nodes = Columns[c].Nodes;
                for (int i = 0; i < nodes.Count; i++) if (nodes[i].Id == id) return nodes[i];
            }
            return null;
        }
    }

    // Everything the tree needs from the simulation, copied out of the state packets.
    // Unity must never reach the raw Colyseus schema, so the panel takes plain data.
    public sealed class TreeContext
    {
        public int TechTier = 1;
        public int Role;
        public string Active = "";
        public readonly System.Collections.Generic.HashSet<string> Unlocks = new System.Collections.Generic.HashSet<string>();
        public readonly System.Collections.Generic.List<string> Queue = new System.Collections.Generic.List<string>();
        public readonly System.Collections.Generic.Dictionary<string, int> Available = new System.Collections.Generic.Dictionary<string, int>();
        public readonly System.Collections.Generic.Dictionary<string, int> Progress = new System.Collections.Generic.Dictionary<string, int>();

        /// <summary>
        /// Used as the target for both packed lists; its contents are copied out before the next
        /// parse overwrites it.
        /// </summary>
        readonly System.Collections.Generic.List<string> scratch = new System.Collections.Generic.List<string>();

        public void Parse(int role, ResourceSlice r)
        {
            Role = role;
            TechTier = r.TechTier;
            Active = r.ResearchActive ?? "";
            Perimeter.Client.Packed.PackedUnlocks.ParseSet(r.TeamUnlocks, scratch);
            // The set drops repeated unlock ids, while the queue below keeps both order and
            // duplicates.
            Unlocks.Clear();
            for (int i = 0; i < scratch.Count; i++) Unlocks.Add(scratch[i]);
            Perimeter.Client.Packed.PackedUnlocks.ParseSet(r.ResearchQueue, scratch);
            Queue.Clear();
            Queue.AddRange(scratch);
            // ParsePairs clears each dictionary before filling it, so entries from an earlier
            // parse never linger.
            ResearchMath.ParsePairs(r.ResearchAvailable, Available);
            ResearchMath.ParsePairs(r.ResearchProgress, Progress);
        }

        public int ProgressOf(string id) { int v; return Progress.TryGetValue(id, out v) ? v : 0; }
        /// <summary>
        /// Ids missing from the available map fall back to their base cost.
        /// </summary>
        public int CostOf(string id)     { int v; return Available.TryGetValue(id, out v) ? v : ResearchMath.BaseCost(id); }
        /// <summary>
        /// One-based queue position: 1 for the head, 0 when the id is not queued.
        /// </summary>
        public int PositionOf(string id) => Queue.IndexOf(id) + 1;
    }
}
