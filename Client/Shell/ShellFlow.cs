using System;
using System.Threading.Tasks;
using Perimeter.Client.Hud;
using Perimeter.Protocol;
using UnityEngine;

namespace Perimeter.Client.Shell
{
    // <summary>The shell's seat at the flow: menu → host/join → lobby → loading → game,
    // plus leaving and the resume prompt. It starts networking, fires the scene loader, owns the socket, and tells the menu which
    // panel to show; nothing else makes a transition.
    // Published as <see cref="Current"/> because the scene-local screens live in other assemblies (Hud, Game) and reach it that
    // way (this repo's rule: game/shell code is not referenced from the hud libraries).</summary>
    public sealed class ShellFlow
    {
        // Lobby polling cadence (ms). 200 keeps the latency of a participant seeing ready/role/membership changes comfortably
        // inside the 1 s panel-sync budget.
        public const double LobbyPollMs = 200.0;
        // How often a shell screen (main menu) re-polls the server's JSON routes. Deliberately slow.
        public const double ShellRefreshMs = 60000.0;

        /// <summary>
        /// HostTutorial accepts only these two chapter names; any other value returns without
        /// opening a room.
        /// </summary>
        public const string TutorialChapterBuilder = "builder";
        public const string TutorialChapterCommander = "commander";

        readonly PreferencesStore _prefsStore;
        readonly SeatStore _seat;
        readonly IGameScene _game;
        readonly string _serverOverride;
        readonly Func<string, string> _cleanName;

        /// <summary>
        /// The last phase OnPhase acted on. It is reset to null per room, so a new room's first
        /// reported phase always triggers a reaction.
        /// </summary>
        string _phase;
        Task _profileTask;
        string _profileEndpoint = "";
        bool _leaving;
        bool _lobbyPrefsSent;
        bool _quitConfirmed;
        /// <summary>
        /// Negative infinity makes the first tick after entering a room poll at once, whatever
        /// nowMs is.
        /// </summary>
        double _lastLobbyPollMs = double.NegativeInfinity;
        /// <summary>
        /// "" means no seat is on offer, and AnswerResume then does nothing.
        /// </summary>
        string _pendingResumeToken = "";
        Task _roomsTask;
        Task _shellTask;

        public ShellFlow(PreferencesStore prefsStore, SeatStore seat, IGameScene game, string serverOverride, Func<string, string> cleanName)
        {
            _prefsStore = prefsStore;
            _seat = seat;
            _game = game;
            // A null or empty override falls back to Prefs.ServerAddress. The trailing slash is
            // trimmed so "host/" and "host" name the same endpoint.
            _serverOverride = string.IsNullOrEmpty(serverOverride) ? null : serverOverride.TrimEnd('/');
            // The default cleaner only maps null to "" and leaves other names as they are.
            _cleanName = cleanName ?? (s => s ?? "");

            Prefs = prefsStore.Load();
            // The name is cleaned before State copies it, so the first state already holds the
            // cleaned name.
            Prefs.PlayerName = _cleanName(Prefs.PlayerName);
            State = new AppState
            {
                PlayerName = Prefs.PlayerName,
                HostVisibility = Prefs.HostVisibility,
                CodeInput = Prefs.LastRoomCode,
            };

            // The updater quits through Quit, which marks the quit as confirmed, so the leave
            // guard never blocks an update restart.
            Updater = new ClientUpdater(() => Prefs.UpdateFeed, () => Quit(0));
            // A later ShellFlow replaces this one as Current. Dispose only clears Current while it
            // still points here.
            Current = this;
            Application.wantsToQuit += OnWantsToQuit;
        }

        public static ShellFlow Current { get; private set; }

        public AppState State { get; private set; }
        public int Version { get; private set; }
        public event Action<AppState> Changed;

        public Preferences Prefs { get; private set; }

        // The live session, or null between rooms.
        public GameSession Session { get; private set; }

        /// <summary>
        /// The command-line override always wins over the stored preference.
        /// </summary>
        public string Endpoint => _serverOverride ?? Prefs.ServerAddress;
        public SeatStore Seat => _seat;

