/*
 * Draws the pause modal from a session snapshot. The title is chosen by the pause reason. A
 * waiting pause lists the missing players, and a manual pause shows who paused it and a Resume
 * button. A positive resume countdown gets its own line, and each missing player gets a drop
 * button. Bind redraws only when the session version changes, and it rebuilds the roster and drop
 * rows from one reused list of missing members. Drop buttons open a confirm dialog before calling
 * the actions object, and the "first" class is moved to whichever body row is first visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    public sealed class PauseView
    {
        public readonly SessionDialog Frame;
        public readonly ConfirmDialog Confirm;

        private readonly IPauseActions actions;
        private readonly List<SessionMember> missing = new List<SessionMember>(4);
        private readonly VisualElement roster;
        private readonly HudLabel byLine, countdownLine;
        private readonly SessionButton resume;
        private readonly VisualElement rule, drops;
        /// <summary>
        /// Starts at -1, so the first Bind draws unless the session version is itself -1; after
        /// that a redraw happens only when the version differs.
        /// </summary>
        private int drawnVersion = -1;

        public PauseView(VisualElement parent, IPauseActions actions)
        {
            this.actions = actions;
            Frame = new SessionDialog(parent, "pause-dialog", null);
            Frame.Layer.name = "pause-modal";
            HudPanelStyles.Apply(Frame.Layer, "Pause");
            Frame.Scrim.AddToClassList("light");
            roster = HudTree.Box(null, "pause-roster", PickingMode.Ignore);
            Frame.AddRow(roster);
            byLine = Frame.AddStatus();
            countdownLine = Frame.AddStatus();
            resume = Frame.AddButton(SessionButtonKind.Primary, () => actions.Resume());
            resume.Set("Resume", "");
            rule = Frame.AddRule();
            drops = HudTree.Box(null, "pause-drops", PickingMode.Ignore);
            Frame.AddRow(drops);
            Confirm = new ConfirmDialog(Frame.Layer, Frame.Dialog);
            // Hidden until Bind sees a paused session.
            Frame.Visible = false;
        }

        public void Bind(SessionView session)
        {
            if (session.Version == drawnVersion) return;
            drawnVersion = session.Version;

            bool paused = session.Paused;
            Frame.Visible = paused;
            if (!paused)
            {
                // Leaving the pause also dismisses any pending drop confirmation along with the
                // modal.
                Confirm.Hide();
                return;
            }

            string reason = session.PauseReason;
            bool waiting = reason == "waiting";
            bool manual = reason == "manual";

            Frame.SetTitle(PauseRules.Title(reason));
            // Missing members are gathered only for a "waiting" pause. Any other reason empties
            // the list, which hides the roster, the rule and the drop buttons further down.
            if (waiting) PauseRules.Missing(session.Members, missing);
            else missing.Clear();
            BuildRoster();
            HudText.SetDisplay(roster, waiting && missing.Count > 0);

            // The paused-by line and the Resume button appear only for a manual pause. An empty
            // PausedBy falls back to a generic line.
            if (!waiting && manual)
                byLine.Set(session.PausedBy != "" ? Copy.PausedBy(session.PausedBy) : "Game paused.");
            HudText.SetDisplay(byLine, !waiting && manual);

            int countdown = session.ResumeCountdown;
            // Only a positive countdown is shown; zero or a negative value hides the line.
            if (countdown > 0) countdownLine.Set(Copy.ResumingIn(countdown));
            HudText.SetDisplay(countdownLine, countdown > 0);

            HudText.SetDisplay(resume, !waiting && manual);

            HudText.SetDisplay(rule, missing.Count > 0);
            BuildDrops();
            // Runs last because it reads the display styles set by the steps above.
            MarkFirstRow();
        }

        private void BuildRoster()
        {
            roster.Clear();
            for (int i = 0; i < missing.Count; i++)
            {
                SessionMember player = missing[i];
                VisualElement row = HudTree.Box(roster,
                    "pause-row" + (i == 0 ? " first" : ""), PickingMode.Ignore);

                VisualElement name = HudTree.Box(row, "pause-row-name", PickingMode.Ignore);
                VisualElement swatch = HudTree.Box(name, "pause-row-swatch", PickingMode.Ignore);
                swatch.style.backgroundColor = World.OwnerColor(player.ColorIndex);
                HudTree.Label(name, HudTone.Hi, "pause-row-player").Set(player.Name);

                // The state text switches to the warning tone for a member who is not connected.
                HudTree.Label(row, player.Connected ? HudTone.Text : HudTone.Warn, "pause-row-state")
                    .Set(PauseRules.WaitState(player));
            }
        }

        private void BuildDrops()
        {
            drops.Clear();
            for (int i = 0; i < missing.Count; i++)
            {
                SessionMember player = missing[i];
                // Id and name are taken into locals so each button's callback captures its own
                // player.
                string id = player.Id;
                string name = player.Name;
                SessionButton drop = new SessionButton(SessionButtonKind.Danger, () => AskDrop(id, name));
                drop.Set("Drop player", name);
                drop.SideIsNote = true;
                drop.AddToClassList("pause-drop");
                if (i == 0) drop.AddToClassList("first");
                drops.Add(drop);
            }
            HudText.SetDisplay(drops, missing.Count > 0);
        }

        /// <summary>
        /// Walks the dialog body's children in order and gives "first" only to the first child
        /// whose inline display is not None. For example, with the roster hidden, the next shown
        /// status line becomes first. Only the inline style is checked, so an element hidden by a
        /// style sheet alone counts as visible.
        /// </summary>
        private void MarkFirstRow()
        {
            bool first = true;
            foreach (VisualElement child in Frame.Body.Children())
            {
                bool visible = child.style.display != DisplayStyle.None;
                HudText.SetClass(child, "first", visible && first);
                if (visible) first = false;
            }
        }

        /// <summary>
        /// Only the confirm callback calls DropPlayer; no cancel callback is passed.
        /// </summary>
        public void AskDrop(string playerId, string name)
        {
            Confirm.Show(
                "Drop player", Copy.DropBody(name),
                "Drop player",
                () => actions.DropPlayer(playerId), null);
        }
    }
}
