/*
 * Shows the tutorial coach. Mount builds the panel tree once and hides it. Each Frame re-binds the
 * panel whenever the store's tutorial slice or the key bindings change version, then clears the
 * flash class once its deadline passes. Bind decides visibility from the slice, rebuilds the
 * section strip and checklist from scratch, and sets which action buttons show. The buttons call
 * into TutorialDirector or the TutorialHooks delegates, and each hook may be unset.
 */
using Perimeter.Client.Game;
using Perimeter.Client.Input;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>The tutorial coach panel. It binds the <see cref="TutorialDirector"/> view from the
    /// store's tutorial slice: chapter, step counter, section progress, the step copy from
    /// <see cref="Copy.TutorialStep"/>, the checklist, and the Continue / Show me / Restart section /
    /// Exit actions. Re-binds on a key rebind too. A moved step flashes the panel once
    /// (one-shot class, removed after <c>FlashMs</c>).</summary>
    internal sealed class TutorialCoachPanel : IHudPanel
    {
        public const int Order = 280;
        public const string StyleSheet = "TutorialPanels";
        const double FlashMs = 900;

        HudContext ctx;
        VisualElement root;

        // Chapter / step header.
        HudLabel chapter;
        HudLabel step;
        VisualElement sections;

        // Step copy.
        HudLabel sectionLabel;
        HudLabel title;
        HudLabel body;
        HudLabel keys;

        // Checklist + actions.
        VisualElement checklist;
        HudButton continueButton;
        HudButton showMe;

        /// <summary>
        /// -1 forces the first Frame to bind. A lastStep of -1 also means no step has been shown,
        /// so the first bind after showing does not flash.
        /// </summary>
        int version = -1;
        int keysVersion = -1;
        int lastStep = -1;
        string lastChapter = "";
        /// <summary>
        /// Clock time at which the flash class comes off; 0 means no flash is pending.
        /// </summary>
        double flashUntilMs;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            HudPanels.Register("tutorial-coach", Order, delegate { return new TutorialCoachPanel(); });
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            // The root takes pointer events, unlike the inner boxes, so clicks on the panel do not
            // pass through to the game.
            root = HudTree.Box(context.Root, "tutorial-coach", PickingMode.Position);
            root.name = "tutorial-coach";
            HudPanelStyles.Apply(root, StyleSheet);
            HudTree.Frame(root, "panel");

            var head = HudTree.Box(root, "tutorial-coach-head", PickingMode.Ignore);
            HudTree.Frame(head, "panel-head");
            chapter = HudTree.Label(head, HudTone.Accent, "tutorial-coach-chapter");
            step = HudTree.Label(head, HudTone.Text, "tutorial-coach-step");
            sections = HudTree.Box(root, "tutorial-coach-sections", PickingMode.Ignore);

            var scroll = HudTree.Box(root, "tutorial-coach-body", PickingMode.Ignore);
            sectionLabel = HudTree.Label(scroll, HudTone.Muted, "tutorial-coach-section-label");
            title = HudTree.Label(scroll, HudTone.Hi, "tutorial-coach-title");
            body = HudTree.Label(scroll, HudTone.Text, "tutorial-coach-text");
            keys = HudTree.Label(scroll, HudTone.Hi, "tutorial-coach-keys");
            checklist = HudTree.Box(scroll, "tutorial-coach-checklist", PickingMode.Ignore);

            var actions = HudTree.Box(root, "tutorial-coach-actions", PickingMode.Ignore);
            continueButton = Button(actions, "tutorial-button primary", "Continue",
                delegate { TutorialDirector.Ack("continue"); });
            continueButton.name = "tutorial-continue";
            showMe = Button(actions, "tutorial-button", "Show me",
                delegate { TutorialDirector.ShowFocus(); });
            showMe.name = "tutorial-show-me";
            Button(actions, "tutorial-button", "Restart section", RestartSection).name = "tutorial-restart";
            Button(actions, "tutorial-button quiet", "Exit",
                delegate { if (TutorialHooks.Exit != null) TutorialHooks.Exit(); }).name = "tutorial-exit";

            // Hidden until a Bind finds an active, incomplete tutorial view.
            HudText.SetDisplay(root, false);
        }

        /// <summary>
        /// Builds one action button, sets its label in upper case and attaches it. The returned
        /// button lets callers set a name.
        /// </summary>
        internal static HudButton Button(VisualElement parent, string classes, string text, System.Action onClick)
        {
            var button = new HudButton(onClick);
            HudTree.AddClasses(button, classes);
            button.SetUpper(text);
            parent.Add(button);
            return button;
        }

        /// <summary>Restarts the current section through the campaign's start hook.</summary>
        void RestartSection()
        {
            // Uses the view's chapter and section, so the restart targets the current section.
            // Nothing happens without a view or a start hook.
            var view = ctx.Store.Tutorial.Value.View;
            if (view == null) return;
            if (TutorialHooks.Start != null) TutorialHooks.Start(view.Chapter, view.Section);
        }

        public void Frame(float deltaSeconds)
        {
            var slice = ctx.Store.Tutorial;
            var keysVersion = KeyBindings.Version;
            // A key rebind also triggers a re-bind, because the step copy is read again on each
            // bind and can then reflect the new keys.
            if (slice.Version != version || keysVersion != this.keysVersion)
            {
                version = slice.Version;
                this.keysVersion = keysVersion;
                Bind(slice.Value);
            }
            // The step moved: the one-shot flash class comes off once its time is up.
            if (flashUntilMs > 0 && ctx.Clock.NowMs >= flashUntilMs)
            {
                flashUntilMs = 0;
                root.RemoveFromClassList("flash");
            }
        }

        void Bind(TutorialSlice slice)
        {
            var view = slice.View;
            // The panel shows only for an active slice with a view that is not complete. Hiding
            // resets lastStep so the next showing does not flash.
            var active = slice.Active && view != null && !view.Complete;
            HudText.SetDisplay(root, active);
            if (!active) { lastStep = -1; return; }

            // Flashes when the step index or chapter differs from the last one bound. A re-bind
            // for another reason, such as a key change, keeps both and does not flash. A new move
            // during a flash pushes the deadline out again.
            if (lastStep >= 0 && (view.StepIndex != lastStep || view.Chapter != lastChapter))
            {
                root.AddToClassList("flash");
                flashUntilMs = ctx.Clock.NowMs + FlashMs;
            }
            lastStep = view.StepIndex;
            lastChapter = view.Chapter;

            var copy = Copy.TutorialStep(view.StepId);
            chapter.SetUpper(Copy.TutorialCoachChapter(view.Chapter));
            step.Set(Copy.TutorialStepCounter(view.StepIndex, view.StepCount));
            sectionLabel.SetUpper(Copy.TutorialSectionLabel(view.Section));
            title.SetUpper(copy.Title);
            body.Set(copy.Body);
            keys.Set(copy.Keys);
            HudText.SetDisplay(keys, copy.Keys != "");

            sections.Clear();
            for (var i = 0; i < view.Sections.Count; i++)
            {
                // With SectionIndex 1 of three sections, the boxes get "tutorial-section done
                // first", "tutorial-section current" and plain "tutorial-section".
                var mark = i < view.SectionIndex ? " done" : i == view.SectionIndex ? " current" : "";
                HudTree.Box(sections, "tutorial-section" + mark + (i == 0 ? " first" : ""), PickingMode.Ignore);
            }

            // The checklist is rebuilt on every bind; rows counts what was added, so an empty list
            // is hidden.
            checklist.Clear();
            var rows = 0;
            for (var i = 0; i < view.Ack.Count; i++)
            {
                var key = view.Ack[i];
                if (key == "continue") continue; // the button below is its stand-in
                Row(Copy.TutorialAckLabel(key), "", slice.IsDone(key));
                rows++;
            }
            for (var i = 0; i < view.Counters.Count; i++)
            {
                var counter = view.Counters[i];
                Row(Copy.TutorialCounterLabel(counter.Id), Copy.TutorialCounterValue(counter.Value, counter.Target), counter.Done);
                rows++;
            }
            HudText.SetDisplay(checklist, rows > 0);

            // Continue shows while the step asks for it and is disabled once that ack is done, so
            // it cannot be clicked again for the same step.
            var continues = view.Asks("continue");
            HudText.SetDisplay(continueButton, continues);
            continueButton.SetEnabled(continues && !slice.IsDone("continue"));
            // Show me is offered only when the view has a focus.
            HudText.SetDisplay(showMe, view.HasFocus);
        }

        /// <summary>
        /// Adds one checklist row; an empty value leaves out the counter label, as ack rows do.
        /// </summary>
        void Row(string label, string value, bool done)
        {
            var row = HudTree.Box(checklist, done ? "tutorial-check-row done" : "tutorial-check-row", PickingMode.Ignore);
            HudTree.Box(row, "tutorial-check", PickingMode.Ignore);
            HudTree.Label(row, done ? HudTone.Hi : HudTone.Muted, "tutorial-check-label").Set(label);
            if (value != "")
                HudTree.Label(row, HudTone.Hi, "tutorial-counter").Set(value);
        }
    }
}
