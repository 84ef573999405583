/*
 * Draws one talent tree as a UI Toolkit graph. The constructor lays out one header per column,
 * then one band per tier whose per-column cells hold that column's nodes for that tier. Every node
 * view goes into one flat list, which is shared with the TreeEdges element that paints the
 * prerequisite connectors. Bind pushes a TreeContext into the bands and then the nodes. A click
 * and Press both go through OnClick, which acts on the state set by the last Bind. Connectors are
 * computed from laid-out world bounds, so they are repainted whenever the root's geometry changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// One talent tree as a graph: a header per column, a band per tier holding each column's
    /// nodes, and a connector from each node to its prerequisite.
    /// </summary>
    public sealed class TalentTreeView
    {
        /// <summary>
        /// Column hue classes wrap at this count, so the seventh column (c = 6) gets hue-0 again.
        /// </summary>
        private const int HueCount = 6;
        /// <summary>
        /// Built only after every node view exists, and holds the same node list.
        /// </summary>
        private readonly TreeEdges edges;
        /// <summary>
        /// Filled tier by tier, then column by column, then in each column's own node order.
        /// </summary>
        private readonly List<NodeView> nodes = new List<NodeView>();
        private readonly List<BandView> bands = new List<BandView>();

        public readonly VisualElement Root;
        public readonly TalentTreeModel Tree;
        private readonly Action<TreeNode, TreeNodeKind> buy;

        public TalentTreeView(VisualElement parent, TalentTreeModel tree, Action<TreeNode, TreeNodeKind> buy)
        {
            Tree = tree;
            this.buy = buy;
            Root = PgTree.Box(parent, "tree", PickingMode.Ignore);
            Root.name = "tree";
            VisualElement heads = PgTree.Box(Root, "tree-heads", PickingMode.Ignore);
            for (int c = 0; c < tree.Columns.Count; c++)
            {
                TreeColumn column = tree.Columns[c];
                // Column 1 gets "tree-head.hue-1" and column 0 gets "tree-head.hue-0.first".
                VisualElement head = PgTree.Box(heads, "tree-head.hue-" + (c % HueCount) + (c == 0 ? ".first" : ""), PickingMode.Ignore);
                PgTree.Box(PgTree.Box(head, "tree-head-mark", PickingMode.Ignore), "tree-head-dot", PickingMode.Ignore);
                PgTree.Label(head, HudTone.Hi, "tree-head-name.font-display").SetUpper(column.Label);
            }
            // A node only gets a view if its Tier equals one of tree.Tiers, because it is placed
            // only while scanning a matching band.
            for (int t = 0; t < tree.Tiers.Count; t++)
            {
                BandView band = new BandView(Root, tree.Tiers[t]);
                bands.Add(band);
                for (int c = 0; c < tree.Columns.Count; c++)
                {
                    // Every band gets one cell per column even when that column has no node at
                    // this tier.
                    VisualElement cell = PgTree.Box(band.Cols, "tree-band-col" + (c == 0 ? ".first" : ""), PickingMode.Ignore);
                    // Only the first node placed in a cell is built with first = true; every later
                    // node in the same cell gets the "stacked" class.
                    bool first = true;
                    List<TreeNode> column = tree.Columns[c].Nodes;
                    for (int n = 0; n < column.Count; n++)
                    {
                        if (column[n].Tier != tree.Tiers[t]) continue;
                        nodes.Add(new NodeView(cell, tree, column[n], first, OnClick));
                        first = false;
                    }
                }
            }
            // The band heads are passed to the edge painter so a connector can break around any
            // head it crosses.
            List<VisualElement> headers = new List<VisualElement>();
            for (int b = 0; b < bands.Count; b++) headers.Add(bands[b].Head);
            edges = new TreeEdges(nodes, headers);
            Root.Add(edges);
            // Redraw once the whole picture has settled.
            Root.RegisterCallback<GeometryChangedEvent>(_ => edges.MarkDirtyRepaint());
        }

        /// <summary>
        /// Linear search by id that returns the first match, or null when no node has that id.
        /// </summary>
        public NodeView Node(string id)
        {
            for (int i = 0; i < nodes.Count; i++) if (nodes[i].Model.Id == id) return nodes[i];
            return null;
        }

        /// <summary>
        /// Each band skips its work when the tech tier is unchanged, while every node recomputes
        /// its state on each call.
        /// </summary>
        public void Bind(TreeContext ctx)
        {
            for (int i = 0; i < bands.Count; i++) bands[i].Bind(ctx.TechTier);
            for (int i = 0; i < nodes.Count; i++) nodes[i].Bind(Tree, ctx);
        }

        /// <summary>The same code path as a click.</summary>
        public void Press(string id)
        {
            // An unknown id is ignored, so Press never throws for a missing node.
            NodeView n = Node(id);
            if (n != null) OnClick(n);
        }

        private void OnClick(NodeView node)
        {
            // Uses the State from the last NodeView.Bind, so a click does nothing useful until the
            // view has been bound. The Kind is forwarded so the buy callback can tell, for
            // example, a queued node from an available one.
            if (!node.State.CanBuy) return;
            buy(node.Model, node.State.Kind);
        }

        private sealed class BandView
        {
            private readonly VisualElement root;
            public readonly VisualElement Cols;
            public readonly VisualElement Head;
            private readonly HudLabel state;
            private readonly HudLabel tierLabel;
            private readonly int tier;
            /// <summary>
            /// The int.MinValue sentinel makes the first Bind always apply, whatever tier is
            /// passed.
            /// </summary>
            private int lastTier = int.MinValue;

            public BandView(VisualElement parent, int tier)
            {
                this.tier = tier;
                root = PgTree.Box(parent, "tree-band", PickingMode.Ignore);
                VisualElement head = PgTree.Box(root, "tree-band-head", PickingMode.Ignore);
                Head = head;
                tierLabel = PgTree.Label(head, HudTone.Muted, "tree-band-tier.font-mono");
                tierLabel.Set(Copy.RankCaps(tier));
                state = PgTree.Label(head, HudTone.Dim, "tree-band-state.font-mono");
                PgTree.Box(head, "tree-band-rule", PickingMode.Ignore);
                Cols = PgTree.Box(root, "tree-band-cols", PickingMode.Ignore);
            }

            public void Bind(int techTier)
            {
                // When the team tier is unchanged the classes, tones and text are already correct,
                // so nothing is rewritten.
                if (techTier == lastTier) return;
                lastTier = techTier;
                // A band is open once the team tier reaches it: with techTier 2, bands 1 and 2 are
                // open and band 3 is locked.
                bool open = techTier >= tier;
                string label = Copy.ItemLabel(ResearchMath.CoreItem(tier));
                HudText.SetClass(root, "locked", !open);
                tierLabel.Tone = open ? HudTone.Muted : HudTone.Warn;
                state.Tone = open ? HudTone.Dim : HudTone.Warn;
                state.Set(open ? Copy.BandPaidIn(label) : Copy.BandCoreLocked(label, tier));
            }
        }

        public sealed class NodeView
        {
            /// <summary>
            /// Indexed by (int)TreeNodeKind, so the order and the count of six must match the
            /// enum's numeric values.
            /// </summary>
            private static readonly string[] KindClasses = { "owned", "active", "queued", "available", "locked", "role-locked" };

            public readonly TreeNode Model;
            public readonly HudButton Button;
            private readonly HudLabel name;
            private readonly HudLabel meta;
            private readonly HudLabel cost;
            /// <summary>
            /// The out-of-range -1 makes the first Bind always add a kind class.
            /// </summary>
            private TreeNodeKind kind = (TreeNodeKind)(-1);
            /// <summary>
            /// Stays -1 until the first Bind, and TipText then falls back to the model's base cost.
            /// </summary>
            private int shownCost = -1;

            public NodeView(VisualElement parent, TalentTreeModel tree, TreeNode model, bool first, Action<NodeView> click)
            {
                Model = model;
                Button = new HudButton { name = "node-" + model.Id };
                // The closure hands this view to the tree's OnClick, so the tree sees both the
                // model and the current State.
                Button.clicked += () => click(this);
                Button.AddToClassList("tree-node");
                if (!first) Button.AddToClassList("stacked");
                if (!model.Implemented) Button.AddToClassList("dead");
                PgTree.Box(Button, "tree-node-rail", PickingMode.Ignore);
                if (!model.Implemented) PgTree.Box(Button, "tree-node-dead", PickingMode.Ignore);
                name = PgTree.Label(Button, HudTone.Hi, "tree-node-name.font-display");
                name.SetUpper(model.Name);
                VisualElement meta = PgTree.Box(Button, "tree-node-meta", PickingMode.Ignore);
                this.meta = PgTree.Label(meta, HudTone.Muted, "tree-node-tier.font-mono");
                this.meta.Set(Copy.RankCaps(model.Tier));
                cost = PgTree.Label(meta, HudTone.Accent, "tree-node-cost.font-mono-700");
                cost.Set(Copy.NodeCost(model.Cost, model.Tier));
                // The tooltip takes the TipText method rather than a string, so its text is
                // rebuilt from the current state each time it is produced.
                Button.SetTooltip(TipText);
                parent.Add(Button);
            }

            public TreeNodeState State { get; private set; }

            public void Bind(TalentTreeModel tree, TreeContext ctx)
            {
                State = TalentTrees.NodeState(tree, Model, ctx);
                // The context's cost can differ from Model.Cost, so the label is rewritten only
                // when the returned number changes.
                int realized = ctx.CostOf(Model.Id);
                if (realized != shownCost)
                {
                    shownCost = realized;
                    cost.Set(Copy.NodeCost(realized, Model.Tier));
                }
                if (State.Kind != kind)
                {
                    // On the first change, kind still holds the -1 sentinel, so there is no
                    // previous class to remove.
                    if (kind >= 0) Button.RemoveFromClassList(KindClasses[(int)kind]);
                    kind = State.Kind;
                    Button.AddToClassList(KindClasses[(int)kind]);
                    bool locked = kind == TreeNodeKind.Locked;
                    name.Tone = locked ? HudTone.Dim : HudTone.Hi;
                    // Owned shows Good, Locked and RoleLocked show Dim, Queued shows Muted, and
                    // every other kind shows Accent.
                    cost.Tone = kind == TreeNodeKind.Owned ? HudTone.Good
                        : (kind == TreeNodeKind.RoleLocked || locked) ? HudTone.Dim
                        : kind == TreeNodeKind.Queued ? HudTone.Muted : HudTone.Accent;
                }
                // Refreshes an existing tooltip so its status line follows the new state. The null
                // check covers a button whose tooltip is not there.
                Button.Tooltip?.Refresh();
            }

            private string TipText()
            {
                string text = Model.Name.ToUpperInvariant() + "\n"
                    + Copy.NodeTipMeta(Model.Tier, shownCost < 0 ? Model.Cost : shownCost) + "\n\n"
                    + Model.Effect + "\n\n" + State.Status;
                // Unimplemented nodes get a trailing line on top of the usual name, tier, cost,
                // effect and status.
                return Model.Implemented ? text : text + "\nNO EFFECT YET";
            }
        }

        /// <summary>
        /// Every connector of one tree in one pass.
        /// </summary>
        private sealed class TreeEdges : VisualElement
        {
            /// <summary>
            /// The rail runs RailX pixels right of the prerequisite's left edge and stops ArrowGap
            /// pixels above the dependent node.
            /// </summary>
            private const float RailX = 11f;
            private const float ArrowGap = 6f;
            private readonly List<NodeView> nodes;
            private readonly List<VisualElement> heads;

            public TreeEdges(List<NodeView> nodes, List<VisualElement> heads)
            {
                this.nodes = nodes;
                this.heads = heads;
                name = "tree-edges";
                pickingMode = PickingMode.Ignore;
                AddToClassList("tree-edges");
                generateVisualContent += Draw;
            }

            /// <summary>
            /// A zero-length or inverted span draws nothing, which covers a head starting exactly
            /// where the previous one ended.
            /// </summary>
            private static void Segment(Painter2D p, float x, float from, float to)
            {
                if (to <= from) return;
                p.BeginPath();
                p.MoveTo(new Vector2(x, from));
                p.LineTo(new Vector2(x, to));
                p.Stroke();
            }

            private NodeView Find(string id)
            {
                for (int i = 0; i < nodes.Count; i++) if (nodes[i].Model.Id == id) return nodes[i];
                return null;
            }

            /// <summary>
            /// Strokes and fills use the element's resolved text colour, so USS sets the connector
            /// colour. Each node with a prerequisite gets a vertical rail from the bottom of the
            /// prerequisite's button down to just above its own button, ending in an arrowhead.
            /// </summary>
            private void Draw(MeshGenerationContext mgc)
            {
                Painter2D p = mgc.painter2D;
                Color color = resolvedStyle.color;
                p.strokeColor = color;
                p.fillColor = color;
                p.lineWidth = 2f;
                for (int i = 0; i < nodes.Count; i++)
                {
                    NodeView node = nodes[i];
                    if (node.Model.Requires == null) continue;
                    NodeView target = Find(node.Model.Requires);
                    // The prerequisite may have no view in this tree, or may not be attached to a
                    // panel yet. In either case its bounds cannot be used.
                    if (target == null || target.Button.panel == null) continue;
                    Rect parent = this.WorldToLocal(target.Button.worldBound);
                    Rect child = this.WorldToLocal(node.Button.worldBound);
                    // Rounding to whole pixels keeps the 2 px stroke on pixel boundaries.
                    float x = Mathf.Round(parent.xMin) + RailX;
                    float from = Mathf.Round(parent.yMax);
                    float arrow = Mathf.Round(child.yMin) - ArrowGap;
                    // No connector is drawn when the dependent node does not sit more than
                    // ArrowGap below its prerequisite.
                    if (arrow <= from) continue;
                    float y = from;
                    // Each head that spans the rail's x and lies between y and the arrow cuts a
                    // gap. For example, with from = 100, arrow = 300 and a head from 180 to 200,
                    // the segments are 100–180 and 200–300. Heads are visited in list order, which
                    // is band order.
                    for (int b = 0; b < heads.Count; b++)
                    {
                        Rect h = this.WorldToLocal(heads[b].worldBound);
                        if (x < h.xMin || x > h.xMax) continue;
                        if (h.yMax <= y || h.yMin >= arrow) continue;
                        Segment(p, x, y, h.yMin);
                        y = h.yMax;
                    }
                    Segment(p, x, y, arrow);
                    // A filled triangle 8 px wide and 6 px tall whose point faces down toward the
                    // dependent node.
                    p.BeginPath();
                    p.MoveTo(new Vector2(x - 4f, arrow));
                    p.LineTo(new Vector2(x + 4f, arrow));
                    p.LineTo(new Vector2(x, arrow + 6f));
                    p.ClosePath();
                    p.Fill();
                }
            }
        }
    }
}
