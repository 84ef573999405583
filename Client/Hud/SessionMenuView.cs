using System;
using UnityEngine.UIElements;

namespace Perimeter.Client.Hud
{
    /// <summary>
    /// The session menu (Esc, or the topbar button) — pause, wave
    /// readout, sandbox, settings / tech tree / controls, and the three ways a
    /// player leaves a game: End session (ends it for everyone), Leave session
    /// (hands the seat to a teammate) and Quit to desktop.
    /// </summary>
    /// <remarks>
    /// The view holds no session knowledge: every command and every "is it
    /// allowed" question crosses <see cref="ISessionMenuActions"/>. What cannot
    /// be done yet is shown disabled rather than left to fail when clicked.
    /// </remarks>
    public sealed class SessionMenuView
    {
        /// <summary>The header, whose close x shuts the menu.</summary>
        public readonly SessionDialog Frame;

        /// <summary>The in-panel question the two session leaves ask.</summary>
        public readonly ConfirmDialog Confirm;

        public readonly SessionButton Resume;
        public readonly SessionButton Pause;
        public readonly SessionButton Settings;
        public readonly SessionButton TechTree;
        public readonly SessionButton Controls;
        public readonly SessionButton Sandbox;
        public readonly SessionButton End;
        public readonly SessionButton Leave;
        public readonly SessionButton Quit;

        private readonly ISessionMenuActions actions;
        private readonly TooltipTarget sandboxTip;
        /// <summary>
        /// Last model drawn. It means nothing until the first Bind sets drawn.
        /// </summary>
        private SessionMenuModel shown;
        private bool drawn;

        public SessionMenuView(VisualElement parent, ISessionMenuActions actions)
        {
            this.actions = actions;

            Frame = new SessionDialog(parent, "session-menu", () => actions.CloseMenu());
            Frame.Layer.name = "session-modal";
            HudPanelStyles.Apply(Frame.Layer, "SystemMenu");
            Frame.SetTitle("Session");

            Resume = Frame.AddButton(SessionButtonKind.Primary, () => actions.CloseMenu());
            Resume.Set("Resume", "ESC");
            Pause = Frame.AddButton(SessionButtonKind.Normal, () => { actions.CloseMenu(); actions.PauseGame(); });
            Settings = Frame.AddButton(SessionButtonKind.Normal, () => actions.OpenSettings());
            TechTree = Frame.AddButton(SessionButtonKind.Normal, () => { actions.CloseMenu(); actions.OpenTechTree(); });
            Controls = Frame.AddButton(SessionButtonKind.Normal, () => actions.OpenControls());
            // Flips the last bound state, not a fresh read, so two clicks before the next Bind
            // send the same value twice.
            Sandbox = Frame.AddButton(SessionButtonKind.Normal, () => actions.SetSandbox(!shown.Sandbox));
            sandboxTip = TooltipTarget.On(Sandbox, SandboxTooltip);

            Frame.AddRule();
            End = Frame.AddButton(SessionButtonKind.Quiet, AskEnd);
            End.Set("End session", "everyone back to lobby");
            End.SideIsNote = true;
            Leave = Frame.AddButton(SessionButtonKind.Quiet, AskLeave);
            Leave.Set("Leave session", "base goes to a teammate");
            Leave.SideIsNote = true;
            Quit = Frame.AddButton(SessionButtonKind.Danger, () => actions.QuitToDesktop());
            Quit.Set("Quit to desktop", "");

            Confirm = new ConfirmDialog(Frame.Layer, Frame.Dialog);
            // Starts hidden. The first Bind sets visibility from the model.
            Frame.Visible = false;
        }

        private string SandboxTooltip()
        {
            // With sandbox on outside solo this still describes it, since turning it off stays
            // allowed.
            if (!shown.Solo && !shown.Sandbox) return "Sandbox is available in solo sessions only.";
            return "Stops waves, removes resource costs and the build range limit for everyone in this room.";
        }

        public void AskEnd()
        {
            Confirm.Show(
                "End session",
                "End the session and return everyone to the lobby?",
                "End session",
                () => { actions.CloseMenu(); actions.EndSession(); });
        }

        public void AskLeave()
        {
            Confirm.Show(
                "Leave session",
                "Leave the session? Your base goes to a teammate.",
                "Leave",
                () => { actions.CloseMenu(); actions.LeaveSession(); });
        }

        public void Bind(in SessionMenuModel m)
        {
            // Redraw only when a field differs. The first call always draws. A field added to
            // SessionMenuModel but not compared here will not trigger a redraw.
            if (drawn
                && m.Open == shown.Open && m.WaveNumber == shown.WaveNumber
                && m.Sandbox == shown.Sandbox && m.Solo == shown.Solo
                && m.Paused == shown.Paused && m.CanSettings == shown.CanSettings
                && m.CanTechTree == shown.CanTechTree && m.CanLeave == shown.CanLeave
                && m.CanQuit == shown.CanQuit)
                return;

            // True only on an open-to-closed edge, so the confirm is hidden once per close, not on
            // every closed Bind.
            bool closing = drawn && shown.Open && !m.Open;
            drawn = true;
            shown = m;

            Frame.Visible = m.Open;
            if (!m.Open)
            {
                // Closed by any path (Esc, scrim, close x) — never reopen asking.
                if (closing) Confirm.Hide();
                // While closed, labels and enabled states keep their last open values until it
                // reopens.
                return;
            }

            Frame.SetMeta(Copy.MenuWave(m.WaveNumber));

            Pause.Set("Pause game", m.Paused ? "paused" : "");
            // Once paused, Pause is disabled rather than offered again. The menu has no unpause.
            Pause.SetEnabled(!m.Paused);
            Settings.Set("Settings", m.CanSettings ? "" : "soon");
            Settings.SetEnabled(m.CanSettings);
            TechTree.Set("Tech tree", m.CanTechTree ? "" : "soon");
            TechTree.SetEnabled(m.CanTechTree);
            // Controls shares the CanSettings gate. The model carries no flag of its own for it.
            Controls.Set("Controls", m.CanSettings ? "" : "soon");
            Controls.SetEnabled(m.CanSettings);
            Sandbox.Set("Sandbox", m.Sandbox ? "ON" : (m.Solo ? "off" : "solo only"));
            // On is always a valid click (it turns off); off only counts solo.
            Sandbox.SetEnabled(m.Solo || m.Sandbox);
            Sandbox.Selected = m.Sandbox;
            Leave.SetEnabled(m.CanLeave);
            Quit.SetEnabled(m.CanQuit);

            // The tooltip text reads shown, so it is refreshed only after shown is replaced.
            sandboxTip.Refresh();
        }
    }
}
