/*
 * Shows an end-of-chapter card while the tutorial slice of the store is active and its view
 * reports the chapter complete. The card holds a title, two columns of item/use rows and a
 * play-next caption, all taken from Copy for that chapter. Mount builds the tree once and leaves
 * it hidden. Frame acts only when the slice's Version changes: it toggles display and fills the
 * content once per chapter shown. The two buttons hand off to TutorialHooks, one starting the
 * chapter after the current one and the other exiting.
 */
using System;
using Perimeter.Client.Packed;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    internal sealed class TutorialDebriefPanel : IHudPanel
    {
        public const int Order = 990; // above the spotlight (960)

        private HudContext ctx;
        private VisualElement layer;
        private HudLabel name;
        private VisualElement give;
        private VisualElement need;
        private HudButton next;
        /// <summary>
        /// Last slice version acted on; starting at -1 makes the first Frame evaluate the slice
        /// unless the store's version is also -1.
        /// </summary>
        private int version = -1;
        /// <summary>
        /// Chapter whose content is on screen. It is reset to "" on hide, so showing the same
        /// chapter again refills the card and records completion again.
        /// </summary>
        private string shownChapter = "";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register()
        {
            HudPanels.Register("tutorial-debrief", Order, () => new TutorialDebriefPanel());
        }

        public void Mount(HudContext context)
        {
            ctx = context;
            layer = HudTree.Box(context.Root, "tutorial-debrief", PickingMode.Position);
            layer.name = "tutorial-debrief";
            HudPanelStyles.Apply(layer, "TutorialPanels");

            var card = HudTree.Box(layer, "tutorial-debrief-card", PickingMode.Position);
            HudTree.Frame(card, "panel");
            var head = HudTree.Box(card, "tutorial-debrief-head");
            HudTree.Frame(head, "panel-head");
            HudTree.Label(head, HudTone.Good, "tutorial-debrief-eyebrow").SetUpper("Tutorial complete");
            name = HudTree.Label(head, HudTone.Hi, "tutorial-debrief-title");

            var columns = HudTree.Box(card, "tutorial-debrief-columns");
            give = Column(columns, "You give", "first");
            need = Column(columns, "You need", "");

            var actions = HudTree.Box(card, "tutorial-debrief-actions");
            // The caption is left empty here; Frame sets it to the next chapter's label once a
            // chapter is shown.
            next = TutorialCoachPanel.Button(actions, "tutorial-button primary", "", PlayNext);
            next.name = "tutorial-play-next";
            TutorialCoachPanel.Button(actions, "tutorial-button", "Back to menu",
                () => TutorialHooks.Exit?.Invoke()).name = "tutorial-back-to-menu";
            HudText.SetDisplay(layer, false);
        }

        /// <summary>
        /// Returns the inner rows box rather than the column, so Rows can clear and refill it
        /// without touching the heading.
        /// </summary>
        private static VisualElement Column(VisualElement parent, string heading, string extra)
        {
            var col = HudTree.Box(parent, "tutorial-debrief-column");
            HudTree.AddClasses(col, extra);
            HudTree.Label(col, HudTone.Accent, "tutorial-debrief-heading").SetUpper(heading);
            return HudTree.Box(col, "tutorial-debrief-rows");
        }

        private void PlayNext()
        {
            var view = ctx.Store.Tutorial.Value.View;
            // Reads the chapter from the store at press time; with no view the press does nothing.
            if (view != null) TutorialHooks.Start?.Invoke(TutorialHooks.NextChapter(view.Chapter), "");
        }

        public void Frame(float deltaSeconds)
        {
            var slice = ctx.Store.Tutorial;
            // An unchanged version means nothing in the slice changed, so the whole frame is
            // skipped, display included.
            if (slice.Version == version) return;
            version = slice.Version;

            var view = slice.Value.View;
            bool shown = slice.Value.Active && view != null && view.Complete;
            HudText.SetDisplay(layer, shown);
            if (!shown) { shownChapter = ""; return; }
            // The same chapter is still showing, so the content and the completion call are
            // already done.
            if (shownChapter == view.Chapter) return;
            shownChapter = view.Chapter;

            // Completion is recorded as soon as the debrief shows, not on a button press.
            TutorialHooks.Complete?.Invoke(view.Chapter);
            name.SetUpper(Copy.TutorialChapterName(view.Chapter));
            Rows(give, Copy.TutorialDebriefGiveRows(view.Chapter));
            Rows(need, Copy.TutorialDebriefNeedRows(view.Chapter));
            // The caption names the chapter after this one, using the same
            // TutorialHooks.NextChapter call that PlayNext uses.
            next.SetUpper(Copy.TutorialPlayNext(TutorialHooks.NextChapter(view.Chapter)));
        }

        private static void Rows(VisualElement parent, TutorialDebriefRow[] rows)
        {
            // Clearing first makes a later chapter's rows replace the previous ones rather than
            // append to them; an empty array leaves only the heading.
            parent.Clear();
            for (int r = 0; r < rows.Length; r++)
            {
                var row = HudTree.Box(parent, "tutorial-debrief-row");
                HudTree.Label(row, HudTone.Hi, "tutorial-debrief-item").Set(rows[r].Item);
                HudTree.Label(row, HudTone.Text, "tutorial-debrief-use").Set(rows[r].Use);
            }
        }
    }
}
