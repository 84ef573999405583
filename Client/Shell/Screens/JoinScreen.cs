/*
 * Builds the join page: a five-cell join-code entry with a connect plate, a server-address card,
 * and a browser of public sessions. Create builds the element tree once, and Bind repaints it from
 * AppState and ShellData on every call. Typing, ENTER, picking a row and double-clicking all go
 * through Flow, which holds the code in its own state rather than in this screen, so the next Bind
 * shows it. Listing rows are rebuilt only when the listing array or the failure flag changes;
 * otherwise only their selection highlight is updated. Shown starts a list refresh when the page
 * appears and again each time ShellRules.RoomListRefreshMs has passed.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Perimeter.Client.Hud;
using UnityEngine;
using UnityEngine.UIElements;

namespace Perimeter.Client.Shell.Screens
{
    // Join code and server on the left; the public session browser on the right.
    public sealed class JoinScreen : ShellScreen
    {
        /// <summary>
        /// One display text per code character; the five cells match the field length and
        /// Copy.JoinCodeNote(5).
        /// </summary>
        private readonly ShellText[] cells = new ShellText[5];
        private TextField codeField;
        private VisualElement codeCells;
        private HudPlate connect;
        private ShellText remaining;
        private ShellText error;
        private TextField serverField;
        private VisualElement status;
        private ShellText statusText;
        private VisualElement rowsBox;
        private ScrollView rows;
        private VisualElement empty;
        private ShellText emptyTitle;
        private ShellText emptyBody;
        private ShellText count;
        private HudButton refresh;
        private HudButton joinSelected;
        /// <summary>
        /// Starts non-null so state is never null before the first Bind replaces it with the flow's
        /// state.
        /// </summary>
        private AppState state = new AppState();

        // The task of our own last refresh; while it runs the browser reads as refreshing.
        private Task roomsTask;
        /// <summary>
        /// Milliseconds of the last list request; Shown compares it with nowMs, and a manual
        /// refresh sets it too, which postpones the next timed refresh.
        /// </summary>
        private double lastListMs;

        /// <summary>
        /// Page head with a back button to the home view, then a body with the code and server
        /// cards on the left and the session browser beside them.
        /// </summary>
        protected override VisualElement Create()
        {
            VisualElement screen = ShellUi.Screen("shell-join", "shell-join.shell-page");
            VisualElement head = ShellUi.El(screen, "shell-page-head");
            ShellUi.Fill(head, "shell-page-head-fill");
            VisualElement title = ShellUi.El(head, "shell-page-title");
            ShellUi.El(title, "shell-page-mark.shell-page-mark-warn");
            ShellUi.Text(title, "shell-page-title-text", "Join game", true);
            ShellUi.Text(ShellUi.Button(head, "shell-minor.shell-page-back",
                () => Flow?.ShowView(MenuView.Home)), "shell-minor-text", "Back", true);
            VisualElement body = ShellUi.El(screen, "join-body");
            VisualElement left = ShellUi.El(body, "join-left", true);
            BuildCodeCard(left);
            BuildServerCard(left);
            BuildBrowser(body);
            return screen;
        }

        private void BuildCodeCard(VisualElement left)
        {
            HudFrame card = ShellUi.Frame(left, "join-card.floating.first");
            ShellUi.FrameHeader(card, "Enter join code");
            VisualElement body = ShellUi.El(card, "join-card-body", true);
            ShellUi.Text(body, "join-card-note", Copy.JoinCodeNote(5));
            VisualElement field = ShellUi.El(body, "join-code-field", true);
            codeCells = ShellUi.El(field, "join-code-cells");
            for (int i = 0; i < cells.Length; i++)
                cells[i] = ShellUi.Text(codeCells, i == 0 ? "join-code-cell.first" : "join-code-cell");
            codeField = ShellUi.Field(field, "join-code-input.hud-decor", 5);
            // The field is rewritten silently with whatever Flow kept in State.CodeInput, so the
            // text always matches state and this write does not re-enter the callback.
            codeField.RegisterValueChangedCallback(e =>
            {
                if (Flow == null) return;
                Flow.SetCodeInput(e.newValue);
                codeField.SetValueWithoutNotify(Flow.State.CodeInput);
            });
            // Registered for the trickle-down phase, so Enter reaches Connect before the text
            // field itself handles the key.
            codeField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) Connect();
            }, TrickleDown.TrickleDown);
            // The cells are separate elements, so focus of the input is mirrored onto them as a
            // "focused" class.
            codeField.RegisterCallback<FocusInEvent>(_ => ShellUi.SetClass(codeCells, "focused", true));
            codeField.RegisterCallback<FocusOutEvent>(_ => ShellUi.SetClass(codeCells, "focused", false));
            // The keycap reads ENTER because the key handler above calls the same Connect.
            connect = new HudPlate(Connect) { name = "join-connect" };
            connect.AddToClassList("join-connect");
            connect.AddToClassList("small");
            connect.Keycap.SetLiteral("ENTER");
            body.Add(connect);
            VisualElement rem = ShellUi.El(body, "join-code-remaining");
            ShellUi.El(rem, "join-code-remaining-mark");
            remaining = ShellUi.Text(rem, "join-code-remaining-text");
            error = ShellUi.Text(body, "shell-error.join-error");
        }

        /// <summary>
        /// Enter in the field and the Use button both go to ApplyServer.
        /// </summary>
        private void BuildServerCard(VisualElement left)
        {
            HudFrame card = ShellUi.Frame(left, "join-card.floating");
            ShellUi.FrameHeader(card, "Server");
            VisualElement body = ShellUi.El(card, "join-card-body.join-server", true);
            ShellUi.Text(body, "join-card-note", "Address of the game server. Host and Join both use it.");
            VisualElement row = ShellUi.El(body, "join-server-row", true);
            serverField = ShellUi.Field(row, "join-server-field.first", 200);
            serverField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) ApplyServer();
            }, TrickleDown.TrickleDown);
            ShellUi.Button(row, "shell-action.join-server-apply", ApplyServer, "Use");
        }

        /// <summary>
        /// A status badge in the header, column labels, a scroll list with an empty-state panel in
        /// the same box, and a footer with the count and two actions.
        /// </summary>
        private void BuildBrowser(VisualElement body)
        {
            HudFrame browser = ShellUi.Frame(body, "join-browser.alt.floating");
            HudFrame header = ShellUi.FrameHeader(browser, "Public sessions on this server");
            status = ShellUi.El(header, "join-browser-status");
            ShellUi.El(status, "join-browser-dot");
            statusText = ShellUi.Text(status, "join-browser-status-text");
            VisualElement columns = ShellUi.El(browser, "join-columns");
            ShellUi.Text(columns, "join-col.join-col-session", "Session", true);
            ShellUi.Text(columns, "join-col.join-col-host", "Host", true);
            ShellUi.Text(columns, "join-col.join-col-status", "Status", true);
            ShellUi.Text(columns, "join-col.join-col-operators", "Players", true);
            rowsBox = ShellUi.El(browser, "join-rows-box", true);
            rows = new ScrollView(ScrollViewMode.Vertical);
            rows.AddToClassList("join-rows");
            rowsBox.Add(rows);
            empty = ShellUi.El(rowsBox, "join-empty");
            ShellUi.El(empty, "join-empty-mark");
            emptyTitle = ShellUi.Text(empty, "join-empty-title");
            emptyBody = ShellUi.Text(empty, "join-empty-body");
            VisualElement foot = ShellUi.El(browser, "join-browser-foot", true);
            count = ShellUi.Text(foot, "join-browser-count");
            VisualElement actions = ShellUi.El(foot, "join-browser-actions", true);
            refresh = ShellUi.Button(actions, "shell-action.first", () => RefreshRooms());
            // Join selected calls Connect, which joins the code in the field; a row counts as
            // selected only when that code matches it.
            joinSelected = ShellUi.Button(actions, "shell-action.shell-action-primary", Connect);
        }

        public override void Bind(AppState s, ShellData d)
        {
            state = s;
            // A null code is treated as empty, so every cell shows the placeholder.
            string code = s.CodeInput ?? "";
            int active = ShellRules.ActiveCodeCell(code);
            // For code "AB", cells 0 and 1 show A and B, and cells 2 to 4 show "·" with the empty
            // and hud-decor classes; the active cell is whatever index ShellRules.ActiveCodeCell
            // returned.
            for (int i = 0; i < cells.Length; i++)
            {
                bool has = i < code.Length;
                cells[i].Set(has ? code.Substring(i, 1) : "·");
                ShellUi.SetClass(cells[i], "empty", !has);
                ShellUi.SetClass(cells[i], "hud-decor", !has);
                ShellUi.SetClass(cells[i], "active", i == active);
            }
            ShellUi.Sync(codeField, code);
            connect.SetTitle(s.Busy ? "Connecting" : "Connect");
            // The same completeness and busy checks that Connect repeats, so the plate is disabled
            // whenever a press would do nothing.
            connect.SetEnabled(ShellRules.IsCodeComplete(code) && !s.Busy);
            remaining.Set(Copy.JoinCodeRemaining(ShellRules.CodeRemaining(code)));
            ShellUi.Show(error, s.Error != "");
            error.Set(s.Error);
            ShellUi.Sync(serverField, d.Endpoint);
            // Refreshing if the data says so or if this screen's own last request has not
            // finished.
            bool refreshing = d.RoomsRefreshing || (roomsTask != null && !roomsTask.IsCompleted);
            bool failed = d.RoomsFailed;
            // Pending means no list has arrived yet and nothing has failed.
            bool pending = d.Rooms == null && !failed;
            // On failure null is passed in place of the rooms, so any previously listed rows are
            // rebuilt from null.
            BindRows(failed ? null : d.Rooms, failed, s.Busy);
            // Precedence is failed, then pending, then refreshing, then live.
            statusText.Set(failed ? "unavailable" : pending ? "looking" : refreshing ? "refreshing" : "live");
            ShellUi.SetClass(status, "down", failed);
            // Reads sorted only after BindRows has refreshed it, so this order must stay.
            bool empty = sorted.Count == 0;
            ShellUi.Show(rows, !empty);
            ShellUi.Show(this.empty, empty);
            if (empty)
            {
                emptyTitle.SetUpper(failed ? "Session list unavailable"
                    : pending ? "Looking for sessions" : "No public sessions");
                emptyBody.Set(failed ? "Could not load the room list. You can still join with a code."
                    : pending ? "Loading the room list."
                    : "No public rooms open. To join a private room, enter its code on the left.");
            }
            count.Set(Copy.JoinSessionCount(sorted.Count));
            refresh.SetUpper(refreshing ? "Refreshing" : "Refresh");
            refresh.SetEnabled(!refreshing);
            joinSelected.SetUpper(s.Busy ? "Connecting" : "Join selected");
            // Enabled only when the typed code matches a joinable listed room.
            joinSelected.SetEnabled(Selected(code) != null && !s.Busy);
        }

        /// <summary>
        /// Rows are rebuilt when the array reference differs, not when its contents do; the
        /// selection highlight is recomputed on every call.
        /// </summary>
        private void BindRows(RoomListing[] rooms, bool failed, bool busy)
        {
            if (!ReferenceEquals(rooms, boundRooms) || failed != boundRoomsFailed)
            {
                boundRooms = rooms;
                boundRoomsFailed = failed;
                sorted.Clear();
                sorted.AddRange(ShellRules.SortListings(rooms));
                rows.Clear();
                rowButtons.Clear();
                // rowButtons is filled in the same order as sorted, so index i in one matches
                // index i in the other.
                foreach (RoomListing r in sorted) rowButtons.Add(Row(r));
            }
            RoomListing picked = Selected(state.CodeInput ?? "");
            for (int i = 0; i < sorted.Count; i++)
                rowButtons[i].Selected = picked != null && sorted[i].code == picked.code;
        }

        /// <summary>
        /// The array and failure flag the current rows were built from, compared by BindRows to
        /// decide on a rebuild.
        /// </summary>
        private RoomListing[] boundRooms;
        private bool boundRoomsFailed;
        private readonly List<RoomListing> sorted = new List<RoomListing>();
        private readonly List<HudButton> rowButtons = new List<HudButton>();

        /// <summary>
        /// Rooms that are not joinable get the "closed" class and are disabled; a single click
        /// loads the code, and a double click also joins.
        /// </summary>
        private HudButton Row(RoomListing room)
        {
            bool joinable = ShellRules.IsJoinable(room);
            HudButton row = ShellUi.Button(rows, "join-row", () => Pick(room));
            ShellUi.SetClass(row, "closed", !joinable);
            row.SetEnabled(joinable);
            // A double-click joins the session directly.
            row.RegisterCallback<ClickEvent>(e =>
            {
                // Joins with room.code directly after Pick, without Connect's completeness check,
                // and only while no join is in progress.
                if (e.clickCount == 2 && joinable && Flow != null && !Flow.State.Busy)
                {
                    Pick(room);
                    Flow.Join(room.code);
                }
            });
            VisualElement session = ShellUi.El(row, "join-col-session.join-row-session");
            ShellUi.Text(session, "join-row-code", room.code ?? "");
            ShellUi.Text(session, "join-row-seed", Copy.JoinSeed(room.seed));
            ShellUi.Text(row, "join-col-host.join-row-host", string.IsNullOrEmpty(room.hostName) ? "--" : room.hostName);
            ShellUi.Text(row, "join-col-status.join-row-status", ShellRules.ListingStatus(room));
            ShellUi.Text(row, "join-col-operators.join-row-operators", Copy.JoinOperators(room.players, room.maxPlayers));
            return row;
        }

        /// <summary>
        /// First joinable listing whose code equals the input exactly; a code that matches only a
        /// non-joinable room returns null.
        /// </summary>
        private RoomListing Selected(string code)
        {
            foreach (RoomListing r in sorted)
                if (r.code == code && ShellRules.IsJoinable(r)) return r;
            return null;
        }

        // Selecting a listed session loads its code into the field above, so Join uses the same typed
        // path for both.
        private void Pick(RoomListing room)
        {
            // Non-joinable rooms leave the field unchanged.
            if (Flow == null || !ShellRules.IsJoinable(room)) return;
            Flow.SetCodeInput(room.code);
        }

        private void Connect()
        {
            if (Flow == null || Flow.State.Busy) return;
            if (!ShellRules.IsCodeComplete(Flow.State.CodeInput)) return;
            // Joins with no argument, using the code already held in Flow.State.
            Flow.Join();
        }

        private void ApplyServer()
        {
            if (Flow == null) return;
            Flow.SetServerAddress(serverField.value);
            // The address is read back from Flow after setting it, then the list is refreshed
            // because the rooms belong to the server.
            serverField.SetValueWithoutNotify(Flow.Endpoint); // normalized back
            RefreshRooms();
        }

        private void RefreshRooms()
        {
            if (Flow == null) return;
            // Keeping the task lets Bind show refreshing until it completes.
            roomsTask = Flow.RefreshRooms();
            lastListMs = Time.realtimeSinceStartupAsDouble * 1000.0;
            Rebind();
        }

        // Entering the screen lists immediately; while shown it re-lists on the 4-second cadence.
        protected override void Shown(bool appeared, double nowMs)
        {
            // Focus moves to the code input only on appearance, not on every timed tick.
            if (appeared) codeField.Focus();
            // With a 4000 ms interval and a last list at 10000, a call at 13999 does nothing and
            // one at 14000 lists again.
            if (appeared || nowMs - lastListMs >= ShellRules.RoomListRefreshMs)
            {
                lastListMs = nowMs;
                roomsTask = Flow.RefreshRooms();
                Rebind();
            }
        }
    }
}