        public RoomListing[] Rooms { get; private set; }
        public bool RoomsFailed { get; private set; }

        public ClientUpdater Updater { get; }

        // Set for headless runs: no resume prompt and no quit guard.
        public bool Scripted { get; set; }

        public bool ProfileBusy { get; private set; }

        // Loads the profile and offers a stored seat back to the player.
        public void Start()
        {
            RefreshProfile();
            if (Scripted)
            {
                return;
            }
            // An empty token means no stored seat, so nothing is offered.
            var token = _seat.Load(SeatStore.NowMs);
            if (token == "")
            {
                return;
            }
            _pendingResumeToken = token;
            Set(Mut(s => s.ResumePrompt = true));
        }

        // Idempotent — at most one profile load in flight per endpoint, every screen reads the same answer.
        public Task RefreshProfile()
        {
            // A running load is reused only for the same endpoint. A server change starts a fresh
            // load, and the older load drops its own result.
            if (_profileTask != null && !_profileTask.IsCompleted && _profileEndpoint == Endpoint)
            {
                return _profileTask;
            }
            _profileEndpoint = Endpoint;
            _profileTask = LoadProfileAsync(Endpoint);
            return _profileTask;
        }

        async Task LoadProfileAsync(string endpoint)
        {
            ProfileBusy = true;
            // Bumped so screens can show the busy state before the first request returns.
            Bump();
            ProfileData profile = null;
            try
            {
                string id = Prefs.ProfileIdFor(endpoint);
                if (!string.IsNullOrEmpty(id))
                {
                    profile = await ProfileApi.Fetch(endpoint, id);
                }
                // A stored id the server no longer has (the table is lost with a release) is not an error — the player just starts a
                // new profile, and the new one is saved for next time.
                if (profile == null)
                {
                    profile = await ProfileApi.Create(endpoint);
                    Prefs.SetProfileId(endpoint, profile.id);
                    SavePrefs();
                }
            }
            catch (Exception e)
            {
                // On failure, profile stays null. The state keeps any earlier profile and is
                // marked offline instead of cleared.
                Debug.LogWarning("[shell] profile: " + e.Message);
            }
            // Cleared even for a stale endpoint, since that load is no longer running.
            ProfileBusy = false;
            if (endpoint != Endpoint)
            {
                return; // the player changed servers while this was in flight
            }
            var result = profile;
            // On success the fetched profile replaces the old one and clears the offline mark.
            Set(Mut(s => { s.Profile = result ?? s.Profile; s.ProfileOffline = result == null; }));
        }

        // The profile id a join carries; a failed load joins without one.
        async Task<string> ProfileIdForJoin()
        {
            // Awaiting the shared load makes a join wait for the current endpoint's profile
            // instead of reading a stale or missing one.
            var refresh = RefreshProfile();
            try
            {
                await refresh;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[shell] profile before join: " + e.Message);
            }
            // "" when no profile could be loaded; the join goes ahead without one.
            return State.Profile?.id ?? "";
        }

        // The cards offered at the end of a finished mission, as taken at or before that mission (the server decides both).
        public async Task<bool> PickCard(string offerId, string card)
        {
            var profile = State.Profile;
            if (profile == null)
            {
                return false;
            }
            try
            {
                var updated = await ProfileApi.Pick(Endpoint, profile.id, offerId, card);
                if (updated == null)
                {
                    return false; // no such offer, or the loadout is full
                }
                Set(Mut(s => s.Profile = updated));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[shell] pick: " + e.Message);
                // After a failed pick the profile is reloaded, so the screen shows what the server
                // actually holds.
                await RefreshProfile();
                return false;
            }
        }

        // A profile, by its recovery code. True when it is the player's now.
        public async Task<bool> RecoverProfile(string code)
        {
            try
            {
                // A null code is sent as "".
                var profile = await ProfileApi.Recover(Endpoint, code ?? "");
                if (profile == null)
                {
                    return false; // no profile with that code
                }
                // The recovered id replaces the stored id for this endpoint, so later loads fetch
                // the recovered profile.
                Prefs.SetProfileId(Endpoint, profile.id);
                SavePrefs();
                Set(Mut(s => { s.Profile = profile; s.ProfileOffline = false; }));
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[shell] recover: " + e.Message);
                return false;
            }
        }

