/*
 * Shows the selected factory's production queue as up to four run buttons, a count of folded units
 * and a countdown label. Bind re-parses the packed queue only when its string reference changes,
 * lays out the cells and reseeds the countdown. Tick is registered with the frame in Mount and
 * also called from Bind, and it counts the seed down by real elapsed time. Clicking a cell cancels
 * one unit through the view's commands, using the queue index recorded for that run. The bench
 * rate queries call Sync first, so the runs match the current queue even when Bind has not seen it
 * yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Perimeter.Client.Packed;
using Perimeter.Sim;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud.Panels
{
    public sealed class FactoryQueueBody : InspectorBody
    {
        public const int MaxRuns = 4;

        readonly List<FactoryQueueRun> runs = new List<FactoryQueueRun>();
        readonly Cell[] cells = new Cell[MaxRuns];
        /// <summary>
        /// For each shown run, the flat queue index of its last unit. Runs of 2 and 3 units give 1
        /// and 4.
        /// </summary>
        readonly int[] lastIndex = new int[MaxRuns];
        VisualElement strip;
        Label more;
        Label eta;
        InspectorView view;
        /// <summary>
        /// Compared by reference, so an equal but newly built string still triggers a re-parse.
        /// </summary>
        string lastQueue;
        int lastMore = int.MinValue;
        /// <summary>
        /// seedSeconds is the total time from QueueSeconds, seededAtMs is the clock reading when
        /// that seed took effect, and seedPending makes the next Tick stamp that reading.
        /// </summary>
        double seedSeconds;
        double seededAtMs = double.NaN;
        bool seedPending;
        bool stalled;
        string lastEta;

        public int ShownRuns { get; private set; }
        public bool StripShown { get; private set; }
        public string EtaText => eta.text;

        public Button CellAt(int index) => cells[index].Root;

        public override void Mount()
        {
            InspectorBodiesA.AttachStyle(Frame);
            strip = InspectorUi.Box("factory-queue-strip");
            for (int i = 0; i < MaxRuns; i++)
            {
                cells[i] = new Cell(this, i);
                strip.Add(cells[i].Root);
            }
            more = InspectorUi.Text("factory-queue-more");
            strip.Add(more);
            eta = InspectorUi.Text("factory-queue-eta");
            // Lets pointer hover reach the label so its tooltip can appear.
            eta.pickingMode = PickingMode.Position;
            TooltipTarget.On(eta, "Time until the last queued unit is done");
            strip.Add(eta);
            Frame.BodyZone.Add(strip);
            // Tick runs on the frame's leaf updates, and its third argument supplies the current
            // time in milliseconds.
            Frame.AddLeaf(Tick);
        }

        public override void Bind(InspectorView v)
        {
            view = v;
            SelectionSlice s = v.Selection;
            // Same check as Sync: the run list is rebuilt only for a new queue string.
            if (!ReferenceEquals(s.FactoryQueue, lastQueue))
            {
                lastQueue = s.FactoryQueue;
                PackedFactoryQueue.Runs(s.FactoryQueue, runs);
            }
            // The strip appears only for the owner's own selection with a non-empty queue. Zeroing
            // ShownRuns makes Cancel and TipFor refuse every cell.
            StripShown = v.Own && runs.Count > 0;
            HudText.SetDisplay(strip, StripShown);
            if (!StripShown)
            {
                ShownRuns = 0;
                return;
            }

            int total = 0;
            int shown = 0;
            ShownRuns = Math.Min(MaxRuns, runs.Count);
            // total counts every unit and shown counts units in the first MaxRuns runs. Runs of 2,
            // 1, 1, 1 and 3 give total 8 and shown 5, so 3 are folded into the "more" label.
            for (int i = 0; i < runs.Count; i++)
            {
                total += runs[i].Count;
                if (i < MaxRuns)
                {
                    shown += runs[i].Count;
                    lastIndex[i] = total - 1;
                }
            }
            for (int c = 0; c < MaxRuns; c++)
            {
                bool on = c < ShownRuns;
                HudText.SetDisplay(cells[c].Root, on);
                if (on)
                {
                    // Only the front run gets the bench progress. The value -1 hides the fill on
                    // the others.
                    cells[c].Bind(runs[c], c == 0 ? s.FactoryProgress : -1d);
                }
            }
            int folded = total - shown;
            if (folded != lastMore)
            {
                lastMore = folded;
                HudText.SetDisplay(more, folded > 0);
                if (folded > 0)
                {
                    more.text = Copy.QueueMore(folded);
                }
            }
            // Each Bind restarts the countdown from a fresh estimate. Passing NaN for the time
            // makes Tick read the real-time clock itself.
            stalled = s.FactoryStallCode != 0;
            seedSeconds = BodiesARules.QueueSeconds(s, runs);
            seedPending = true;
            Tick(double.NaN, 0f, double.NaN);
        }

        /// <summary>
        /// Both bench rate methods sync the parsed runs first, because BodiesARules computes the
        /// rates from them.
        /// </summary>
        public override double BenchMassPerS(InspectorView v)
        {
            Sync(v.Selection);
            return BodiesARules.BenchMassPerS(v.Selection, runs);
        }

        public override double BenchEnergyPerS(InspectorView v)
        {
            Sync(v.Selection);
            return BodiesARules.BenchEnergyPerS(v.Selection, runs);
        }

        void Sync(SelectionSlice s)
        {
            if (!ReferenceEquals(s.FactoryQueue, lastQueue))
            {
                lastQueue = s.FactoryQueue;
                PackedFactoryQueue.Runs(s.FactoryQueue, runs);
            }
        }

        void Tick(double nowTick, float dtMs, double nowMs)
        {
            if (!StripShown)
            {
                return;
            }
            // A NaN time means the caller had no clock reading, so the Unity real-time clock
            // converted to milliseconds is used.
            if (double.IsNaN(nowMs))
            {
                nowMs = UnityEngine.Time.realtimeSinceStartupAsDouble * 1000d;
            }
            if (seedPending)
            {
                seedPending = false;
                seededAtMs = nowMs;
            }
            // While stalled the full estimate is shown unchanged. Otherwise elapsed time is
            // subtracted and floored at 0: a 30 s seed read 12,000 ms later shows 18 s.
            double remaining = stalled
                ? seedSeconds
                : Math.Max(0d, seedSeconds - (nowMs - seededAtMs) / 1000d);
            string text = Copy.QueueEta(remaining);
            // Ordinal comparison of the formatted text, so the label is written only when the
            // visible string changes.
            if (!string.Equals(text, lastEta, StringComparison.Ordinal))
            {
                lastEta = text;
                eta.text = text;
            }
        }

        void Cancel(int cell)
        {
            // Requires a bound view with a non-zero Id and a visible cell. Commands may be null,
            // and then nothing is sent.
            if (view != null && view.Id != 0 && cell < ShownRuns)
            {
                // Cancels the last queued unit of the clicked run, not the whole run.
                view.Commands?.CancelProduceUnit(view.Id, lastIndex[cell]);
            }
        }

        string TipFor(int cell)
        {
            // Empty text for hidden cells or a run list shorter than the cell index.
            if (cell >= ShownRuns || cell >= runs.Count)
            {
                return "";
            }
            return Copy.QueueCellTip(runs[cell].Type, runs[cell].Count, cell == 0);
        }

        sealed class Cell
        {
            public readonly Button Root;
            readonly VisualElement art;
            readonly VisualElement fill;
            readonly Label mult;
            /// <summary>
            /// Per-cell caches so icon, multiplier and fill are rewritten only on change.
            /// </summary>
            int type = int.MinValue;
            int count = int.MinValue;
            double progress = double.NaN;

            public Cell(FactoryQueueBody owner, int index)
            {
                Root = new Button(() => owner.Cancel(index));
                Root.AddToClassList("factory-queue-mini");
                // The front cell carries the "now" and "first" classes for its own styling.
                if (index == 0)
                {
                    Root.AddToClassList("now");
                    Root.AddToClassList("first");
                }
                fill = InspectorUi.Box("factory-queue-fill");
                Root.Add(fill);
                art = InspectorUi.Box("factory-queue-art");
                Root.Add(art);
                mult = InspectorUi.Text("factory-queue-mult");
                Root.Add(mult);
                TooltipTarget.On(Root, () => owner.TipFor(index));
            }

            public void Bind(FactoryQueueRun run, double benchProgress)
            {
                if (run.Type != type)
                {
                    type = run.Type;
                    Icons.ApplyIcon(art, Icons.ForType(run.Type));
                }
                if (run.Count != count)
                {
                    count = run.Count;
                    // The multiplier shows only for runs of more than one unit.
                    HudText.SetDisplay(mult, run.Count > 1);
                    if (run.Count > 1)
                    {
                        mult.text = run.Count.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // A negative progress hides the fill. Other values are treated as percent and
                // clamped to 0–100, so 135 draws as full height.
                HudText.SetDisplay(fill, benchProgress >= 0d);
                if (benchProgress >= 0d && !benchProgress.Equals(progress))
                {
                    progress = benchProgress;
                    fill.style.height = Length.Percent((float)Math.Max(0d, Math.Min(100d, benchProgress)));
                }
            }
        }
    }
}
