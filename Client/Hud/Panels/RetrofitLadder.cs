/*
 * Builds and refreshes a side section with a header, column heads and three rung rows, each row
 * holding a build track and two cost parts. Bind stores the InspectorView, asks
 * BodiesARules.RetrofitViewFor to fill one reused RetrofitView, and hides the whole section unless
 * that succeeds. Each Rung then binds its own entry of view.Rungs. Clicks and tooltips on a rung
 * call back into the ladder's Take and TipFor, which read the view and the inspector saved at
 * Bind. Labels are rewritten only when their source value changes.
 */
using System;
using Perimeter.Client.Hud;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using C = Perimeter.Client.Hud.Copy;

namespace Perimeter.Client.Hud.Panels
{
    /// <summary>
    /// The retrofit ladder: a side section listing each level's stats, state
    /// and cost. View, RungAt and Shown are the test seam.
    /// </summary>
    public sealed class RetrofitLadder
    {
        /// <summary>
        /// The row count is fixed. Bind reads view.Rungs[0] to [2], so the view must always carry
        /// at least three rungs.
        /// </summary>
        const int RungCount = 3;

        public VisualElement Root { get; private set; }
        /// <summary>Exposed for tests: the geometry the current selection asked for.</summary>
        public RetrofitView View { get => view; }
        /// <summary>Exposed for tests: whether the ladder section is showing.</summary>
        public bool Shown { get; private set; }
        Label level;
        VisualElement grid;
        Label headA, headB;
        readonly Rung[] rungs = new Rung[RungCount];
        /// <summary>
        /// One instance is reused and refilled in place on every Bind.
        /// </summary>
        readonly RetrofitView view = new RetrofitView();
        InspectorView inspector;   // the takes read it; set at Bind
        /// <summary>
        /// int.MinValue matches no real level, so the first Bind writes the level text.
        /// </summary>
        int lastLevel = int.MinValue;
        /// <summary>
        /// The last source strings for each label, handed by ref to HudText.SetUpper.
        /// </summary>
        string titleSource, headASource, headBSource;

        public VisualElement RungAt(int index) => rungs[index].Root;

        public void Mount(InspectorFrame frame)
        {
            InspectorBodiesA.AttachStyle(frame);

            // A side section leading the body's side zone, headed by the
            // upgrade glyph.
            Root = InspectorUi.Box("inspector-side", "inspector-retrofit-side");
            var head = InspectorUi.Box("inspector-side-head");
            var titleRow = InspectorUi.Box("inspector-retrofit-title-row");
            titleRow.Add(InspectorUi.Glyph("glyph-upgrade", "inspector-side-glyph"));
            var title = InspectorUi.Text("inspector-side-title");
            HudText.SetUpper(title, "Retrofit", ref titleSource);
            titleRow.Add(title);
            head.Add(titleRow);
            level = InspectorUi.Text("inspector-retrofit-level");
            head.Add(level);
            Root.Add(head);

            grid = InspectorUi.Box("inspector-retrofit");
            var cols = InspectorUi.Box("inspector-retrofit-cols");
            var headLv = InspectorUi.Text("inspector-retrofit-head", "lv");
            // A local source is enough because this head is set once, at mount.
            string lvSource = null;
            HudText.SetUpper(headLv, "Lv", ref lvSource);
            cols.Add(headLv);
            headA = InspectorUi.Text("inspector-retrofit-head", "stat-a");
            cols.Add(headA);
            headB = InspectorUi.Text("inspector-retrofit-head", "stat-b");
            cols.Add(headB);
            var headCost = InspectorUi.Text("inspector-retrofit-head", "cost");
            string costSource = null;
            HudText.SetUpper(headCost, "Cost", ref costSource);
            cols.Add(headCost);
            grid.Add(cols);
            for (int i = 0; i < rungs.Length; i++)
            {
                rungs[i] = new Rung(this);
                grid.Add(rungs[i].Root);
                frame.AddLeaf(rungs[i].Track);   // in the body's trim zone
            }
            Root.Add(grid);
            frame.SideZone.Add(Root);
            // The section stays hidden until the first Bind decides whether to show it.
            HudText.SetDisplay(Root, false);
        }