        public void SetLoadout(System.Collections.Generic.IReadOnlyList<string> cards) => Session?.Sender.SendLobbyLoadout(cards);
        public void SetThreatTier(int tier) => Session?.Sender.SendLobbyThreatTier(tier);

        // ---- view flow (no networking) ----

        public void ShowView(MenuView view) => Set(AppTransitions.ShowView(State, view));
        public void OpenSettings() => Set(AppTransitions.OpenSettings(State));
        public void CloseSettings() => Set(AppTransitions.CloseSettings(State));
        public void OpenTechTree() => Set(AppTransitions.OpenTechTree(State));
        public void CloseTechTree() => Set(AppTransitions.CloseTechTree(State));

        public void SetPlayerName(string name) => Set(Mut(s => s.PlayerName = name ?? ""));
        public void SetCodeInput(string code) => Set(Mut(s => s.CodeInput = GameSession.NormaliseRoomCode(code)));
        // Stored the moment it changes: it is a setting, and an expedition that never reached the lobby (so the shell never
        // wrote preferences) would otherwise lose it.
        public void SetHostVisibility(string visibility)
        {
            Prefs.HostVisibility = Preferences.Visibility(visibility);
            SavePrefs();
            Set(Mut(s => s.HostVisibility = Prefs.HostVisibility));
        }
        // Forgets the listing: the next refresh repolls the new server.
        public void SetServerAddress(string address)
        {
            Prefs.ServerAddress = Preferences.Server(address);
            SavePrefs();
            // Null until the next RefreshRooms, so no screen shows the old server's listing.
            Rooms = null;
            Bump();
        }

        // <summary>Applies a settings edit: the name is cleaned, the preferences saved and the video settings applied.</summary>
        public void ApplyPreferences(Preferences prefs)
        {
            // Copy through the parser so a foreign store can never carry an unclamped value, and the store is the caller's to reuse.
            Prefs = Preferences.Parse(prefs.ToJson());
            // A name edited in settings goes through the same cleaner as every other name source.
            Prefs.PlayerName = _cleanName(Prefs.PlayerName);
            SavePrefs();
            VideoSettings.Apply(Prefs, false);
            Bump();
        }

        // ---- networking ----

        public Task Host(string visibility = null)
        {
            // A null argument means the stored default. Any other value is normalised, and stored
            // only when it differs.
            var vis = visibility == null ? Prefs.HostVisibility : Preferences.Visibility(visibility);
            if (vis != Prefs.HostVisibility)
            {
                SetHostVisibility(vis);
            }
            var name = State.PlayerName;
            return OpenRoom(name, s => s.Host(name, vis));
        }

        // A private tutorial room for one of the known chapters; any other chapter is ignored.
        public Task HostTutorial(string chapter, string section = "")
        {
            if (chapter != TutorialChapterBuilder && chapter != TutorialChapterCommander)
            {
                return Task.CompletedTask;
            }
            var name = State.PlayerName;
            // The Tutorial view is set before connecting, so the tutorial slot is up while the
            // room opens.
            Set(Mut(s => { s.Tutorial = chapter; s.View = MenuView.Tutorial; }));
            return OpenRoom(name, s => s.HostTutorial(name, chapter, section ?? ""), tutorial: true);
        }

        public async void SwitchTutorial(string chapter, string section = "")
        {
            // OpenRoom refuses while a session exists, so the old room must be fully left before
            // the new chapter is hosted.
            await LeaveRoomAsync();
            await HostTutorial(chapter, section);
        }

        public void CompleteTutorial(string chapter)
        {
            // Marking is done once; a repeat call neither saves nor bumps.
            if (Prefs.TutorialCompleted(chapter))
            {
                return;
            }
            Prefs.MarkTutorialCompleted(chapter);
            SavePrefs();
            Bump();
        }

