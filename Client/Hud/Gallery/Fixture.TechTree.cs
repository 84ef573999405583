/*
 * Registers the tech-tree fixture at subsystem registration and renders the tech-tree screen in
 * seven states, then checks each render beyond its pixels. Build adds a fresh TechTreeView to the
 * stage and drives it through its setters, aiming every node-specific state at one structure node.
 * Check reads back visibility, the arrow count and chip classes, and appends one note per state.
 * The view field links the two calls, so Check must follow the Build of the same state.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Gallery
{
    /// <summary>Registers its fixture at assembly load, wherever the assembly is loaded from (editor and player).</summary>
    public static class TechTreeFixtures
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            // The key matches the fixture's Name; registering it again replaces the earlier
            // factory instead of adding a second one.
            GalleryFixtures.Register("techtree", delegate { return new TechTreeFixture(); });
        }
    }

    /// <summary>
    /// The tech-tree screen on real chips at real layout: the overview, a selected node, a hovered node,
    /// a tier filter, a search that matches nothing, and the controls with a partial search.
    /// </summary>
    internal sealed class TechTreeFixture : GalleryFixture
    {
        public override string Name { get { return "techtree"; } }

        public override string[] States
        {
            get { return new[] { "overview", "selected", "hover", "tier-2", "no-match", "controls", "scale-150" }; }
        }

        /// <summary>The scale-150 state shows the selected node at 1.5× UI scale; every other state runs at 1×.</summary>
        public override float UiScale(string state)
        {
            return state == "scale-150" ? 1.5f : 1f;
        }

        private TechTreeView view;

        /// <summary>
        /// Returns the index of the first node that is a structure with at least one recipe, or 0
        /// when none qualifies, so every state that targets a node uses the same one.
        /// </summary>
        private static int Crafter()
        {
            TechNodeData[] nodes = TechTreeGraph.Nodes;

            for (int index = 0; index < nodes.Length; index++)
                if (nodes[index].RecipeCount > 0 && nodes[index].Kind == TechNodeKind.Structure)
                    return index;
            return 0;
        }

        public override void Build(GalleryStage stage, string state)
        {
            view = new TechTreeView();
            stage.Root.Add(view.Root);

            int crafter = Crafter();

            // scale-150 selects the same node as "selected"; the only difference is the 1.5 scale
            // that UiScale returns for it.
            if (state == "selected" || state == "scale-150")
                view.Select(crafter);
            else if (state == "hover")
            {
                view.Select(crafter);
                view.SetHover(crafter);
                view.Chip(crafter).ForceHover = true;
            }
            else if (state == "tier-2")
                view.SetTier(2);
            else if (state == "no-match")
                view.SetQuery("zzz");
            else if (state == "controls")
            {
                view.SetTier(1);
                view.Back.ForceHover = true;
                view.Chip(crafter).ForceFocus = true;
                // The query is the first three characters of that node's name, so the name must be
                // at least three characters long or Substring throws.
                view.SetQuery(Copy.TechNodeName[crafter].Substring(0, 3));
            }
        }

        public override void Check(GalleryStage stage, string state, GalleryCaseReport report)
        {
            if (view == null)
            {
                report.Fail("no view");
                return;
            }
            // An absolute root is taken as evidence that the screen's stylesheet was applied.
            if (view.Root.resolvedStyle.position != Position.Absolute)
                report.Fail("TechTreeScreen.uss did not take effect (root is not absolute)");

            int visible = 0;
            for (int index = 0; index < TechTreeGraph.Nodes.Length; index++)
                if (view.IsVisible(index))
                    visible++;

            if (state == "overview")
            {
                if (visible != TechTreeGraph.Nodes.Length)
                    report.Fail(visible + " of " + TechTreeGraph.Nodes.Length + " nodes shown");
                if (view.ArrowsDrawn == 0)
                    report.Fail("no arrows drawn");
            }
            else if (state == "tier-2")
            {
                // Adds one failure per node whose visibility disagrees with its tier being 2,
                // naming the node by Id.
                for (int index = 0; index < TechTreeGraph.Nodes.Length; index++)
                    if (view.IsVisible(index) != (TechTreeGraph.Nodes[index].Tier == 2))
                        report.Fail("node " + TechTreeGraph.Nodes[index].Id + " filter wrong");
            }
            else if (state == "no-match")
            {
                if (visible != 0)
                    report.Fail(visible + " nodes match a nonsense query");
                if (view.ArrowsDrawn != 0)
                    report.Fail("arrows drawn with no node shown");
            }
            else if (state == "hover")
            {
                // Reads the view's own Hover index, the one SetHover set in Build.
                if (view.Chip(view.Hover).ClassListContains("dim"))
                    report.Fail("the hovered chip is dimmed");
            }
            // The note is written for every state that gets this far, including selected, controls
            // and scale-150, which have no checks of their own.
            report.Notes.Add("techtree " + state + ": " + visible + " nodes, " + view.ArrowsDrawn + " arrows");
        }
    }
}
