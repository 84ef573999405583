/*
 * Registers the loading, resume, reconnecting and leave overlays with ShellScreens at priority 10
 * before any scene loads, and defines the four screens. LoadingScreen builds its layout once in
 * Create and keeps references to the parts that change. Bind then repaints those parts from
 * AppState on each refresh: the overall meter and stage label, one roster row per lobby member,
 * and an error block that replaces the progress block. The other three screens are small modal
 * dialogs on a shared overlay root. Their buttons reach ShellFlow through Flow with
 * null-conditional calls, because a screen built for the gallery has no flow.
 */
using System.Collections.Generic;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>Loading/Resume/Reconnecting/Leave over the base game.</summary>
    public static class OverlayScreens
    {
        /// <summary>
        /// Style sheet name applied to the loading page and to every overlay root, so all four
        /// screens share one sheet.
        /// </summary>
        public const string LoadingSheet = "ShellLoading";

        /// <summary>
        /// Runs before the first scene loads, so the slots are filled before any host can ask
        /// ShellScreens for them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            // Same value as ShellChrome.ScreensPriority, so the overlays and the menu screens
            // register at one priority level.
            const int Priority = 10;
            ShellScreens.Register(ShellSlot.Loading, () => new LoadingScreen(), Priority);
            ShellScreens.Register(ShellSlot.ResumePrompt, () => new ResumeScreen(), Priority);
            ShellScreens.Register(ShellSlot.Reconnecting, () => new ReconnectingScreen(), Priority);
            ShellScreens.Register(ShellSlot.LeaveConfirm, () => new LeaveScreen(), Priority);
        }

        /// <summary>
        /// Builds a full-screen root with the shell-overlay class and the loading sheet.
        /// PickingMode.Position makes the overlay element itself a pointer target instead of
        /// letting pointer events pass through it.
        /// </summary>
        internal static VisualElement OverlayRoot(string name)
        {
            var root = ShellUi.Screen(name, "shell-overlay");
            HudPanelStyles.Apply(root, LoadingSheet);
            root.pickingMode = PickingMode.Position;
            return root;
        }
    }

    public sealed class LoadingScreen : ShellScreen
    {
        /// <summary>
        /// Pool of roster rows that only grows. Rows beyond the current member count are hidden,
        /// not removed, so a member who leaves just hides the last row.
        /// </summary>
        private readonly List<RosterRow> rows = new List<RosterRow>();
        private ShellText eyebrow;
        private ShellText seed;
        private VisualElement roster;
        private VisualElement progress;
        private ShellText stage;
        private ShellText percent;
        private VisualElement fill;
        private VisualElement error;
        private ShellText errorText;

        protected override VisualElement Create()
        {
            // Built the same way as OverlayRoot, but with the loading-screen name and class
            // instead of the overlay class.
            var page = ShellUi.Screen("loading-screen", "loading-screen");
            HudPanelStyles.Apply(page, OverlayScreens.LoadingSheet);
            page.pickingMode = PickingMode.Position;

            var body = ShellUi.El(page, "loading-body");

            var brand = ShellUi.El(body, "loading-brand");
            var eyebrowRow = ShellUi.El(brand, "loading-eyebrow");
            ShellUi.El(eyebrowRow, "loading-eyebrow-rule");
            eyebrow = ShellUi.Text(eyebrowRow, "loading-eyebrow-text");
            ShellUi.Text(brand, "loading-title", "Perimeter", true);

            var panel = ShellUi.El(body, "loading-panel");
            ShellUi.Fill(panel, "shell-panel-alt-fill");
            var head = ShellUi.El(panel, "loading-panel-head");
            ShellUi.Fill(head, "shell-header-alt-fill");
            LoadingVisuals.Sheen(head);
            ShellUi.Text(head, "loading-panel-title", "Map", true);
            var inside = ShellUi.El(panel, "loading-panel-body");
            var seedStat = ShellUi.El(inside, "loading-stat");
            ShellUi.Text(seedStat, "loading-stat-label", "Seed", true);
            seed = ShellUi.Text(seedStat, "loading-stat-value");
            roster = ShellUi.El(inside, "loading-roster");

            progress = ShellUi.El(body, "loading-progress");
            var line = ShellUi.El(progress, "loading-progress-line");
            stage = ShellUi.Text(line, "loading-stage");
            percent = ShellUi.Text(line, "loading-percent");
            var track = ShellUi.El(progress, "loading-track");
            fill = ShellUi.El(track, "loading-fill");
            LoadingVisuals.Meter(fill);

            // The error block sits beside the progress block in the body, and Bind shows exactly
            // one of the two.
            error = ShellUi.El(body, "loading-error", true);
            ShellUi.Text(error, "loading-error-head", "Loading failed", true);
            errorText = ShellUi.Text(error, "loading-error-text");
            // Back leaves the room through the flow. When the screen was built for the gallery,
            // Flow is null and the button does nothing.
            ShellUi.Button(error, "shell-action.loading-error-back", () => Flow?.LeaveRoom(), "Back");

            LoadingVisuals.Page(page);
            return page;
        }

        public override void Bind(AppState s, ShellData d)
        {
            // A null member list counts as empty, so the loaded count and the row loop both run
            // zero times.
            var members = s.Members ?? System.Array.Empty<LobbyMember>();
            var done = 0;
            foreach (var m in members)
            {
                if (m.Loaded)
                {
                    done++;
                }
            }

            // Held means local loading is finished but the game still waits for other players. The
            // meter is then pinned at 100 and both labels switch to the waiting wording. Otherwise
            // the progress is clamped and rounded, e.g. 0.456 → 45.6 → 46, 1.3 → 100, −0.2 → 0.
            var held = s.LoadProgress >= 1f && s.WaitingForPlayers;
            var meter = held ? 100 : Mathf.RoundToInt(Mathf.Clamp01(s.LoadProgress) * 100f);
            eyebrow.SetUpper(held ? "Waiting for players" : "Loading map");
            seed.Set(Copy.LoadSeedValue(s.SectorSeed));
            // While held, the stage line shows how many members are loaded out of the total, using
            // the count from the loop above.
            stage.SetUpper(held ? Copy.LoadWaitingCount(done, members.Length) : s.LoadLabel);
            percent.Set(Copy.Percent(meter));
            fill.style.width = Length.Percent(meter);

            // Adds rows until there is one per member, so row i always shows member i.
            while (rows.Count < members.Length)
            {
                rows.Add(AddRow());
            }

            // Walks the whole pool rather than just the members, so that surplus rows from a
            // larger earlier roster are hidden.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                var on = i < members.Length;
                ShellUi.Show(row.Row, on);
                if (!on)
                {
                    continue;
                }

                var m = members[i];
                ShellUi.SetSwatch(row.Mark, World.OwnerColor(m.ColorIndex));
                row.Name.SetUpper(m.Name);
                // The "you" tag shows only on the row whose member Id matches the local id.
                ShellUi.Show(row.You, m.Id == s.LocalId);
                // A loaded member always shows 100, whatever its reported percent. Otherwise the
                // percent is clamped to 0–100, e.g. 130 → 100, −5 → 0.
                var pct = m.Loaded ? 100 : Mathf.Clamp(m.LoadPercent, 0, 100);
                row.Fill.style.width = Length.Percent(pct);
                row.State.SetUpper(m.Loaded ? "Loaded" : Copy.LoadMemberPercent(pct));
                // Toggles the "loaded" class so the style sheet can mark finished members.
                ShellUi.SetClass(row.State, "loaded", m.Loaded);
            }

            // Any non-empty LoadError swaps progress for the error block. Both are set on every
            // Bind, so clearing the error brings progress back.
            var fault = !string.IsNullOrEmpty(s.LoadError);
            ShellUi.Show(progress, !fault);
            ShellUi.Show(error, fault);
            errorText.Set(s.LoadError);
        }

        /// <summary>
        /// Each new row is appended to the roster container, so element order matches the order of
        /// the rows list.
        /// </summary>
        private RosterRow AddRow()
        {
            var row = new RosterRow { Row = ShellUi.El(roster, "loading-roster-row") };
            row.Mark = ShellUi.El(row.Row, "loading-roster-mark");
            row.Name = ShellUi.Text(row.Row, "loading-roster-name");
            row.You = ShellUi.Text(row.Row, "loading-roster-you", "you");
            var track = ShellUi.El(row.Row, "loading-roster-meter");
            row.Fill = ShellUi.El(track, "loading-roster-fill");
            LoadingVisuals.Meter(row.Fill);
            row.State = ShellUi.Text(row.Row, "loading-roster-state");
            return row;
        }

        /// <summary>
        /// Holds references to one row's parts, so Bind can update them without querying the tree.
        /// </summary>
        private sealed class RosterRow
        {
            public VisualElement Row;
            public VisualElement Mark;
            public ShellText Name;
            public ShellText You;
            public VisualElement Fill;
            public ShellText State;
        }
    }

    /// <summary>
    /// Asks whether to rejoin a game in progress. Each button answers through AnswerResume, with
    /// true to reconnect and false to leave.
    /// </summary>
    public sealed class ResumeScreen : ShellScreen
    {
        private SessionButton reconnect;
        private SessionButton leave;

        protected override VisualElement Create()
        {
            var root = OverlayScreens.OverlayRoot("resume-modal");
            var dialog = new SessionDialog(root, "shell-session-dialog", null);
            dialog.SetTitle("Game in progress");
            dialog.AddStatus().Set("A game in progress was found. Do you want to reconnect?");
            reconnect = dialog.AddButton(SessionButtonKind.Primary, () => Flow?.AnswerResume(true));
            reconnect.Set("Reconnect", "");
            leave = dialog.AddButton(SessionButtonKind.Normal, () => Flow?.AnswerResume(false));
            leave.Set("Leave game", "base goes to a teammate");
            leave.SideIsNote = true;
            return root;
        }

        public override void Bind(AppState s, ShellData d)
        {
            // Both answers are disabled while the flow is Busy, so neither button can be pressed
            // again until it clears.
            reconnect.SetEnabled(!s.Busy);
            leave.SetEnabled(!s.Busy);
        }
    }

    /// <summary>
    /// Fixed notice with no buttons. Bind has nothing to repaint.
    /// </summary>
    public sealed class ReconnectingScreen : ShellScreen
    {
        protected override VisualElement Create()
        {
            var root = OverlayScreens.OverlayRoot("reconnecting-modal");
            var dialog = new SessionDialog(root, "shell-session-dialog", null);
            dialog.SetTitle("Reconnecting");
            dialog.AddStatus().Set("Connection lost. Trying to reconnect.");
            return root;
        }

        public override void Bind(AppState s, ShellData d)
        {
        }
    }

    /// <summary>
    /// Confirms quitting. Stay and the dialog's own callback both call ConfirmQuit(false), and only
    /// Leave passes true.
    /// </summary>
    public sealed class LeaveScreen : ShellScreen
    {
        private SessionButton stay;

        protected override VisualElement Create()
        {
            var root = OverlayScreens.OverlayRoot("leave-modal");
            var dialog = new SessionDialog(root, "shell-session-dialog", () => Flow?.ConfirmQuit(false));
            dialog.SetTitle("Leave the game?");
            dialog.AddStatus().Set("Your base stays until a teammate drops you. You can reconnect from the menu.");
            stay = dialog.AddButton(SessionButtonKind.Normal, () => Flow?.ConfirmQuit(false));
            stay.Set("Stay", "");
            dialog.AddButton(SessionButtonKind.Danger, () => Flow?.ConfirmQuit(true))
                .Set("Leave", "");
            return root;
        }

        public override void Bind(AppState s, ShellData d)
        {
        }

        /// <summary>
        /// The base tick calls this every 250 ms while the screen is visible. Appeared is true only
        /// on the first tick after it becomes visible, so focus moves to Stay once per showing and
        /// is not pulled back on later ticks.
        /// </summary>
        protected override void Shown(bool appeared, double nowMs)
        {
            if (appeared)
            {
                stay.Focus();
            }
        }
    }
}