        public Task Join(string code = null)
        {
            var c = GameSession.NormaliseRoomCode(code ?? State.CodeInput);
            var name = State.PlayerName;
            return OpenRoom(name, s => s.JoinByCode(c, name));
        }

        // The resume prompt's two answers.
        public async void AnswerResume(bool reconnect)
        {
            // The token is taken and cleared before any await, so a second answer finds "" and
            // returns.
            var token = _pendingResumeToken;
            _pendingResumeToken = "";
            Set(Mut(s => s.ResumePrompt = false));
            if (token == "")
            {
                return;
            }
            if (reconnect)
            {
                await OpenRoom(State.PlayerName, s => s.Resume(token), resume: true);
                return;
            }
            // Declining frees the seat on the server; the forget is awaited before the menu returns, so a refresh cannot
            // re-offer a seat the player already said no to.
            Set(AppTransitions.BeginConnect(State));
            try
            {
                await GameSession.DeclineResume(Endpoint, token, _seat);
            }
            finally
            {
                Set(AppTransitions.ConnectFailed(State, ""));
            }
        }

        public Task RefreshRooms()
        {
            // At most one listing request is in flight; callers share it.
            if (_roomsTask != null && !_roomsTask.IsCompleted)
            {
                return _roomsTask;
            }
            _roomsTask = RefreshRoomsAsync();
            return _roomsTask;
        }

        async Task RefreshRoomsAsync()
        {
            try
            {
                Rooms = await ServerApi.ListRooms(Endpoint);
                RoomsFailed = false;
            }
            catch (Exception e)
            {
                // The previous Rooms value is kept on failure; only the flag changes.
                RoomsFailed = true;
                Debug.LogWarning("[shell] room list: " + e.Message);
            }
            Bump();
        }

        // ---- main-menu shell feed (view-only, owns no game state) ----

        public ShellFeed Feed { get; private set; }
        public bool FeedFailed { get; private set; }

        public Task RefreshShell()
        {
            // At most one feed request is in flight; callers share it.
            if (_shellTask != null && !_shellTask.IsCompleted)
            {
                return _shellTask;
            }
            _shellTask = RefreshShellAsync();
            return _shellTask;
        }

        async Task RefreshShellAsync()
        {
            try
            {
                Feed = await ServerApi.FetchShell(Endpoint);
                FeedFailed = false;
            }
            catch (Exception e)
            {
                FeedFailed = true;
                Debug.LogWarning("[shell] shell feed: " + e.Message);
            }
            Bump();
        }

        // ---- lobby forwarding (the shell's member-only surface) ----

        public void SetRole(int role) => Session?.Sender.SendLobbyRole(role);
        public void SetReady(bool ready) => Session?.Sender.SendLobbyReady(ready);
        public void SetColor(int colorIndex)
        {
            // The stored colour is normalised, but the room is sent the raw index.
            Prefs.PlayerColor = Preferences.ColorIndex(colorIndex);
            SavePrefs();
            Session?.Sender.SendLobbyColor(colorIndex);
        }

        // One unit model: stored locally (so later rooms know it) and forwarded to the room.
        public void SetUnitModel(int unitType, int modelIndex, string packedModels)
        {
            // The packed string is stored whole while only the one changed pair is sent.
            // SendLobbyPrefsOnce replays the stored string into later rooms.
            Prefs.UnitModels = packedModels ?? "";
            SavePrefs();
            Session?.Sender.SendLobbyUnitModel(unitType, modelIndex);
        }
        public void SetVisibility(string visibility) =>
            Session?.Sender.SendLobbyVisibility(Preferences.Visibility(visibility));
        public void SetFirstWave(double seconds) => Session?.Sender.SendLobbyFirstWave(seconds);
        public void SetEconomyCaps(int generators, int fabricators, int engineers) =>
            Session?.Sender.SendLobbyEconomyCaps(generators, fabricators, engineers);
        public void SetEnemyFaction(string faction) => Session?.Sender.SendLobbyEnemyFaction(faction);

