/*
 * Builds the main menu's element tree once in Create, refreshes it from app state and shell data
 * in Bind, and uses Shown for the timed work. Buttons reach the flow through null-conditional
 * calls, so a screen built without a flow takes clicks to no effect. Bind keeps the last field-log
 * array and the last update phase and progress. The log rows are rebuilt only when a different
 * array arrives, and Shown asks for a rebind only when the updater's phase or progress has moved.
 * The card-pick and collection overlays read the flow and the state through lambdas, so they
 * always see the latest Bind.
 */
using System.Globalization;
using Perimeter.Client.Hud;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    /// <summary>
    /// The main menu: the player's name, Host with the lobby's public or private listing, Join,
    /// Tutorial, Collection, Settings, Credits and Quit, beside the server's recent changes, the
    /// build line and the update pill.
    /// </summary>
    public sealed class HomeScreen : ShellScreen
    {
        /// <summary>The mounted main menu; null before one is built with a flow.</summary>
        public static HomeScreen Current { get; private set; }

        /// <summary>
        /// Elements kept from Create for Bind to update.
        /// </summary>
        private TextField nameField;
        private HudButton publicChoice, privateChoice;
        private HudPlate host;
        private ShellText error;
        private ShellText message;
        private VisualElement logRows;
        private ShellText logState;
        private ShellText build;
        private ShellText server;
        private VisualElement update;
        private HudButton updateButton;
        private ShellText updateText;
        private CardPickOverlay pick;
        /// <summary>
        /// The values last bound, compared on later binds and frames to skip needless work.
        /// </summary>
        private FieldLogEntry[] boundLog;
        private double lastFeedMs;
        private UpdatePhase boundPhase;
        private float boundProgress;
        /// <summary>
        /// Starts as a new AppState so the overlays have a state to read before the first Bind.
        /// </summary>
        private AppState state = new AppState();

        /// <summary>The collection overlay once Create has run.</summary>
        public CollectionOverlay Collection { get; private set; }

        /// <summary>Enter hosts only while no control on the menu holds the focus.</summary>
        public bool NothingFocused => Root?.focusController?.focusedElement == null;

        protected override VisualElement Create()
        {
            VisualElement root = ShellUi.Screen("shell-home", "shell-home");
            // Current is set only when there is a flow, so a screen built without one never
            // becomes the mounted menu.
            if (Flow != null) Current = this;

            VisualElement left = ShellUi.El(root, "home-left", true);
            VisualElement brand = ShellUi.El(left, "home-brand");
            ShellUi.Text(brand, "home-eyebrow", Copy.HomeEyebrow, true);
            ShellUi.Text(brand, "home-title", Copy.ShellTitle, true);

            HudFrame card = ShellUi.Frame(left, "home-card.floating.first");
            ShellUi.FrameHeader(card, Copy.HomeOperator);
            VisualElement body = ShellUi.El(card, "home-card-body", true);
            nameField = ShellUi.Field(body, "shell-operator-field.home-name", ShellRules.MaxPlayerNameLength);
            nameField.name = "home-name";
            nameField.textEdition.placeholder = Copy.HomeOperatorPlaceholder;
            // Each edit is passed to the flow at once, not on submit.
            nameField.RegisterValueChangedCallback(e => Flow?.SetPlayerName(e.newValue));

            VisualElement lobby = ShellUi.El(body, "home-lobby", true);
            ShellUi.Text(lobby, "home-lobby-label", Copy.HomeLobby, true);
            publicChoice = ShellUi.Button(lobby, "home-visibility.first", () => Flow?.SetHostVisibility("public"), Copy.HomePublic);
            publicChoice.name = "home-public";
            privateChoice = ShellUi.Button(lobby, "home-visibility", () => Flow?.SetHostVisibility("private"), Copy.HomePrivate);
            privateChoice.name = "home-private";

            // The host plate passes null to Flow.Host, and its keycap shows the Enter key.
            host = new HudPlate(() => Flow?.Host(null)) { name = "home-host" };
            host.AddToClassList("home-host");
            host.Keycap.SetLiteral(ShellUi.EnterKey);
            body.Add(host);
            error = ShellUi.Text(body, "shell-error.home-error");

            VisualElement menu = ShellUi.El(left, "home-menu", true);
            Item(menu, "home-join", Copy.HomeJoin, Copy.HomeJoinNote, () => Flow?.ShowView(MenuView.Join));
            Item(menu, "home-tutorial", Copy.TutorialHomeButton, Copy.TutorialHomeNote, () => Flow?.ShowView(MenuView.Tutorial));
            // Collection is assigned near the end of Create, and the lambda reads it only when
            // clicked, so by then it is set.
            Item(menu, "home-collection", "Collection", "Your cards, threat tiers and recovery code", () => Collection.Open());
            Item(menu, "home-settings", Copy.HomeSettings, null, () => Flow?.OpenSettings());
            Item(menu, "home-credits", Copy.HomeCredits, null, () => Flow?.ShowView(MenuView.Credits));
            Item(menu, "home-quit", Copy.HomeQuit, null, () => Flow?.Quit(0));

            VisualElement right = ShellUi.El(root, "home-right", true);
            message = ShellUi.Text(right, "home-message");
            HudFrame log = ShellUi.Frame(right, "home-log.alt.floating");
            ShellUi.FrameHeader(log, Copy.HomeFieldLog);
            logState = ShellUi.Text(log, "home-log-state");
            logRows = ShellUi.El(log, "home-log-rows");

            VisualElement foot = ShellUi.El(root, "home-foot", true);
            build = ShellUi.Text(foot, "home-build");
            server = ShellUi.Text(foot, "home-server");
            update = ShellUi.El(foot, "home-update", true);
            updateText = ShellUi.Text(update, "home-update-text");
            // The update button starts the updater's Install, which ignores clicks while an
            // install runs or when nothing is offered.
            updateButton = ShellUi.Button(update, "shell-action.home-update-button", () => Flow?.Updater.Install(), Copy.UpdateButton);
            updateButton.name = "home-update";

            HudPanelStyles.Apply(root, CardOverlay.Sheet);
            // The overlays get getters rather than values, so they follow later flows and states.
            pick = new CardPickOverlay(root, () => Flow, () => state);
            Collection = new CollectionOverlay(root, () => Flow, () => state, pick);
            LoadingVisuals.Page(root);
            return root;
        }

        private static void Item(VisualElement menu, string name, string title, string note, System.Action onClick)
        {
            var item = new HudPlate(onClick) { name = name };
            item.AddToClassList("home-item");
            item.SetTitle(title);
            // A null note becomes empty, so items without a note show an empty note.
            item.SetNote(note ?? "");
            item.Chevron = true;
            menu.Add(item);
        }

        public override void Bind(AppState s, ShellData d)
        {
            state = s;
            ShellUi.Sync(nameField, s.PlayerName);
            // Any visibility other than "private", including an empty one, counts as public.
            bool isPublic = s.HostVisibility != "private";
            publicChoice.Selected = isPublic;
            privateChoice.Selected = !isPublic;
            // While busy, the host plate reads as connecting and cannot be pressed.
            host.SetTitle(s.Busy ? Copy.ShellConnecting : Copy.HomeHost);
            host.SetNote(isPublic ? Copy.HomeHostPublicNote : Copy.HomeHostPrivateNote);
            host.SetEnabled(!s.Busy);
            // The error line is shown only when the error is not empty.
            ShellUi.Show(error, s.Error != "");
            error.Set(s.Error);

            ShellFeed feed = d.Feed;
            ShellUi.Show(message, feed != null && feed.HasMessage);
            message.Set(feed != null && feed.HasMessage ? feed.message.text : "");
            // The message gets the warn class only when the feed has a message at level "warn".
            ShellUi.SetClass(message, "warn", feed != null && feed.HasMessage && feed.message.level == "warn");
            BindLog(feed, d.FeedFailed);

            // A build of 0 or less reads as a development build. Build 1234 reads "Build 1234",
            // without culture-specific separators.
            build.Set(d.Build > 0 ? "Build " + d.Build.ToString(CultureInfo.InvariantCulture) : "Development build");
            // The server line shows only when OtherServer is not empty.
            ShellUi.Show(server, d.OtherServer != "");
            server.Set("Server " + d.OtherServer);
            // A null update view becomes the default one, whose None phase hides the pill.
            BindUpdate(d.Update ?? new UpdateView());
            Collection.Bind(s);
        }

        private void BindLog(ShellFeed feed, bool failed)
        {
            FieldLogEntry[] entries = feed?.fieldLog;
            bool none = entries == null || entries.Length == 0;
            ShellUi.Show(logState, none);
            // The state line shows only when there are no entries. It reads as down if the feed
            // failed, as loading if no feed has arrived yet, and as empty otherwise.
            logState.Set(failed && none ? Copy.HomeFieldLogDown : feed == null ? Copy.HomeFieldLogLoading : Copy.HomeFieldLogEmpty);
            // Rows are rebuilt only when a new list arrives.
            if (ReferenceEquals(entries, boundLog)) return;
            // The array reference is stored before the early return, so an empty list is also not
            // rebuilt on the next bind.
            boundLog = entries;
            logRows.Clear();
            if (none) return;
            for (int i = 0; i < entries.Length; i++)
            {
                // Only the first row gets the ".first" class.
                VisualElement row = ShellUi.El(logRows, i == 0 ? "home-log-row.first" : "home-log-row");
                ShellUi.Text(row, "home-log-tag", entries[i].tag ?? "");
                ShellUi.Text(row, "home-log-date", entries[i].date ?? "");
                ShellUi.Text(row, "home-log-text", entries[i].text ?? "");
            }
        }

        private void BindUpdate(UpdateView u)
        {
            // These are stored for Shown, which compares them with the updater's current view to
            // decide on a rebind.
            boundPhase = u.Phase;
            boundProgress = u.Progress;
            // The default view, with no updater run, shows nothing.
            ShellUi.Show(update, u.Phase != UpdatePhase.None);
            ShellUi.SetClass(update, "failed", u.Phase == UpdatePhase.Failed);
            string build = "Build " + u.Build.ToString(CultureInfo.InvariantCulture);
            switch (u.Phase)
            {
                case UpdatePhase.Downloading:
                    // Progress is clamped to 0–1 and rounded: 0.456 shows as 46.
                    updateText.Set(build + " · " + Copy.Percent(UnityEngine.Mathf.RoundToInt(UnityEngine.Mathf.Clamp01(u.Progress) * 100f)));
                    break;
                case UpdatePhase.Installing:
                    updateText.Set(build + " · installing");
                    break;
                case UpdatePhase.Failed:
                    updateText.Set(u.Error);
                    break;
                // The Available phase lands here. So does None, but its pill is hidden.
                default:
                    updateText.Set(build + " is out");
                    break;
            }
            // Available, and a failed attempt to try again.
            ShellUi.Show(updateButton, u.Phase == UpdatePhase.Available || u.Phase == UpdatePhase.Failed);
        }

        // On entering the menu the server's feed is read, and again every ShellRefreshMs while it
        // stays up; the updater checks on its own interval, and a download in flight repaints.
        protected override void Shown(bool appeared, double nowMs)
        {
            if (appeared) UnityEngine.Debug.Log("[shell] home screen shown");
            // A refresh runs on appearing and then once ShellRefreshMs has passed since the last
            // one.
            if (appeared || nowMs - lastFeedMs >= ShellFlow.ShellRefreshMs)
            {
                lastFeedMs = nowMs;
                Flow.RefreshShell();
            }
            Flow.Updater.Check(nowMs);
            UpdateView u = Flow.Updater.View;
            // A rebind happens only when the phase or progress changed, so an idle menu does not
            // rebind every frame.
            if (u.Phase != boundPhase || u.Progress != boundProgress) Rebind();
        }
    }
}