        public void Bind(InspectorView v)
        {
            inspector = v;
            // Short-circuit order matters: RetrofitViewFor runs only for entities with an empty
            // substrate state. Otherwise the view keeps its old contents and the section is simply
            // hidden.
            Shown = v.Kind == SelectionKind.Entity && v.Selection.SubstrateState.Length == 0
                    && BodiesARules.RetrofitViewFor(v.Selection, v.Resources, view);
            HudText.SetDisplay(Root, Shown);
            if (!Shown) return;

            if (view.Level != lastLevel)
            {
                lastLevel = view.Level;
                level.text = C.RetrofitLevel(view.Level, view.MaxLevel);
            }
            HudText.SetUpper(headA, view.HeadA, ref headASource);
            bool single = view.Single;
            // Single mode puts a class on the grid and hides the second head; each rung also hides
            // its own second stat.
            HudText.SetClass(grid, "single", single);
            HudText.SetDisplay(headB, !single);
            if (!single) HudText.SetUpper(headB, view.HeadB, ref headBSource);

            // 15 sim ticks per second.
            int durationTicks = (int)Math.Round(view.DurationS * Balance.TICK_RATE_HZ);
            for (int i = 0; i < rungs.Length; i++)
                rungs[i].Bind(view.Rungs[i], single, view.EndTick, durationTicks);
        }

        // A click upgrades only on a takeable rung; the others answer through
        // their tooltip.
        void Take(int rungLevel)
        {
            // Ignores clicks before any Bind or with no entity id. rungLevel is 1-based, so the
            // index is level - 1.
            if (inspector == null || inspector.Id == 0) return;
            // Sends the upgrade only for a takeable rung; with no Commands set, the click does
            // nothing.
            if (view.Rungs[rungLevel - 1].Takeable)
                inspector.Commands?.UpgradeStructure(inspector.Id);
        }

        string TipFor(int index)
        {
            var r = view.Rungs[index];
            // Every rung not in the Next state gets an empty tip. A Next rung that is not takeable
            // gets the short tip.
            if (r.State != RetrofitRungState.Next) return "";
            if (!r.Takeable) return C.RetrofitShortTip(r.Level);
            // The final flag is true only when the inspected type is ShieldGeneratorT2.
            return C.RetrofitNextTip(r.Level, view.DurationS,
                                     inspector != null && inspector.Type == (int)StructureType.ShieldGeneratorT2);
        }

        /// <summary>One rung of the ladder. Track is the per-rung WorkColumn
        /// the owner registers as a leaf.</summary>
        sealed class Rung
        {
            /// <summary>
            /// Each rung has two cost cells, so any cost entries beyond the first two are never
            /// shown.
            /// </summary>
            const int CostParts = 2;

            public readonly VisualElement Root;
            public readonly WorkColumn Track;
            readonly RetrofitLadder owner;
            readonly Label chip, statA, statB, state;
            readonly VisualElement cost;
            string stateClass;   // the current state class
            int level = int.MinValue;
            /// <summary>
            /// Starts at -1, so the first Bind with any of the named states takes the state branch.
            /// </summary>
            RetrofitRungState lastState = (RetrofitRungState)(-1);
            string lastA, lastB;

            readonly VisualElement[] partRoots = new VisualElement[CostParts];
            readonly VisualElement[] partSwatches = new VisualElement[CostParts];
            readonly Label[] partCounts = new Label[CostParts];
            /// <summary>
            /// The int.MinValue sentinels force the first swatch and count to be written.
            /// </summary>
            readonly int[] partItems = { int.MinValue, int.MinValue };
            readonly int[] partValues = { int.MinValue, int.MinValue };