        // The server's gate decides who may send these; the panel just offers them (a refusal comes back as a system chat line).
        public void StartGame() => Session?.Sender.SendStartGame();
        public void SendChat(string text) => Session?.Sender.SendChat(text);
        public void PauseGame() => Session?.Sender.SendPause();
        public void ResumeGame() => Session?.Sender.SendResume();
        public void DropPlayer(string sessionId) => Session?.Sender.SendDropPlayer(sessionId);
        // Host-only: end the loading or running mission and recreate the shared matchmaking lobby.
        public void EndSession() => Session?.Sender.SendRestart();

        public async void LeaveRoom()
        {
            await LeaveRoomAsync();
        }

        async Task LeaveRoomAsync()
        {
            var session = Session;
            if (session == null)
            {
                return;
            }
            // Set before Leave, because the close may fire OnLeft during the await. OnLeft then
            // skips its own navigation.
            _leaving = true;
            try
            {
                await session.Leave();
            }
            catch (Exception e)
            {
                Debug.LogWarning("[shell] leave: " + e.Message);
            }
            // EndRoom ignores a session OnLeft already ended, so running both paths is harmless.
            EndRoom(session);
            Set(AppTransitions.LeftRoom(State, ""));
        }

        // The quit-confirm dialog's answers; either way the dialog closes.
        public void ConfirmQuit(bool leave)
        {
            Set(Mut(s => s.LeaveConfirm = false));
            if (!leave)
            {
                return;
            }
            Quit(0);
        }

        public void Quit(int code)
        {
            // Marked before Application.Quit, so OnWantsToQuit lets this quit through without the
            // dialog.
            _quitConfirmed = true;
            Application.Quit(code);
        }

        public void ReportLoadStage(string label, float progress) =>
            Set(AppTransitions.LoadStage(State, label, progress));

        // ---- the tick ----

        public void Tick(double nowMs)
        {
            var session = Session;
            if (session == null)
            {
                return;
            }
            var state = session.State;
            var sessionState = state?.session;
            if (sessionState == null)
            {
                return; // before the first server patch: nothing to steer by
            }

            if (session.Reconnecting != State.Reconnecting)
            {
                // Copied to a local so the edit captures the value read here.
                var reconnecting = session.Reconnecting;
                Set(Mut(s => s.Reconnecting = reconnecting));
            }

            var phase = sessionState.phase;
            // An empty phase and a repeat of the current phase are both ignored, so each change
            // reacts once.
            if (phase != _phase && !string.IsNullOrEmpty(phase))
            {
                _phase = phase;
                OnPhase(session, phase);
            }

            // With 16 ms frames starting at 0, polls land at 0, 208, 416… Each poll is at least
            // LobbyPollMs after the last.
            if (nowMs - _lastLobbyPollMs >= LobbyPollMs)
            {
                _lastLobbyPollMs = nowMs;
                PollRoom(session, state);
            }

            // The hold ends when the scene is ready AND the game is running. Unity's scene activation over-reports progress
            // (it jumps to ~0.9 while still merging), so readiness, not progress, is what closes the screen.
            if (State.Screen == AppScreen.Loading && _game.Ready && !sessionState.waitingForPlayers && state.tick > 0.0 && State.LoadError == ""
                // Nothing may paint over the loading scene: every behaviour has entered its assets, the view has drawn them, and the
                // hold has held for its minimum time (Unity reports readiness the moment the scene activates, which left an empty frame
                // on screen).
                && _game.Settled)
            {
                Set(AppTransitions.LoadFinished(State));
                LoadMarks.Mark("loadingClosed");
                LoadTimeline.Dismissed();
            }
        }

