/*
 * Builds a full-screen tech tree with UI Toolkit: a header holding the search box, four tier
 * filter buttons and Back; a scrollable canvas with one grid cell per lane and tier; and a detail
 * pane for the selected node. Four fields (query, tierFilter, selected, hover) drive all state:
 * Apply recomputes which chips and empty-cell markers show, ShowDetail rebuilds the detail pane,
 * and SetHover recomputes the highlighted set and dims chips. A nested ArrowLayer paints every
 * edge from the chips' current on-screen bounds, so each change to visibility, hover or geometry
 * marks it for repaint. Node indices tie together the nodes array, the chips, the visibility flags
 * and the Copy text arrays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// Technology tree, full screen: structures and units laid out by production lane and tier.
    ///
    /// One column per production lane, one row per tier, so a chip's row is its tier and its position
    /// across is its lane.
    ///
    /// Arrows carry two kinds of relation. A dashed dark arrow is a build relation. A solid arrow in the
    /// resource's own colour is a resource relation.
    public sealed class TechTreeView
    {
        /// <summary>
        /// Resources path of the screen's stylesheet; if nothing loads, the screen is still built,
        /// only without that sheet.
        /// </summary>
        public const string StylePath = "TechTreeScreen";

        public readonly VisualElement Root;
        public readonly TextField Search;
        public readonly HudButton Back;
        /// <summary>
        /// Invoked by Back and by Escape when the search box is not focused; left null, both do
        /// nothing.
        /// </summary>
        public Action Close;

        /// <summary>
        /// Edges name their endpoints by node index (From, To), and chips, visible, hot and the
        /// Copy arrays all share that node indexing.
        /// </summary>
        readonly TechNodeData[] nodes;
        readonly TechEdgeData[] edges;
        readonly HudButton[] chips;
        readonly VisualElement canvas;
        readonly ArrowLayer arrows;
        /// <summary>
        /// Slot 0 is "All" and slots 1 to 3 are tiers, matching the 0..3 clamp in SetTier.
        /// </summary>
        readonly HudButton[] tierButtons = new HudButton[4];

        readonly VisualElement detailEmpty;
        readonly VisualElement detailBody;

        /// <summary>
        /// These three lists run in parallel, one entry per lane-by-tier cell, and BuildGrid
        /// appends to all three together.
        /// </summary>
        readonly List<VisualElement> cells = new List<VisualElement>();
        readonly List<Label> cellEmpty = new List<Label>();
        readonly List<List<int>> cellNodes = new List<List<int>>();
        readonly bool[] visible;

        string query = "";
        int tierFilter;
        int selected = -1;
        int hover = -1;
        /// <summary>
        /// Null means no highlight is active: no chip is dimmed and arrows keep their idle alpha.
        /// </summary>
        bool[] hot;

        /// <summary>
        /// Uses the static graph tables.
        /// </summary>
        public TechTreeView() : this(TechTreeGraph.Nodes, TechTreeGraph.Edges) { }

        public TechTreeView(TechNodeData[] nodes, TechEdgeData[] edges)
        {
            this.nodes = nodes;
            this.edges = edges;
            // Filled by BuildGrid; every slot is non-null once the constructor returns.
            chips = new HudButton[nodes.Length];
            visible = new bool[nodes.Length];

            Root = new VisualElement { name = "techtree-screen", pickingMode = PickingMode.Position };
            Root.AddToClassList("hud-root");
            Root.AddToClassList("techtree-screen");
            var sheet = Resources.Load<StyleSheet>(StylePath);
            if (sheet != null) Root.styleSheets.Add(sheet);

            Fill(Root, "techtree-wash");

            var head = El(Root, "techtree-head");
            Fill(head, "techtree-head-fill");
            var title = El(head, "techtree-head-title");
            El(title, "techtree-head-mark");
            var words = El(title, "techtree-head-words");
            Text(words, "techtree-head-name", "Tech tree", true);
            Text(words, "techtree-head-note", "All structures and units, with their inputs and outputs.");

            var controls = El(head, "techtree-head-controls");

            // With isDelayed off, the value callback fires on every keystroke, so the filter
            // follows typing.
            Search = new TextField { maxLength = 64, isDelayed = false };
            Search.AddToClassList("techtree-search");
            Search.textEdition.placeholder = "Search building, item or function";
            Search.RegisterValueChangedCallback(e => SetQuery(e.newValue));
            controls.Add(Search);

            var filters = El(controls, "techtree-tier-filters");
            for (int t = 0; t < tierButtons.Length; t++)
            {
                // Each button's lambda needs its own copy; capturing t would give every button the
                // loop's final value 4, which SetTier clamps to 3.
                int tier = t;
                var b = new HudButton(() => SetTier(tier));
                b.AddToClassList("techtree-tier-filter");
                if (t == 0) b.AddToClassList("first");
                b.SetUpper(t == 0 ? "All" : Copy.TechTreeTier(t));
                b.SetTooltip(t == 0 ? "Show every tier." : Copy.TechTreeTierTip(t));
                filters.Add(b);
                tierButtons[t] = b;
            }

            // Close is read when clicked, not when the button is built, so it can be assigned
            // after construction.
            Back = new HudButton(() => Close?.Invoke());
            Back.AddToClassList("shell-minor");
            Back.AddToClassList("techtree-back");
            Text(Back, "shell-minor-text", "Back", true);
            Text(Back, "shell-minor-hint", "ESC");
            controls.Add(Back);

            var body = El(Root, "techtree-body");

            var scroll = new ScrollView(ScrollViewMode.VerticalAndHorizontal);
            scroll.AddToClassList("techtree-scroll");
            body.Add(scroll);

            canvas = El(scroll, "techtree-canvas");
            // The layer holds the view so that, while painting, it can read edges, visible, chips
            // and hot.
            arrows = new ArrowLayer(this);
            canvas.Add(arrows);
            // The arrows are an overlay painted over the grid; repaint them whenever the canvas changes size.
            canvas.RegisterCallback<GeometryChangedEvent>(_ => arrows.MarkDirtyRepaint());

            var grid = El(canvas, "techtree-grid");
            // Fills chips, cells, cellEmpty and cellNodes; Apply depends on all of them.
            BuildGrid(grid);

            var detail = new ScrollView(ScrollViewMode.Vertical);
            detail.AddToClassList("techtree-detail");
            body.Add(detail);

            detailEmpty = El(detail, "techtree-detail-empty");
            Text(detailEmpty, "techtree-detail-empty-title", "Select a building", true);
            Text(detailEmpty, "techtree-detail-empty-note", "Click a building for its cost, recipes and links.");

            detailBody = El(detail, "techtree-detail-body");

            // Leaving the grid drops the highlight; entering a chip sets it.
            Root.RegisterCallback<PointerLeaveEvent>(_ => SetHover(-1));

            // Runs last, once chips, tier buttons and both detail panes exist, because Apply and
            // ShowDetail touch them all.
            Apply();
            ShowDetail();
        }

        #region Test surface
        /// <summary>
        /// Read-only accessors; IsVisible and Chip index arrays directly, so an out-of-range index
        /// throws.
        /// </summary>
        public int TierFilter => tierFilter;
        public int Selected => selected;
        public int Hover => hover;
        public string Query => query;
        public bool IsVisible(int index) => visible[index];
        public HudButton Chip(int index) => chips[index];
        public int ArrowsDrawn => arrows.Drawn;
        #endregion

        /// <summary>
        /// Tier 0 shows every tier; out-of-range input clamps, e.g. 7 becomes 3 and -2 becomes 0.
        /// </summary>
        public void SetTier(int tier)
        {
            tierFilter = Mathf.Clamp(tier, 0, 3);
            Apply();
        }

        public void SetQuery(string value)
        {
            // A null value becomes the empty query.
            query = value ?? "";
            // When the change came from typing, the box already holds the value and is left alone;
            // otherwise it is set without notification so its callback does not call back in.
            if (Search.value != query) Search.SetValueWithoutNotify(query);
            Apply();
        }

        public void Select(int index)
        {
            // Any out-of-range index, e.g. nodes.Length, clears the selection; visibility is not
            // checked, so a hidden node can still be selected.
            selected = index >= 0 && index < nodes.Length ? index : -1;
            for (int i = 0; i < chips.Length; i++) chips[i].Selected = i == selected;
            ShowDetail();
        }

        /// Highlights a node's direct links and fades the rest. Pass -1 to clear.
        public void SetHover(int index)
        {
            // Skips the recompute and repaint when the hover is unchanged, so SetHover(-1) with
            // nothing hovered does nothing.
            if (index == hover) return;
            hover = index;
            hot = TechTreeGraph.Hot(nodes.Length, edges, hover);

            // Dim the chips the highlight rules out.
            for (int i = 0; i < chips.Length; i++)
            {
                // Chips outside the hot set get both the dim and hud-decor classes; with hot null,
                // every chip loses both.
                bool off = hot != null && !hot[i];
                HudText.SetClass(chips[i], "dim", off);
                HudText.SetClass(chips[i], "hud-decor", off);
            }
            arrows.MarkDirtyRepaint();
        }

        /// <summary>
        /// Restores the screen to its opening state.
        /// </summary>
        public void Reset()
        {
            // Clears the search, the tier filter, the selection and the hover.
            tierFilter = 0;
            // tierFilter is set directly above because this call's Apply picks it up, so one Apply
            // covers both.
            SetQuery("");
            Select(-1);
            SetHover(-1);
        }

        // Esc clears a search box that has focus, otherwise closes.
        public void Escape()
        {
            // With no focus controller, e.g. before the root is attached to a panel, focused is
            // null and Escape closes.
            var focused = Root.focusController?.focusedElement as VisualElement;
            // Contains also matches the text field's inner elements, which can hold the focus
            // instead of the field itself.
            if (focused != null && (focused == Search || Search.Contains(focused)))
            {
                SetQuery("");
                focused.Blur();
                return;
            }
            Close?.Invoke();
        }

        /// <summary>
        /// True while the search box or one of its children holds focus, the same test Escape
        /// makes.
        /// </summary>
        public bool Typing
        {
            get
            {
                var focused = Root.focusController?.focusedElement as VisualElement;
                return focused != null && (focused == Search || Search.Contains(focused));
            }
        }

        // ---- rendering ------------------------------------------------------

        void Apply()
        {
            // Highlights exactly one tier button, the active filter.
            for (int t = 0; t < tierButtons.Length; t++) tierButtons[t].Selected = t == tierFilter;

            for (int i = 0; i < nodes.Length; i++)
            {
                // TechTreeGraph.Visible combines the tier filter and the query for each node.
                visible[i] = TechTreeGraph.Visible(nodes, i, tierFilter, query);
                HudText.SetDisplay(chips[i], visible[i]);
            }

            for (int c = 0; c < cells.Count; c++)
            {
                bool any = false;
                // A cell counts as filled if any of its nodes passes the filter.
                foreach (int idx in cellNodes[c]) if (visible[idx]) any = true;
                // The empty marker stands in for an empty cell, so a lane that holds something never shows one.
                HudText.SetDisplay(cellEmpty[c], !any);
            }

            // Arrows are painted from the chips' current geometry, so repaint them after the chips change.
            arrows.MarkDirtyRepaint();
        }

        void BuildGrid(VisualElement grid)
        {
            // Lanes are computed once and reused for the header and every row, so columns line up.
            var lanes = TechTreeGraph.Lanes(nodes);

            // Header row: one cell per lane. The corner is blank on purpose, it sits above the tier gutter.
            var head = El(grid, "techtree-row.techtree-head-row");
            El(head, "techtree-corner");
            foreach (var lane in lanes)
            {
                // Dotted class strings add several classes; this one gives the cell a
                // lane-specific class such as lane-builder.
                var cell = El(head, "techtree-lane-head.lane-" + LaneClass(lane));
                Text(cell, "techtree-lane-name", Copy.TechTreeLane(lane), true);
                Text(cell, "techtree-lane-note", Copy.TechTreeLaneNote(lane));
            }

            // Each row starts with a tier gutter, then one cell per lane in the header's order.
            foreach (int tier in TechTreeGraph.Tiers)
            {
                var row = El(grid, "techtree-row");

                var gutter = El(row, "techtree-tier-gutter.tier-" + tier);
                Text(gutter, "techtree-tier-code", Copy.TechTreeTier(tier));
                Text(gutter, "techtree-tier-caption", Copy.TechTreeTierCaption(tier));

                foreach (var lane in lanes)
                {
                    var cell = El(row, "techtree-cell.lane-" + LaneClass(lane));
                    var idxs = TechTreeGraph.NodesInCell(nodes, lane, tier);
                    foreach (int i in idxs) chips[i] = NewChip(cell, i);
                    cells.Add(cell);
                    cellNodes.Add(idxs);
                    // The "-" marker is added after the cell's chips; Apply decides whether it
                    // shows.
                    cellEmpty.Add(Text(cell, "techtree-cell-empty.hud-decor", "-"));
                }
            }

            // Any node that did not land in the grid still gets a control, so nothing is unreachable.
            for (int i = 0; i < chips.Length; i++) if (chips[i] == null) chips[i] = NewChip(null, i);
        }

        /// <summary>
        /// Builds one clickable chip that selects its node; with a null cell the chip is created
        /// but left unattached.
        /// </summary>
        HudButton NewChip(VisualElement cell, int index)
        {
            var data = nodes[index];
            var chip = new HudButton(() => Select(index));
            chip.AddToClassList("techtree-node");
            chip.AddToClassList(data.Kind == TechNodeKind.Unit ? "kind-unit" : "kind-structure");
            chip.name = "techtree-node-" + data.Id;

            // The Copy tables are indexed by node index, in step with nodes.
            Text(chip, "techtree-node-name", Copy.TechNodeName[index], true);

            if (data.HasRange) Text(chip, "techtree-node-range", Copy.TechNodeRangeValue[index]);
            // A node with no resource chips shows its cost text in their place.
            if (data.Chips.Length == 0)
            {
                Text(chip, "techtree-node-cost", Copy.TechNodeCost[index]);
            }
            else
            {
                var strip = El(chip, "techtree-node-chips");
                for (int i = 0; i < data.Chips.Length; i++)
                {
                    var c = data.Chips[i];
                    // Boxes are pickable, unlike most elements here, so they get pointer events
                    // for their tooltips.
                    var box = El(strip, i == 0 ? "techtree-chip.first" : "techtree-chip", true);
                    var swatch = El(box, c.Spin ? "techtree-chip-swatch.spin" : "techtree-chip-swatch");
                    swatch.style.backgroundColor = Rgb(c.Color);
                    // Invariant culture keeps quantities formatted the same in every locale.
                    Text(box, "techtree-chip-qty", c.Qty.ToString(CultureInfo.InvariantCulture));
                    TooltipTarget.On(box, Copy.TechNodeChipName[index][i]);
                }
            }

            chip.RegisterCallback<PointerEnterEvent>(_ => SetHover(index));
            // Clears only if this chip still owns the hover, so a late leave does not undo a hover
            // another chip has since taken.
            chip.RegisterCallback<PointerLeaveEvent>(_ => { if (hover == index) SetHover(-1); });
            // Keyboard focus gives the same highlight as the pointer.
            chip.RegisterCallback<FocusInEvent>(_ => SetHover(index));
            chip.RegisterCallback<FocusOutEvent>(_ => { if (hover == index) SetHover(-1); });

            // A chip can change size after the first layout. Repainting here keeps the arrows attached to it.
            chip.RegisterCallback<GeometryChangedEvent>(_ => arrows.MarkDirtyRepaint());

            cell?.Add(chip);
            return chip;
        }

        /// <summary>
        /// Maps a lane to its CSS class suffix; any lane not listed falls back to unaligned.
        /// </summary>
        static string LaneClass(TechLane lane) => lane switch
        {
            TechLane.Builder => "builder",
            TechLane.Shared => "shared",
            TechLane.Commander => "commander",
            _ => "unaligned",
        };

        // ---- detail pane ----------------------------------------------------

        void ShowDetail()
        {
            // Shows exactly one of the two panes; the body is rebuilt from scratch on every call.
            HudText.SetDisplay(detailEmpty, selected < 0);
            HudText.SetDisplay(detailBody, selected >= 0);
            detailBody.Clear();
            if (selected < 0) return;

            int i = selected;
            var data = nodes[i];

            var kicker = El(detailBody, "techtree-detail-kicker");
            Text(kicker, "techtree-detail-kicker-text.first", Copy.TechTreeTier(data.Tier), true);
            Text(kicker, "techtree-detail-kicker-text", Copy.TechTreeLane(data.Lane), true);

            Text(detailBody, "techtree-detail-name", Copy.TechNodeName[i], true);
            // The summary row is omitted when its text is empty.
            if (Copy.TechNodeSummary[i].Length > 0) Text(detailBody, "techtree-detail-summary", Copy.TechNodeSummary[i]);

            var stats = El(detailBody, "techtree-stat-grid");
            // n counts the stats added so far, so Stat can alternate left and right cells even
            // when optional rows are skipped.
            int n = 0;
            Stat(stats, ref n, "Cost", Copy.TechNodeCost[i]);
            Stat(stats, ref n, "Integrity", Copy.TechTreeHp(data.Hp));
            // A zero footprint width leaves the footprint row out.
            if (data.FootprintW > 0) Stat(stats, ref n, "Footprint", Copy.TechTreeFootprintValue(data.FootprintW, data.FootprintH));
            if (data.HasRange) Stat(stats, ref n, Copy.TechNodeRangeLabel[i], Copy.TechNodeRangeValue[i]);
            Stat(stats, ref n, Copy.TechTreePowerLabel(data.Power), Copy.TechTreePowerValue(data.Power));

            // Each recipe row holds input, output and time at indices 0, 1 and 2.
            var recipes = Copy.TechNodeRecipe[i];
            if (recipes.Length > 0)
            {
                var section = Section("Recipes");
                foreach (var r in recipes)
                {
                    var row = El(section, "techtree-recipe");
                    Text(row, "techtree-recipe-in.first", r[0]);
                    Text(row, "techtree-recipe-arrow", "->");
                    Text(row, "techtree-recipe-out", r[1]);
                    Text(row, "techtree-recipe-time", r[2]);
                }
            }

            // Outgoing and incoming links, read off the edge list rather than re-derived per node kind.
            var touching = TechTreeGraph.EdgesTouching(edges, i);
            // Incoming keeps edges whose To is this node and names their From end; outgoing does
            // the reverse.
            Links(Section("Feeds from"), touching, i, true, "Nothing feeds this.");
            Links(Section("Feeds into"), touching, i, false, "Nothing takes from this.");
        }

        VisualElement Section(string title)
        {
            var s = El(detailBody, "techtree-detail-section");
            Text(s, "techtree-detail-section-title", title, true);
            return s;
        }

        /// <summary>
        /// Even n gets the left class: with all five rows, Cost, Footprint and Power are left; if
        /// Footprint is skipped, Range moves to n=2 and becomes left.
        /// </summary>
        void Stat(VisualElement grid, ref int n, string label, string value)
        {
            // The first cell of each pair drops its gap.
            var cell = El(grid, n % 2 == 0 ? "techtree-stat.techtree-stat-left" : "techtree-stat");
            Text(cell, "techtree-stat-label", label, true);
            Text(cell, "techtree-stat-value", value);
            n++;
        }

        void Links(VisualElement section, List<int> touching, int node, bool incoming, string none)
        {
            bool any = false;
            foreach (int e in touching)
            {
                var edge = edges[e];
                bool match = incoming ? edge.To == node : edge.From == node;
                if (!match) continue;
                any = true;
                var row = El(section, "techtree-link");
                var dot = El(row, "techtree-link-dot");
                // Resource links take the edge's colour; build links get the build class and their
                // colour from styling.
                if (edge.Kind == TechEdgeKind.Resource) dot.style.backgroundColor = Rgb(edge.Color); else dot.AddToClassList("build");
                Text(row, "techtree-link-name", Copy.TechNodeName[incoming ? edge.From : edge.To]);
                Text(row, "techtree-link-label", Copy.TechEdgeLabel[e]);
            }
            // Shows the fallback line when no edge matched in this direction.
            if (!any) Text(section, "techtree-detail-none", none);
        }

        // ---- arrows ---------------------------------------------------------

        sealed class ArrowLayer : VisualElement
        {
            readonly TechTreeView view;
            /// <summary>
            /// Stroke widths for idle and highlighted edges, and dash and gap lengths measured
            /// along the curve; Samples is the chord count used for dashing.
            /// </summary>
            const float Width = 1.6f, HotWidth = 2.6f, Dash = 5f, Gap = 4f;
            const int Samples = 40;
            static readonly Color BuildColor = Rgb(0x3D5560);
            /// <summary>
            /// Buffer reused on every dashed edge, holding Samples + 1 = 41 points along the curve.
            /// </summary>
            readonly Vector2[] pts = new Vector2[Samples + 1];

            /// <summary>
            /// Edges actually painted in the last pass, exposed to tests through ArrowsDrawn.
            /// </summary>
            public int Drawn { get; private set; }

            public ArrowLayer(TechTreeView view)
            {
                this.view = view;
                // The layer ignores the pointer, so clicks and hover pass through to the chips.
                pickingMode = PickingMode.Ignore;
                AddToClassList("techtree-arrows");
                // Paint runs whenever the element repaints, which MarkDirtyRepaint requests.
                generateVisualContent += Paint;
            }

            void Paint(MeshGenerationContext ctx)
            {
                // Reset first, so an early return leaves the count at zero.
                Drawn = 0;
                var origin = worldBound.position;
                // A NaN origin means the layer has no layout yet; painting is skipped.
                if (float.IsNaN(origin.x)) return;

                var p = ctx.painter2D;
                p.lineCap = LineCap.Butt;
                p.lineJoin = LineJoin.Round;

                for (int e = 0; e < view.edges.Length; e++)
                {
                    var edge = view.edges[e];
                    // An edge is drawn only when both of its nodes pass the current filter.
                    if (!view.visible[edge.From] || !view.visible[edge.To]) continue;

                    var a = view.chips[edge.From].worldBound;
                    var b = view.chips[edge.To].worldBound;
                    // A chip with zero width has no usable layout yet, so its edges are skipped.
                    if (a.width <= 0f || b.width <= 0f) continue;
                    // Painter2D strokes are relative to the element, not the viewport.
                    a.position -= origin;
                    b.position -= origin;

                    // Yields the cubic curve's start, two control points and end, plus the two
                    // base corners of the arrowhead.
                    TechTreeArrows.Geometry(a, b, out var start, out var c1, out var c2, out var end, out var headA, out var headB);

                    bool build = edge.Kind == TechEdgeKind.Build;
                    // The build spine is quiet: a dashed dark run, so it reads as context behind the
                    // resource lines rather than competing with them.
                    float idle = build ? 0.3f : 0.5f;

                    // The hover highlight marks a line's direct partners; the rest fade rather than vanish,
                    // so the shape of the whole tree is still there while you read one link out of it.
                    float width = Width;
                    // Lit edges need both ends in the hot set; they go fully opaque and thicker,
                    // while every other edge drops to 0.06 alpha.
                    if (view.hot != null)
                    {
                        bool lit = view.hot[edge.From] && view.hot[edge.To];
                        idle = lit ? 1f : 0.06f;
                        if (lit) width = HotWidth;
                    }

                    var colour = build ? BuildColor : Rgb(edge.Color);
                    colour.a = idle;
                    p.strokeColor = colour;
                    p.fillColor = colour;
                    p.lineWidth = width;

                    // Build edges are dashed; resource edges are one solid curve.
                    if (build) Dashed(p, start, c1, c2, end);
                    else
                    {
                        p.BeginPath();
                        p.MoveTo(start);
                        p.BezierCurveTo(c1, c2, end);
                        p.Stroke();
                    }

                    // The arrowhead is a filled triangle from the curve's end to the two head
                    // points, in the same colour.
                    p.BeginPath();
                    p.MoveTo(end);
                    p.LineTo(headA);
                    p.LineTo(headB);
                    p.ClosePath();
                    p.Fill();

                    Drawn++;
                }
            }

            // A dash pattern runs along Samples chords of the curve; the phase is carried from one chord
            // to the next, so a dash that ends mid-chord continues on the next one.
            void Dashed(Painter2D p, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
            {
                // Samples the curve at t = i / 40, from 0 to 1.
                for (int i = 0; i <= Samples; i++) pts[i] = TechTreeArrows.Cubic(a, b, c, d, i / (float)Samples);

                bool pen = true;        // true while drawing, false while in the gap
                float budget = Dash;
                p.BeginPath();
                p.MoveTo(pts[0]);
                for (int i = 1; i <= Samples; i++)
                {
                    var p0 = pts[i - 1];
                    var p1 = pts[i];
                    float seg = Vector2.Distance(p0, p1);
                    float used = 0f;
                    // Example: a 12-unit chord with 5 dash left draws to 5, moves to 9 after a 4
                    // gap, then draws to the chord's end with 2 dash units left for the next
                    // chord.
                    while (seg - used > budget)
                    {
                        used += budget;
                        var t = Vector2.Lerp(p0, p1, used / seg);
                        if (pen) p.LineTo(t); else p.MoveTo(t);
                        pen = !pen;
                        budget = pen ? Dash : Gap;
                    }
                    // Whatever length of chord is left is taken from the current dash or gap,
                    // carrying the phase into the next chord.
                    budget -= seg - used;
                    if (pen) p.LineTo(p1); else p.MoveTo(p1);
                }
                // All dashes are stroked together as one path.
                p.Stroke();
            }
        }

        // ---- small builders -------------------------------------------------

        internal static Color Rgb(int hex) => new Color32(
            (byte)((hex >> 16) & 0xFF), (byte)((hex >> 8) & 0xFF), (byte)(hex & 0xFF), 255);

        /// <summary>
        /// Labels ignore the pointer; null text becomes empty, and upper routes through the
        /// uppercase setter with a scratch value.
        /// </summary>
        static Label Text(VisualElement parent, string classes, string text, bool upper = false)
        {
            var l = new Label { pickingMode = PickingMode.Ignore, displayTooltipWhenElided = false };
            AddClasses(l, classes);
            string e = null;
            if (upper) HudText.SetUpper(l, text ?? "", ref e);
            else HudText.Set(l, text ?? "");
            parent?.Add(l);
            return l;
        }

        /// <summary>
        /// Elements ignore the pointer unless pickable is set; a null parent leaves the element
        /// unattached.
        /// </summary>
        static VisualElement El(VisualElement parent, string classes, bool pickable = false)
        {
            var e = new VisualElement { pickingMode = pickable ? PickingMode.Position : PickingMode.Ignore };
            AddClasses(e, classes);
            parent?.Add(e);
            return e;
        }

        /// <summary>
        /// Inserted at index 0 so the gradient sits behind the parent's other children; unlike El,
        /// the parent must not be null.
        /// </summary>
        static void Fill(VisualElement parent, string classes)
        {
            var g = new HudGradient { pickingMode = PickingMode.Ignore };
            g.AddToClassList("techtree-fill");
            AddClasses(g, classes);
            parent.Insert(0, g);
        }

        /// <summary>
        /// Splits on dots and skips empty parts, so "a..b" adds only a and b.
        /// </summary>
        static void AddClasses(VisualElement e, string classes)
        {
            if (string.IsNullOrEmpty(classes)) return;
            foreach (var c in classes.Split('.')) if (c.Length > 0) e.AddToClassList(c);
        }
    }
}