            public Rung(RetrofitLadder ladder)
            {
                owner = ladder;
                Root = new VisualElement();
                Root.AddToClassList("inspector-retrofit-rung");
                // The closure reads the level field at click time, so it follows every rebind.
                // Before the first Bind, Take returns early because no inspector has been saved
                // yet.
                Root.AddManipulator(new Clickable(() => owner.Take(level)));
                TooltipTarget.On(Root, () => owner.TipFor(level - 1));

                chip = InspectorUi.Text("inspector-retrofit-chip");
                Root.Add(chip);
                statA = InspectorUi.Text("inspector-retrofit-stat", "stat-a");
                Root.Add(statA);
                statB = InspectorUi.Text("inspector-retrofit-stat", "stat-b");
                Root.Add(statB);
                state = InspectorUi.Text("inspector-retrofit-state");
                Root.Add(state);

                Track = new WorkColumn();
                Track.Root.AddToClassList("inspector-retrofit-track");
                Track.SetLook(BarLook.Build, BarHalt.None);
                Root.Add(Track.Root);

                cost = InspectorUi.Box("inspector-retrofit-cost");
                for (int i = 0; i < CostParts; i++)
                {
                    var part = InspectorUi.Box("inspector-retrofit-part");
                    if (i == 0) part.AddToClassList("first");
                    partSwatches[i] = InspectorUi.Box("inspector-retrofit-swatch");
                    part.Add(partSwatches[i]);
                    partCounts[i] = InspectorUi.Text("inspector-retrofit-part-count");
                    part.Add(partCounts[i]);
                    partRoots[i] = part;
                    cost.Add(part);
                }
                Root.Add(cost);
            }

            public void Bind(in RetrofitRung r, bool single, double endTick, int durationTicks)
            {
                if (r.Level != level)
                {
                    level = r.Level;
                    chip.text = C.RetrofitRungLevel(r.Level);
                }
                // Reference comparison keeps the check cheap; a new string with equal text still
                // rewrites the label.
                if (!ReferenceEquals(r.StatA, lastA)) { lastA = r.StatA; statA.text = r.StatA ?? ""; }
                HudText.SetDisplay(statB, !single);
                if (!single && !ReferenceEquals(r.StatB, lastB)) { lastB = r.StatB; statB.text = r.StatB ?? ""; }

                if (r.State != lastState)
                {
                    lastState = r.State;
                    // Any state other than the four named ones maps to "locked".
                    string key = r.State == RetrofitRungState.Done ? "done"
                               : r.State == RetrofitRungState.Current ? "current"
                               : r.State == RetrofitRungState.Installing ? "installing"
                               : r.State == RetrofitRungState.Next ? "next" : "locked";
                    InspectorUi.SwapGlyph(Root, ref stateClass, key);
                    bool stateShown = r.State == RetrofitRungState.Done
                                    || r.State == RetrofitRungState.Current;
                    HudText.SetDisplay(state, stateShown);
                    if (stateShown)
                        state.text = r.State == RetrofitRungState.Current
                                     ? "ACTIVE" : "DONE";
                    // The track shows only while Installing, and SetCraft below runs on every Bind
                    // in that state.
                    HudText.SetDisplay(Track.Root, r.State == RetrofitRungState.Installing);
                }
                if (r.State == RetrofitRungState.Installing)
                    Track.SetCraft(endTick, durationTicks, false);

                // Only the Next and Locked rungs show their bill; an empty
                // bill hides it.
                bool actionRung = r.State == RetrofitRungState.Next
                               || r.State == RetrofitRungState.Locked;
                // The cost box is hidden on action rungs too when CostCount is 0.
                HudText.SetDisplay(cost, actionRung && r.CostCount > 0);
                for (int i = 0; i < CostParts; i++)
                {
                    bool shown = actionRung && i < r.CostCount;
                    HudText.SetDisplay(partRoots[i], shown);
                    if (!shown) continue;
                    var part = r.CostAt(i);
                    if (part.Item != partItems[i])
                    {
                        partItems[i] = part.Item;
                        Icons.ApplyItemSwatch(partSwatches[i], part.Item);
                    }
                    if (part.Count != partValues[i])
                    {
                        partValues[i] = part.Count;
                        partCounts[i].text = part.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    HudText.SetClass(partRoots[i], "short", part.Short);
                }
                HudText.SetClass(Root, "takeable", r.Takeable);
                // Only Next rungs accept pointer events, so every other rung gets neither clicks
                // nor tooltips. Take still checks Takeable as well.
                Root.pickingMode = r.State == RetrofitRungState.Next
                                   ? PickingMode.Position : PickingMode.Ignore;
            }
        }
    }
}