        async System.Threading.Tasks.Task OpenRoom(string name, Func<GameSession, System.Threading.Tasks.Task> open, bool resume = false, bool tutorial = false)
        {
            // One attempt at a time: BeginConnect sets Busy, and a live session blocks any new
            // room.
            if (State.Busy || Session != null)
            {
                return;
            }
            // The cleaned name is saved before connecting, so even a failed attempt keeps it.
            name = _cleanName(name);
            Prefs.PlayerName = name;
            SavePrefs();
            Set(AppTransitions.BeginConnect(Mut(s => s.PlayerName = name)));

            // A tutorial room keeps no seat to resume.
            var session = new GameSession(Endpoint, tutorial ? null : _seat);
            try
            {
                if (!tutorial)
                {
                    // Tutorial rooms carry no profile id.
                    session.ProfileId = await ProfileIdForJoin();
                }
                await open(session);
            }
            catch (JoinException e)
            {
                // A failed session is disposed and never published as Session.
                session.Dispose();
                Debug.LogWarning($"[shell] {(resume ? "resume" : "connect")} failed ({e.Code}): {e.Message}");
                // A failed resume returns to the menu with no message; other failures show the
                // refusal text.
                Set(AppTransitions.ConnectFailed(State, resume ? "" : Copy.JoinRefusal(e.Refusal, e.Message)));
                return;
            }
            catch (Exception e)
            {
                session.Dispose();
                Debug.LogException(e);
                Set(AppTransitions.ConnectFailed(State, resume ? "" : e.Message));
                return;
            }

            Session = session;
            // Per-room flags are reset only after the room is open. A failed attempt leaves the
            // previous values untouched.
            _phase = null;
            _leaving = false;
            _lobbyPrefsSent = false;
            _lastLobbyPollMs = double.NegativeInfinity;
            // The session is captured so OnLeft can tell a late close from an older session apart
            // from the current one.
            session.Left += closeCode => OnLeft(session, closeCode);

            var sessionState = session.State?.session;
            var code = sessionState?.code ?? "";
            var host = sessionState?.hostId ?? "";
            // Members start empty; the first poll fills them.
            Set(AppTransitions.EnteredLobby(State, code, session.SessionId, host, Array.Empty<LobbyMember>()));
            Debug.Log("[shell] in room " + code + " as " + session.SessionId);
        }

        // One reaction per phase change: "playing" loads the game from the lobby; "lobby" tears down a loading or running
        // game and sends the stored lobby preferences once per room.
        void OnPhase(GameSession session, string phase)
        {
            Debug.Log("[shell] phase " + phase);
            if (phase == "playing")
            {
                if (State.Screen != AppScreen.Lobby)
                {
                    return; // only the lobby screen loads a game
                }
                Set(AppTransitions.EnteredGame(State));
                EnterGame(session);
            }
            else if (phase == "lobby")
            {
                if (State.Screen == AppScreen.Loading || State.Screen == AppScreen.Game || State.Screen == AppScreen.TechTree)
                {
                    // The loaded game scene is unloaded before the lobby state is shown.
                    _game.Exit(toShell: true);
                    Set(AppTransitions.ReturnedToLobby(State));
                    RefreshProfile(); // the server settled the mission when the session returned to lobby
                }
                // This also runs when a room's first reported phase is already "lobby".
                SendLobbyPrefsOnce(session);
            }
        }

        async void EnterGame(GameSession session)
        {
            try
            {
                await _game.Enter(session, this);
            }
            catch (Exception e)
            {
                if (Session != session)
                {
                    return; // the room ended while the scene was loading
                }
                Debug.LogException(e);
                Set(AppTransitions.LoadFailed(State, "Failed to start: " + e.Message));
                // The session is told about the failure only when it is still the current room.
                session.LoadFailed();
            }
        }

        // The stored colour and unit models are sent to the room, so it starts with the player's choices.
        void SendLobbyPrefsOnce(GameSession session)
        {
            if (_lobbyPrefsSent)
            {
                return;
            }
            // The flag is set before sending, so the stored choices go out at most once per room.
            _lobbyPrefsSent = true; // a room's first entry only
            // -1 means no colour is stored, and the room's own choice stands.
            if (Prefs.PlayerColor != -1)
            {
                session.Sender.SendLobbyColor(Prefs.PlayerColor);
            }
            foreach (var pair in ParseUnitModels(Prefs.UnitModels))
            {
                session.Sender.SendLobbyUnitModel(pair.Key, pair.Value);
            }
        }

        // The shared codec for the `unitModels` preference string and the server's member field: "type:model" entries separated
        // by commas. Malformed entries are skipped rather than thrown — a preferences file is user-editable, and one bad entry
        // must not cost the rest.
        public static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> ParseUnitModels(string packed)
        {
            var pairs = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>>();
            if (string.IsNullOrEmpty(packed))
            {
                return pairs;
            }
            foreach (var part in packed.Split(','))
            {
                var split = part.IndexOf(':');
                // split > 0 needs a non-empty type, and model must be positive. For example,
                // "0:2,3:0,x:1,4:5" gives (0,2) and (4,5).
                if (split > 0 && int.TryParse(part.Substring(0, split), out var type) &&
                    int.TryParse(part.Substring(split + 1), out var model) && type >= 0 && model > 0)
                {
                    pairs.Add(new System.Collections.Generic.KeyValuePair<int, int>(type, model));
                }
            }
            return pairs;
        }

        void OnLeft(GameSession session, int code)
        {
            if (Session != session)
            {
                return; // an abandoned attempt's close, arriving late
            }
            // These are read before EndRoom tears the room down.
            var wasInSession = State.InSession;
            var removed = session.RemovedFromGame;
            var leaving = _leaving;
            var wasTutorial = State.Tutorial != "";
            var loadError = State.LoadError;
            EndRoom(session);
            if (leaving)
            {
                return; // the leaver already navigated
            }
            // A close after a load failure keeps the load error on the menu.
            if (loadError != "")
            {
                Set(AppTransitions.LeftRoom(State, loadError));
                return;
            }
            // The server's own removal supersedes a stored seat, so no resume is offered.
            if (removed)
            {
                Set(AppTransitions.LeftRoom(State, "You were removed from the game."));
                return;
            }
            if (wasInSession)
            {
                // Only the token is needed here; the other output is discarded.
                var token = _seat.Peek(out _);
                // Close code 4003 shows no message; any other code gets Copy's text for it.
                var lost = AppTransitions.LeftRoom(State, code == 4003 ? "" : Copy.DisconnectedCode(code));
                // No resume is offered for a scripted run or a tutorial.
                if (!string.IsNullOrEmpty(token) && !Scripted && !wasTutorial)
                {
                    _pendingResumeToken = token;
                    lost.ResumePrompt = true;
                }
                Set(lost);
            }
            else
            {
                Set(AppTransitions.LeftRoom(State, "Disconnected from the room."));
            }
        }

        void EndRoom(GameSession session)
        {
            // Only the current session is ended, so a second call for the same room does nothing.
            if (Session != session)
            {
                return;
            }
            _game.Exit(toShell: true);
            session.Dispose();
            Session = null;
            _phase = null;
            // Not awaited. The result arrives through Set like any other profile load.
            RefreshProfile(); // a room ending may settle a mission (the server writes the profile at game-over)
        }

        void PollRoom(GameSession session, GameState state)
        {
            var m = state.session;
            var members = BuildMembers(state);
            // Every field is compared, so a poll with no change makes no Set. Version then moves
            // only on real lobby changes.
            var unchanged =
                State.HostId == (m.hostId ?? "") &&
                State.RoomCode == (m.code ?? "") &&
                State.SectorSeed == m.plannedSeed &&
                State.SectorPreparing == m.preparing &&
                State.RoomVisibility == (m.visibility ?? "public") &&
                State.FirstWaveSeconds == m.firstWaveSeconds &&
                State.GeneratorCap == (int)m.generatorCap &&
                State.FabricatorCap == (int)m.fabricatorCap &&
                State.EngineerRatingCap == (int)m.engineerRatingCap &&
                State.EnemyFaction == (m.enemyFaction ?? "") &&
                State.WaitingForPlayers == m.waitingForPlayers &&
                State.PauseReason == (m.pauseReason ?? "") &&
                State.PausedBy == (m.pausedBy ?? "") &&
                State.ResumeCountdown == m.resumeCountdown &&
                State.ThreatTier == (int)m.threatTier &&
                State.ThreatTierMax == (int)m.threatTierMax &&
                State.LocalId == (session.SessionId ?? "") &&
                SameMembers(State.Members, members);
            if (unchanged)
            {
                return;
            }
            // Tutorial room codes are never remembered, and the preference is written only when
            // the code changes.
            if (!string.IsNullOrEmpty(m.code) && m.code != Prefs.LastRoomCode && State.Tutorial == "")
            {
                Prefs.LastRoomCode = m.code;
                SavePrefs();
            }
            var next = State.With();
            next.HostId = m.hostId ?? "";
            next.RoomCode = m.code ?? "";
            next.LocalId = session.SessionId ?? "";
            next.SectorSeed = m.plannedSeed;
            next.SectorPreparing = m.preparing;
            // A missing visibility is read as "public", the same default the comparison above
            // uses.
            next.RoomVisibility = m.visibility ?? "public";
            next.FirstWaveSeconds = m.firstWaveSeconds;
            next.GeneratorCap = (int)m.generatorCap;
            next.FabricatorCap = (int)m.fabricatorCap;
            next.EngineerRatingCap = (int)m.engineerRatingCap;
            next.EnemyFaction = m.enemyFaction ?? "";
            next.ThreatTier = (int)m.threatTier;
            next.ThreatTierMax = (int)m.threatTierMax;
            next.WaitingForPlayers = m.waitingForPlayers;
            next.PauseReason = m.pauseReason ?? "";
            next.PausedBy = m.pausedBy ?? "";
            next.ResumeCountdown = m.resumeCountdown;
            next.Members = members;
            Set(next);
        }

        /// <summary>
        /// Members keep the map's iteration order. SameMembers compares by position, so a
        /// reordering counts as a change.
        /// </summary>
        static LobbyMember[] BuildMembers(GameState state)
        {
            if (state.members == null || state.members.Count == 0)
            {
                return Array.Empty<LobbyMember>();
            }
            var result = new LobbyMember[state.members.Count];
            var i = 0;
            state.members.ForEach((id, m) =>
            {
                // Writes stay within the array sized from Count before the walk began.
                if (i < result.Length)
                {
                    result[i++] = new LobbyMember
                    {
                        Id = id,
                        Name = m.name ?? "",
                        Role = (int)m.role,
                        Ready = m.ready,
                        ColorIndex = (int)m.colorIndex,
                        Loaded = m.loaded,
                        LoadPercent = (int)m.loadPercent,
                        Connected = m.connected,
                        UnitModels = m.unitModels ?? "",
                        Loadout = m.loadout ?? "",
                        TierWon = (int)m.tierWon,
                    };
                }
            });
            return result;
        }

        /// <summary>
        /// The comparison is positional: the same members in another order are different.
        /// </summary>
        static bool SameMembers(LobbyMember[] a, LobbyMember[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (var i = 0; i < a.Length; i++)
            {
                if (!a[i].SameAs(b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        bool OnWantsToQuit()
        {
            // Scripted runs never ask.
            if (_quitConfirmed || Scripted || !AppTransitions.ShouldGuardQuit(State, Prefs.ConfirmOnLeave))
            {
                return true;
            }
            // Returning false cancels Unity's quit. The dialog's answer arrives through
            // ConfirmQuit.
            Set(Mut(s => s.LeaveConfirm = true));
            return false;
        }

        void SavePrefs()
        {
            _prefsStore.Save(Prefs);
        }

        AppState Mut(Action<AppState> edit)
        {
            var next = State.With();
            edit(next);
            return next;
        }

        void Set(AppState next)
        {
            // A transition that hands back the current state object is not a change: no Version
            // bump and no Changed event.
            if (ReferenceEquals(next, State))
            {
                return;
            }
            State = next;
            // The menu frame cap is on for every screen except Game.
            VideoSettings.SetMenuCap(next.Screen != AppScreen.Game);
            Bump();
        }

        void Bump()
        {
            // Version moves on every change, even with no subscribers; ShellScreenHost polls it.
            Version++;
            try
            {
                // State is already set, so a throwing listener is logged rather than allowed to
                // abort the transition.
                Changed?.Invoke(State);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        public void Dispose()
        {
            Application.wantsToQuit -= OnWantsToQuit;
            if (Current == this)
            {
                Current = null;
            }
        }
    }
}
